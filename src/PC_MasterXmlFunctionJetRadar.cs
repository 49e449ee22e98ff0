/*
 * Runs a low-fare flight search for one route and passenger mix, then turns the fare service's XML
 * response into two outputs: an indented MasterDetails file under xmlPath, and a string of
 * concatenated variant fragments returned to the caller. GetMaster_tp stores the search parameters
 * in fields, sends the request document, saves the response to disk and hands off to
 * getMasterAirDetails. That method reloads the saved response as a DataSet and calls
 * BindFlightDetails once per itinerary to fill the per-itinerary tables held in fields. It then
 * prices each itinerary with markups or an offline fare and appends a variant through
 * createJetRadarMasterXml. All working state lives in instance fields, so calls on one instance
 * must not overlap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using zenvoTo.BrasaBex;
using APP;

/// <summary>
/// Summary description for PC_MasterXmlFunctionJetRadar
/// </summary>
public class PC_MasterXmlFunctionJetRadar
{
    /// <summary>
    /// Service client that GetMaster_tp sends the serialized request document to; the text returned
    /// by its SearchFare call is the raw response that is classified and saved.
    /// </summary>
    FlightBookingServiceSoapClient FlightBookingService = new FlightBookingServiceSoapClient();
    ExceptionHandler exceptionHandler = new ExceptionHandler();
    /// <summary>
    /// Helper whose SearchLowFareSearch call receives the search parameters, xmlPath, both carrier
    /// lists and the file-name suffix before the request file is loaded from xmlPath.
    /// </summary>
    PC_CompressResult TravelCompress = new PC_CompressResult();

    string xmlPath;
    /// <summary>
    /// Display name of the cabin, set in GetMaster_tp from the incoming cabin letter alongside the
    /// short cabinCode.
    /// </summary>
    string cabinClassStr = "";
    string Arr;
    string Depart;
    string depDate;
    string retDate;
    string jType;
    string classCode;
    string cabinClassCode;
    string Adt;
    string Chd;
    string Inf;
    /// <summary>
    /// Price text of the current itinerary's variant; reset at the start of each loop pass, set to
    /// the marked-up online total, and replaced by the offline total when the offline branch writes
    /// the itinerary.
    /// </summary>
    string momondoTotAmt;
    string momondoAirlineCode;
    string momondoFinalMaster;
    string feeStr;
    string currencyCode;
    /// <summary>
    /// Collects one variant fragment per priced itinerary through string concatenation;
    /// getMasterAirDetails copies it into its out parameter once the itinerary loop has finished.
    /// </summary>
    string momondoMasterXmlStr;
    /// <summary>
    /// Base landing address read from the landingUrl setting; landingUrlStr is this value with the
    /// encrypted query text appended, built once per itinerary.
    /// </summary>
    string landingUrl;
    string landingUrlStr;
    /// <summary>
    /// Holds the text websiteId= followed by the account number, which becomes the first pair of
    /// the query string encrypted for each variant's landing URL.
    /// </summary>
    string landingWebsiteId;
    string encryptUrlStr;
    string userHitStr;


    int depTravelTime;
    int retTravelTime;

    /// <summary>
    /// Replaced in getMasterAirDetails by the DataSet read back from the saved response file;
    /// BindFlightDetails filters its tables by itinerary id on every loop pass.
    /// </summary>
    DataSet dataset = new DataSet();
    DataTable dt = new DataTable();
    DataTable dtPricingSolutionClone = new DataTable();
    DataTable dtItinerary = new DataTable();
    DataTable dtSector = new DataTable();
    DataTable dtTaxInfo = new DataTable();
    string miscCharges = "0.00";
    /// <summary>
    /// Per-passenger markups filled by reference in getTotalMarkupWithMarkupType; they are
    /// multiplied by the passenger counts when the itinerary total is built and written as the misc
    /// fees of online fares.
    /// </summary>
    decimal adtMarkup;
    decimal chdMarkup;
    decimal infMarkup;
    decimal totalMarkup;
    DataTable dtDepartFlight_Segment = new DataTable();
    DataTable dtReturnFlight_Segment = new DataTable();
    /// <summary>
    /// Passenger counts copied from GetMaster_tp; BindFlightDetails uses chdCount and infCount to
    /// decide whether the Child and Infant tables are filtered at all.
    /// </summary>
    int adtCount, chdCount, infCount;
    string flightBookingRes = "";
    string departCode;
    string arrivalCode;
    string departDt;
    string websiteId;
    string returnDt;
    string countryStr;
    string cabinCode;
    string indexIdStr;
    int rowCount;
    DataSet dsMasterAirDetails = new DataSet();
    Core.Common.Encrypt encrypt = new Core.Common.Encrypt();
    /// <summary>
    /// Appended to every request, response and MasterAirDetails file name; when it reads _OFF after
    /// trimming and upper-casing, every itinerary gets a db_ index offset by 2000. It starts as an
    /// empty string.
    /// </summary>
    string xmlNameSuffix = "";
    Markup_Function markup_function = new Markup_Function();
    /// <summary>
    /// Used in GetMaster_tp both for the permitted-carrier list, when requested, and for the
    /// airline code list that is always fetched for the account.
    /// </summary>
    CheckOffline_OnlineFare offlineToOnline = new CheckOffline_OnlineFare();
    /// <summary>
    /// Offline per-passenger fares filled by reference in ConvertOffline_Online; they are reset to
    /// 0 at the start of each itinerary so an earlier itinerary's fares do not carry over.
    /// </summary>
    decimal adtOfflineFare, chdOfflineFare, infOfflineFare;
    /// <summary>
    /// Decides per itinerary whether the online branch (response fares plus markup) or the offline
    /// branch (offline fares, no tax or markup) writes the fare elements; reset to true on every
    /// loop pass.
    /// </summary>
    bool isOnlineFare = true;
    /// <summary>
    /// The tables below are replaced by BindFlightDetails with the rows of one itinerary at a time,
    /// and the writing code in getMasterAirDetails reads them by row position.
    /// </summary>
    DataTable dtPassengerType = new DataTable();
    DataTable dtAdult = new DataTable();
    DataTable dtChild = new DataTable();
    DataTable dtInfant = new DataTable();
    DataTable dtDepartFlight = new DataTable();
    DataTable dtReturnFlight = new DataTable();
    /// <summary>
    /// Departure and arrival sector rows for each leg, matched to the flight rows by Sector_Id; the
    /// segment loops index them with the same position as the flight tables.
    /// </summary>
    DataTable dtDepDepartSector = new DataTable();
    DataTable dtDepArriveSector = new DataTable();
    DataTable dtRetDepartSector = new DataTable();
    DataTable dtRetArriveSector = new DataTable();
    /// <summary>
    /// Filled by BindFlightDetails; because its CopyToDataTable call throws on an empty result, an
    /// itinerary without matching FareBasiCode rows fails binding and is skipped.
    /// </summary>
    DataTable dtNewFareRuleKeyInfo = new DataTable();
    /// <summary>
    /// Base plus tax per passenger type, passed to the markup lookup; they are not reset per
    /// itinerary, so a passenger table whose rows fail to parse leaves the previous itinerary's
    /// value in place.
    /// </summary>
    decimal adtTotFare, chdTotFare, infTotFare;

    /// <summary>
    /// Sets both the culture and the UI culture of the calling thread to en-GB, which the later
    /// decimal.Parse, Convert.ToDecimal and date formatting rely on: decimal text uses a full stop
    /// and day and month names come out in English. The setting stays in effect for the rest of the
    /// work done on that thread.
    /// </summary>
    public PC_MasterXmlFunctionJetRadar()
    {
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
        System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-GB");
        System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
    }

    /// <summary>
    /// It returns master Xml.
    /// </summary>
    /// <param name="DepartDate">string DepartDate</param>
    /// <param name="ReturnDate">string ReturnDate</param>
    /// <param name="DepartCode">string DepartCode</param>
    /// <param name="ArrivalCode">string ArrivalCode</param>
    /// <param name="cabinClass">string cabinClass</param>
    /// <param name="AdtCount">int AdtCount</param>
    /// <param name="ChdCount">int ChdCount</param>
    /// <param name="Infcount">int Infcount</param>
    /// <param name="journeyType">string journeyType</param>
    /// <param name="xmlPath">string xmlPath</param>
    /// <param name="userHit">string userHit to be saved in log fie.</param>
    /// <param name="marketingMedia">string marketingMedia</param>
    /// <param name="accountNo">string accountNo</param>
    /// /// <param name="isonlyPermittedCarrier">bool isonlyPermittedCarrier</param>
    /// <returns>string master XML.</returns>
    public string GetMaster_tp(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode, string cabinClass, int AdtCount, int ChdCount, int Infcount, string journeyType, string xmlPath, string userHit, string marketingMedia, string accountNo, bool? isonlyPermittedCarrier = null)
    {
        // Copies the arguments into fields because getMasterAirDetails, BindFlightDetails and
        // createJetRadarMasterXml read them from there rather than receiving them as parameters.
        departCode = DepartCode;
        arrivalCode = ArrivalCode;
        websiteId = accountNo;
        departDt = DepartDate;
        adtCount = AdtCount;
        chdCount = ChdCount;
        infCount = Infcount;
        returnDt = ReturnDate;
        jType = journeyType;
        cabinClassCode = cabinClass;
        // Both settings are read with ToString before the try block, so an absent landingUrl or
        // currencyCode key throws here and the exception reaches the caller instead of producing a
        // null result.
        landingUrl = System.Configuration.ConfigurationManager.AppSettings["landingUrl"].ToString();
        landingWebsiteId = "websiteId=" + accountNo;
        userHitStr = userHit;
        currencyCode = System.Configuration.ConfigurationManager.AppSettings["currencyCode"].ToString();
        // Maps the incoming cabin letter to a display name and to the cabin code used in the
        // search, the markup lookup and each segment: C becomes Business with code J, Y and F keep
        // their own letter, and any other value, including null, becomes PremiumEconomy with code
        // P.
        if (cabinClassCode == "C")
        {
            cabinClassStr = "Business";
            cabinCode = "J";
        }
        else if (cabinClassCode == "Y")
        {
            cabinClassStr = "Economy";
            cabinCode = "Y";
        }
        else if (cabinClassCode == "F")
        {
            cabinClassStr = "First";
            cabinCode = "F";
        }
        else
        {
            cabinClassStr = "PremiumEconomy";
            cabinCode = "P";
        }

        // carrierList stays null unless the caller explicitly passes true, so both the default
        // null and false hand a null carrier list to the search builder.
        List<string> carrierList = null;
        List<string> momondoCarrierList = null;
        if ((isonlyPermittedCarrier != null) && (isonlyPermittedCarrier == true))
        {
            // When a list comes back, its entries are stored in the session under the key airine
            // as a Hashtable keyed by list position; a two-carrier list, for example, gets keys 0
            // and 1.
            carrierList = offlineToOnline.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, accountNo);
            Hashtable findAirlines = new Hashtable();
            if (!object.Equals(carrierList, null))
            {
                for (int i = 0; i < carrierList.Count(); i++)
                {
                    findAirlines.Add(i, carrierList[i]);
                }
                System.Web.HttpContext.Current.Session["airine"] = findAirlines;
            }
        }

        // Fetched on every call regardless of isonlyPermittedCarrier and passed next to
        // carrierList to the search builder.
        momondoCarrierList = offlineToOnline.FindListOfAirlinesCode(accountNo);
        try
        {
            // Called before the request file is loaded; the load below reads
            // 01_PC_LowFareSearchReq_ plus journeyType plus W_Rq plus the suffix, so journeyType R
            // with an empty suffix reads 01_PC_LowFareSearchReq_RW_Rq.xml under xmlPath.
            TravelCompress.SearchLowFareSearch(DepartDate, ReturnDate, DepartCode, ArrivalCode, cabinCode, AdtCount, ChdCount, Infcount, journeyType, xmlPath, carrierList, momondoCarrierList, xmlNameSuffix, null);
            System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
            xDoc.Load(xmlPath + "/01_PC_LowFareSearchReq_" + journeyType + "W_Rq" + xmlNameSuffix + ".xml");
            // Sends the whole request document as text; the response is then classified as empty,
            // as containing the substring error, or as a normal result.
            string res = FlightBookingService.SearchFare(xDoc.OuterXml);

            // An empty or null response yields a faultError wrapped in MasterDetails, whereas the
            // later server-error results are a bare faultError element.
            if (string.IsNullOrEmpty(res))
            {
                flightBookingRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
            }
            else if (res.Contains("error"))
            {
                // The error response is saved under the same file name the normal path uses and
                // parsed back from disk; the text of the first Message element becomes the result.
                // Without a Message element, node is null, reading InnerText throws and the outer
                // catch returns null.
                System.IO.File.WriteAllText(xmlPath.ToString() + "/01_PC_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml", res);
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load(xmlPath.ToString() + "/01_PC_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                System.Xml.XmlNode node = doc.SelectSingleNode("//Message");
                flightBookingRes = node.InnerText;
            }
            else
            {
                // Saving comes first because getMasterAirDetails reads the response back from this
                // exact file name instead of taking res directly.
                System.IO.File.WriteAllText(xmlPath.ToString() + "/01_PC_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml", res);
                //Final master
                try
                {
                    // Counts are passed as strings, and getMasterAirDetails compares Chd and Inf
                    // with the text 0; for example 2 adults, no children and 1 infant arrive as 2,
                    // 0 and 1.
                    if (getMasterAirDetails(AdtCount.ToString(), ChdCount.ToString(), Infcount.ToString(), journeyType, xmlPath, out momondoFinalMaster, marketingMedia, accountNo))
                    {
                        // A true return with an empty out string is reported with the same
                        // server-error result as a false return.
                        if (momondoFinalMaster != "")
                        {
                            flightBookingRes = momondoFinalMaster;
                        }
                        else
                        {
                            flightBookingRes = "<faultError>Server error!!</faultError>";
                        }
                    }
                    else
                    {
                        flightBookingRes = "<faultError>Server error!!</faultError>";
                    }
                }
                catch (Exception ex)
                {
                    // Logs the stack trace of the failure and then reports the generic
                    // server-error result.
                    exceptionHandler.WriteApplicationError(ex.StackTrace);
                    flightBookingRes = "<faultError>Server error!!</faultError>";
                }
            }

        }
        catch
        {
            // Any failure outside the inner try, such as a failed request load, service call or
            // error-response parse, makes the method return null rather than a faultError string.
            flightBookingRes = null;
        }
        return flightBookingRes;
    }

    /// <summary>
    /// It reads two xml file, first search request xml(01_PC_LowFareSearchReq_OW_res.xml) and  search response xml(01_PC_LowFareSearchReq_OW.xml).It generates final master xml.
    /// </summary>
    /// <param name="Adt">string Adt</param>
    /// <param name="Chd">string Chd</param>
    /// <param name="Inf">string Inf</param>
    /// <param name="jType">string jType</param>
    /// <param name="xmlPath">string xmlPath</param>
    /// <param name="momondoFinalMaster">out parameter() string momondoFinalMaster</param>
    /// <param name="marketingMediaMasterXmlGet">string marketingMediaMasterXmlGet</param>
    /// <returns></returns>
    private bool getMasterAirDetails(string Adt, string Chd, string Inf, string jType, string xmlPath, out string momondoFinalMaster, string marketingMediaMasterXmlGet, string accountNo)
    {
        // Declared outside the try so the catch block can close a writer that was opened before an
        // exception occurred.
        System.Xml.XmlTextWriter xWriter = null;
        try
        {
            // ReadXml infers the tables from the saved response together with the generated _Id
            // relation columns the filters use; the code below expects Itinerary, Sector,
            // Departure, Arrival, Adult and FareBasiCode tables, plus Child and Infant when those
            // passengers are requested.
            dataset = new DataSet();
            momondoFinalMaster = "";
            dataset.ReadXml(xmlPath + "/01_PC_LowFareSearchReq_" + jType + "W_res" + xmlNameSuffix + ".xml");
            // Offline total used by the offline writing branch; that branch assigns it fresh from
            // the adult fares before adding children and infants, so earlier itineraries do not
            // leak into it.
            decimal totalOfflineFare = 0;
            if (!object.Equals(dataset, null))
            {
                // These assignments hold only until the loop starts, because BindFlightDetails
                // replaces dtItinerary with the single-itinerary subset on each pass.
                dtItinerary = dataset.Tables["Itinerary"];
                dtSector = dataset.Tables["Sector"];

                // Writes MasterAirDetails_TP plus the suffix under xmlPath; with a null encoding
                // XmlTextWriter writes the file as UTF-8, and an existing file of that name is
                // overwritten.
                xWriter = new System.Xml.XmlTextWriter(xmlPath + "/MasterAirDetails_TP" + xmlNameSuffix + ".xml", null);
                xWriter.Formatting = System.Xml.Formatting.Indented;
                xWriter.WriteStartDocument();
                xWriter.WriteStartElement("MasterDetails");

                // getCountryName returns text from which the second hyphen-separated piece is
                // kept, e.g. AB-CD-EF gives CD; an empty result becomes 0, and a non-empty result
                // without a hyphen throws and ends the whole method with false.
                countryStr = markup_function.getCountryName(arrivalCode);
                if (countryStr != "")
                {
                    countryStr = countryStr.Split('-')[1].ToString();
                }
                else
                {
                    countryStr = "0";
                }
                // Each Itinerary row produces one ItineraryDetails element and one variant, unless
                // BindFlightDetails fails for it, in which case the row is skipped with no output
                // at all.
                for (int itrCnt = 0; itrCnt < dataset.Tables["Itinerary"].Rows.Count; itrCnt++)
                {
                    // Per-itinerary values are reset here because they live in fields shared
                    // across loop passes and across the helper methods.
                    isOnlineFare = true;
                    adtOfflineFare = 0;
                    chdOfflineFare = 0;
                    infOfflineFare = 0;
                    momondoTotAmt = "";
                    momondoAirlineCode = "";
                    indexIdStr = "";

                    decimal finalMarkupTotConverted = 0;

                    // After BindFlightDetails succeeds, dtItinerary holds only this itinerary's
                    // rows, so every later dtItinerary.Rows[0] read refers to this itinerary.
                    string itineraryId = dataset.Tables["Itinerary"].Rows[itrCnt]["Itinerary_Id"].ToString();
                    if (!BindFlightDetails(itineraryId))
                    {
                        continue;
                    }

                    // flightCnt is one less than the number of outbound flight rows, so three rows
                    // give 2 and a single row gives 0; the carrier is taken from the first
                    // outbound flight row.
                    string flightCnt = (dtDepartFlight.Rows.Count - 1).ToString();
                    string airlineCode = dtDepartFlight.Rows[0]["AirV"].ToString();

                    // The offline fare check runs only when the ShowOfflineFare setting parses as
                    // true; an absent or non-boolean setting throws and the method returns false.
                    if (bool.Parse(System.Configuration.ConfigurationManager.AppSettings["ShowOfflineFare"].ToString()))
                    {
                        string airlineCodeUpNew = "";
                        string lastFlightNoUpNew = "0";
                        // For return searches the inbound carrier and one less than the inbound
                        // flight count are passed as well; for other journey types they stay empty
                        // and 0.
                        if (jType == "R")
                        {
                            airlineCodeUpNew = dtReturnFlight.Rows[0]["AirV"].ToString();
                            lastFlightNoUpNew = (dtReturnFlight.Rows.Count - 1).ToString();
                        }

                        CheckOffline_OnlineFare check_Offline = new CheckOffline_OnlineFare();
                        // ConvertOffline_Online returns whether the online fare applies and fills
                        // the three offline per-passenger fares by reference; any it does not
                        // assign keep the 0 set at the top of the loop.
                        isOnlineFare = check_Offline.ConvertOffline_Online(departCode, arrivalCode, departDt, cabinCode, airlineCode, int.Parse(flightCnt), ref adtOfflineFare, ref chdOfflineFare, ref infOfflineFare, Adt, Chd, Inf, airlineCodeUpNew, int.Parse(lastFlightNoUpNew), accountNo);
                    }
                    // Booking class of the first outbound flight, passed to the markup lookup as
                    // the outbound class.
                    string classCodeUpNew = dtDepartFlight.Rows[0]["Class"].ToString();

                    // Each passenger-table row overwrites the total, so the value passed to the
                    // markup is base plus tax of the last row that parses; a row with unparsable
                    // amounts is ignored by the empty catch. For example base 200.00 and tax 45.50
                    // give 245.50.
                    for (int pCnt = 0; pCnt < dtAdult.Rows.Count; pCnt++)
                    {
                        try
                        {
                            decimal adtBaseFare = decimal.Parse(dtAdult.Rows[pCnt]["AdtBFare"].ToString());
                            decimal adtTaxFare = decimal.Parse(dtAdult.Rows[pCnt]["AdTax"].ToString());
                            adtTotFare = adtBaseFare + adtTaxFare;
                        }
                        catch (Exception ex)
                        {

                        }
                    }
                    // dtChild and dtInfant are refreshed only when those counts are non-zero, so
                    // with no children this loop runs over whatever dtChild already held, which is
                    // an empty table on first use.
                    for (int pCnt = 0; pCnt < dtChild.Rows.Count; pCnt++)
                    {
                        try
                        {
                            decimal chdBaseFare = decimal.Parse(dtChild.Rows[pCnt]["ChdBFare"].ToString());
                            decimal chdTaxFare = decimal.Parse(dtChild.Rows[pCnt]["CHTax"].ToString());
                            chdTotFare = chdBaseFare + chdTaxFare;
                        }
                        catch (Exception ex)
                        {

                        }
                    }
                    for (int pCnt = 0; pCnt < dtInfant.Rows.Count; pCnt++)
                    {
                        try
                        {
                            decimal infBaseFare = decimal.Parse(dtInfant.Rows[pCnt]["InfBFare"].ToString());
                            decimal infTaxFare = decimal.Parse(dtInfant.Rows[pCnt]["InTax"].ToString());
                            infTotFare = infBaseFare + infTaxFare;
                        }
                        catch (Exception ex)
                        {

                        }
                    }

                    // Summed flight times are converted to a decimal of the form hours.minutes for
                    // the markup lookup, so 4 hours 15 minutes becomes 4.15, not a fraction of an
                    // hour.
                    decimal depTravelTimeStr = 0, retTravelTimeStr = 0, hrs = 0, mins = 0;
                    decimal hrsRet = 0, minsRet = 0;
                    // The 4-minute-2-second start value survives only when there are no flight
                    // rows; the first row replaces it rather than adding to it.
                    TimeSpan depSpan = new TimeSpan(0, 4, 02);
                    for (int flightCntInner = 0; flightCntInner < dtDepartFlight.Rows.Count; flightCntInner++)
                    {
                        if (flightCntInner == 0)
                        {
                            // ElapsedTime is parsed as a TimeSpan, so text such as 02:30 means two
                            // hours thirty minutes.
                            depSpan = TimeSpan.Parse(dtDepartFlight.Rows[flightCntInner]["ElapsedTime"].ToString());
                        }
                        else
                        {
                            depSpan += TimeSpan.Parse(dtDepartFlight.Rows[flightCntInner]["ElapsedTime"].ToString());
                        }
                    }
                    // Worked example: legs of 02:30 and 01:45 sum to 4:15, giving hrs 4 and mins
                    // 15; a 26:30 total keeps 26 hours because TotalHours is floored instead of
                    // using the Hours component. The double-to-text-to-decimal step depends on the
                    // en-GB culture set in the constructor.
                    hrs = Math.Floor(decimal.Parse(depSpan.TotalHours.ToString()));
                    mins = Math.Floor(decimal.Parse(depSpan.Minutes.ToString()));
                    depTravelTime = 0;

                    TimeSpan retSpan = new TimeSpan(0, 4, 02);
                    retTravelTime = 0;
                    // dtReturnFlight is never null here, since it starts as an empty table and
                    // BindFlightDetails only assigns filtered copies; for one-way searches it
                    // stays empty, the loop does nothing and retSpan keeps its start value.
                    if (!object.Equals(dtReturnFlight, null))
                    {
                        for (int flightCntInner = 0; flightCntInner < dtReturnFlight.Rows.Count; flightCntInner++)
                        {
                            if (flightCntInner == 0)
                            {
                                retSpan = TimeSpan.Parse(dtReturnFlight.Rows[flightCntInner]["ElapsedTime"].ToString());
                            }
                            else
                            {
                                retSpan += TimeSpan.Parse(dtReturnFlight.Rows[flightCntInner]["ElapsedTime"].ToString());
                            }
                        }
                    }
                    // With no return rows retSpan is 0:04:02, so hrsRet is 0, minsRet is 4 and the
                    // return travel time handed to the markup lookup is 0.04.
                    hrsRet = Math.Floor(decimal.Parse(retSpan.TotalHours.ToString()));
                    minsRet = Math.Floor(decimal.Parse(retSpan.Minutes.ToString()));
                    retTravelTime = 0;

                    //total time for departure
                    depTravelTimeStr = Convert.ToDecimal(hrs.ToString() + "." + mins.ToString("00"));
                    //total time for return
                    retTravelTimeStr = Convert.ToDecimal(hrsRet.ToString() + "." + minsRet.ToString("00"));

                    // The inbound booking class stays null for one-way searches, since it is read
                    // only when return rows exist.
                    string classRetCodeUp = null;

                    // Both counts are one less than the number of rows, so a direct outbound
                    // passes 0 and a search without return rows passes -1 for the return leg.
                    int depFlightCntUp = dtDepartFlight.Rows.Count - 1;
                    int retFlightCntUp = dtReturnFlight.Rows.Count - 1;
                    if (!object.Equals(dtReturnFlight, null))
                    {
                        if (dtReturnFlight.Rows.Count > 0)
                        {
                            classRetCodeUp = dtReturnFlight.Rows[0]["Class"].ToString();
                        }
                    }

                    // Fills adtMarkup, chdMarkup and infMarkup by reference from route, carrier,
                    // cabin, passenger counts, dates, travel times, website, fare type, country,
                    // per-passenger totals, stop counts and booking classes; the totals below are
                    // built from these per-passenger markups.
                    totalMarkup = markup_function.getTotalMarkupWithMarkupType(departCode, arrivalCode, airlineCode, cabinCode, adtCount, chdCount, infCount, departDt, returnDt, depTravelTimeStr, retTravelTimeStr, ref adtMarkup, ref chdMarkup, ref infMarkup, websiteId, dtItinerary.Rows[0]["FareType"].ToString(), countryStr, adtTotFare, chdTotFare, infTotFare, depFlightCntUp, retFlightCntUp, classCodeUpNew, classRetCodeUp);

                    // The offline total is summed only when the check above chose the offline
                    // fare; it is then compared with the marked-up online price.
                    decimal totalOfflineFare1 = 0;
                    if (!isOnlineFare)
                    {
                        totalOfflineFare1 = adtOfflineFare * adtCount;
                    }
                    // Markup total is count times per-passenger markup, with the child and infant
                    // parts added only when their count text is not 0; for example 2 adults at 10
                    // and 1 child at 5 give 25.
                    finalMarkupTotConverted = adtMarkup * adtCount;
                    if (Chd != "0")
                    {
                        finalMarkupTotConverted += chdMarkup * chdCount;

                        if (!isOnlineFare)
                        {
                            totalOfflineFare1 += chdOfflineFare * chdCount;
                        }
                    }
                    if (Inf != "0")
                    {
                        finalMarkupTotConverted += infMarkup * infCount;
                        if (!isOnlineFare)
                        {
                            totalOfflineFare1 += infOfflineFare * infCount;
                        }
                    }
                    // The online price is this itinerary's TotalPrice plus the markup total, e.g.
                    // 500 plus 25 gives 525; momondoTotAmt and finalFare hold the same value here,
                    // and only momondoTotAmt is later replaced in the offline branch.
                    momondoTotAmt = (decimal.Parse(dtItinerary.Rows[0]["TotalPrice"].ToString()) + finalMarkupTotConverted).ToString();
                    string finalFare = (decimal.Parse(dtItinerary.Rows[0]["TotalPrice"].ToString()) + finalMarkupTotConverted).ToString();

                    // If the offline total is higher than the marked-up online price, the online
                    // fare is used instead; offline 600 against online 525 switches back to
                    // online. An offline total of 0, as for an online fare, never passes this
                    // test.
                    if (totalOfflineFare1 > decimal.Parse(momondoTotAmt))
                    {
                        isOnlineFare = true;
                    }

                    // Index ids separate the fare sources: online itineraries get tp_ plus the id,
                    // offline ones db_ plus the id plus 1000, and with the _OFF suffix db_ plus
                    // the id plus 2000, so itinerary 5 gives tp_5, db_1005 or db_2005. The offset
                    // cases require the id to parse as an integer.
                    if (xmlNameSuffix.ToUpper().Trim() != "_OFF")
                    {
                        if (isOnlineFare)
                        {
                            indexIdStr = "tp_" + itineraryId;
                        }
                        else
                        {
                            indexIdStr = "db_" + (int.Parse(itineraryId) + 1000).ToString();
                        }
                    }
                    else
                    {
                        indexIdStr = "db_" + (int.Parse(itineraryId) + 2000).ToString();
                    }
                    // Opens the ItineraryDetails element closed near the end of the loop; its
                    // index attribute matches the indexId encrypted into this itinerary's landing
                    // URL.
                    xWriter.WriteStartElement("ItineraryDetails");
                    xWriter.WriteAttributeString("index", indexIdStr);
                    // The online branch writes the response fares from the first row of each
                    // passenger table, the markups as misc fees, TotAmount as the marked-up total
                    // and RowTotAmount as the unmarked TotalPrice.
                    if (isOnlineFare)
                    {
                        xWriter.WriteStartElement("AdtCount");
                        xWriter.WriteString(Adt);
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("AdtBaseFare");
                        xWriter.WriteString(dtAdult.Rows[0]["AdtBFare"].ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("RowAdtBaseFare");
                        xWriter.WriteString(dtAdult.Rows[0]["AdtBFare"].ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("AdtTaxFees");
                        xWriter.WriteString(dtAdult.Rows[0]["AdTax"].ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("AdtMiscFees");
                        xWriter.WriteString(adtMarkup.ToString());
                        xWriter.WriteEndElement();

                        // Without children, empty placeholder elements are written so the child
                        // count, base fare, tax and misc elements always appear; the
                        // RowChdBaseFare element is written only when children are present.
                        if (Chd != "0")
                        {
                            xWriter.WriteStartElement("ChdCount");
                            xWriter.WriteString(Chd);
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("ChdBaseFare");
                            xWriter.WriteString(dtChild.Rows[0]["ChdBFare"].ToString());
                            xWriter.WriteEndElement();

                            xWriter.WriteStartElement("RowChdBaseFare");
                            xWriter.WriteString(dtChild.Rows[0]["ChdBFare"].ToString());
                            xWriter.WriteEndElement();

                            xWriter.WriteStartElement("ChdTaxFees");
                            xWriter.WriteString(dtChild.Rows[0]["CHTax"].ToString());
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("ChdMiscFees");
                            xWriter.WriteString(chdMarkup.ToString());
                            xWriter.WriteEndElement();
                        }
                        else
                        {
                            xWriter.WriteStartElement("ChdCount");
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("ChdBaseFare");
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("ChdTaxFees");
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("ChdMiscFees");
                            xWriter.WriteEndElement();
                        }

                        // Infants follow the same pattern as children: values from the first
                        // infant row when requested, empty placeholders otherwise, and
                        // RowInfBaseFare only when infants are present.
                        if (Inf != "0")
                        {
                            xWriter.WriteStartElement("InfCount");
                            xWriter.WriteString(Inf);
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("InfBaseFare");
                            xWriter.WriteString(dtInfant.Rows[0]["InfBFare"].ToString());
                            xWriter.WriteEndElement();

                            xWriter.WriteStartElement("RowInfBaseFare");
                            xWriter.WriteString(dtInfant.Rows[0]["InfBFare"].ToString());
                            xWriter.WriteEndElement();

                            xWriter.WriteStartElement("InfTaxFees");
                            xWriter.WriteString(dtInfant.Rows[0]["InTax"].ToString());
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("InfMiscFees");
                            xWriter.WriteString(infMarkup.ToString());
                            xWriter.WriteEndElement();
                        }
                        else
                        {
                            xWriter.WriteStartElement("InfCount");
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("InfBaseFare");
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("InfTaxFees");
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("InfMiscFees");
                            xWriter.WriteEndElement();
                        }


                        xWriter.WriteStartElement("TotAmount");
                        xWriter.WriteString(finalFare);
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("RowTotAmount");
                        xWriter.WriteString(dtItinerary.Rows[0]["TotalPrice"].ToString());
                        xWriter.WriteEndElement();
                    }
                    else
                    {
                        // The offline branch writes the offline per-passenger fares as base fares
                        // with tax and misc fees fixed at 0.00; no markup is added, and TotAmount
                        // and RowTotAmount both hold the offline total.
                        xWriter.WriteStartElement("AdtCount");
                        xWriter.WriteString(Adt);
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("AdtBaseFare");
                        xWriter.WriteString(adtOfflineFare.ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("RowAdtBaseFare");
                        xWriter.WriteString(adtOfflineFare.ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("AdtTaxFees");
                        xWriter.WriteString("0.00");
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("AdtMiscFees");
                        xWriter.WriteString("0.00");
                        xWriter.WriteEndElement();

                        // Rebuilt here with the same count multiplication as before, e.g. 2 adults
                        // at 300 give 600 before children and infants are added.
                        totalOfflineFare = adtOfflineFare * adtCount;

                        if (Chd != "0")
                        {
                            xWriter.WriteStartElement("ChdCount");
                            xWriter.WriteString(Chd);
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("ChdBaseFare");
                            xWriter.WriteString(chdOfflineFare.ToString());
                            xWriter.WriteEndElement();

                            xWriter.WriteStartElement("RowChdBaseFare");
                            xWriter.WriteString(chdOfflineFare.ToString());
                            xWriter.WriteEndElement();

                            xWriter.WriteStartElement("ChdTaxFees");
                            xWriter.WriteString("0.00");
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("ChdMiscFees");
                            xWriter.WriteString("0.00");
                            xWriter.WriteEndElement();
                            totalOfflineFare += chdOfflineFare * chdCount;
                        }
                        else
                        {
                            xWriter.WriteStartElement("ChdCount");
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("ChdBaseFare");
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("ChdTaxFees");
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("ChdMiscFees");
                            xWriter.WriteEndElement();
                        }

                        if (Inf != "0")
                        {
                            xWriter.WriteStartElement("InfCount");
                            xWriter.WriteString(Inf);
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("InfBaseFare");
                            xWriter.WriteString(infOfflineFare.ToString());
                            xWriter.WriteEndElement();

                            xWriter.WriteStartElement("RowInfBaseFare");
                            xWriter.WriteString(infOfflineFare.ToString());
                            xWriter.WriteEndElement();

                            xWriter.WriteStartElement("InfTaxFees");
                            xWriter.WriteString("0.00");
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("InfMiscFees");
                            xWriter.WriteString("0.00");
                            xWriter.WriteEndElement();
                            totalOfflineFare += infOfflineFare * infCount;
                        }
                        else
                        {
                            xWriter.WriteStartElement("InfCount");
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("InfBaseFare");
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("InfTaxFees");
                            xWriter.WriteEndElement();
                            xWriter.WriteStartElement("InfMiscFees");
                            xWriter.WriteEndElement();
                        }

                        // For an offline itinerary the variant price becomes this offline total,
                        // replacing the marked-up online figure set earlier in the loop.
                        momondoTotAmt = totalOfflineFare.ToString();
                        xWriter.WriteStartElement("TotAmount");
                        xWriter.WriteString(totalOfflineFare.ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("RowTotAmount");
                        xWriter.WriteString(totalOfflineFare.ToString());
                        xWriter.WriteEndElement();
                    }

                    // The itinerary's airline code in both outputs is the carrier of its first
                    // outbound flight.
                    momondoAirlineCode = dtDepartFlight.Rows[0]["AirV"].ToString();

                    xWriter.WriteStartElement("AirlineCode");
                    xWriter.WriteString(dtDepartFlight.Rows[0]["AirV"].ToString());
                    xWriter.WriteEndElement();

                    // Each outbound flight is written both as a DepartPaxRow element and as a
                    // flight fragment for the variant; the flight, departure-sector and
                    // arrival-sector tables are read at the same position, so they must line up
                    // row for row.
                    string momondoDepSegmentStr = "";
                    depTravelTime = 0;
                    for (int pCnt = 0; pCnt < dtDepartFlight.Rows.Count; pCnt++)
                    {
                        xWriter.WriteStartElement("DepartPaxRow");
                        xWriter.WriteAttributeString("Id", pCnt.ToString());

                        xWriter.WriteStartElement("DepartAirlineCode");
                        xWriter.WriteString(dtDepartFlight.Rows[pCnt]["AirV"].ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("DepartDepCityCode");
                        xWriter.WriteString(dtDepDepartSector.Rows[pCnt]["AirpCode"].ToString());
                        xWriter.WriteEndElement();

                        // Sector Date text is parsed as a DateTimeOffset and written twice: as
                        // weekday, day, month name and year in the master file, and as yyyy-MM-dd
                        // in the flight fragment.
                        DateTimeOffset depDateStr = DateTimeOffset.Parse(dtDepDepartSector.Rows[pCnt]["Date"].ToString());

                        xWriter.WriteStartElement("DepartDepTime");
                        xWriter.WriteString(dtDepDepartSector.Rows[pCnt]["Time"].ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("DepartDepDate");
                        xWriter.WriteString(depDateStr.ToString("ddd, dd MMM yyyy"));
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("DepartDepFlightno");
                        xWriter.WriteString(dtDepartFlight.Rows[pCnt]["FltNum"].ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("DepartArrCityCode");
                        xWriter.WriteString(dtDepArriveSector.Rows[pCnt]["AirpCode"].ToString());
                        xWriter.WriteEndElement();

                        DateTimeOffset arrDateStr = DateTimeOffset.Parse(dtDepArriveSector.Rows[pCnt]["Date"].ToString());

                        xWriter.WriteStartElement("DepartArrTime");
                        xWriter.WriteString(dtDepArriveSector.Rows[pCnt]["Time"].ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("DepartArrDate");
                        xWriter.WriteString(arrDateStr.ToString("ddd, dd MMM yyyy"));
                        xWriter.WriteEndElement();

                        // Terminal columns exist only when the response carried terminal data;
                        // when the column is absent an empty element keeps the layout the same.
                        if (dtDepDepartSector.Columns.Contains("Terminal"))
                        {
                            xWriter.WriteStartElement("OriginTerminal");
                            xWriter.WriteString(dtDepDepartSector.Rows[pCnt]["Terminal"].ToString());
                            xWriter.WriteEndElement();
                        }
                        else
                        {
                            xWriter.WriteStartElement("OriginTerminal");
                            xWriter.WriteEndElement();
                        }
                        if (dtDepArriveSector.Columns.Contains("Terminal"))
                        {
                            xWriter.WriteStartElement("DestinationTerminal");
                            xWriter.WriteString(dtDepArriveSector.Rows[pCnt]["Terminal"].ToString());
                            xWriter.WriteEndElement();
                        }
                        else
                        {
                            xWriter.WriteStartElement("DestinationTerminal");
                            xWriter.WriteEndElement();
                        }

                        xWriter.WriteStartElement("TravelTime");
                        xWriter.WriteString(dtDepartFlight.Rows[pCnt]["ElapsedTime"].ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("Equipment");
                        xWriter.WriteString(dtDepartFlight.Rows[pCnt]["EquipType"].ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteEndElement();

                        // depSpan is rebuilt from the same rows as before the markup lookup, so
                        // the duration written after this loop equals the travel time used for
                        // pricing.
                        if (pCnt == 0)
                        {
                            depSpan = TimeSpan.Parse(dtDepartFlight.Rows[pCnt]["ElapsedTime"].ToString());
                        }
                        else
                        {
                            depSpan += TimeSpan.Parse(dtDepartFlight.Rows[pCnt]["ElapsedTime"].ToString());
                        }

                        // Operating and marketing carrier are both taken from AirV, the cabin is
                        // the code chosen in GetMaster_tp, and baggage, fare code and
                        // technical-stop elements are written empty.
                        momondoDepSegmentStr += "<flight><operatingCarrier>" + dtDepartFlight.Rows[pCnt]["AirV"].ToString() + "</operatingCarrier><marketingCarrier>" + dtDepartFlight.Rows[pCnt]["AirV"].ToString() + "</marketingCarrier><number>" + dtDepartFlight.Rows[pCnt]["FltNum"].ToString() + "</number><departure>" + dtDepDepartSector.Rows[pCnt]["AirpCode"].ToString() + "</departure><departureDate>" + depDateStr.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dtDepDepartSector.Rows[pCnt]["Time"].ToString() + "</departureTime><arrival>" + dtDepArriveSector.Rows[pCnt]["AirpCode"].ToString() + "</arrival><arrivalDate>" + arrDateStr.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dtDepArriveSector.Rows[pCnt]["Time"].ToString() + "</arrivalTime><equipment>" + dtDepartFlight.Rows[pCnt]["EquipType"].ToString() + "</equipment><cabin>" + cabinCode + "</cabin><baggage></baggage><handbags></handbags> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight>";
                    }

                    xWriter.WriteStartElement("DepartDuration");
                    // Duration text uses whole hours from TotalHours and the Minutes component, so
                    // 4:15 becomes 4h 15m and 26:30 becomes 26h 30m.
                    xWriter.WriteString(Math.Floor(depSpan.TotalHours).ToString() + "h " + depSpan.Minutes.ToString() + "m");
                    xWriter.WriteEndElement();

                    string momondoRetSegmentStr = "";
                    retTravelTime = 0;
                    // Same handling for the inbound leg; with no return rows nothing is written
                    // and momondoRetSegmentStr stays empty, which later decides whether the
                    // variant gets a second segment element.
                    for (int pCnt = 0; pCnt < dtReturnFlight.Rows.Count; pCnt++)
                    {
                        xWriter.WriteStartElement("ReturnPaxRow");
                        xWriter.WriteAttributeString("Id", pCnt.ToString());

                        xWriter.WriteStartElement("ReturnAirlineCode");
                        xWriter.WriteString(dtReturnFlight.Rows[pCnt]["AirV"].ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("ReturnDepCityCode");
                        xWriter.WriteString(dtRetDepartSector.Rows[pCnt]["AirpCode"].ToString());
                        xWriter.WriteEndElement();

                        DateTimeOffset depDateStr = DateTimeOffset.Parse(dtRetDepartSector.Rows[pCnt]["Date"].ToString());

                        xWriter.WriteStartElement("ReturnDepTime");
                        xWriter.WriteString(dtRetDepartSector.Rows[pCnt]["Time"].ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("ReturnDepDate");
                        xWriter.WriteString(depDateStr.ToString("ddd, dd MMM yyyy"));
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("ReturnDepFlightno");
                        xWriter.WriteString(dtReturnFlight.Rows[pCnt]["FltNum"].ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("ReturnArrCityCode");
                        xWriter.WriteString(dtRetArriveSector.Rows[pCnt]["AirpCode"].ToString());
                        xWriter.WriteEndElement();

                        DateTimeOffset arrDateStr = DateTimeOffset.Parse(dtRetArriveSector.Rows[pCnt]["Date"].ToString());

                        xWriter.WriteStartElement("ReturnArrTime");
                        xWriter.WriteString(dtRetArriveSector.Rows[pCnt]["Time"].ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("ReturnArrDate");
                        xWriter.WriteString(arrDateStr.ToString("ddd, dd MMM yyyy"));
                        xWriter.WriteEndElement();

                        if (dtRetDepartSector.Columns.Contains("Terminal"))
                        {
                            xWriter.WriteStartElement("OriginTerminal");
                            xWriter.WriteString(dtRetDepartSector.Rows[pCnt]["Terminal"].ToString());
                            xWriter.WriteEndElement();
                        }
                        else
                        {
                            xWriter.WriteStartElement("OriginTerminal");
                            xWriter.WriteEndElement();
                        }
                        if (dtRetArriveSector.Columns.Contains("Terminal"))
                        {
                            xWriter.WriteStartElement("DestinationTerminal");
                            xWriter.WriteString(dtRetArriveSector.Rows[pCnt]["Terminal"].ToString());
                            xWriter.WriteEndElement();
                        }
                        else
                        {
                            xWriter.WriteStartElement("DestinationTerminal");
                            xWriter.WriteEndElement();
                        }

                        xWriter.WriteStartElement("TravelTime");
                        xWriter.WriteString(dtReturnFlight.Rows[pCnt]["ElapsedTime"].ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteStartElement("Equipment");
                        xWriter.WriteString(dtReturnFlight.Rows[pCnt]["EquipType"].ToString());
                        xWriter.WriteEndElement();

                        xWriter.WriteEndElement();

                        if (pCnt == 0)
                        {
                            retSpan = TimeSpan.Parse(dtReturnFlight.Rows[pCnt]["ElapsedTime"].ToString());
                        }
                        else
                        {
                            retSpan += TimeSpan.Parse(dtReturnFlight.Rows[pCnt]["ElapsedTime"].ToString());
                        }
                        momondoRetSegmentStr += "<flight><operatingCarrier>" + dtReturnFlight.Rows[pCnt]["AirV"].ToString() + "</operatingCarrier><marketingCarrier>" + dtReturnFlight.Rows[pCnt]["AirV"].ToString() + "</marketingCarrier><number>" + dtReturnFlight.Rows[pCnt]["FltNum"].ToString() + "</number><departure>" + dtRetDepartSector.Rows[pCnt]["AirpCode"].ToString() + "</departure><departureDate>" + depDateStr.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dtRetDepartSector.Rows[pCnt]["Time"].ToString() + "</departureTime><arrival>" + dtRetArriveSector.Rows[pCnt]["AirpCode"].ToString() + "</arrival><arrivalDate>" + arrDateStr.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dtRetArriveSector.Rows[pCnt]["Time"].ToString() + "</arrivalTime><equipment>" + dtReturnFlight.Rows[pCnt]["EquipType"].ToString() + "</equipment><cabin>" + cabinCode + "</cabin><baggage></baggage><handbags></handbags> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight>";
                    }

                    // ReturnDuration is written only when there are return rows, whereas
                    // DepartDuration is always written.
                    if (dtReturnFlight.Rows.Count > 0)
                    {
                        xWriter.WriteStartElement("ReturnDuration");
                        xWriter.WriteString(Math.Floor(retSpan.TotalHours).ToString() + "h " + retSpan.Minutes.ToString() + "m");
                        xWriter.WriteEndElement();
                    }
                    int totSegCount = dtReturnFlight.Rows.Count;

                    // MiscDetails repeats each flight with its Sector_Id as key, the response's
                    // Date and Time text joined without a separator, seat count, booking class,
                    // airports, carrier and flight number; the remaining elements are written
                    // empty.
                    xWriter.WriteComment("Misc Details");
                    xWriter.WriteStartElement("MiscDetails");
                    for (int miscCnt = 0; miscCnt < dtDepartFlight.Rows.Count; miscCnt++)
                    {
                        xWriter.WriteStartElement("DepartMiscDetails");
                        xWriter.WriteAttributeString("Id", miscCnt.ToString());
                        xWriter.WriteStartElement("Key");
                        xWriter.WriteString(dtDepartFlight.Rows[miscCnt]["Sector_Id"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("Group");
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("DepartureTime");
                        xWriter.WriteString(dtDepDepartSector.Rows[miscCnt]["Date"].ToString() + dtDepDepartSector.Rows[miscCnt]["Time"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("ArrivalTime");
                        xWriter.WriteString(dtDepArriveSector.Rows[miscCnt]["Date"].ToString() + dtDepArriveSector.Rows[miscCnt]["Time"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("FlightTime");
                        xWriter.WriteString(dtDepartFlight.Rows[miscCnt]["ElapsedTime"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("Distance");
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("ETicketability");
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("Equipment");
                        xWriter.WriteString(dtDepartFlight.Rows[miscCnt]["EquipType"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("ChangeOfPlane");
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("ParticipantLevel");
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("OptionalServicesIndicator");
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("AvailabilitySource");
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("BookingCounts");
                        xWriter.WriteString(dtDepartFlight.Rows[miscCnt]["NoSeats"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("BookingCode");
                        xWriter.WriteString(dtDepartFlight.Rows[miscCnt]["Class"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("Origin");
                        xWriter.WriteString(dtDepDepartSector.Rows[miscCnt]["AirpCode"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("Destination");
                        xWriter.WriteString(dtDepArriveSector.Rows[miscCnt]["AirpCode"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("Carrier");
                        xWriter.WriteString(dtDepartFlight.Rows[miscCnt]["AirV"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("FlightNumber");
                        xWriter.WriteString(dtDepartFlight.Rows[miscCnt]["FltNum"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteEndElement();
                    }

                    // Same details for each inbound flight; for one-way searches no
                    // ReturnMiscDetails elements are written.
                    for (int miscCnt = 0; miscCnt < dtReturnFlight.Rows.Count; miscCnt++)
                    {
                        xWriter.WriteStartElement("ReturnMiscDetails");
                        xWriter.WriteAttributeString("Id", miscCnt.ToString());
                        xWriter.WriteStartElement("Key");
                        xWriter.WriteString(dtReturnFlight.Rows[miscCnt]["Sector_Id"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("Group");
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("DepartureTime");
                        xWriter.WriteString(dtRetDepartSector.Rows[miscCnt]["Date"].ToString() + dtRetDepartSector.Rows[miscCnt]["Time"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("ArrivalTime");
                        xWriter.WriteString(dtRetArriveSector.Rows[miscCnt]["Date"].ToString() + dtRetArriveSector.Rows[miscCnt]["Time"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("FlightTime");
                        xWriter.WriteString(dtReturnFlight.Rows[miscCnt]["ElapsedTime"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("Distance");
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("ETicketability");
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("Equipment");
                        xWriter.WriteString(dtReturnFlight.Rows[miscCnt]["EquipType"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("ChangeOfPlane");
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("ParticipantLevel");
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("OptionalServicesIndicator");
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("AvailabilitySource");
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("BookingCounts");
                        xWriter.WriteString(dtReturnFlight.Rows[miscCnt]["NoSeats"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("BookingCode");
                        xWriter.WriteString(dtReturnFlight.Rows[miscCnt]["Class"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("Origin");
                        xWriter.WriteString(dtRetDepartSector.Rows[miscCnt]["AirpCode"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("Destination");
                        xWriter.WriteString(dtRetArriveSector.Rows[miscCnt]["AirpCode"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("Carrier");
                        xWriter.WriteString(dtReturnFlight.Rows[miscCnt]["AirV"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteStartElement("FlightNumber");
                        xWriter.WriteString(dtReturnFlight.Rows[miscCnt]["FltNum"].ToString());
                        xWriter.WriteEndElement();
                        xWriter.WriteEndElement();
                    }

                    // FareRuleKey and FareInfoRef are written empty, and FareType comes from this
                    // itinerary's row.
                    xWriter.WriteStartElement("FareRuleKey");
                    xWriter.WriteEndElement();
                    xWriter.WriteStartElement("FareInfoRef");
                    xWriter.WriteEndElement();

                    xWriter.WriteStartElement("FareType");
                    xWriter.WriteString(dtItinerary.Rows[0]["FareType"].ToString());
                    xWriter.WriteEndElement();

                    // The first call closes MiscDetails and the second closes ItineraryDetails, in
                    // that order.
                    xWriter.WriteEndElement();
                    xWriter.WriteEndElement();

                    // Appends this itinerary's variant only after its ItineraryDetails element is
                    // complete, using the price, airline code and index computed in this pass.
                    createJetRadarMasterXml(momondoDepSegmentStr, momondoRetSegmentStr, momondoTotAmt, momondoAirlineCode, indexIdStr, marketingMediaMasterXmlGet, arrivalCode);
                }
                // Closes MasterDetails and the document; Close flushes and releases the file
                // before the result string is copied out.
                xWriter.WriteEndElement();
                xWriter.WriteEndDocument();
                xWriter.Close();

                // The out value is the concatenated variant fragments, not the contents of the
                // file just written.
                momondoFinalMaster = momondoMasterXmlStr;

            }
            // Abandons the session after a successful build, which also drops the airline table
            // GetMaster_tp may have stored there; the catch path does not reach this line.
            System.Web.HttpContext.Current.Session.Abandon();
            return true;
        }
        catch (Exception exLoop)
        {
            // Closing releases the file handle; whatever the writer had produced before the
            // exception remains in the file.
            if (xWriter != null)
            {
                xWriter.Close();
            }
            // The log entry starts with the userHit text so the failing search can be matched to
            // its request.
            exceptionHandler.WriteApplicationError(userHitStr + "\n" + exLoop.StackTrace);
            momondoFinalMaster = "";
            return false;
        }
    }

    /// <summary>
    /// It filters data from dataset usng query on base of itineraryId(AirPriceSolId/itineraryId)
    /// </summary>
    /// <param name="AirPriceSolId">string AirPriceSolId</param>
    private bool BindFlightDetails(string AirPriceSolId)
    {
        // Narrows every table of the parsed response to one itinerary and stores the results in
        // fields read by getMasterAirDetails; any exception is logged and reported as false so the
        // caller skips that itinerary.
        int airPriceSolId;
        try
        {
            // A non-numeric itinerary id throws here, and the itinerary is skipped.
            airPriceSolId = int.Parse(AirPriceSolId);
            // CopyToDataTable throws when the filtered sequence is empty, so each required table,
            // including FareBasiCode, must have at least one row for this id or the whole binding
            // fails.
            dtItinerary = dataset.Tables["Itinerary"].AsEnumerable().Where(r => r.Field<int>("Itinerary_Id") == airPriceSolId).CopyToDataTable();

            // Outbound flights are Sector rows whose Sectors_Id equals the itinerary id and whose
            // isReturn text is exactly false; any other spelling, such as False, matches neither
            // leg.
            dtDepartFlight = dataset.Tables["Sector"].AsEnumerable().Where(r => r.Field<int>("Sectors_Id") == airPriceSolId && r.Field<string>("isReturn") == "false").CopyToDataTable();
            // Departure and Arrival rows are kept when their Sector_Id matches any outbound flight
            // row; the results keep the order of the Departure and Arrival tables, which the
            // caller indexes alongside the flight rows.
            dtDepDepartSector = dataset.Tables["Departure"].AsEnumerable().Where(dep => dtDepartFlight.AsEnumerable().Any(f => f.Field<int?>("Sector_Id") == dep.Field<int?>("Sector_Id"))).CopyToDataTable();
            dtDepArriveSector = dataset.Tables["Arrival"].AsEnumerable().Where(dep => dtDepartFlight.AsEnumerable().Any(f => f.Field<int?>("Sector_Id") == dep.Field<int?>("Sector_Id"))).CopyToDataTable();

            dtAdult = dataset.Tables["Adult"].AsEnumerable().Where(r => r.Field<int>("Itinerary_Id") == airPriceSolId).CopyToDataTable();
            // Child and infant tables are filtered only when requested; otherwise the fields keep
            // their previous contents.
            if (chdCount != 0)
            {
                dtChild = dataset.Tables["Child"].AsEnumerable().Where(r => r.Field<int>("Itinerary_Id") == airPriceSolId).CopyToDataTable();
            }
            if (infCount != 0)
            {
                dtInfant = dataset.Tables["Infant"].AsEnumerable().Where(r => r.Field<int>("Itinerary_Id") == airPriceSolId).CopyToDataTable();
            }
            // Return tables are refreshed only for journey type R, so for other types
            // dtReturnFlight keeps its earlier contents, an empty table on first use.
            if (jType == "R")
            {
                dtReturnFlight = dataset.Tables["Sector"].AsEnumerable().Where(r => r.Field<int>("Sectors_Id") == airPriceSolId && r.Field<string>("isReturn") == "true").CopyToDataTable();
                dtRetDepartSector = dataset.Tables["Departure"].AsEnumerable().Where(dep => dtReturnFlight.AsEnumerable().Any(f => f.Field<int?>("Sector_Id") == dep.Field<int?>("Sector_Id"))).CopyToDataTable();
                dtRetArriveSector = dataset.Tables["Arrival"].AsEnumerable().Where(dep => dtReturnFlight.AsEnumerable().Any(f => f.Field<int?>("Sector_Id") == dep.Field<int?>("Sector_Id"))).CopyToDataTable();
            }
            dtNewFareRuleKeyInfo = dataset.Tables["FareBasiCode"].AsEnumerable().Where(r => r.Field<int>("FareBasisCodes_Id") == airPriceSolId).CopyToDataTable();
            return true;
        }
        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
            return false;
        }
    }

    /// <summary>
    ///  It creates master Xml
    /// </summary>
    /// <param name="momondoDepSegmentStr">string momondoDepSegmentStr</param>
    /// <param name="momondoRetSegmentStr">string momondoRetSegmentStr</param>
    /// <param name="momondoTotAmt">string momondoTotAmt</param>
    /// <param name="momondoAirlineCode">string momondoAirlineCode</param>
    /// <param name="indexId">string indexId</param>
    /// <param name="marketingMediaXmlfunc">string marketingMediaXmlfunc</param>
    /// <param name="arrivalCode">string arrivalCode</param>
    private void createJetRadarMasterXml(string momondoDepSegmentStr, string momondoRetSegmentStr, string momondoTotAmt, string momondoAirlineCode, string indexId, string marketingMediaXmlfunc, string arrivalCode)
    {
        // Builds one variant fragment for the itinerary and appends it to momondoMasterXmlStr; the
        // fee string is recomputed into feeStr first.
        feeStr = "";
        landingUrlStr = "";
        encryptUrlStr = "";
        // getFeesString appends to feeStr, which was cleared just above, so it holds only the fees
        // for this itinerary's price.
        feeStr = getFeesString(momondoTotAmt);

        // The query text joins websiteId, userHit, indexId, cabinClass and desCode, e.g.
        // websiteId=12&userHit=...&indexId=tp_5&cabinClass=Y&desCode=LHR, and is encrypted before
        // being appended to the configured landing URL.
        encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinCode + "&desCode=" + arrivalCode);
        landingUrlStr = landingUrl + encryptUrlStr;

        // Marketing media IM adds an img element from the companyLogo setting; every other value
        // gets the same variant without it.
        if (marketingMediaXmlfunc == "IM")
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<variant><img>" + System.Configuration.ConfigurationManager.AppSettings["companyLogo"].ToString() + "</img><price>" + momondoTotAmt + "</price><currency>" + currencyCode + "</currency><url>" + landingUrlStr + "</url><seats></seats><isCharter>false</isCharter><commission>0</commission><segment>" + momondoDepSegmentStr + "</segment>";
        }
        else
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<variant><price>" + momondoTotAmt + "</price><currency>" + currencyCode + "</currency><url>" + landingUrlStr + "</url><seats></seats><isCharter>false</isCharter><commission>0</commission><segment>" + momondoDepSegmentStr + "</segment>";
        }
        // A non-empty return segment string adds a second segment element before the variant
        // closes; otherwise the variant closes right after the outbound segment.
        if (momondoRetSegmentStr != "")
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<segment>" + momondoRetSegmentStr + "</segment></variant>";
        }
        else
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "</variant>";
        }
    }

    /// <summary>
    /// It Makes Fee string depending on the totalamont(Fare Amount.
    /// </summary>
    /// <param name="momondoTotAmt">string momondoTotAmt</param>
    /// <returns>string FeeString.</returns>
    private string getFeesString(string momondoTotAmt)
    {
        // cardType is a comma-separated list of name-percentage pairs; each pair yields one fee
        // element appended to feeStr.
        string[] cardTypeArray = System.Configuration.ConfigurationManager.AppSettings["cardType"].ToString().Split(',');
        foreach (string cardType in cardTypeArray)
        {
            string[] cardArray = cardType.Split('-');
            // The fee is the percentage of the total rounded to two places, so an entry CardA-2.5
            // with a total of 400 gives 10.00. A pair without a hyphen or with a non-numeric
            // percentage throws.
            string feeAmnt = Math.Round((((decimal.Parse(cardArray[1])) / 100) * (decimal.Parse(momondoTotAmt))), 2).ToString();
            // Fees above cardMaxCharge are replaced by that setting's text, so a 10.00 fee with a
            // cap of 8 writes 8.
            if (decimal.Parse(feeAmnt) <= decimal.Parse(System.Configuration.ConfigurationManager.AppSettings["cardMaxCharge"].ToString()))
            {
                feeStr = feeStr + "<fee><paymentName>" + cardArray[0]
                         + "</paymentName><amount>" + feeAmnt
                         + "</amount></fee>";
            }
            else
            {
                feeStr = feeStr + "<fee><paymentName>" + cardArray[0]
                + "</paymentName><amount>" + System.Configuration.ConfigurationManager.AppSettings["cardMaxCharge"].ToString()
                + "</amount></fee>";
            }
        }
        // Returns the same text now held in feeStr, one fee element per configured card type.
        return feeStr;
    }
}
