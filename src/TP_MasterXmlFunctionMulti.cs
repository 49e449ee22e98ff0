/*
 * Runs a low-fare air search through the Travelport Universal API and turns the response into two
 * results: an indented MasterDetails XML file in xmlPath, and a string of <variant> fragments that
 * is returned to the caller. GetMaster_tp stores the search in instance fields, then either sends
 * the request or reuses a cached response file, and hands off to getMasterAirDetails. That method
 * loads the response into a DataSet and calls BindFlightDetails once per pricing solution to
 * narrow the shared DataTable fields to that solution. It then writes an ItineraryDetails element
 * and adds a variant through createJetRadarMasterXml. GetAirlineResponse builds variants from
 * offline airline rows instead, using the carrier list GetMaster_tp keeps in the session. All
 * steps pass data through instance fields, so an instance should serve one search at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.XPath;


using System.Data.OleDb;
using System.Data;

using System.Text.RegularExpressions;

using System.Globalization;
using Travelport.UniversalApi.Connection.CSharp;

public class TP_MasterXmlFunctionMulti
{
    ExceptionHandler exceptionHandler = new ExceptionHandler();
    TravelPortCompressResult TravelCompress = new TravelPortCompressResult();
    CommonFunction commonFunction = new CommonFunction();

    private string xmlPath;
    private string Arr, Depart;
    private string depDate, retDate, jType, classCode, cabinClassCode, Adt, Chd, Inf;
    private string momondoTotAmt;
    private string momondoAirlineCode;
    private string momondoFinalMaster;
    private string feeStr;
    private string currencyCode;
    private string momondoMasterXmlStr;
    private string landingUrl;
    private string landingUrlStr;
    private string landingWebsiteId;
    private string encryptUrlStr;
    private string userHitStr;
    /// <summary>
    /// Total flight minutes of the current itinerary. It is summed twice per solution: once from
    /// the FlightDetails rows for the markup duration, and once from the segment rows for the
    /// DepartDuration element.
    /// </summary>
    private int depTravelTime;
    private int retTravelTime;
    /// <summary>
    /// Sends request documents to the endpoint whose URI the constructor sets from the tpUrl
    /// setting.
    /// </summary>
    private Connection tpConnection = new Connection();

    /// <summary>
    /// Cabin name handed to the search request builder; GetMaster_tp sets it from the cabin letter
    /// and GetAirlineResponse sets it from each offline row.
    /// </summary>
    private string cabinClassStr = "";

    /// <summary>
    /// Replaced on every getMasterAirDetails call. The dt* fields below point at its tables, and
    /// the dtNew*, dtDepartFlight* and *Clone fields hold per-solution copies that
    /// BindFlightDetails rebuilds for each pricing solution.
    /// </summary>
    private DataSet dataset = new DataSet();
    DataTable dt = new DataTable();
    DataTable dtAirPricingSolution = new DataTable();
    DataTable dtJourney = new DataTable();
    DataTable dtFareInfo = new DataTable();
    DataTable dtAirSegment = new DataTable();
    DataTable dtFlightDetails = new DataTable();
    DataTable dtFlightDetailsRef = new DataTable();
    DataTable dtAirPriceInfo = new DataTable();
    DataTable dtAirSegmentRef = new DataTable();
    DataTable dtNewJouney = new DataTable();
    DataTable dtNewAirSegmentRef = new DataTable();
    DataTable dtNewAirSeg = new DataTable();
    /// <summary>
    /// Despite the name, this table receives every segment of the current pricing solution,
    /// outbound and return, sorted by departure time; the Group column tells the journeys apart.
    /// </summary>
    DataTable dtDepartFlight = new DataTable();
    DataTable dtReturnFlight = new DataTable();
    DataTable dtFareInfoRef = new DataTable();
    DataTable dtFareRuleKey = new DataTable();
    DataTable dtNewFareInfoRef = new DataTable();
    DataTable dtNewAirPrice = new DataTable();
    DataTable dtNewFareRuleKeyInfo = new DataTable();
    DataTable dtBookingCodeInfo = new DataTable();
    DataTable dtConnection = new DataTable();
    DataTable dtPricingSolutionClone = new DataTable();
    DataTable dtBookingInfo = new DataTable();
    DataTable dtBookingInfoClone = new DataTable();
    DataTable dtTaxInfo = new DataTable();
    /// <summary>
    /// Stays at its initial value; no method here assigns it.
    /// </summary>
    string miscCharges = "0.00";
    private string departCode;
    private string arrivalCode;

    private string departDt;
    private string websiteId;
    private string returnDt;
    private string countryStr;

    private string cabinCode;
    private int rowCount;
    /// <summary>
    /// Per-passenger offline fares. ConvertOffline_Online fills them by ref in the search path, and
    /// GetAirlineResponse reads them from offline rows; they are multiplied by passenger counts to
    /// give offline totals.
    /// </summary>
    private decimal adtOfflineFare, chdOfflineFare, infOfflineFare;

    private string indexIdStr;
    /// <summary>
    /// Base plus tax per passenger type for the current solution, passed to the markup lookup.
    /// </summary>
    private decimal adtTotFare, chdTotFare, infTotFare;

    DataTable dtDepartFlight_Segment = new DataTable();
    DataTable dtReturnFlight_Segment = new DataTable();

    string flightBookingRes = "";
    private DataSet dsMasterAirDetails = new DataSet();
    Core.Common.Encrypt encrypt = new Core.Common.Encrypt();

    /// <summary>
    /// Empty for a normal search and "_OFF" in permitted-carrier mode. It is appended to every
    /// request, response and output file name so the two modes never share files, and it also
    /// selects the db_2000-range index ids.
    /// </summary>
    string xmlNameSuffix = "";
    Markup_Function markup_function = new Markup_Function();

    /// <summary>
    /// Read once when the instance is created; the constructor turns it into the connection URI.
    /// </summary>
    string tpUri = ConfigurationManager.AppSettings["tpUrl"];
    string gdsProvider = "1P";
    string targetBranch = "TARGET_BRANCH_PLACEHOLDER";
    CheckOffline_OnlineFare offlineToOnline = new CheckOffline_OnlineFare();
    /// <summary>
    /// True while the current itinerary is priced from the search response. It becomes false only
    /// when the offline comparison returns false, and it switches back to true if the offline total
    /// is higher than the online total with markup.
    /// </summary>
    bool isOnlineFare = true;

    /// <summary>
    /// Per-passenger markups written by ref by getTotalMarkupWithMarkupType. GetAirlineResponse
    /// sets them to zero before it uses them.
    /// </summary>
    decimal adtMarkup, chdMarkup, infMarkup;
    decimal totalMarkup;
    int adtCount, chdCount, infCount;

    DataTable dtPassengerType = new DataTable();

    /// <summary>
    /// Fixes the thread culture to en-GB so decimal parsing, Convert.ToDateTime and the "ddd, dd
    /// MMM yyyy" output all use that culture's rules. The constructor also points the connection at
    /// the configured URI; new Uri throws if the tpUrl setting is missing.
    /// </summary>
    public TP_MasterXmlFunctionMulti()
    {
        Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
        var culture = new CultureInfo("en-GB");
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
        tpConnection.Uri = new Uri(tpUri);
    }

    /// <summary>
    /// Entry point for a search. It copies the criteria into fields, picks the cabin, and
    /// optionally loads the permitted carrier list. It then sends the request (up to two attempts)
    /// or parses a cached response file, and returns the variant string, a faultError fragment, a
    /// fault text, or null. The null case arises when permitted-carrier mode finds no airlines and
    /// there is no cached file.
    /// </summary>
    public string GetMaster_tp(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode,
                                                                string cabinClass, int AdtCount, int ChdCount, int Infcount,
                                                                string journeyType, string xmlPath, string userHit, string marketingMedia, string accountNo, string currency, Hashtable hashSearchDetails, bool? isonlyPermittedCarrier = null)
    {
        departCode = DepartCode;
        arrivalCode = ArrivalCode;
        websiteId = accountNo;
        departDt = DepartDate;
        adtCount = AdtCount;
        chdCount = ChdCount;
        infCount = Infcount;
        returnDt = ReturnDate;
        cabinClassCode = cabinClass;
        // The landing URL and websiteId pair are kept for createJetRadarMasterXml, which appends
        // an encrypted query string to the URL for each variant.
        landingUrl = System.Configuration.ConfigurationManager.AppSettings["landingUrl"].ToString();
        landingWebsiteId = "websiteId=" + accountNo;
        userHitStr = userHit;
        currencyCode = currency;

        // Maps the requested class to a cabin name for the request and a one-letter cabin code for
        // markup and offline lookups. For example, "C" gives Business/J, and any value that is not
        // C, Y or F falls to PremiumEconomy/P.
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

        List<string> listAirlineCode = null;
        List<string> listAirlineCarrier = null;
        // Permitted-carrier mode applies only when the flag is explicitly true. It switches file
        // names to the "_OFF" suffix and limits the search to the airlines found for this route,
        // date, cabin and account.
        if (isonlyPermittedCarrier != null && ((bool)isonlyPermittedCarrier))
        {
            xmlNameSuffix = "_OFF";
            listAirlineCode = offlineToOnline.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, accountNo);

            Hashtable htListOfAirlines = new Hashtable();
            if (!object.Equals(listAirlineCode, null))
            {
                for (int i = 0; i < listAirlineCode.Count(); i++)
                {
                    htListOfAirlines.Add(i, listAirlineCode[i]);
                }
                // The list is stored as a Hashtable keyed 0..n-1 under the "airine" session key,
                // which GetAirlineResponse reads back. It is stored only when a list was returned.
                HttpContext.Current.Session["airine"] = htListOfAirlines;
            }
        }

        // Carrier codes configured for the account are fetched in every mode and passed to the
        // request builder with the permitted list.
        listAirlineCarrier = offlineToOnline.FindListOfAirlinesCode(accountNo);

        bool file_Exists = false;
        // A saved response for the same journey type and mode acts as a cache. For example,
        // journeyType "R" in permitted-carrier mode checks "01_1P_LowFareSearchReq_RW_res_OFF.xml"
        // in xmlPath.
        if (File.Exists(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml"))
        {
            file_Exists = true;
        }

        if (object.Equals(isonlyPermittedCarrier, null) || !object.Equals(listAirlineCode, null))
        {
            if (!file_Exists)
            {
                // At most two attempts. A null response or a SOAP fault on the first attempt
                // continues to the second. After the second, the loop ends with that attempt's
                // message left in flightBookingRes. A successful response breaks out after one
                // pass.
                for (int i = 0; i < 2; i++)
                {
                    TravelCompress.SearchLowFare_MultiSearch(DepartDate, ReturnDate, DepartCode, ArrivalCode, cabinClassStr, AdtCount, ChdCount, Infcount, journeyType, xmlPath, listAirlineCode, listAirlineCarrier, xmlNameSuffix, currency, hashSearchDetails);
                    XmlDocument reqDoc = new XmlDocument();
                    // The request sent is whatever the W_Rq file in xmlPath holds when it is read,
                    // right after SearchLowFare_MultiSearch runs with the same journey type and
                    // suffix.
                    reqDoc.Load(xmlPath + "/01_1P_LowFareSearchReq_" + journeyType + "W_Rq" + xmlNameSuffix + ".xml");

                    XmlDocument responseDoc = tpConnection.SendRequest(reqDoc);

                    if (object.Equals(responseDoc, null))
                    {
                        // Unlike the other error results, this one is wrapped in a MasterDetails
                        // root.
                        flightBookingRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
                        if (i == 0)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // A SOAP fault is saved to the response file name and read back, and the
                        // text of its faultstring element becomes the result instead of a
                        // faultError fragment.
                        if (responseDoc.InnerXml.ToString().Contains("<faultcode>"))
                        {
                            responseDoc.Save(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                            XmlDocument doc = new XmlDocument();
                            doc.Load(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                            XmlNode nd = doc.SelectSingleNode("//faultstring");
                            flightBookingRes = nd.InnerText;

                            if (i == 0)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // The response must be saved first, because getMasterAirDetails reads
                            // it from this file name rather than from the in-memory document.
                            responseDoc.Save(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                            try
                            {
                                // momondoFinalMaster is a field passed as the out argument, so it
                                // holds the variant string that getMasterAirDetails built.
                                if (getMasterAirDetails(AdtCount.ToString(), ChdCount.ToString(), Infcount.ToString(), journeyType, xmlPath, out momondoFinalMaster, marketingMedia, accountNo))
                                {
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
                            catch (Exception e)
                            {
                                exceptionHandler.WriteApplicationError(e.StackTrace);
                                flightBookingRes = "<faultError>Server error!!</faultError>";
                            }
                            // Any non-fault response ends the retry loop, whether parsing
                            // succeeded or failed.
                            break;
                        }
                    }
                }
                // A live search always returns here, so the cached-file branch below runs only
                // when the search was skipped or a cached file already existed.
                return flightBookingRes;
            }
        }
        if (file_Exists)
        {
            // Cache path: the saved response is parsed exactly as a fresh one would be, with no
            // request sent.
            if (getMasterAirDetails(AdtCount.ToString(), ChdCount.ToString(), Infcount.ToString(), journeyType, xmlPath, out momondoFinalMaster, marketingMedia, accountNo))
            {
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
        else
        {
            flightBookingRes = null;
        }

        return flightBookingRes;
    }

    /// <summary>
    /// Parses the saved response into a DataSet and writes one ItineraryDetails element per
    /// AirPricingSolution to MasterAirDetails_TP{suffix}.xml. It appends a variant for each
    /// itinerary whose total exceeds 80. It returns true with the accumulated variant string, or
    /// false with an empty string after any exception. The writer is closed in both cases so the
    /// file is not left open.
    /// </summary>
    private Boolean getMasterAirDetails(string Adt, string Chd, string Inf, string jType, string xmlPath, out string momondoFinalMaster, string marketingMediaMasterXmlGet, string accountNo)
    {
        XmlTextWriter xw = null;
        try
        {
            dataset = new DataSet();
            momondoFinalMaster = "";
            // DataSet.ReadXml infers one table per element name and links children to parents
            // through generated integer <Parent>_Id columns. For example, Journey rows carry
            // AirPricingSolution_Id, and the Bind* methods join on these columns.
            dataset.ReadXml(xmlPath + "/01_1P_LowFareSearchReq_" + jType + "W_res" + xmlNameSuffix + ".xml");

            if (!object.Equals(dataset, null))
            {
                dtAirPricingSolution = dataset.Tables["AirPricingSolution"];
                dtJourney = dataset.Tables["Journey"];
                dtFareInfo = dataset.Tables["FareInfo"];
                dtAirSegment = dataset.Tables["AirSegment"];
                dtFlightDetails = dataset.Tables["FlightDetails"];
                dtFlightDetailsRef = dataset.Tables["FlightDetailsRef"];
                dtFareRuleKey = dataset.Tables["FareRuleKey"];
                dtBookingCodeInfo = dataset.Tables["BookingCodeInfo"];
                dtBookingInfo = dataset.Tables["BookingInfo"];
                dtAirSegmentRef = dataset.Tables["AirSegmentRef"];
                dtAirPriceInfo = dataset.Tables["AirPricingInfo"];
                dtFareInfoRef = dataset.Tables["FareInfoRef"];
                dtPassengerType = dataset.Tables["PassengerType"];
                dtConnection = dataset.Tables["Connection"];
                // The clone is still empty, so its price columns can be retyped to decimal. Rows
                // imported afterwards convert their stripped text to decimals, which lets the
                // totals be parsed and compared as numbers.
                dtPricingSolutionClone = dtAirPricingSolution.Clone();
                dtPricingSolutionClone.Columns["TotalPrice"].DataType = typeof(decimal);
                dtPricingSolutionClone.Columns["BasePrice"].DataType = typeof(decimal);
                dtPricingSolutionClone.Columns["Taxes"].DataType = typeof(decimal);

                foreach (DataRow dr in dtAirPricingSolution.Rows)
                {
                    // Price attributes carry a three-letter currency prefix; Remove(0, 3) keeps
                    // only the number, so "GBP512.30" becomes "512.30". This also rewrites the
                    // rows in the source DataSet.
                    string strTotalPrice = dr["TotalPrice"].ToString().Remove(0, 3);
                    string strBasePrice = dr["BasePrice"].ToString().Remove(0, 3);
                    string strTaxes = dr["Taxes"].ToString().Remove(0, 3);
                    dr["TotalPrice"] = strTotalPrice;
                    dr["BasePrice"] = strBasePrice;
                    dr["Taxes"] = strTaxes;
                    dtPricingSolutionClone.ImportRow(dr);
                }
                // From here on, dtAirPricingSolution is the decimal-typed copy, and its TotalPrice
                // is used for the itinerary totals.
                dtAirPricingSolution = dtPricingSolutionClone.DefaultView.ToTable();
                // Passing null as the encoding makes XmlTextWriter write UTF-8. The file is
                // overwritten on each call for the same path and suffix.
                xw = new XmlTextWriter(xmlPath + "/MasterAirDetails_TP" + xmlNameSuffix + ".xml", null);
                xw.Formatting = Formatting.Indented;
                xw.WriteStartDocument();
                xw.WriteStartElement("MasterDetails");

                // Keeps the text after the first '-' of the country lookup for the markup rules;
                // an empty lookup result becomes "0".
                countryStr = markup_function.getCountryName(arrivalCode);
                if (countryStr != "")
                {
                    countryStr = countryStr.Split('-')[1].ToString();
                }
                else
                {
                    countryStr = "0";
                }

                for (int i = 0; i < dtAirPricingSolution.Rows.Count; i++)
                {
                    // Per-itinerary state is reset here because these fields carry over between
                    // loop passes and into createJetRadarMasterXml.
                    isOnlineFare = true;
                    adtOfflineFare = new decimal();
                    chdOfflineFare = new decimal();
                    infOfflineFare = new decimal();

                    momondoTotAmt = "";
                    momondoAirlineCode = "";
                    indexIdStr = "";
                    decimal markup = new decimal();

                    string airpriceId = dtAirPricingSolution.Rows[i]["AirPricingSolution_Id"].ToString();
                    // Rebuilds every per-solution table (journeys, pricing infos, booking codes,
                    // segments, fare rule keys) for this solution id. The code that follows reads
                    // only those tables.
                    BindFlightDetails(airpriceId);

                    // Segments minus one, counted over every segment in dtDepartFlight, which
                    // includes return legs. A solution with no segments throws on Rows[0], and the
                    // outer catch ends the whole file with false.
                    int stopCount = dtDepartFlight.Rows.Count - 1;
                    string airlineCode = dtDepartFlight.Rows[0]["Carrier"].ToString();

                    // When the ShowOfflineFare setting is true, the offline fare store is checked
                    // for this route and carrier. It fills the three offline fares by ref and
                    // returns false when the offline fare should replace the online one.
                    if (bool.Parse(System.Configuration.ConfigurationManager.AppSettings["ShowOfflineFare"].ToString()))
                    {
                        string conn1 = "", conn2 = "0";
                        CheckOffline_OnlineFare offlineToOnline = new CheckOffline_OnlineFare();
                        isOnlineFare = offlineToOnline.ConvertOffline_Online(departCode, arrivalCode, departDt, cabinCode, airlineCode, stopCount, ref adtOfflineFare, ref chdOfflineFare, ref infOfflineFare, Adt, Chd, Inf, conn1, int.Parse(conn2.ToString()), accountNo, xmlPath: xmlPath);
                    }

                    // Keeps distinct rows over these three columns and drops every other column,
                    // so duplicate rule keys from several passenger types collapse into one row.
                    dtNewFareRuleKeyInfo = dtNewFareRuleKeyInfo.DefaultView.ToTable(true, "FareRuleKey_Text", "FareInfoRef", "FareType");

                    string bookingCode = dtDepartFlight.Rows[0]["BookingCode"].ToString();
                    // Builds the base-plus-tax total per passenger type. A row whose prices cannot
                    // be parsed is skipped silently, and its type's total keeps its earlier value.
                    for (int k = 0; k < dtNewAirPrice.Rows.Count; k++)
                    {
                        try
                        {
                            string passType = dtNewAirPrice.Rows[k]["PassengerType"].ToString();
                            decimal basePrice = decimal.Parse(dtNewAirPrice.Rows[k]["BasePrice"].ToString().Remove(0, 3));
                            decimal taxPrice = decimal.Parse(dtNewAirPrice.Rows[k]["Taxes"].ToString().Remove(0, 3));

                            if (passType == "ADT")
                            {
                                adtTotFare = basePrice + taxPrice;

                            }
                            else if (passType == "CNN")
                            {
                                chdTotFare = basePrice + taxPrice;
                            }
                            else if (passType == "INF")
                            {
                                infTotFare = basePrice + taxPrice;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    decimal depTime = new decimal();
                    decimal depHours = new decimal();
                    decimal depMinit = new decimal();
                    decimal retTime = new decimal();
                    decimal retHours = new decimal();
                    decimal retMinit = new decimal();

                    depTravelTime = 0;
                    // Converts total flight minutes into hours and minutes. For example, 135
                    // minutes gives 2.25, so 2 hours and round(0.25 × 60) = 15 minutes.
                    for (int j = 0; j < dtDepartFlight_Segment.Rows.Count; j++)
                    {
                        depTravelTime = depTravelTime + int.Parse(dtDepartFlight_Segment.Rows[j]["FlightTime"].ToString());
                    }
                    if (depTravelTime > 0)
                    {
                        double noOfDays = depTravelTime / 60.0;
                        depHours = decimal.Parse(Math.Truncate(noOfDays).ToString());
                        depMinit = Math.Round((decimal.Parse(noOfDays.ToString()) - depHours) * 60);
                    }
                    // Reset so the DepartDuration sum further down starts from zero.
                    depTravelTime = 0;
                    string bookingCodeRet = null;

                    retTravelTime = 0;
                    if (!object.Equals(dtReturnFlight, null))
                    {
                        for (int j = 0; j < dtReturnFlight.Rows.Count; j++)
                        {
                            retTravelTime = retTravelTime + int.Parse(dtReturnFlight.Rows[j]["FlightTime"].ToString());
                        }

                        if (!object.Equals(dtReturnFlight, null) && dtReturnFlight.Rows.Count > 0)
                        {
                            bookingCodeRet = dtReturnFlight.Rows[0]["BookingCode"].ToString();
                        }
                    }
                    if (retTravelTime > 0)
                    {
                        double noOfDays = retTravelTime / 60.0;
                        retHours = decimal.Parse(Math.Truncate(noOfDays).ToString());
                        retMinit = Math.Round((decimal.Parse(noOfDays.ToString()) - retHours) * 60);
                    }
                    retTravelTime = 0;

                    // Packs hours and minutes into a decimal of the form h.mm for the markup
                    // rules, so 2 h 15 m becomes 2.15, not 2.25. With no return rows, retTime is
                    // 0.00.
                    depTime = System.Convert.ToDecimal(depHours.ToString() + "." + depMinit.ToString("00"));
                    retTime = System.Convert.ToDecimal(retHours.ToString() + "." + retMinit.ToString("00"));
                    // Stop counts passed to the markup lookup: rows minus one, so an empty return
                    // table gives -1.
                    int depCount = dtDepartFlight.Rows.Count - 1;
                    int retCount = dtReturnFlight.Rows.Count - 1;

                    // Returns a total markup and fills the three per-passenger markups by ref. The
                    // fare type comes from the first fare-rule row, so at least one row is
                    // required; otherwise the exception ends the whole method with false.
                    totalMarkup = markup_function.getTotalMarkupWithMarkupType(departCode, arrivalCode, airlineCode, cabinCode, adtCount, chdCount, infCount, departDt, returnDt, depTime, retTime, ref adtMarkup, ref chdMarkup, ref infMarkup, websiteId, dtNewFareRuleKeyInfo.Rows[0]["fareType"].ToString(), countryStr, adtTotFare, chdTotFare, infTotFare, depCount, retCount, bookingCode, bookingCodeRet, null, "M");

                    decimal totalOfflineFare = 0;
                    if (!isOnlineFare)
                    {
                        totalOfflineFare = adtOfflineFare * adtCount;
                    }
                    // Per-passenger markups are multiplied by their counts. For example, 2 adults
                    // at 10 and 1 child at 5 give 25. Child and infant parts are added only when
                    // their count strings are not "0".
                    markup = adtMarkup * adtCount;

                    if (Chd != "0")
                    {
                        markup = markup + (chdMarkup * chdCount);
                        if (!isOnlineFare)
                        {
                            totalOfflineFare = totalOfflineFare + (chdOfflineFare * chdCount);
                        }
                    }
                    if (Inf != "0")
                    {
                        markup = markup + (infMarkup * infCount);
                        if (!isOnlineFare)
                        {
                            totalOfflineFare = totalOfflineFare + (infOfflineFare * infCount);
                        }
                    }

                    // Itinerary total is the solution TotalPrice plus the summed markup, so 500.00
                    // + 25 gives 525.00.
                    momondoTotAmt = ((decimal.Parse(dtAirPricingSolution.Rows[i]["TotalPrice"].ToString())) + markup).ToString();
                    string strTotAmount = ((decimal.Parse(dtAirPricingSolution.Rows[i]["TotalPrice"].ToString())) + markup).ToString();

                    // The offline fare is used only when it is not dearer. For example, an offline
                    // total of 600 against 525 online switches back to the online fare.
                    if (totalOfflineFare > decimal.Parse(momondoTotAmt))
                    {
                        isOnlineFare = true;
                    }

                    // Index prefixes record the pricing source. A normal online result for
                    // solution id 3 becomes "tp_3", an offline one becomes "db_1003", and any
                    // result in "_OFF" mode becomes "db_2003", even when it is priced online.
                    if (xmlNameSuffix.ToUpper().Trim() != "_OFF")
                    {
                        if (isOnlineFare)
                        {
                            indexIdStr = "tp_" + airpriceId;
                        }
                        else
                        {
                            indexIdStr = "db_" + (int.Parse(airpriceId) + 1000).ToString();
                        }
                    }
                    else
                    {
                        indexIdStr = "db_" + (int.Parse(airpriceId) + 2000).ToString();
                    }

                    xw.WriteStartElement("ItineraryDetails");
                    xw.WriteAttributeString("index", indexIdStr);

                    // Online pricing takes fares from the pricing-info rows, which are read by
                    // position: row 0 is the adult. The misc fee written for each passenger type
                    // is its markup.
                    if (isOnlineFare)
                    {
                        xw.WriteStartElement("AdtCount");
                        xw.WriteString(Adt);
                        xw.WriteEndElement();
                        xw.WriteStartElement("AdtBaseFare");
                        xw.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3));
                        xw.WriteEndElement();
                        xw.WriteStartElement("RowAdtBaseFare");
                        xw.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3));
                        xw.WriteEndElement();
                        xw.WriteStartElement("AdtTaxFees");
                        xw.WriteString(dtNewAirPrice.Rows[0]["Taxes"].ToString().Remove(0, 3));
                        xw.WriteEndElement();
                        xw.WriteStartElement("AdtMiscFees");
                        xw.WriteString(adtMarkup.ToString());
                        xw.WriteEndElement();
                        // The child fares are read from row 1, which relies on the pricing infos
                        // arriving in adult, child, infant order. Empty child elements are written
                        // when there are no children, so every itinerary has the same element set.
                        if (Chd != "0")
                        {
                            xw.WriteStartElement("ChdCount");
                            xw.WriteString(Chd);
                            xw.WriteEndElement();
                            xw.WriteStartElement("ChdBaseFare");
                            xw.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3));
                            xw.WriteEndElement();
                            xw.WriteStartElement("RowChdBaseFare");
                            xw.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3));
                            xw.WriteEndElement();
                            xw.WriteStartElement("ChdTaxFees");
                            xw.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3));
                            xw.WriteEndElement();
                            xw.WriteStartElement("ChdMiscFees");
                            xw.WriteString(chdMarkup.ToString());
                            xw.WriteEndElement();
                        }
                        else
                        {
                            xw.WriteStartElement("ChdCount");
                            xw.WriteEndElement();
                            xw.WriteStartElement("ChdBaseFare");
                            xw.WriteEndElement();
                            xw.WriteStartElement("ChdTaxFees");
                            xw.WriteEndElement();
                            xw.WriteStartElement("ChdMiscFees");
                            xw.WriteEndElement();
                        }
                        if (Inf != "0")
                        {
                            xw.WriteStartElement("InfCount");
                            xw.WriteString(Inf);
                            xw.WriteEndElement();
                            // The infant row is 2 when children are present and 1 otherwise,
                            // following the same positional order.
                            if (Chd != "0")
                            {
                                xw.WriteStartElement("InfBaseFare");
                                xw.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3));
                                xw.WriteEndElement();
                                xw.WriteStartElement("RowInfBaseFare");
                                xw.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3));
                                xw.WriteEndElement();
                                xw.WriteStartElement("InfTaxFees");
                                xw.WriteString(dtNewAirPrice.Rows[2]["Taxes"].ToString().Remove(0, 3));
                                xw.WriteEndElement();
                            }
                            else
                            {
                                xw.WriteStartElement("InfBaseFare");
                                xw.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3));
                                xw.WriteEndElement();
                                xw.WriteStartElement("RowInfBaseFare");
                                xw.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3));
                                xw.WriteEndElement();
                                xw.WriteStartElement("InfTaxFees");
                                xw.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3));
                                xw.WriteEndElement();
                            }
                            xw.WriteStartElement("InfMiscFees");
                            xw.WriteString(infMarkup.ToString());
                            xw.WriteEndElement();
                        }
                        else
                        {
                            xw.WriteStartElement("InfCount");
                            xw.WriteEndElement();
                            xw.WriteStartElement("InfBaseFare");
                            xw.WriteEndElement();
                            xw.WriteStartElement("InfTaxFees");
                            xw.WriteEndElement();
                            xw.WriteStartElement("InfMiscFees");
                            xw.WriteEndElement();
                        }
                        // Youth elements are always written empty, since youth fares are not
                        // priced here.
                        xw.WriteStartElement("YthCount");
                        xw.WriteEndElement();
                        xw.WriteStartElement("YthBaseFare");
                        xw.WriteEndElement();
                        xw.WriteStartElement("YthTaxFees");
                        xw.WriteEndElement();
                        xw.WriteStartElement("YthMiscFees");
                        xw.WriteEndElement();
                        // TotAmount includes markup; RowTotAmount is the search price without it.
                        xw.WriteStartElement("TotAmount");
                        xw.WriteString(strTotAmount);
                        xw.WriteEndElement();
                        xw.WriteStartElement("RowTotAmount");
                        xw.WriteString(dtAirPricingSolution.Rows[i]["TotalPrice"].ToString());
                        xw.WriteEndElement();
                    }
                    else
                    {
                        // Offline pricing writes the stored fares as base fares with zero tax and
                        // fees. The total is rebuilt without markup from fare × count per
                        // passenger type, for example 2 × 300 + 1 × 200 = 800.
                        xw.WriteStartElement("AdtCount");
                        xw.WriteString(Adt);
                        xw.WriteEndElement();
                        xw.WriteStartElement("AdtBaseFare");
                        xw.WriteString(adtOfflineFare.ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("RowAdtBaseFare");
                        xw.WriteString(adtOfflineFare.ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("AdtTaxFees");
                        xw.WriteString("0.00");
                        xw.WriteEndElement();
                        xw.WriteStartElement("AdtMiscFees");
                        xw.WriteString("0.00");
                        xw.WriteEndElement();

                        totalOfflineFare = adtOfflineFare * adtCount;
                        if (Chd != "0")
                        {
                            xw.WriteStartElement("ChdCount");
                            xw.WriteString(Chd);
                            xw.WriteEndElement();
                            xw.WriteStartElement("ChdBaseFare");
                            xw.WriteString(chdOfflineFare.ToString());
                            xw.WriteEndElement();
                            xw.WriteStartElement("RowChdBaseFare");
                            xw.WriteString(chdOfflineFare.ToString());
                            xw.WriteEndElement();
                            xw.WriteStartElement("ChdTaxFees");
                            xw.WriteString("0.00");
                            xw.WriteEndElement();
                            xw.WriteStartElement("ChdMiscFees");
                            xw.WriteString("0.00");
                            xw.WriteEndElement();

                            totalOfflineFare = totalOfflineFare + chdOfflineFare * chdCount;
                        }
                        else
                        {
                            xw.WriteStartElement("ChdCount");
                            xw.WriteEndElement();
                            xw.WriteStartElement("ChdBaseFare");
                            xw.WriteEndElement();
                            xw.WriteStartElement("ChdTaxFees");
                            xw.WriteEndElement();
                            xw.WriteStartElement("ChdMiscFees");
                            xw.WriteEndElement();
                        }
                        if (Inf != "0")
                        {
                            xw.WriteStartElement("InfCount");
                            xw.WriteString(Inf);
                            xw.WriteEndElement();
                            xw.WriteStartElement("InfBaseFare");
                            xw.WriteString(infOfflineFare.ToString());
                            xw.WriteEndElement();
                            xw.WriteStartElement("RowInfBaseFare");
                            xw.WriteString(infOfflineFare.ToString());
                            xw.WriteEndElement();
                            xw.WriteStartElement("InfTaxFees");
                            xw.WriteString("0.00");
                            xw.WriteEndElement();
                            xw.WriteStartElement("InfMiscFees");
                            xw.WriteString("0.00");
                            xw.WriteEndElement();

                            totalOfflineFare = totalOfflineFare + infOfflineFare * infCount;
                        }
                        else
                        {
                            xw.WriteStartElement("InfCount");
                            xw.WriteEndElement();
                            xw.WriteStartElement("InfBaseFare");
                            xw.WriteEndElement();
                            xw.WriteStartElement("InfTaxFees");
                            xw.WriteEndElement();
                            xw.WriteStartElement("InfMiscFees");
                            xw.WriteEndElement();
                        }

                        // The variant price for an offline fare is this unmarked-up total,
                        // replacing the online figure computed earlier.
                        momondoTotAmt = totalOfflineFare.ToString();
                        xw.WriteStartElement("TotAmount");
                        xw.WriteString(totalOfflineFare.ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("RowTotAmount");
                        xw.WriteString(totalOfflineFare.ToString());
                        xw.WriteEndElement();
                    }

                    // The first segment's carrier stands for the whole itinerary, in the file and
                    // in the variant.
                    momondoAirlineCode = dtDepartFlight.Rows[0]["Carrier"].ToString();
                    xw.WriteStartElement("AirlineCode");
                    xw.WriteString(dtDepartFlight.Rows[0]["Carrier"].ToString());
                    xw.WriteEndElement();
                    xw.WriteStartElement("DepartAirlineCode");
                    xw.WriteString(dtDepartFlight.Rows[0]["Carrier"].ToString());
                    xw.WriteEndElement();
                    xw.WriteStartElement("DepartAirlineName");
                    xw.WriteString(commonFunction.GetAirlineCode(dtDepartFlight.Rows[0]["Carrier"].ToString()));
                    xw.WriteEndElement();
                    xw.WriteStartElement("DepartStopCount");
                    xw.WriteString((dtDepartFlight.Rows.Count - 1).ToString());
                    xw.WriteEndElement();
                    xw.WriteStartElement("DepartDepCityCode");
                    xw.WriteString(dtDepartFlight.Rows[0]["Origin"].ToString());
                    xw.WriteEndElement();

                    xw.WriteStartElement("DepartArrCityCode");
                    // The last row after sorting by departure time supplies the final destination
                    // and arrival time. Because return legs sit in the same table, this is the end
                    // of the last leg.
                    xw.WriteString(dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["Destination"].ToString());
                    xw.WriteEndElement();
                    xw.WriteStartElement("DepartDepDate");
                    xw.WriteString(dtDepartFlight.Rows[0]["DepartureTime"].ToString());
                    xw.WriteEndElement();
                    xw.WriteStartElement("DepartArrDate");
                    xw.WriteString(dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["ArrivalTime"].ToString());
                    xw.WriteEndElement();
                    xw.WriteStartElement("Equipment");
                    xw.WriteString(dtDepartFlight.Rows[0]["Equipment"].ToString());
                    xw.WriteEndElement();
                    xw.WriteStartElement("DepartBookingCode");
                    xw.WriteString(dtDepartFlight.Rows[0]["BookingCode"].ToString());
                    xw.WriteEndElement();

                    string momondoDepSegmentStr = "";
                    depTravelTime = 0;
                    // Segments are split by their Group value. Each group becomes one <segment> in
                    // the variant string, and its rows are numbered again from 0 in the
                    // DepartPaxRow Id, with the group's position in the group attribute.
                    var groupedDepartFlight = dtDepartFlight.AsEnumerable().GroupBy(x => x.Field<string>("Group"));

                    if (groupedDepartFlight != null)
                    {
                        int groupNo = 0;
                        foreach (var data in groupedDepartFlight)
                        {
                            DataTable dtGroup = data.CopyToDataTable();
                            momondoDepSegmentStr = momondoDepSegmentStr + "<segment>";
                            for (int j = 0; j < dtGroup.Rows.Count; j++)
                            {
                                xw.WriteStartElement("DepartPaxRow");
                                xw.WriteAttributeString("Id", j.ToString());
                                xw.WriteAttributeString("group", groupNo.ToString());
                                xw.WriteStartElement("DepartAirlineCode");
                                xw.WriteString(dtGroup.Rows[j]["Carrier"].ToString());
                                xw.WriteEndElement();

                                string departAirlineName = commonFunction.GetAirlineCode(dtGroup.Rows[j]["Carrier"].ToString());
                                xw.WriteStartElement("DepartAirlineName");
                                xw.WriteString(departAirlineName);
                                xw.WriteEndElement();
                                xw.WriteStartElement("DepartDepCityCode");
                                xw.WriteString(dtGroup.Rows[j]["Origin"].ToString());
                                xw.WriteEndElement();

                                string departCityName = commonFunction.GetAirportName(dtGroup.Rows[j]["Origin"].ToString());
                                xw.WriteStartElement("DepartDepCityName");
                                xw.WriteString(departCityName);
                                xw.WriteEndElement();

                                // DateTimeOffset keeps the offset written in the timestamp, so the
                                // formatted clock times are those in the response rather than
                                // server time.
                                DateTimeOffset departTime = DateTimeOffset.Parse(dtGroup.Rows[j]["DepartureTime"].ToString());
                                xw.WriteStartElement("DepartDepTime");
                                xw.WriteString(departTime.ToString("HH:mm"));
                                xw.WriteEndElement();
                                xw.WriteStartElement("DepartDepDate");
                                xw.WriteString(departTime.ToString("ddd, dd MMM yyyy"));
                                xw.WriteEndElement();
                                xw.WriteStartElement("DepartDepFlightno");
                                xw.WriteString(dtGroup.Rows[j]["FlightNumber"].ToString());
                                xw.WriteEndElement();

                                xw.WriteStartElement("DepartArrCityCode");
                                xw.WriteString(dtGroup.Rows[j]["Destination"].ToString());
                                xw.WriteEndElement();

                                string arrivalCityName = commonFunction.GetAirportName(dtGroup.Rows[j]["Destination"].ToString());
                                xw.WriteStartElement("DepartArrCityName");
                                xw.WriteString(arrivalCityName);
                                xw.WriteEndElement();

                                DateTimeOffset arrivalTime = DateTimeOffset.Parse(dtGroup.Rows[j]["ArrivalTime"].ToString());
                                xw.WriteStartElement("DepartArrTime");
                                xw.WriteString(arrivalTime.ToString("HH:mm"));
                                xw.WriteEndElement();
                                xw.WriteStartElement("DepartArrDate");
                                xw.WriteString(arrivalTime.ToString("ddd, dd MMM yyyy"));
                                xw.WriteEndElement();
                                // Terminal columns exist only when the response carried terminal
                                // attributes; an empty element is written otherwise so the
                                // structure stays fixed.
                                if (dtGroup.Columns.Contains("OriginTerminal"))
                                {
                                    xw.WriteStartElement("OriginTerminal");
                                    xw.WriteString(dtGroup.Rows[j]["OriginTerminal"].ToString());
                                    xw.WriteEndElement();
                                }
                                else
                                {
                                    xw.WriteStartElement("OriginTerminal");
                                    xw.WriteEndElement();
                                }
                                if (dtGroup.Columns.Contains("DestinationTerminal"))
                                {
                                    xw.WriteStartElement("DestinationTerminal");
                                    xw.WriteString(dtGroup.Rows[j]["DestinationTerminal"].ToString());
                                    xw.WriteEndElement();
                                }
                                else
                                {
                                    xw.WriteStartElement("DestinationTerminal");
                                    xw.WriteEndElement();
                                }


                                xw.WriteStartElement("TravelTime");
                                xw.WriteString(dtGroup.Rows[j]["FlightTime"].ToString());
                                xw.WriteEndElement();
                                xw.WriteStartElement("Equipment");
                                xw.WriteString(dtGroup.Rows[j]["Equipment"].ToString());
                                xw.WriteEndElement();
                                xw.WriteEndElement();

                                // Sums the segment FlightTime values across all groups for the
                                // DepartDuration element.
                                depTravelTime = depTravelTime + int.Parse(dtGroup.Rows[j]["FlightTime"].ToString());

                                // Each segment adds a flight fragment. The operating and marketing
                                // carrier are both the segment carrier, the cabin is the
                                // one-letter cabin code, and baggage, fare code and technical
                                // stops are left empty. The values are concatenated as they are,
                                // without XML escaping.
                                momondoDepSegmentStr = momondoDepSegmentStr + "<flight>" +
                                      "<operatingCarrier>" + dtGroup.Rows[j]["Carrier"].ToString() + "</operatingCarrier>" +
                                      "<marketingCarrier>" + dtGroup.Rows[j]["Carrier"].ToString() + "</marketingCarrier>" +
                                      "<number>" + dtGroup.Rows[j]["FlightNumber"].ToString() + "</number>" +
                                      "<departure>" + dtGroup.Rows[j]["Origin"].ToString() + "</departure>" +
                                      "<departureDate>" + departTime.ToString("yyyy-MM-dd") + "</departureDate>" +
                                      "<departureTime>" + (departTime.ToString("HH:mm")).Trim() + "</departureTime>" +
                                      "<arrival>" + dtGroup.Rows[j]["Destination"].ToString() + "</arrival>" +
                                      "<arrivalDate>" + arrivalTime.ToString("yyyy-MM-dd") + "</arrivalDate>" +
                                      "<arrivalTime>" + arrivalTime.ToString("HH:mm") + "</arrivalTime>" +
                                      "<equipment>" + dtGroup.Rows[j]["Equipment"].ToString() + "</equipment>" +
                                      "<cabin>" + cabinCode + "</cabin>" +
                                      "<baggage></baggage>" +
                                      "<handbags></handbags>" +
                                      " <fareCode></fareCode>" +
                                      "<isBus>false</isBus>" +
                                      "<isTrain>false</isTrain>" +
                                      "<technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop>" +
                                      "</flight>";
                            }
                            momondoDepSegmentStr = momondoDepSegmentStr + "</segment>";
                            groupNo += 1;
                        }
                    }

                    string momondoRetSegmentStr = "";

                    xw.WriteStartElement("DepartDuration");
                    // Whole hours and remaining minutes by integer division, so 135 becomes "2h
                    // 15m".
                    xw.WriteString((depTravelTime / 60) + "h " + (depTravelTime % 60) + "m");
                    xw.WriteEndElement();

                    // MiscDetails repeats the raw segment attributes, keys and fare rule reference
                    // that a later step needs to act on this itinerary.
                    xw.WriteComment("Misc Details");
                    xw.WriteStartElement("MiscDetails");

                    for (int j = 0; j < dtDepartFlight.Rows.Count; j++)
                    {
                        xw.WriteStartElement("DepartMiscDetails");
                        xw.WriteAttributeString("Id", j.ToString());

                        xw.WriteStartElement("Key");
                        xw.WriteString(dtDepartFlight.Rows[j]["Key"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("Group");
                        xw.WriteString(dtDepartFlight.Rows[j]["Group"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("DepartureTime");
                        xw.WriteString(dtDepartFlight.Rows[j]["DepartureTime"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("ArrivalTime");
                        xw.WriteString(dtDepartFlight.Rows[j]["ArrivalTime"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("FlightTime");
                        xw.WriteString(dtDepartFlight.Rows[j]["FlightTime"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("Distance");
                        xw.WriteString(dtDepartFlight.Rows[j]["Distance"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("ETicketability");
                        xw.WriteString(dtDepartFlight.Rows[j]["ETicketability"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("Equipment");
                        xw.WriteString(dtDepartFlight.Rows[j]["Equipment"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("ChangeOfPlane");
                        xw.WriteString(dtDepartFlight.Rows[j]["ChangeOfPlane"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("ParticipantLevel");
                        xw.WriteString(dtDepartFlight.Rows[j]["ParticipantLevel"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("OptionalServicesIndicator");
                        xw.WriteString(dtDepartFlight.Rows[j]["OptionalServicesIndicator"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("AvailabilitySource");
                        xw.WriteString(dtDepartFlight.Rows[j]["AvailabilitySource"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("BookingCounts");
                        xw.WriteString(dtDepartFlight.Rows[j]["BookingCounts"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("BookingCode");
                        xw.WriteString(dtDepartFlight.Rows[j]["BookingCode"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("Origin");
                        xw.WriteString(dtDepartFlight.Rows[j]["Origin"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("Destination");
                        xw.WriteString(dtDepartFlight.Rows[j]["Destination"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("Carrier");
                        xw.WriteString(dtDepartFlight.Rows[j]["Carrier"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("FlightNumber");
                        xw.WriteString(dtDepartFlight.Rows[j]["FlightNumber"].ToString());
                        xw.WriteEndElement();
                        xw.WriteEndElement();

                    }

                    // Only the first distinct fare-rule row is written, even when the solution has
                    // several.
                    xw.WriteStartElement("FareRuleKey");
                    xw.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareRuleKey_Text"].ToString());
                    xw.WriteEndElement();
                    xw.WriteStartElement("FareInfoRef");
                    xw.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareInfoRef"].ToString());
                    xw.WriteEndElement();
                    xw.WriteStartElement("FareType");
                    xw.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareType"].ToString());
                    xw.WriteEndElement();
                    // The first call closes MiscDetails and the second closes ItineraryDetails;
                    // DepartPaxRow and DepartMiscDetails were closed inside their loops.
                    xw.WriteEndElement();

                    xw.WriteEndElement();

                    // Only totals above 80 are added to the variant string; every itinerary is
                    // still written to the file.
                    if (Convert.ToDecimal(momondoTotAmt) > 80)
                    {
                        createJetRadarMasterXml(momondoDepSegmentStr, momondoRetSegmentStr, momondoTotAmt, momondoAirlineCode, indexIdStr, marketingMediaMasterXmlGet, arrivalCode);
                    }

                }

                // Closes the MasterDetails root. The returned string is the accumulated variant
                // string, not the file contents.
                xw.WriteEndElement();
                xw.WriteEndDocument();
                xw.Close();
                momondoFinalMaster = momondoMasterXmlStr;
            }
            // Abandon ends the caller's session once the response is processed, so session values
            // such as the permitted airline list do not outlive the current request.
            HttpContext.Current.Session.Abandon();
            return true;
        }
        catch (Exception e)
        {
            // The writer is closed before logging so the partly written file is not left locked.
            if (xw != null)
            {
                xw.Close();
            }
            exceptionHandler.WriteApplicationError(userHitStr + "\n" + e.StackTrace);
            momondoFinalMaster = "";
            return false;
        }

    }

    /// <summary>
    /// Narrows the DataSet tables to one pricing solution. It first selects the solution's journeys
    /// and its pricing infos, with a PassengerType code added to each. It then selects the booking
    /// infos of those pricing infos, and finally runs segment and fare-rule binding, which depend
    /// on those tables. Any failure is logged and leaves the tables partly rebuilt.
    /// </summary>
    private void BindFlightDetails(string AirPriceSolId)
    {
        try
        {
            // Journey rows belong to a solution through the generated AirPricingSolution_Id
            // column.
            dtNewJouney = dtJourney.Clone();
            if (!object.Equals(dtJourney, null))
            {

                for (int i = 0; i <= dtJourney.Rows.Count - 1; i++)
                {
                    if (dtJourney.Rows[i]["AirPricingSolution_Id"].ToString() == AirPriceSolId)
                    {
                        dtNewJouney.ImportRow(dtJourney.Rows[i]);
                    }
                }
            }

            // The extra PassengerType column takes the code looked up below, which the fare loop
            // in getMasterAirDetails uses to tell ADT, CNN and INF apart.
            dtNewAirPrice = dtAirPriceInfo.Clone();
            dtNewAirPrice.Columns.Add("PassengerType");
            int airPriceCount = 0;
            if (!object.Equals(dtAirPriceInfo, null))
            {

                for (int i = 0; i < dtAirPriceInfo.Rows.Count; i++)
                {
                    if (dtAirPriceInfo.Rows[i]["AirPricingSolution_Id"].ToString() == AirPriceSolId)
                    {
                        dtNewAirPrice.ImportRow(dtAirPriceInfo.Rows[i]);

                        try
                        {
                            // ReadXml types its generated _Id columns as integers, so Field<int>
                            // is used here. airPriceCount indexes the row just imported, because
                            // ImportRow appends in order. A pricing info with no PassengerType
                            // child throws on First(), is logged, and keeps an empty code.
                            string paxTypeCode = dtPassengerType.AsEnumerable().Where(r => r.Field<int>("AirPricingInfo_Id") == int.Parse(dtNewAirPrice.Rows[airPriceCount]["AirPricingInfo_Id"].ToString())).Select(r => r.Field<string>("Code")).First();
                            dtNewAirPrice.Rows[airPriceCount]["PassengerType"] = paxTypeCode;
                        }
                        catch (Exception ex)
                        {
                            exceptionHandler.WriteApplicationError(ex.StackTrace);
                        }

                        airPriceCount++;
                    }
                }
            }

            // Each pricing info has its own BookingInfo children, so one segment can match several
            // rows here, one for each passenger type.
            dtBookingInfoClone = dtBookingInfo.Clone();
            for (int i = 0; i < dtNewAirPrice.Rows.Count; i++)
            {
                for (int j = 0; j < dtBookingInfo.Rows.Count; j++)
                {
                    if (dtNewAirPrice.Rows[i]["AirPricingInfo_Id"].ToString() == dtBookingInfo.Rows[j]["AirPricingInfo_Id"].ToString())
                    {
                        dtBookingInfoClone.ImportRow(dtBookingInfo.Rows[j]);
                    }
                }
            }

            // Segment binding must run first so that it uses this solution's journeys and booking
            // infos. Fare-rule binding uses the pricing infos selected above.
            BindSegmentRefDetails();
            BindFareInfoRule();

        }
        catch (Exception e)
        {
            exceptionHandler.WriteApplicationError(e.StackTrace);
        }
    }

    /// <summary>
    /// Follows journey → AirSegmentRef (by Journey_Id) → AirSegment (by Key) to gather the
    /// solution's segments. It sorts them by departure time and adds a booking code to each. It
    /// then collects their FlightDetails rows, tagged with flight number and carrier, and copies
    /// terminals back onto each segment.
    /// </summary>
    private void BindSegmentRefDetails()
    {
        try
        {

            dtNewAirSegmentRef = dtAirSegmentRef.Clone();
            for (int i = 0; i < dtNewJouney.Rows.Count; i++)
            {
                for (int j = 0; j < dtAirSegmentRef.Rows.Count; j++)
                {
                    if (dtAirSegmentRef.Rows[j]["Journey_Id"].ToString() == dtNewJouney.Rows[i]["Journey_Id"].ToString())
                    {
                        dtNewAirSegmentRef.ImportRow(dtAirSegmentRef.Rows[j]);
                    }
                }
            }

            // A segment referenced by several journeys of the solution is imported once for each
            // reference.
            dtNewAirSeg = dtAirSegment.Clone();
            for (int i = 0; i < dtNewAirSegmentRef.Rows.Count; i++)
            {
                for (int j = 0; j < dtAirSegment.Rows.Count; j++)
                {
                    if (dtAirSegment.Rows[j]["Key"].ToString() == dtNewAirSegmentRef.Rows[i]["Key"].ToString())
                    {
                        dtNewAirSeg.ImportRow(dtAirSegment.Rows[j]);
                    }
                }
            }

            dtDepartFlight = dtNewAirSeg.Clone();
            // The index never moves: each pass copies row 0 and removes it, so the loop ends once
            // dtNewAirSeg is empty. Every segment has then been moved into dtDepartFlight.
            for (int i = 0; i < dtNewAirSeg.Rows.Count; )
            {
                if (dtNewAirSeg.Rows.Count > 0)
                {
                    dtDepartFlight.ImportRow(dtNewAirSeg.Rows[i]);
                    dtNewAirSeg.Rows.RemoveAt(i);
                    dtNewAirSeg.AcceptChanges();
                }
            }
            // The sort compares DepartureTime as text, because ReadXml infers attribute columns as
            // strings.
            DataView dv = dtDepartFlight.DefaultView;
            dv.Sort = "DepartureTime asc";
            dtDepartFlight = dv.ToTable();
            dtDepartFlight.Columns.Add("BookingCounts");
            dtDepartFlight.Columns.Add("BookingCode");
            // When several booking infos reference the same segment, the last match sets the
            // booking code.
            for (int i = 0; i < dtDepartFlight.Rows.Count; i++)
            {
                for (int j = 0; j < dtBookingInfoClone.Rows.Count; j++)
                {
                    if (dtDepartFlight.Rows[i]["Key"].ToString() == dtBookingInfoClone.Rows[j]["SegmentRef"].ToString())
                    {
                        dtDepartFlight.Rows[i]["BookingCode"] = dtBookingInfoClone.Rows[j]["BookingCode"].ToString();
                        dtDepartFlight.AcceptChanges();
                    }
                }
            }

            // The clone keeps the FlightDetails schema. FlightNumber and Carrier are added so each
            // detail row can be traced to its segment.
            dtDepartFlight_Segment = dtFlightDetails.Clone();
            dtDepartFlight.Columns.Add("OriginTerminal");
            dtDepartFlight.Columns.Add("DestinationTerminal");
            dtDepartFlight_Segment.Columns.Add("FlightNumber");
            dtDepartFlight_Segment.Columns.Add("Carrier");
            int rows = 0;
            // Segment to detail runs through FlightDetailsRef, a child of AirSegment linked by
            // AirSegment_Id, whose Key matches a FlightDetails Key. rows tracks the index of the
            // row just imported into dtDepartFlight_Segment.
            for (int i = 0; i < dtDepartFlight.Rows.Count; i++)
            {
                for (int j = 0; j < dtFlightDetailsRef.Rows.Count; j++)
                {
                    if (dtFlightDetailsRef.Rows[j]["AirSegment_Id"].ToString() == dtDepartFlight.Rows[i]["AirSegment_Id"].ToString())
                    {
                        for (int k = 0; k < dtFlightDetails.Rows.Count; k++)
                        {
                            if (dtFlightDetails.Rows[k]["Key"].ToString() == dtFlightDetailsRef.Rows[j]["Key"].ToString())
                            {
                                dtDepartFlight_Segment.ImportRow(dtFlightDetails.Rows[k]);
                                dtDepartFlight_Segment.Rows[rows]["FlightNumber"] = dtDepartFlight.Rows[i]["FlightNumber"].ToString();
                                dtDepartFlight_Segment.Rows[rows]["Carrier"] = dtDepartFlight.Rows[i]["Carrier"].ToString();

                                // Terminal values are copied back onto the segment only when the
                                // response carried them; with several detail rows per segment, the
                                // last one wins.
                                if (dtDepartFlight_Segment.Columns.Contains("OriginTerminal"))
                                {
                                    dtDepartFlight.Rows[i]["OriginTerminal"] = dtDepartFlight_Segment.Rows[rows]["OriginTerminal"];
                                }
                                if (dtDepartFlight_Segment.Columns.Contains("DestinationTerminal"))
                                {
                                    dtDepartFlight.Rows[i]["DestinationTerminal"] = dtDepartFlight_Segment.Rows[rows]["DestinationTerminal"];
                                }

                                rows++;
                            }
                        }
                    }

                }
            }


        }
        catch (Exception e)
        {
            exceptionHandler.WriteApplicationError(e.StackTrace);
        }
    }

    /// <summary>
    /// Collects the fare rule keys of the current solution's pricing infos and tags each with a
    /// fare type. A FareInfo marked PrivateFare gives PrivateFaresOnly; anything else gives
    /// PublicFaresOnly.
    /// </summary>
    private void BindFareInfoRule()
    {
        try
        {
            // FareInfoRef rows belong to a pricing info through the generated AirPricingInfo_Id
            // column.
            dtNewFareInfoRef = dtFareInfoRef.Clone();
            for (int i = 0; i < dtNewAirPrice.Rows.Count; i++)
            {
                for (int j = 0; j < dtFareInfoRef.Rows.Count; j++)
                {
                    if (dtFareInfoRef.Rows[j]["AirPricingInfo_Id"].ToString() == dtNewAirPrice.Rows[i]["AirPricingInfo_Id"].ToString())
                    {
                        dtNewFareInfoRef.ImportRow(dtFareInfoRef.Rows[j]);
                    }
                }
            }

            // The table is rebuilt with its own columns. ImportRow copies only the columns whose
            // names match, so FareRuleKey_Text, the column ReadXml creates for element text when
            // the element also has attributes, is carried over.
            dtNewFareRuleKeyInfo = new DataTable();
            dtNewFareRuleKeyInfo.Columns.Add("FareInfoRef", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("ProviderCode", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("FareRuleKey_Text", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("FareInfo_Id", typeof(string));
            for (int i = 0; i < dtNewFareInfoRef.Rows.Count; i++)
            {
                for (int j = 0; j < dtFareRuleKey.Rows.Count; j++)
                {
                    if ((dtFareRuleKey.Rows[j]["FareInfoRef"].ToString() == dtNewFareInfoRef.Rows[i]["key"].ToString()))
                    {                      
                        dtNewFareRuleKeyInfo.ImportRow(dtFareRuleKey.Rows[j]);
                        dtNewFareRuleKeyInfo.AcceptChanges();
                    }
                }
            }
            try
            {
                // Row i of the rule-key table is paired with row i of the FareInfoRef table, which
                // assumes one rule key per reference in the same order. Errors in this tagging are
                // swallowed so that the rule keys are kept.
                dtNewFareRuleKeyInfo.Columns.Add("FareType", typeof(string));
                for (int i = 0; i < dtNewFareRuleKeyInfo.Rows.Count; i++)
                {
                    for (int j = 0; j < dtFareInfo.Rows.Count; j++)
                    {
                        if (dtFareInfo.Rows[j]["Key"].ToString() == dtNewFareInfoRef.Rows[i]["key"].ToString())
                        {
                            if (dtFareInfo.Columns.Contains("PrivateFare"))
                            {
                                if (dtFareInfo.Rows[j]["PrivateFare"].ToString() == "PrivateFare")
                                {
                                    dtNewFareRuleKeyInfo.Rows[i]["FareType"] = "PrivateFaresOnly";
                                }
                                else
                                {
                                    dtNewFareRuleKeyInfo.Rows[i]["FareType"] = "PublicFaresOnly";
                                }
                            }
                            else
                            {
                                dtNewFareRuleKeyInfo.Rows[i]["FareType"] = "PublicFaresOnly";
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

        }
        catch (Exception e)
        {
            exceptionHandler.WriteApplicationError(e.StackTrace);
        }
    }

    /// <summary>
    /// Appends one &lt;variant&gt; to momondoMasterXmlStr. The variant holds the price, currency, a
    /// landing URL that carries the itinerary index in encrypted form, and the given segment
    /// fragments. A non-empty return string is wrapped in its own &lt;segment&gt;. Nothing is reset
    /// here, so variants build up across calls until GetAirlineResponse clears the field.
    /// </summary>
    private void createJetRadarMasterXml(string momondoDepSegmentStr, string momondoRetSegmentStr, string momondoTotAmt, string momondoAirlineCode, string indexId, string marketingMediaXmlfunc, string arrivalCode)
    {
        feeStr = "";
        landingUrlStr = "";
        encryptUrlStr = "";
        // Fills feeStr from the card fee settings; it is reset just above because getFeesString
        // appends to the field.
        feeStr = getFeesString(momondoTotAmt);
        // The query string carries the website id, user hit, itinerary index, cabin code field and
        // destination code, and is encrypted before it is appended to the landing URL.
        encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinCode + "&desCode=" + arrivalCode);
        landingUrlStr = landingUrl + encryptUrlStr;

        // Marketing media "IM" adds the configured company logo as an <img> element; all other
        // values produce the same variant without it.
        if (marketingMediaXmlfunc == "IM")
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<variant>"
                        + "<img>" + System.Configuration.ConfigurationManager.AppSettings["companyLogo"].ToString() + "</img>"
                        + "<price>" + momondoTotAmt + "</price>"
                        + "<currency>" + currencyCode + "</currency>"
                        + "<url>" + landingUrlStr + "</url>"
                        + "<seats></seats>"
                        + "<isCharter>false</isCharter>"
                        + "<commission>0</commission>"
                    + momondoDepSegmentStr
                    + (momondoRetSegmentStr != "" ? "<segment>" + momondoRetSegmentStr + "</segment>" : "")
                    + "</variant>";
        }
        else
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<variant>"

                        + "<price>" + momondoTotAmt + "</price>"
                        + "<currency>" + currencyCode + "</currency>"
                        + "<url>" + landingUrlStr + "</url>"
                        + "<seats></seats>"
                        + "<isCharter>false</isCharter>"
                        + "<commission>0</commission>"
                    + momondoDepSegmentStr
                    + (momondoRetSegmentStr != "" ? "<segment>" + momondoRetSegmentStr + "</segment>" : "")
                    + "</variant>";
        }
    }

    /// <summary>
    /// Builds one &lt;fee&gt; element per entry in the comma-separated cardType setting. Each entry
    /// is "name-percent", and the fee is the percentage of the total rounded to 2 places, capped at
    /// cardMaxCharge. Results are appended to the feeStr field.
    /// </summary>
    private string getFeesString(string momondoTotAmt)
    {
        foreach (string masterDepFeeType in System.Configuration.ConfigurationManager.AppSettings["cardType"].ToString().Split(','))
        {
            string[] depfeeArr = masterDepFeeType.Split('-');
            // For example, with a total of 400, the entry "CardA-2.5" gives 2.5 / 100 × 400 =
            // 10.00; a cardMaxCharge of 8 would cap it at 8.
            string feeAmtChck = Math.Round(((decimal.Parse(depfeeArr[1]) / 100) * (decimal.Parse(momondoTotAmt))), 2).ToString();
            if (decimal.Parse(feeAmtChck) <= decimal.Parse(System.Configuration.ConfigurationManager.AppSettings["cardMaxCharge"].ToString()))
            {
                feeStr = feeStr + "<fee><paymentName>" + depfeeArr[0] + "</paymentName><amount>" + feeAmtChck + "</amount></fee>";
            }
            else
            {
                feeStr = feeStr + "<fee><paymentName>" + depfeeArr[0] + "</paymentName><amount>" + System.Configuration.ConfigurationManager.AppSettings["cardMaxCharge"].ToString() + "</amount></fee>";
            }
        }
        return feeStr;
    }

    /// <summary>
    /// Builds variants from offline airline rows for the carriers GetMaster_tp stored in the
    /// session. Each matching row becomes an outbound segment of one or two flights, plus return
    /// flights for journeyType "R". Its price is offline fare × passenger count. It returns the
    /// variant string, or "" on any exception, including a missing session list.
    /// </summary>
    public string GetAirlineResponse(string DepartCode, string ArrivalCode, string DepartDate, string returndate,
                                                                 string cabinCode, int adtcount, int chdcount, int infcount,
                                                                 string marketingMediaTPMasterXml, string journeyType, string userHit = null, string currency = null)
    {
        // Clearing the accumulator here means these variants replace any left over from an earlier
        // search on this instance.
        momondoMasterXmlStr = "";
        Hashtable htairline = new Hashtable();
        DataTable dtAirlines = new DataTable();
        DataTable dtAirline = new DataTable();
        string accountNo = ConfigurationManager.AppSettings["jetRadarAccountNo"].ToString();
        // User hit, currency and websiteId are taken from the parameters only when an earlier
        // GetMaster_tp on this instance has not set them.
        if (string.IsNullOrEmpty(userHitStr))
        {
            userHitStr = userHit;
        }
        if (string.IsNullOrEmpty(currencyCode))
        {
            currencyCode = currency;
        }
        // The field keeps the requested cabin for the encrypted landing URL, while the cabinCode
        // parameter is overwritten per row below.
        this.cabinCode = cabinCode;
        if (string.IsNullOrEmpty(landingWebsiteId))
        {
            landingWebsiteId = "websiteId=" + accountNo;
        }

        landingUrl = ConfigurationManager.AppSettings["landingUrl"].ToString();
        dtAirline = offlineToOnline.GetDetailsOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, accountNo);
        // The list GetMaster_tp stored in permitted-carrier mode. If it is absent, the foreach
        // below throws and the catch returns an empty string.
        htairline = HttpContext.Current.Session["airine"] as Hashtable;
        try
        {
            if (!object.Equals(dtAirline, null))
            {
                if (dtAirline.Rows.Count > 0)
                {
                    foreach (object key in htairline.Keys)
                    {
                        string orgFltLeg = "";
                        string retFltLeg = "";
                        // Rows are matched on the "Airline Code" column, one stored carrier at a
                        // time, so the variants follow the order of the stored keys.
                        var result = from u in dtAirline.AsEnumerable() where u.Field<string>("Airline Code") == htairline[key].ToString() select u;
                        if (result.Any())
                        {
                            dtAirlines = result.CopyToDataTable();
                        }
                        else
                        {
                            dtAirlines = new DataTable();
                        }

                        if (dtAirlines.Rows.Count > 0)
                        {
                            for (int i = 0; i < dtAirlines.Rows.Count; i++)
                            {
                                retFltLeg = "";
                                orgFltLeg = "";
                                // The parameter takes the row's cabin for the flight fragments.
                                // The mapped cabinClassStr and cabinClassCode are only stored, and
                                // an unknown code leaves their previous values.
                                cabinCode = dtAirlines.Rows[i]["Cabin Class Code"].ToString();

                                if (cabinCode == "J")
                                {
                                    cabinClassStr = "Business";
                                    cabinClassCode = "BIZ";
                                }
                                else if (cabinCode == "Y")
                                {
                                    cabinClassStr = "Economy";
                                    cabinClassCode = "ECO";
                                }
                                else if (cabinCode == "F")
                                {
                                    cabinClassStr = "First";
                                    cabinClassCode = "FST";
                                }
                                else if (cabinCode == "P")
                                {
                                    cabinClassStr = "PremiumEconomy";
                                    cabinClassCode = "FLX";
                                }

                                // Converted with the en-GB culture set in the constructor, so a
                                // text date reads day first.
                                DateTime strDepartDate = System.Convert.ToDateTime(DepartDate);

                                int dayCount = 0;
                                if (dtAirlines.Rows[i]["d_dayCount_0"].ToString() != "")
                                {
                                    dayCount = int.Parse(dtAirlines.Rows[i]["d_dayCount_0"].ToString());
                                }
                                // The first leg arrives d_dayCount_0 days after the departure
                                // date; a blank count means the same day.
                                DateTime strDepArrDate = strDepartDate.AddDays(dayCount);

                                orgFltLeg = orgFltLeg + "<flight>" +
                                              "<operatingCarrier>" + dtAirlines.Rows[i]["d_airline_0"].ToString() + "</operatingCarrier>" +
                                              "<marketingCarrier>" + dtAirlines.Rows[i]["d_airline_0"].ToString() + "</marketingCarrier>" +
                                              "<number>" + dtAirlines.Rows[i]["d_flightNumber_0"].ToString() + "</number>" +
                                              "<departure>" + dtAirlines.Rows[i]["d_origin_0"].ToString() + "</departure>" +
                                              "<departureDate>" + strDepartDate.ToString("yyyy-MM-dd") + "</departureDate>" +
                                              "<departureTime>" + (dtAirlines.Rows[i]["d_departTime_0"].ToString()).Trim() + "</departureTime>" +
                                              "<arrival>" + dtAirlines.Rows[i]["d_destination_0"].ToString() + "</arrival>" +
                                              "<arrivalDate>" + strDepArrDate.ToString("yyyy-MM-dd") + "</arrivalDate>" +
                                              "<arrivalTime>" + (dtAirlines.Rows[i]["d_arrivalTime_0"].ToString()).Trim() + "</arrivalTime>" +
                                              "<equipment>" + dtAirlines.Rows[i]["d_equipment_0"].ToString() + "</equipment>" +
                                              "<cabin>" + cabinCode + "</cabin>" +
                                              "<baggage></baggage>" +
                                              "<handbags></handbags>" +
                                              " <fareCode></fareCode>" +
                                              "<isBus>false</isBus>" +
                                              "<isTrain>false</isTrain>" +
                                              "<technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop>" +
                                              "</flight>";

                                // A second outbound flight exists only when d_airline_1 is
                                // non-empty. It departs on the first leg's arrival date and
                                // arrives d_dayCount_1 days later; for example, leaving on day D+1
                                // with a count of 1 arrives on day D+2.
                                if (!object.Equals(dtAirlines.Rows[i]["d_airline_1"], null) && dtAirlines.Rows[i]["d_airline_1"].ToString() != "")
                                {
                                    int dayCount1 = 0;
                                    if (dtAirlines.Rows[i]["d_dayCount_1"].ToString() != "")
                                    {
                                        dayCount1 = int.Parse(dtAirlines.Rows[i]["d_dayCount_1"].ToString());
                                    }
                                    DateTime strDepArrDate1 = strDepArrDate;
                                    DateTime strDepArrRetDate1 = strDepArrDate1.AddDays(dayCount1);

                                    orgFltLeg = orgFltLeg + "<flight>" +
                                                  "<operatingCarrier>" + dtAirlines.Rows[i]["d_airline_1"].ToString() + "</operatingCarrier>" +
                                                  "<marketingCarrier>" + dtAirlines.Rows[i]["d_airline_1"].ToString() + "</marketingCarrier>" +
                                                  "<number>" + dtAirlines.Rows[i]["d_flightNumber_1"].ToString() + "</number>" +
                                                  "<departure>" + dtAirlines.Rows[i]["d_origin_1"].ToString() + "</departure>" +
                                                  "<departureDate>" + strDepArrDate1.ToString("yyyy-MM-dd") + "</departureDate>" +
                                                  "<departureTime>" + (dtAirlines.Rows[i]["d_departTime_1"].ToString()).Trim() + "</departureTime>" +
                                                  "<arrival>" + dtAirlines.Rows[i]["d_destination_1"].ToString() + "</arrival>" +
                                                  "<arrivalDate>" + strDepArrRetDate1.ToString("yyyy-MM-dd") + "</arrivalDate>" +
                                                  "<arrivalTime>" + (dtAirlines.Rows[i]["d_arrivalTime_1"].ToString()).Trim() + "</arrivalTime>" +
                                                  "<equipment>" + dtAirlines.Rows[i]["d_equipment_1"].ToString() + "</equipment>" +
                                                  "<cabin>" + cabinCode + "</cabin>" +
                                                  "<baggage></baggage>" +
                                                  "<handbags></handbags>" +
                                                  " <fareCode></fareCode>" +
                                                  "<isBus>false</isBus>" +
                                                  "<isTrain>false</isTrain>" +
                                                  "<technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop>" +
                                                  "</flight>";
                                }

                                // Return flights are built only for round trips. They follow the
                                // same day-offset rule from the return date and are left
                                // unwrapped, because createJetRadarMasterXml wraps them in a
                                // <segment>.
                                if (journeyType == "R")
                                {
                                    int dayCountRet = 0;
                                    DateTime strReturnDate = System.Convert.ToDateTime(returndate);
                                    if (dtAirlines.Rows[i]["a_dayCount_0"].ToString() != "")
                                    {
                                        dayCountRet = int.Parse(dtAirlines.Rows[i]["a_dayCount_0"].ToString());
                                    }
                                    DateTime strReturnArrDate = strReturnDate.AddDays(dayCountRet);

                                    retFltLeg = retFltLeg + "<flight>" +
                                                            "<operatingCarrier>" + dtAirlines.Rows[i]["a_airline_0"].ToString() + "</operatingCarrier>" +
                                                            "<marketingCarrier>" + dtAirlines.Rows[i]["a_airline_0"].ToString() + "</marketingCarrier>" +
                                                            "<number>" + dtAirlines.Rows[i]["a_flightNumber_0"].ToString() + "</number>" +
                                                            "<departure>" + dtAirlines.Rows[i]["a_origin_0"].ToString() + "</departure>" +
                                                            "<departureDate>" + strReturnDate.ToString("yyyy-MM-dd") + "</departureDate>" +
                                                            "<departureTime>" + (dtAirlines.Rows[i]["a_departTime_0"].ToString()).Trim() + "</departureTime>" +
                                                            "<arrival>" + dtAirlines.Rows[i]["a_destination_0"].ToString() + "</arrival>" +
                                                            "<arrivalDate>" + strReturnArrDate.ToString("yyyy-MM-dd") + "</arrivalDate>" +
                                                            "<arrivalTime>" + (dtAirlines.Rows[i]["a_arrivalTime_0"].ToString()).Trim() + "</arrivalTime>" +
                                                            "<equipment>" + dtAirlines.Rows[i]["a_equipment_0"].ToString() + "</equipment>" +
                                                            "<cabin>" + cabinCode + "</cabin>" +
                                                            "<baggage></baggage>" +
                                                            "<handbags></handbags>" +
                                                            " <fareCode></fareCode>" +
                                                            "<isBus>false</isBus>" +
                                                            "<isTrain>false</isTrain>" +
                                                            "<technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop>" +
                                                            "</flight> ";


                                    if (!object.Equals(dtAirlines.Rows[i]["a_airline_1"], null) && dtAirlines.Rows[i]["a_airline_1"].ToString() != "")
                                    {
                                        int dayCountRet1 = 0;
                                        DateTime strReturnArrDate1 = strReturnArrDate;
                                        if (dtAirlines.Rows[i]["a_dayCount_1"].ToString() != "")
                                        {
                                            dayCountRet1 = int.Parse(dtAirlines.Rows[i]["a_dayCount_1"].ToString());
                                        }
                                        DateTime strReturnArrDate12 = strReturnArrDate1.AddDays(dayCountRet1);

                                        retFltLeg = retFltLeg + "<flight>" +
                                                            "<operatingCarrier>" + dtAirlines.Rows[i]["a_airline_1"].ToString() + "</operatingCarrier>" +
                                                            "<marketingCarrier>" + dtAirlines.Rows[i]["a_airline_1"].ToString() + "</marketingCarrier>" +
                                                            "<number>" + dtAirlines.Rows[i]["a_flightNumber_1"].ToString() + "</number>" +
                                                            "<departure>" + dtAirlines.Rows[i]["a_origin_1"].ToString() + "</departure>" +
                                                            "<departureDate>" + strReturnArrDate1.ToString("yyyy-MM-dd") + "</departureDate>" +
                                                            "<departureTime>" + (dtAirlines.Rows[i]["a_departTime_1"].ToString()).Trim() + "</departureTime>" +
                                                            "<arrival>" + dtAirlines.Rows[i]["a_destination_1"].ToString() + "</arrival>" +
                                                            "<arrivalDate>" + strReturnArrDate12.ToString("yyyy-MM-dd") + "</arrivalDate>" +
                                                            "<arrivalTime>" + (dtAirlines.Rows[i]["a_arrivalTime_1"].ToString()).Trim() + "</arrivalTime>" +
                                                            "<equipment>" + dtAirlines.Rows[i]["a_equipment_1"].ToString() + "</equipment>" +
                                                            "<cabin>" + cabinCode + "</cabin>" +
                                                            "<baggage></baggage>" +
                                                            "<handbags></handbags>" +
                                                            " <fareCode></fareCode>" +
                                                            "<isBus>false</isBus>" +
                                                            "<isTrain>false</isTrain>" +
                                                            "<technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop>" +
                                                            "</flight> ";
                                    }


                                }


                                // Clears the parameter so the next row reads its own cabin.
                                cabinCode = "";

                                adtCount = adtcount;
                                chdCount = chdcount;
                                infCount = infcount;
                                // Fare, ChdFare and InfFare must be numeric; a blank or
                                // non-numeric value throws and the whole call returns "".
                                adtOfflineFare = System.Convert.ToDecimal(dtAirlines.Rows[i]["Fare"].ToString());
                                chdOfflineFare = System.Convert.ToDecimal(dtAirlines.Rows[i]["ChdFare"].ToString());
                                infOfflineFare = System.Convert.ToDecimal(dtAirlines.Rows[i]["InfFare"].ToString());

                                countryStr = markup_function.getCountryName(arrivalCode);
                                if (countryStr != "")
                                {
                                    countryStr = countryStr.Split('-')[1].ToString();
                                }
                                else
                                {
                                    countryStr = "0";
                                }

                                // The markups are zeroed, so the price below is just offline fare
                                // × count per passenger type. For example, 2 adults at 300 and 1
                                // child at 200 give 800.
                                adtMarkup = new decimal();
                                chdMarkup = new decimal();
                                infMarkup = new decimal();

                                string indexId = dtAirlines.Rows[i]["Offer ID"].ToString();
                                decimal markup;
                                markup = adtMarkup + (adtOfflineFare * adtCount);
                                if (chdCount > 0)
                                {
                                    markup = markup + chdMarkup + (chdOfflineFare * chdCount);
                                }
                                if (infCount > 0)
                                {
                                    markup = markup + infMarkup + (infOfflineFare * infCount);
                                }
                                // Parsing the Offer ID as an integer drops leading zeros, so "007"
                                // gives the index "na_7".
                                indexIdStr = "na_" + int.Parse(indexId).ToString();
                                string airlineCode1 = dtAirlines.Rows[i]["Airline Code"].ToString();
                                // arrivalCode here is the field set by an earlier GetMaster_tp,
                                // not the ArrivalCode parameter, so the landing URL's destination
                                // comes from that search.
                                createJetRadarMasterXml("<segment>" + orgFltLeg + "</segment>", retFltLeg, markup.ToString(), airlineCode1, indexIdStr, marketingMediaTPMasterXml, arrivalCode);
                            }
                        }
                    }
                }
            }
            // The field is returned, so the variant string also remains available to later calls
            // on this instance.
            momondoFinalMaster = momondoMasterXmlStr;
        }
        catch (Exception)
        {
            momondoFinalMaster = "";
        }
        return momondoFinalMaster;
    }

}
