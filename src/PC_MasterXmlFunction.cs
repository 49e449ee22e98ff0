/*
 * Runs a flight fare search and turns the reply into two outputs: an indented MasterDetails XML
 * file on disk and a string of <flight> elements that is returned to the caller. GetMaster_tp
 * copies the search into fields and has PC_CompressResult write a request file. It sends that file
 * through the SOAP client, saves the response beside it and calls getMasterAirDetails. That method
 * reads the saved response into a DataSet and narrows it to one itinerary at a time through
 * BindFlightDetails. Each itinerary is priced from the supplier total plus Markup_Function
 * markups, or from stored fares from CheckOffline_OnlineFare. GetAirlineResponse builds the same
 * kind of flight string only from stored fare rows, for the carriers that GetMaster_tp left in
 * session. The methods pass state through instance fields, and createMomondoMasterXml appends to
 * momondoMasterXmlStr, so values from earlier calls on the same instance can remain.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Web;
using System.IO;
using System.Xml;
using System.Data;
using System.Configuration;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using Core.Common;
using zenvoTo.BrasaBex;
using APP;
using System.Globalization;

/// <summary>
/// Instance fields hold the search state. GetMaster_tp sets the route, dates, passenger counts and
/// cabin, which getMasterAirDetails, the markup call and createMomondoMasterXml read later. The
/// DataTable fields further down are replaced for every itinerary.
/// </summary>
public class PC_MasterXmlFunction
{
    string xmlPath;
    /// <summary>
    /// SearchFare takes the request XML as one string and returns the response XML text.
    /// GetMaster_tp reports an empty reply as a server fault.
    /// </summary>
    FlightBookingServiceSoapClient FlightBookingService = new FlightBookingServiceSoapClient();
    string  Arr, Depart, depDate,retDate, jType, classCode;
    private string cabinClassStr = "";
    ExceptionHandler exceptionHandler = new ExceptionHandler();
    /// <summary>
    /// Writes the low-fare request file, which GetMaster_tp then loads back from xmlPath before
    /// sending it.
    /// </summary>
    PC_CompressResult TravelCompress = new PC_CompressResult();
    DataSet dataset = new DataSet();
    DataTable dt = new DataTable();
    DataTable dtPricingSolutionClone = new DataTable();
    DataTable dtItinerary = new DataTable();
    DataTable dtSector = new DataTable();
    DataTable dtTaxInfo = new DataTable();
    string miscCharges = "0.00"; DataTable dtDepartFlight_Segment = new DataTable();
    DataTable dtReturnFlight_Segment = new DataTable();
    string flightBookingRes = "";
    DataSet dsMasterAirDetails = new DataSet();
    /// <summary>
    /// Encrypts the landing query string that createMomondoMasterXml appends to landingUrl.
    /// </summary>
    Encrypt encrypt = new Encrypt();
    /// <summary>
    /// Inserted into every request, response and master file name. The value "_OFF", compared in
    /// upper case after trimming, switches index ids to the db_ form offset by 2000.
    /// </summary>
    string xmlNameSuffix = "";
    string cabinClassCode;
    /// <summary>
    /// The string parameters Adt, Chd and Inf of getMasterAirDetails shadow these fields.
    /// momondoMasterXmlStr gathers &lt;flight&gt; elements across calls to createMomondoMasterXml
    /// and is cleared only at the start of GetAirlineResponse. momondoFinalMaster is what both
    /// public paths hand back.
    /// </summary>
    string Adt, Chd, Inf, momondoTotAmt, momondoAirlineCode, momondoFinalMaster, feeStr, currencyCode, momondoMasterXmlStr;
    /// <summary>
    /// landingUrl comes from configuration, landingWebsiteId is "websiteId=" plus the account
    /// number, and userHitStr is the caller's hit value. All three go into the encrypted landing
    /// URL of each flight.
    /// </summary>
    string landingUrl, landingUrlStr, landingWebsiteId, encryptUrlStr, userHitStr;
    Markup_Function markup_function = new Markup_Function();
    CheckOffline_OnlineFare offlineToOnline = new CheckOffline_OnlineFare();
    int depTravelTime, retTravelTime;
    /// <summary>
    /// Per-passenger markups are filled by reference by getTotalMarkupWithMarkupType for each
    /// itinerary, and totalMarkup keeps that call's return value.
    /// </summary>
    decimal adtMarkup, chdMarkup, infMarkup, totalMarkup;
    /// <summary>
    /// Integer passenger counts multiply fares and markups. The string counts given to
    /// getMasterAirDetails decide which child and infant elements get values.
    /// </summary>
    int adtCount, chdCount, infCount;
    string departCode, arrivalCode, departDt, websiteId,returnDt,countryStr,cabinCode;
    int rowCount;
    /// <summary>
    /// Stored per-person fares are filled by ConvertOffline_Online on the online path, or read from
    /// a fare row in GetAirlineResponse.
    /// </summary>
    decimal adtOfflineFare, chdOfflineFare, infOfflineFare;
    /// <summary>
    /// The index id is written on each ItineraryDetails element and encrypted into the landing URL.
    /// Its prefix shows the source: tp_, db_ or na_.
    /// </summary>
    string indexIdStr;
    /// <summary>
    /// Reset to true for every itinerary. False means the stored fares, not the supplier price, are
    /// written for that itinerary.
    /// </summary>
    bool isOnlineFare = true;
    /// <summary>
    /// Holds base fare plus tax per passenger type from the last row parsed, and is passed to the
    /// markup call.
    /// </summary>
    decimal adtTotFare, chdTotFare, infTotFare;

    /// <summary>
    /// Sets en-GB on the current thread so that decimal parsing and printing, DateTime parsing and
    /// the "ddd, dd MMM yyyy" output all use that culture. Convert.ToDateTime on the search dates
    /// therefore reads the day before the month.
    /// </summary>
    public PC_MasterXmlFunction()
    {
        CultureInfo culture = new CultureInfo("en-GB");
        System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
    }

    #region uAPI_Request_Response_Functions

    /*It will Call the TravelportAPI and return the response in xml*/
    public string GetMaster_tp(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode, string cabinClass, int AdtCount, int ChdCount, int Infcount, string journeyType, string xmlPath, string userHit, string marketingMedia, string accountNo, bool? isonlyPermittedCarrier=null)
    {
        // The search parameters are kept in fields because getMasterAirDetails, BindFlightDetails
        // and createMomondoMasterXml read them from there rather than taking them as arguments.
        departCode = DepartCode;
        arrivalCode = ArrivalCode;
        websiteId = accountNo;
        departDt = DepartDate;
        adtCount = AdtCount; chdCount = ChdCount; infCount = Infcount;
        returnDt = ReturnDate;
        jType = journeyType; cabinClassCode = cabinClass;
        // Both settings are read before the try block, so a missing landingUrl or currencyCode key
        // throws out of this method instead of returning a fault string.
        landingUrl = ConfigurationManager.AppSettings["landingUrl"].ToString();
        landingWebsiteId = "websiteId=" + accountNo;
        userHitStr = userHit;
        currencyCode = ConfigurationManager.AppSettings["currencyCode"].ToString();

        // Maps the three-letter cabin to the label put in each leg's <cabin> and to the one-letter
        // code used for carrier lookup, markup and the request. Any other value leaves both
        // unchanged; on a new instance cabinClassStr is empty and cabinCode is null.
        if (cabinClassCode == "BIZ") { cabinClassStr = "Business"; cabinCode = "J"; }
        if (cabinClassCode == "ECO") { cabinClassStr = "Economy"; cabinCode = "Y"; }
        if (cabinClassCode == "FST") { cabinClassStr = "First"; cabinCode = "F"; }
        if (cabinClassCode == "FLX") { cabinClassStr = "PremiumEconomy"; cabinCode = "P"; }


        // A null list means the request builder gets no carrier filter of that kind.
        List<string> airlineIncludeCarrierList = null;
        List<string> excludedCarrierList = null;
        // With null, the account's excluded carriers are fetched. With true, the carriers
        // permitted on this route and date are fetched and kept in session. With false, neither
        // list is sent.
        if (isonlyPermittedCarrier != null)
        {
          
            if (Convert.ToBoolean(isonlyPermittedCarrier ))
            {
                airlineIncludeCarrierList = offlineToOnline.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, accountNo);
                Hashtable htairline = new Hashtable();
                if (!Object.Equals(airlineIncludeCarrierList, null))
                {
                    for (int i = 0; i < airlineIncludeCarrierList.Count(); i++)
                    {
                        // Keys are the list positions 0, 1, 2 and so on; values are carrier codes.
                        // GetAirlineResponse looks up stored fares for each value.
                        htairline.Add(i, airlineIncludeCarrierList[i]);
                    }

                    // Stored under the key "airine", which GetAirlineResponse reads back with the
                    // same spelling.
                    HttpContext.Current.Session["airine"] = htairline;
                }           
            }
        }
        else
        {
            excludedCarrierList = offlineToOnline.FindListOfAirlinesCode(accountNo);
        }

        try
        {
            /*call request*/
            TravelCompress.SearchLowFareSearch(DepartDate, ReturnDate, DepartCode, ArrivalCode, cabinCode, AdtCount, ChdCount, Infcount, journeyType, xmlPath, airlineIncludeCarrierList,excludedCarrierList,xmlNameSuffix);

            XmlDocument xmldoc = new XmlDocument();
            // Loads the request file that SearchLowFareSearch has just written. With journeyType
            // "R" and an empty suffix the name is 01_PC_LowFareSearchReq_RW_Rq.xml.
            xmldoc.Load(xmlPath + "/01_PC_LowFareSearchReq_" + journeyType + "W_Rq" + xmlNameSuffix + ".xml");
            /*call response*/
            string response = FlightBookingService.SearchFare(xmldoc.OuterXml);

            // An empty reply gets a fault wrapped in MasterDetails. The faults set further down
            // are bare faultError elements.
            if (string.IsNullOrEmpty(response))
            {
                flightBookingRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
            }
            else
            {
                // Any response containing the lowercase text "error" is saved, and the first
                // Message element's text is returned as plain text, not XML. If there is no
                // Message, or the text is not XML, the outer catch makes the result null.
                if (response.Contains("error"))
                {
                    File.WriteAllText((xmlPath.ToString() + "/01_PC_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml"), response);

                    XmlDocument temp_xml = new XmlDocument();
                    temp_xml.Load(xmlPath.ToString() + "/01_PC_LowFareSearchReq_" + journeyType + "W_res"+ xmlNameSuffix  + ".xml");         
                    XmlNode errorXmlMessage = temp_xml.SelectSingleNode("//Message");                   
                   
                    flightBookingRes =  errorXmlMessage.InnerText;
                }
                else
                {
                    // The response must be saved under exactly this name, because
                    // getMasterAirDetails reads it back from that file with DataSet.ReadXml.
                    File.WriteAllText((xmlPath.ToString() + "/01_PC_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml"), response);                   
                    

                    try
                    {
                        // momondoFinalMaster here is the field, so the built flight string also
                        // stays on the instance after this call.
                        if (getMasterAirDetails(AdtCount.ToString(), ChdCount.ToString(), Infcount.ToString(), journeyType, xmlPath, out momondoFinalMaster, marketingMedia, accountNo))
                        {
                            // Only an exactly empty flight string is turned into a fault.
                            // Otherwise the gathered <flight> elements are returned as they are.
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
                        { flightBookingRes = "<faultError>Server error!!</faultError>"; }
                       
                    }
                    catch (Exception ex)
                    {
                        // Only the stack trace is logged, and the caller gets a bare fault
                        // element.
                        exceptionHandler.WriteApplicationError(ex.StackTrace);
                        flightBookingRes = "<faultError>Server error!!</faultError>";
                    }
                }

            }

            return flightBookingRes;
        }
        catch
        {
            // A failure in the request, file or error-parsing steps outside the inner try returns
            // null instead of a fault string.
            flightBookingRes = null;
        }
        return flightBookingRes;
    }

    /*call traveport master response*/
    bool getMasterAirDetails(string Adt, string Chd, string Inf,string jType,string xmlPath,out string momondoFinalMaster,string marketingMediaMasterXmlGet,string accountNo)
    {
        // Declared outside the try so the catch can close the writer and release the master file
        // when the build fails.
        XmlTextWriter Xtr = null;
        try
        {
            // Each call starts a new DataSet. ReadXml infers tables such as Itinerary, Sector,
            // Departure, Arrival, Adult, Child, Infant and FareBasiCode from the response nesting,
            // with integer *_Id columns linking nested rows to their parents.
            dataset = new DataSet();
            momondoFinalMaster = "";
            dataset.ReadXml(xmlPath + "/01_PC_LowFareSearchReq_" + jType + "W_res" + xmlNameSuffix + ".xml");
            if (!object.Equals(dataset, null))
            {
                // BindFlightDetails overwrites these for each itinerary. The loop below counts
                // rows from the DataSet table itself, so the overwrite does not shorten it.
                dtItinerary = dataset.Tables["Itinerary"];
                dtSector = dataset.Tables["Sector"];

                // The master file is recreated on each call, replacing an earlier
                // MasterAirDetails_TP file with the same suffix. A null encoding makes
                // XmlTextWriter write UTF-8 without an encoding attribute.
                Xtr = new XmlTextWriter(xmlPath + "/MasterAirDetails_TP" + xmlNameSuffix + ".xml", null);
                Xtr.Formatting = Formatting.Indented;
                Xtr.WriteStartDocument();
                Xtr.WriteStartElement("MasterDetails");
                // Looks up the arrival code's country and keeps only the text after the first
                // hyphen; "0" is passed when the lookup returns nothing. A non-empty name without
                // a hyphen throws and ends the whole build through the catch.
                countryStr = markup_function.getCountryName(arrivalCode);
                if (countryStr != "")
                {
                    countryStr = countryStr.Split('-')[1].ToString();
                }
                else
                {
                    countryStr = "0";
                }

                // Writes one ItineraryDetails element per itinerary. The per-itinerary fields are
                // reset first because they still hold values from the previous pass.
                for (int j = 0; j < dataset.Tables["Itinerary"].Rows.Count; j++)
                {
                    isOnlineFare = true;
                    adtOfflineFare = 0; chdOfflineFare = 0; infOfflineFare = 0;
                    momondoTotAmt = ""; momondoAirlineCode = "";indexIdStr = "";
                    decimal fareType = 0;

                    string Itinerary_Id = dataset.Tables["Itinerary"].Rows[j]["Itinerary_Id"].ToString();
                    // CopyToDataTable throws when nothing matches. An itinerary lacking departure
                    // sectors, adult rows or fare basis rows, or lacking return sectors on a round
                    // trip, is therefore logged and skipped rather than written.
                    if (!BindFlightDetails(Itinerary_Id))
                    {
                        continue;
                    }

                    // Stops are segments minus one, so two departure segments give one stop.
                    Int32 numberOfStops = dtDepartFlight.Rows.Count - 1;
                    string marketingCarrier = dtDepartFlight.Rows[0]["AirV"].ToString();

                    // Stored fares are checked only when the ShowOfflineFare setting parses as
                    // true. A missing or non-boolean setting throws and fails the whole build.
                    if (bool.Parse(ConfigurationManager.AppSettings["ShowOfflineFare"].ToString()))
                    {
                        string returnCarrier = "";
                        string returnStops = "0";
                        // One-way searches pass an empty return carrier and zero return stops.
                        if (jType == "R")
                        {
                            returnCarrier = dtReturnFlight.Rows[0]["AirV"].ToString();
                            returnStops = (dtReturnFlight.Rows.Count - 1).ToString();
                        }

                        CheckOffline_OnlineFare offline = new CheckOffline_OnlineFare();
                        // A false result, with the three fares filled through ref, makes this
                        // itinerary priced from those stored fares below.
                        isOnlineFare = offline.ConvertOffline_Online(departCode, arrivalCode, departDt, cabinCode, marketingCarrier, numberOfStops, ref adtOfflineFare, ref chdOfflineFare, ref infOfflineFare, Adt, Chd, Inf, returnCarrier, int.Parse(returnStops), accountNo);
                    }
                    // Booking class of the first departure segment, passed to the markup call.
                    string cabin = dtDepartFlight.Rows[0]["Class"].ToString();

                    // Each row overwrites adtTotFare, so with several adult rows the last one that
                    // parses wins. A row that fails to parse is ignored and leaves the previous
                    // value in place.
                    for (int k = 0; k < dtAdult.Rows.Count; k++)
                    {
                        try
                        {
                            decimal baseFarePost = decimal.Parse(dtAdult.Rows[k]["AdtBFare"].ToString());
                            decimal adtTax = decimal.Parse(dtAdult.Rows[k]["AdTax"].ToString());
                            adtTotFare = baseFarePost + adtTax;
                        }
                        catch (Exception)
                        { }
                    }
                    // dtChild is rebuilt only when chdCount is non-zero. Otherwise this loop runs
                    // over whatever table the field already holds.
                    for (int l = 0; l < dtChild.Rows.Count; l++)
                    {
                        try
                        {
                            decimal baseFarePost = decimal.Parse(dtChild.Rows[l]["ChdBFare"].ToString());
                            decimal tax = decimal.Parse(dtChild.Rows[l]["CHTax"].ToString());
                            chdTotFare = baseFarePost + tax;
                        }
                        catch (Exception)
                        { }
                    }
                    // dtInfant is rebuilt only when infCount is non-zero. Otherwise this loop runs
                    // over whatever table the field already holds.
                    for (int m = 0; m < dtInfant.Rows.Count; m++)
                    {
                        try
                        {
                            decimal baseFarePost = decimal.Parse(dtInfant.Rows[m]["InfBFare"].ToString());
                            decimal tax = decimal.Parse(dtInfant.Rows[m]["InTax"].ToString());
                            infTotFare = baseFarePost + tax;
                        }
                        catch (Exception)
                        { }
                    }


                    decimal depHour, depMin, retHour, retMin;
                    depHour = 0; depMin = 0; retHour = 0; retMin = 0;
                    // The starting value of 0h 4m 2s is replaced by the first segment's elapsed
                    // time. It survives only when there are no rows.
                    TimeSpan depTime = new TimeSpan(0, 4, 2);


                    //depJourTime
                    for (int i = 0; i < dtDepartFlight.Rows.Count; i++)
                    {
                        if (i == 0)
                        {
                            depTime = TimeSpan.Parse(dtDepartFlight.Rows[i]["ElapsedTime"].ToString());
                        }
                        else
                        {
                            depTime += TimeSpan.Parse(dtDepartFlight.Rows[i]["ElapsedTime"].ToString());
                        }

                    }
                    // Hours and minutes of the summed elapsed time: segments of 02:15 and 03:50
                    // total 06:05, which gives depHour 6 and depMin 5.
                    depHour = Math.Floor(decimal.Parse(depTime.TotalHours.ToString()));
                    depMin = Math.Floor(decimal.Parse(depTime.Minutes.ToString()));
                    depTravelTime = 0;

                    // For a one-way search the return table has no rows, so retTime keeps 0h 4m
                    // 2s, which gives retHour 0 and retMin 4.
                    TimeSpan retTime = new TimeSpan(0, 4, 2);
                    if (!object.Equals(dtReturnFlight, null))
                    {
                        for (int i = 0; i < dtReturnFlight.Rows.Count; i++)
                        {
                            if (i == 0)
                            {
                                retTime = TimeSpan.Parse(dtReturnFlight.Rows[i]["ElapsedTime"].ToString());
                            }
                            else
                            {
                                retTime += TimeSpan.Parse(dtReturnFlight.Rows[i]["ElapsedTime"].ToString());
                            }

                        }
                    }

                    retHour = Math.Floor(decimal.Parse(retTime.TotalHours.ToString()));
                    retMin = Math.Floor(decimal.Parse(retTime.Minutes.ToString()));
                    retTravelTime = 0;
                    // Journey time is encoded as hours.minutes, not as a fraction of hours. So 6h
                    // 5m becomes 6.05, and the one-way value becomes 0.04; en-GB keeps the dot as
                    // the decimal separator.
                    decimal depJourneyTime = Convert.ToDecimal(depHour.ToString() + "." + depMin.ToString("00"));
                    decimal retJourneyTime = Convert.ToDecimal(retHour.ToString() + "." + retMin.ToString("00"));

                    string cabinClass = null;
                    // Stop counts for the markup call. An empty return table gives -1 for
                    // retJourney.
                    int depJourney = dtDepartFlight.Rows.Count - 1;
                    int retJourney = dtReturnFlight.Rows.Count - 1;

                    // The return booking class stays null for one-way searches.
                    if (!Object.Equals(dtReturnFlight,null)  && dtReturnFlight.Rows.Count > 0)
                    {
                        cabinClass = dtReturnFlight.Rows[0]["Class"].ToString();
                    }

                    // Returns the total markup and fills the per-passenger markups by ref.
                    // FareType comes from the current itinerary's row, because BindFlightDetails
                    // has narrowed dtItinerary to it.
                    totalMarkup = markup_function.getTotalMarkupWithMarkupType(departCode, arrivalCode, marketingCarrier, cabinCode, adtCount, chdCount, infCount, departDt, returnDt, depJourneyTime, retJourneyTime, ref adtMarkup, ref chdMarkup, ref infMarkup, websiteId, dtItinerary.Rows[0]["FareType"].ToString(), countryStr, adtTotFare, chdTotFare, infTotFare, depJourney, retJourney, cabin, cabinClass);

                    decimal offlineFareTotal = 0;

                    // Total of the stored fares for all travellers, used only for the price
                    // comparison below.
                    if (isOnlineFare == false)
                    {
                        offlineFareTotal = (adtOfflineFare * (decimal)adtCount);
                    }

                    // fareType sums each passenger type's markup times its count: 2 adults at 5
                    // and 1 child at 3 give 13.
                    fareType = (adtMarkup * (decimal)adtCount);

                    // The child and infant parts depend on the string counts Chd and Inf being
                    // other than "0".
                    if (Chd != "0")
                    {
                        fareType += (chdMarkup * (decimal)chdCount);
                        if (isOnlineFare == false)
                           offlineFareTotal += (chdOfflineFare * (decimal)chdCount);
                    }
                    if (Inf != "0")
                    {
                        fareType += (infMarkup * (decimal)infCount);
                        if (isOnlineFare == false)
                            offlineFareTotal += (infOfflineFare * (decimal)infCount);
                    }

                   

                            // Supplier total plus all markups. Both strings hold the same value,
                            // but only momondoTotAmt is replaced on the stored-fare branch.
                            momondoTotAmt = (Decimal.Parse(dtItinerary.Rows[0]["TotalPrice"].ToString()) + fareType).ToString();
                            string momondoActualTotAmt = (Decimal.Parse(dtItinerary.Rows[0]["TotalPrice"].ToString()) + fareType).ToString();

                            // If the stored fares cost more than the marked-up supplier price, the
                            // supplier price is used. For example, stored fares of 2 × 150 = 300
                            // against 280 + 10 = 290 keep the online fare.
                            if (offlineFareTotal > decimal.Parse(momondoTotAmt))
                            {
                                isOnlineFare = true;
                               
                            }
                        // Index ids tell the landing page where a result came from. tp_ keeps the
                        // itinerary id; db_ adds 1000 for stored fares, or 2000 when the suffix is
                        // _OFF. Itinerary 3 becomes tp_3, db_1003 or db_2003.
                        if (xmlNameSuffix.ToUpper().Trim() != "_OFF")
                        {
                            if (isOnlineFare == true)
                            {
                                indexIdStr = "tp_" + Itinerary_Id;
                            }
                            else
                            {
                              
                               
                                indexIdStr = "db_" + (int.Parse(Itinerary_Id) + 1000).ToString();
                            }
                        }
                        else
                        {                           
                            indexIdStr = "db_" + (int.Parse(Itinerary_Id) + 2000).ToString();
                        }
                        
                   

                    Xtr.WriteStartElement("ItineraryDetails");
                    Xtr.WriteAttributeString("index", indexIdStr);
                    #region momondo adult, child, infant
                    // The online branch writes the first passenger row's base fare and tax as
                    // returned, and the per-person markup as misc fees. TotAmount includes the
                    // markup; RowTotAmount is the raw supplier total.
                    if (isOnlineFare == true)
                    {
                        Xtr.WriteStartElement("AdtCount");
                        Xtr.WriteString(Adt);
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("AdtBaseFare");
                        Xtr.WriteString(dtAdult.Rows[0]["AdtBFare"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("RowAdtBaseFare");
                        Xtr.WriteString(dtAdult.Rows[0]["AdtBFare"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("AdtTaxFees");
                        Xtr.WriteString(dtAdult.Rows[0]["AdTax"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("AdtMiscFees");
                        Xtr.WriteString(adtMarkup.ToString());
                        Xtr.WriteEndElement();

                        // With no children the child elements are still written, but empty.
                        // RowChdBaseFare is the exception: it is left out entirely. The infant
                        // block below follows the same pattern.
                        if (Chd != "0")
                        {
                            Xtr.WriteStartElement("ChdCount");
                            Xtr.WriteString(Chd);
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("ChdBaseFare");
                            Xtr.WriteString(dtChild.Rows[0]["ChdBFare"].ToString());
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("RowChdBaseFare");
                            Xtr.WriteString(dtChild.Rows[0]["ChdBFare"].ToString());
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("ChdTaxFees");
                            Xtr.WriteString(dtChild.Rows[0]["CHTax"].ToString());
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("ChdMiscFees");
                            Xtr.WriteString(chdMarkup.ToString());
                            Xtr.WriteEndElement();
                        }
                        else
                        {
                            Xtr.WriteStartElement("ChdCount");
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("ChdBaseFare");
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("ChdTaxFees");
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("ChdMiscFees");
                            Xtr.WriteEndElement();
                        }
                        if (Inf != "0")
                        {
                            Xtr.WriteStartElement("InfCount");
                            Xtr.WriteString(Inf);
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("InfBaseFare");
                            Xtr.WriteString(dtInfant.Rows[0]["InfBFare"].ToString());
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("RowInfBaseFare");
                            Xtr.WriteString(dtInfant.Rows[0]["InfBFare"].ToString());
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("InfTaxFees");
                            Xtr.WriteString(dtInfant.Rows[0]["InTax"].ToString());
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("InfMiscFees");
                            Xtr.WriteString(infMarkup.ToString());
                            Xtr.WriteEndElement();

                        }
                        else
                        {
                            Xtr.WriteStartElement("InfCount");
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("InfBaseFare");
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("InfTaxFees");
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("InfMiscFees");
                            Xtr.WriteEndElement();
                        }
                        Xtr.WriteStartElement("TotAmount");
                        Xtr.WriteString(momondoActualTotAmt);
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("RowTotAmount");
                        Xtr.WriteString(dtItinerary.Rows[0]["TotalPrice"].ToString());
                        Xtr.WriteEndElement();


                    }
                    else
                    {

                        // The stored-fare branch uses the stored per-person fares as base fares,
                        // writes taxes and misc fees as 0.00, and adds no markup.
                        Xtr.WriteStartElement("AdtCount");
                        Xtr.WriteString(Adt);
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("AdtBaseFare");
                        Xtr.WriteString(adtOfflineFare.ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("RowAdtBaseFare");
                        Xtr.WriteString(adtOfflineFare.ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("AdtTaxFees");
                        Xtr.WriteString("0.00");
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("AdtMiscFees");
                        Xtr.WriteString("0.00");
                        Xtr.WriteEndElement();

                        // Recomputed so that TotAmount is the sum of stored fares times counts: an
                        // adult fare of 200 × 2 plus a child fare of 150 × 1 gives 550.
                        offlineFareTotal = adtOfflineFare * (decimal)adtCount;

                        if (Chd != "0")
                        {
                            Xtr.WriteStartElement("ChdCount");
                            Xtr.WriteString(Chd);
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("ChdBaseFare");
                            Xtr.WriteString(chdOfflineFare.ToString());
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("RowChdBaseFare");
                            Xtr.WriteString(chdOfflineFare.ToString());
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("ChdTaxFees");
                            Xtr.WriteString("0.00");
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("ChdMiscFees");
                            Xtr.WriteString("0.00");
                            Xtr.WriteEndElement();
                            offlineFareTotal += chdOfflineFare * (decimal)chdCount;

                        }
                        else
                        {
                            Xtr.WriteStartElement("ChdCount");
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("ChdBaseFare");
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("ChdTaxFees");
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("ChdMiscFees");
                            Xtr.WriteEndElement();
                        }
                        if (Inf != "0")
                        {
                            Xtr.WriteStartElement("InfCount");
                            Xtr.WriteString(Inf);
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("InfBaseFare");
                            Xtr.WriteString(infOfflineFare.ToString());
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("RowInfBaseFare");
                            Xtr.WriteString(infOfflineFare.ToString());
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("InfTaxFees");
                            Xtr.WriteString("0.00");
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("InfMiscFees");
                            Xtr.WriteString("0.00");
                            Xtr.WriteEndElement();
                            offlineFareTotal += infOfflineFare * (decimal)infCount;

                        }
                        else
                        {
                            Xtr.WriteStartElement("InfCount");
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("InfBaseFare");
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("InfTaxFees");
                            Xtr.WriteEndElement();
                            Xtr.WriteStartElement("InfMiscFees");
                            Xtr.WriteEndElement();
                        }
                        // momondoTotAmt now follows the stored total, so the 80 threshold and the
                        // flight string both use it.
                        momondoTotAmt = offlineFareTotal.ToString();
                        Xtr.WriteStartElement("TotAmount");
                        Xtr.WriteString(offlineFareTotal.ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("RowTotAmount");
                        Xtr.WriteString(offlineFareTotal.ToString());
                        Xtr.WriteEndElement();

                    }
                    #endregion
                    // The marketing airline in the flight string, and in AirlineCode, is the
                    // carrier of the first departure segment.
                    momondoAirlineCode = marketingCarrier;
                    Xtr.WriteStartElement("AirlineCode");
                    Xtr.WriteString(dtDepartFlight.Rows[0]["AirV"].ToString());
                    Xtr.WriteEndElement();

                    /* departure journey*/
                    string momondoDepSegmentStrXml = "";
                    #region Departure
                    TimeSpan depJourTime = new TimeSpan(0, 4, 2);
                    depTravelTime = 0;
                    // Rows of dtDepartFlight, dtDepDepartSector and dtDepArriveSector are paired
                    // by position i. The three tables must therefore come out of BindFlightDetails
                    // in the same segment order.
                    for (int i = 0; i < dtDepartFlight.Rows.Count; i++)
                    {
                        Xtr.WriteStartElement("DepartPaxRow");
                        Xtr.WriteAttributeString("Id", i.ToString());


                        Xtr.WriteStartElement("DepartAirlineCode");
                        Xtr.WriteString(dtDepartFlight.Rows[i]["AirV"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("DepartDepCityCode");
                        Xtr.WriteString(dtDepDepartSector.Rows[i]["AirpCode"].ToString());
                        Xtr.WriteEndElement();
                        // Dates are parsed as offsets and formatted twice: "ddd, dd MMM yyyy" in
                        // the master file and yyyy-MM-dd in the leg string.
                        DateTimeOffset depDate = DateTimeOffset.Parse(dtDepDepartSector.Rows[i]["Date"].ToString());
                        Xtr.WriteStartElement("DepartDepTime");
                        Xtr.WriteString(dtDepDepartSector.Rows[i]["Time"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("DepartDepDate");
                        Xtr.WriteString(depDate.ToString("ddd, dd MMM yyyy"));
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("DepartDepFlightno");
                        Xtr.WriteString(dtDepartFlight.Rows[i]["FltNum"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("DepartArrCityCode");
                        Xtr.WriteString(dtDepArriveSector.Rows[i]["AirpCode"].ToString());
                        Xtr.WriteEndElement();
                        DateTimeOffset depArrDate = DateTimeOffset.Parse(dtDepArriveSector.Rows[i]["Date"].ToString());
                        Xtr.WriteStartElement("DepartArrTime");
                        Xtr.WriteString(dtDepArriveSector.Rows[i]["Time"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("DepartArrDate");
                        Xtr.WriteString(depArrDate.ToString("ddd, dd MMM yyyy"));
                        Xtr.WriteEndElement();
                        // The Terminal column exists only if some element in the response carried
                        // a terminal. Without it, an empty element is written.
                        if (dtDepDepartSector.Columns.Contains("Terminal"))
                        {
                            Xtr.WriteStartElement("OriginTerminal");
                            Xtr.WriteString(dtDepDepartSector.Rows[i]["Terminal"].ToString());
                            Xtr.WriteEndElement();
                        }
                        else
                        {
                            Xtr.WriteStartElement("OriginTerminal");
                            Xtr.WriteEndElement();
                        }

                        if (dtDepArriveSector.Columns.Contains("Terminal"))
                        {
                            Xtr.WriteStartElement("DestinationTerminal");
                            Xtr.WriteString(dtDepArriveSector.Rows[i]["Terminal"].ToString());
                            Xtr.WriteEndElement();
                        }
                        else
                        {
                            Xtr.WriteStartElement("DestinationTerminal");
                            Xtr.WriteEndElement();
                        }
                        Xtr.WriteStartElement("TravelTime");
                        Xtr.WriteString(dtDepartFlight.Rows[i]["ElapsedTime"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("Equipment");
                        Xtr.WriteString(dtDepartFlight.Rows[i]["EquipType"].ToString());
                        Xtr.WriteEndElement();


                        Xtr.WriteEndElement();


                        // Elapsed times are summed again here for DepartDuration, separately from
                        // depTime above.
                        if (i == 0)
                        {
                            depJourTime = TimeSpan.Parse(dtDepartFlight.Rows[i]["ElapsedTime"].ToString());
                        }
                        else
                        {
                            depJourTime += TimeSpan.Parse(dtDepartFlight.Rows[i]["ElapsedTime"].ToString());
                        }
                        // Each segment becomes one <leg> in the flight string. Its cabin label
                        // comes from the searched cabin, not from the segment's booking class.
                        momondoDepSegmentStrXml = momondoDepSegmentStrXml +
                                                   "<leg>" +
                                                 "<operatingAirline>" + dtDepartFlight.Rows[i]["AirV"].ToString() + "</operatingAirline>" +
                                                 "<flightNumber>" + dtDepartFlight.Rows[i]["FltNum"].ToString() + "</flightNumber>" +
                                                 "<origin>" + dtDepDepartSector.Rows[i]["AirpCode"].ToString() + "</origin>" +
                                                 "<departureDate>" + depDate.ToString("yyyy-MM-dd") + "</departureDate>" +
                                                 "<departureTime>" + dtDepDepartSector.Rows[i]["Time"].ToString() + "</departureTime>" +
                                                 "<destination>" + dtDepArriveSector.Rows[i]["AirpCode"].ToString() + "</destination>" +
                                                 "<arrivalDate>" + depArrDate.ToString("yyyy-MM-dd") + "</arrivalDate>" +
                                                 "<arrivalTime>" + dtDepArriveSector.Rows[i]["Time"].ToString() + "</arrivalTime>" +
                                                 "<equipment>" + dtDepartFlight.Rows[i]["EquipType"].ToString() + "</equipment>" +
                                                 "<cabin>" + cabinClassStr + "</cabin>" +
                                                 "</leg>";
                        
                    }              

                    Xtr.WriteStartElement("DepartDuration");
                    // The duration shows whole hours and unpadded minutes, so 06:05 prints as "6h
                    // 5m".
                    Xtr.WriteString(Math.Floor(depJourTime.TotalHours).ToString() + "h " + depJourTime.Minutes.ToString() + "m");
                    Xtr.WriteEndElement();

                    #endregion


                    /*return journey*/
                    string momondoRetSegmentStrXml = "";
                    #region Return
                    retTravelTime = 0;
                    // BindFlightDetails does not rebuild dtReturnFlight for one-way searches. On a
                    // new instance it is the initial empty table, so no ReturnPaxRow, leg string
                    // or ReturnDuration is produced.
                    for (int i = 0; i < dtReturnFlight.Rows.Count; i++)
                    {
                        Xtr.WriteStartElement("ReturnPaxRow");
                        Xtr.WriteAttributeString("Id", i.ToString());


                        Xtr.WriteStartElement("ReturnAirlineCode");
                        Xtr.WriteString(dtReturnFlight.Rows[i]["AirV"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("ReturnDepCityCode");
                        Xtr.WriteString(dtRetDepartSector.Rows[i]["AirpCode"].ToString());
                        Xtr.WriteEndElement();
                        DateTimeOffset retDepDate = DateTimeOffset.Parse(dtRetDepartSector.Rows[i]["Date"].ToString());
                        Xtr.WriteStartElement("ReturnDepTime");
                        Xtr.WriteString(dtRetDepartSector.Rows[i]["Time"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("ReturnDepDate");
                        Xtr.WriteString(retDepDate.ToString("ddd, dd MMM yyyy"));
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("ReturnDepFlightno");
                        Xtr.WriteString(dtReturnFlight.Rows[i]["FltNum"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("ReturnArrCityCode");
                        Xtr.WriteString(dtRetArriveSector.Rows[i]["AirpCode"].ToString());
                        Xtr.WriteEndElement();
                        DateTimeOffset retArrDate = DateTimeOffset.Parse(dtRetArriveSector.Rows[i]["Date"].ToString());
                        Xtr.WriteStartElement("ReturnArrTime");
                        Xtr.WriteString(dtRetArriveSector.Rows[i]["Time"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("ReturnArrDate");
                        Xtr.WriteString(retArrDate.ToString("ddd, dd MMM yyyy"));
                        Xtr.WriteEndElement();
                        if (dtRetDepartSector.Columns.Contains("Terminal"))
                        {
                            Xtr.WriteStartElement("OriginTerminal");
                            Xtr.WriteString(dtRetDepartSector.Rows[i]["Terminal"].ToString());
                            Xtr.WriteEndElement();
                        }
                        else
                        {
                            Xtr.WriteStartElement("OriginTerminal");
                            Xtr.WriteEndElement();
                        }

                        if (dtRetArriveSector.Columns.Contains("Terminal"))
                        {
                            Xtr.WriteStartElement("DestinationTerminal");
                            Xtr.WriteString(dtRetArriveSector.Rows[i]["Terminal"].ToString());
                            Xtr.WriteEndElement();
                        }
                        else
                        {
                            Xtr.WriteStartElement("DestinationTerminal");
                            Xtr.WriteEndElement();
                        }
                        Xtr.WriteStartElement("TravelTime");
                        Xtr.WriteString(dtReturnFlight.Rows[i]["ElapsedTime"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("Equipment");
                        Xtr.WriteString(dtReturnFlight.Rows[i]["EquipType"].ToString());
                        Xtr.WriteEndElement();

                        Xtr.WriteEndElement();
                        // retTime restarts from the first return segment, so the earlier total is
                        // replaced, not added to.
                        if (i == 0)
                        {
                            retTime = TimeSpan.Parse(dtReturnFlight.Rows[i]["ElapsedTime"].ToString());
                        }
                        else
                        {
                            retTime += TimeSpan.Parse(dtReturnFlight.Rows[i]["ElapsedTime"].ToString());
                        }
                        momondoRetSegmentStrXml = momondoRetSegmentStrXml +
                                                 "<leg>" +
                                               "<operatingAirline>" + dtReturnFlight.Rows[i]["AirV"].ToString() + "</operatingAirline>" +
                                               "<flightNumber>" + dtReturnFlight.Rows[i]["FltNum"].ToString() + "</flightNumber>" +
                                               "<origin>" + dtRetDepartSector.Rows[i]["AirpCode"].ToString() + "</origin>" +
                                               "<departureDate>" + retDepDate.ToString("yyyy-MM-dd") + "</departureDate>" +
                                               "<departureTime>" + dtRetDepartSector.Rows[i]["Time"].ToString() + "</departureTime>" +
                                               "<destination>" + dtRetArriveSector.Rows[i]["AirpCode"].ToString() + "</destination>" +
                                               "<arrivalDate>" + retArrDate.ToString("yyyy-MM-dd") + "</arrivalDate>" +
                                               "<arrivalTime>" + dtRetArriveSector.Rows[i]["Time"].ToString() + "</arrivalTime>" +
                                               "<equipment>" + dtReturnFlight.Rows[i]["EquipType"].ToString() + "</equipment>" +
                                               "<cabin>" + cabinClassStr + "</cabin>" +
                                               "</leg>";
                    }
                    // ReturnDuration is left out, not written empty, when there are no return
                    // segments.
                    if (dtReturnFlight.Rows.Count > 0)
                    {
                        Xtr.WriteStartElement("ReturnDuration");
                        Xtr.WriteString(Math.Floor(retTime.TotalHours).ToString() + "h " + retTime.Minutes.ToString() + "m");
                        Xtr.WriteEndElement();
                    }

                    #endregion


                    Xtr.WriteComment("Misc Details");
                    // MiscDetails holds one entry per segment, with many empty elements. Only the
                    // key, times, flight time, equipment, seats, booking code, route, carrier and
                    // flight number get values.
                    Xtr.WriteStartElement("MiscDetails");
                    for (int i = 0; i < dtDepartFlight.Rows.Count; i++)
                    {
                        Xtr.WriteStartElement("DepartMiscDetails");
                        Xtr.WriteAttributeString("Id", i.ToString());
                        Xtr.WriteStartElement("Key");
                        Xtr.WriteString(dtDepartFlight.Rows[i]["Sector_Id"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("Group");
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("DepartureTime");
                        // The date and time strings are joined with no separator.
                        Xtr.WriteString(dtDepDepartSector.Rows[i]["Date"].ToString() + dtDepDepartSector.Rows[i]["Time"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("ArrivalTime");
                        Xtr.WriteString(dtDepArriveSector.Rows[i]["Date"].ToString() + dtDepArriveSector.Rows[i]["Time"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("FlightTime");
                        Xtr.WriteString(dtDepartFlight.Rows[i]["ElapsedTime"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("Distance");
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("ETicketability");
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("Equipment");
                        Xtr.WriteString(dtDepartFlight.Rows[i]["EquipType"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("ChangeOfPlane");
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("ParticipantLevel");
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("OptionalServicesIndicator");
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("AvailabilitySource");
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("BookingCounts");
                        Xtr.WriteString(dtDepartFlight.Rows[i]["NoSeats"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("BookingCode");
                        Xtr.WriteString(dtDepartFlight.Rows[i]["Class"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("Origin");
                        Xtr.WriteString(dtDepDepartSector.Rows[i]["AirpCode"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("Destination");
                        Xtr.WriteString(dtDepArriveSector.Rows[i]["AirpCode"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("Carrier");
                        Xtr.WriteString(dtDepartFlight.Rows[i]["AirV"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("FlightNumber");
                        Xtr.WriteString(dtDepartFlight.Rows[i]["FltNum"].ToString());
                        Xtr.WriteEndElement();

                        Xtr.WriteEndElement();
                    }

                    // Same layout as the departure entries, taken from the return tables.
                    for (int i = 0; i < dtReturnFlight.Rows.Count; i++)
                    {
                        Xtr.WriteStartElement("ReturnMiscDetails");
                        Xtr.WriteAttributeString("Id", i.ToString());
                        Xtr.WriteStartElement("Key");
                        Xtr.WriteString(dtReturnFlight.Rows[i]["Sector_Id"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("Group");
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("DepartureTime");
                        Xtr.WriteString(dtRetDepartSector.Rows[i]["Date"].ToString() + dtRetDepartSector.Rows[i]["Time"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("ArrivalTime");
                        Xtr.WriteString(dtRetArriveSector.Rows[i]["Date"].ToString() + dtRetArriveSector.Rows[i]["Time"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("FlightTime");
                        Xtr.WriteString(dtReturnFlight.Rows[i]["ElapsedTime"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("Distance");
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("ETicketability");
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("Equipment");
                        Xtr.WriteString(dtReturnFlight.Rows[i]["EquipType"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("ChangeOfPlane");
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("ParticipantLevel");
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("OptionalServicesIndicator");
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("AvailabilitySource");
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("BookingCounts");
                        Xtr.WriteString(dtReturnFlight.Rows[i]["NoSeats"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("BookingCode");
                        Xtr.WriteString(dtReturnFlight.Rows[i]["Class"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("Origin");
                        Xtr.WriteString(dtRetDepartSector.Rows[i]["AirpCode"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("Destination");
                        Xtr.WriteString(dtRetArriveSector.Rows[i]["AirpCode"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("Carrier");
                        Xtr.WriteString(dtReturnFlight.Rows[i]["AirV"].ToString());
                        Xtr.WriteEndElement();
                        Xtr.WriteStartElement("FlightNumber");
                        Xtr.WriteString(dtReturnFlight.Rows[i]["FltNum"].ToString());
                        Xtr.WriteEndElement();

                        Xtr.WriteEndElement();
                    }
                    Xtr.WriteStartElement("FareRuleKey");
                    Xtr.WriteEndElement();
                    Xtr.WriteStartElement("FareInfoRef");
                    Xtr.WriteEndElement();
                    // Fare type of the current itinerary. FareRuleKey and FareInfoRef stay empty.
                    Xtr.WriteStartElement("FareType");
                    Xtr.WriteString(dtItinerary.Rows[0]["FareType"].ToString());
                    Xtr.WriteEndElement();

                    // This end closes MiscDetails; the next one closes ItineraryDetails.
                    Xtr.WriteEndElement();

                    Xtr.WriteEndElement();
                    // Only itineraries whose final total is above 80 are added to the flight
                    // string. Every itinerary that was bound is still written to the master file.
                    if (Convert.ToDecimal(momondoTotAmt) > 80)
                    {
                        /*create Momondo xml file*/
                        createMomondoMasterXml(momondoDepSegmentStrXml, momondoRetSegmentStrXml, momondoTotAmt, momondoAirlineCode, indexIdStr, marketingMediaMasterXmlGet, arrivalCode);

                    }

                }

                // Closes MasterDetails after the loop, and Close flushes the file.
                Xtr.WriteEndElement();
                Xtr.WriteEndDocument();
                Xtr.Close();
                // The caller receives the gathered flight string, not the master file.
                momondoFinalMaster = momondoMasterXmlStr;
            }
            // Abandons the session after a successful build, including the carrier Hashtable
            // stored under "airine". ASP.NET ends an abandoned session once the current request
            // completes.
            HttpContext.Current.Session.Abandon();
            return true;
        }
        catch (Exception ex)
        {
            // Closing the writer releases the master file even when the build fails partway.
            if (Xtr != null)
            {
                Xtr.Close();
            }
            // The user hit value is logged with the stack trace, so the failure can be matched to
            // a search.
            exceptionHandler.WriteApplicationError(userHitStr + "\n" + ex.StackTrace);
            momondoFinalMaster = "";
            return false;
        }
    }



    #region xml binding functions
    /// <summary>
    /// Narrows the shared DataSet to one itinerary by filtering each table on the given id, and
    /// stores the results in the dt* fields that getMasterAirDetails reads. If any step throws, it
    /// logs the error and returns false.
    /// </summary>
    private bool BindFlightDetails(string AirPriceSolId)
    {
        try
        {
            // The id must parse as an integer, because the inferred *_Id columns are compared as
            // int.
            int airPriceSolId = Int32.Parse(AirPriceSolId);

            this.dtItinerary = dataset.Tables["Itinerary"].AsEnumerable()
                .Where(r => r.Field<int>("Itinerary_Id") == airPriceSolId)
                .CopyToDataTable();

            // Sector rows are matched by Sectors_Id equal to the itinerary id. They are split by
            // the isReturn text, compared exactly with the lowercase strings "false" and "true".
            this.dtDepartFlight = dataset.Tables["Sector"].AsEnumerable()
                .Where(r => r.Field<int>("Sectors_Id") == airPriceSolId && r.Field<string>("isReturn") == "false")
                .CopyToDataTable();


            // Departure and arrival rows are kept where their Sector_Id matches a selected sector,
            // in the order of the Departure and Arrival tables.
            this.dtDepDepartSector = dataset.Tables["Departure"].AsEnumerable()
                .Where(dep => dtDepartFlight.AsEnumerable().Any(f => f.Field<int?>("Sector_Id") == dep.Field<int?>("Sector_Id")))
                .CopyToDataTable();

            this.dtDepArriveSector = dataset.Tables["Arrival"].AsEnumerable()
                    .Where(dep => dtDepartFlight.AsEnumerable().Any(f => f.Field<int?>("Sector_Id") == dep.Field<int?>("Sector_Id")))
                    .CopyToDataTable();


            this.dtAdult = dataset.Tables["Adult"].AsEnumerable()
             .Where(r => r.Field<int>("Itinerary_Id") == airPriceSolId)
             .CopyToDataTable();

            // Child and infant tables are filtered only when those passengers were searched, so a
            // response without those tables does not fail the itinerary.
            if (chdCount != 0)
            {
                this.dtChild = dataset.Tables["Child"].AsEnumerable()
                    .Where(r => r.Field<int>("Itinerary_Id") == airPriceSolId)
                    .CopyToDataTable();
            }

            if (infCount != 0)
            {


                this.dtInfant = dataset.Tables["Infant"].AsEnumerable()
                    .Where(r => r.Field<int>("Itinerary_Id") == airPriceSolId)
                    .CopyToDataTable();
            }



            // Return tables are filled only for journey type R. A round-trip itinerary with no
            // return sectors throws here and is skipped.
            if (jType == "R")
            {

                this.dtReturnFlight = dataset.Tables["Sector"].AsEnumerable()
                    .Where(r => r.Field<int>("Sectors_Id") == airPriceSolId && r.Field<string>("isReturn") == "true")
                    .CopyToDataTable();

                this.dtRetDepartSector = dataset.Tables["Departure"].AsEnumerable()
                    .Where(dep => dtReturnFlight.AsEnumerable().Any(f => f.Field<int?>("Sector_Id") == dep.Field<int?>("Sector_Id")))
                    .CopyToDataTable();


                this.dtRetArriveSector = dataset.Tables["Arrival"].AsEnumerable()
                  .Where(dep => dtReturnFlight.AsEnumerable().Any(f => f.Field<int?>("Sector_Id") == dep.Field<int?>("Sector_Id")))
                  .CopyToDataTable();
            }

            // An itinerary with no FareBasiCode rows throws here and is skipped.
            this.dtNewFareRuleKeyInfo = dataset.Tables["FareBasiCode"].AsEnumerable()
             .Where(r => r.Field<int>("FareBasisCodes_Id") == airPriceSolId)
             .CopyToDataTable();
            return true;
        }
        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
            return false;
        }
    }






    #endregion


    /// <summary>
    /// Appends one &lt;flight&gt; element to momondoMasterXmlStr. It holds the price, currency,
    /// searched class code, card fees, an encrypted landing URL and the departure segment, plus a
    /// second segment when return legs exist.
    /// </summary>
    private void createMomondoMasterXml(string momondoDepSegmentStr, string momondoRetSegmentStr, string momondoTotAmt, string momondoAirlineCode , string indexId, string marketingMediaXmlfunc,string arrivalCode)
    {
        feeStr = "";
        landingUrlStr = ""; encryptUrlStr = "";
        // getFeesString appends to feeStr, which has just been cleared, so only this flight's fees
        // are kept.
        feeStr = getFeesString(momondoTotAmt);
        // The query string with websiteId, userHit, indexId, cabinClass and desCode is encrypted
        // as one value and appended to the configured landing URL.
        encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinClassStr+"&desCode="+arrivalCode);
        landingUrlStr = landingUrl + encryptUrlStr;

        // Marketing media "IM" adds the companyLogo setting as an <img> before the price. Any
        // other value gives the same element without it.
        if (marketingMediaXmlfunc == "IM")
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<flight><img>" + ConfigurationManager.AppSettings["companyLogo"].ToString() + "</img>"
                    + "<price>" + momondoTotAmt + "</price>" +
                    "<currency>" + currencyCode + "</currency>" +
                    "<class>" + cabinClassCode + "</class>" +
                    "<fees>" + feeStr + "</fees>" +
                    "<url>" + landingUrlStr + "</url>" +
                    "<marketingAirline>" + momondoAirlineCode + "</marketingAirline>" +
                    "<segment>" + momondoDepSegmentStr + "</segment>";
        }
        else
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<flight>" +
                        "<price>" + momondoTotAmt + "</price>" +
                        "<currency>" + currencyCode + "</currency>" +
                        "<class>" + cabinClassCode + "</class>" +
                        "<fees>" + feeStr + "</fees>" +
                        "<url>" + landingUrlStr + "</url>" +
                        "<marketingAirline>" + momondoAirlineCode + "</marketingAirline>" +
                        "<segment>" + momondoDepSegmentStr + "</segment>";
                
        }

        // An empty return string means a one-way trip, so the flight closes after its single
        // segment.
        if (momondoRetSegmentStr != "")
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<segment>" + momondoRetSegmentStr + "</segment></flight>";
        }
        else
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "</flight>";
        }
    }

    /// <summary>
    /// Builds one &lt;fee&gt; per entry of the cardType setting, a comma-separated list of
    /// name-percent pairs. Each fee is that percent of the total, rounded to two places and capped
    /// at cardMaxCharge.
    /// </summary>
    private string getFeesString(string momondoTotAmt)
    {
        string[] cardArr = ConfigurationManager.AppSettings["cardType"].ToString().Split(',');
        foreach (string str in cardArr)
        {
            // An entry without a hyphen has no second part and throws. The exception reaches the
            // catch of whichever method started the build.
            string[] cardTypeArr = str.Split('-');
            // For example, 2.5 percent of a total of 400 gives 10.00; with a cap of 8, the cap
            // setting's text is written instead. Math.Round on a decimal rounds midpoints to even.
            string sinCardCharge = (Math.Round((decimal.Parse(cardTypeArr[1]) / 100) * decimal.Parse(momondoTotAmt), 2)).ToString();
            if (decimal.Parse(sinCardCharge) <= decimal.Parse(ConfigurationManager.AppSettings["cardMaxCharge"].ToString()))
            {
                feeStr = feeStr + "<fee><paymentName>" + cardTypeArr[0] + "</paymentName><amount>" + sinCardCharge + "</amount></fee>";
            }
            else
            {
                feeStr = feeStr + "<fee><paymentName>" + cardTypeArr[0] + "</paymentName><amount>" + ConfigurationManager.AppSettings["cardMaxCharge"].ToString() + "</amount></fee>";
            }

        }
        return feeStr;
    }


    #endregion

    #region Offline
    /// <summary>
    /// Per-itinerary tables are replaced by BindFlightDetails, and getMasterAirDetails reads the
    /// flight and sector tables by position.
    /// </summary>
    DataTable dtPassengerType = new DataTable();
    DataTable dtAdult = new DataTable();
    DataTable dtChild = new DataTable();
    DataTable dtInfant = new DataTable();
    DataTable dtDepartFlight = new DataTable();
    DataTable dtReturnFlight = new DataTable();

    DataTable dtDepDepartSector = new DataTable();
    DataTable dtDepArriveSector = new DataTable();
    DataTable dtRetDepartSector = new DataTable();
    DataTable dtRetArriveSector = new DataTable();


    DataTable dtNewFareRuleKeyInfo = new DataTable();
    /// <summary>
    /// Builds the flight string only from stored fares. For each carrier code kept in session under
    /// "airine", it takes that carrier's rows from GetDetailsOfAirlines. Each row becomes departure
    /// and return legs, a total of fares times counts, and an na_ index id. Any exception makes the
    /// result an empty string.
    /// </summary>
    public string GetAirlineResponse(string DepartCode, string ArrivalCode, string DepartDate, string returndate, string cabinCode, int adtcount, int chdcount, int infcount, string marketingMediaTPMasterXml, string journeyType)
    {
        // Cleared here, so this path returns only the flights it builds itself.
        momondoMasterXmlStr = "";
        Hashtable htairline = new Hashtable();
        DataTable dt = new DataTable();
        DataTable dtAirlineDetails1 = new DataTable();
        // Stored fares are looked up under the jetCostAccountNo setting, not under an account
        // supplied by the caller.
        string accountNo = ConfigurationManager.AppSettings["jetCostAccountNo"].ToString();

        dtAirlineDetails1 = offlineToOnline.GetDetailsOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, accountNo);
        // If the session holds no Hashtable under "airine", htairline is null and the foreach
        // below throws, so the method returns an empty string.
        htairline = HttpContext.Current.Session["airine"] as System.Collections.Hashtable;
        try
        {
            if (!object.Equals(dtAirlineDetails1, null))
            {
                if (dtAirlineDetails1.Rows.Count > 0)
                {
                    // Hashtable key order is not defined, so flights for different carriers can
                    // come out in any order.
                    foreach (var key in htairline.Keys)
                    {
                        string departLegMomondoFormat = "";
                        string returnLegMomondoFormat = "";
                        // Keeps the rows whose "Airline Code" column equals the carrier code from
                        // session.
                        var LeastFaredAirlineVal = from s in dtAirlineDetails1.AsEnumerable()
                                                   where s.Field<string>("Airline Code") == htairline[key].ToString()
                                                   select s;

                        if (LeastFaredAirlineVal.Any())
                        {
                            dt = LeastFaredAirlineVal.CopyToDataTable();
                        }
                        else
                        {
                            dt = new DataTable();
                        }

                        if (dt.Rows.Count > 0)
                        {
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                returnLegMomondoFormat = "";
                                departLegMomondoFormat = "";
                                // Maps the row's one-letter cabin back to the label and
                                // three-letter code used in the flight string. This assigns the
                                // cabinCode parameter, not the field of the same name.
                                cabinCode = dt.Rows[i]["Cabin Class Code"].ToString();

                                if (cabinCode == "J") { cabinClassStr = "Business"; cabinClassCode = "BIZ"; }
                                if (cabinCode == "Y") { cabinClassStr = "Economy"; cabinClassCode = "ECO"; }
                                if (cabinCode == "F") { cabinClassStr = "First"; cabinClassCode = "FST"; }
                                if (cabinCode == "P") { cabinClassStr = "PremiumEconomy"; cabinClassCode = "FLX"; }
                                // Parsed under the en-GB culture set in the constructor, so a
                                // day-first date string is expected.
                                DateTime Depart = Convert.ToDateTime(DepartDate);
                                // &&&&&&&&&&&&&&&&&&&&&&&&&&&&&Departure Leg&&&&&&&&&&&&&&&&&&&&&&&&&&&&&
                                int departDaysCount = 0;
                                // An empty day count means the leg arrives on the day it departs.
                                if(dt.Rows[i]["d_dayCount_0"].ToString() != "")
                                {
                                    departDaysCount = int.Parse(dt.Rows[i]["d_dayCount_0"].ToString());
                                }
                                // Arrival date of leg one is search day D plus d_dayCount_0, so a
                                // count of 1 gives D+1.
                                DateTime DepartDateTime = Depart.AddDays(departDaysCount);
                                
                                /*#################################First Leg##################################*/
                                departLegMomondoFormat = departLegMomondoFormat + "<leg><operatingAirline>" + dt.Rows[i]["d_airline_0"].ToString() + "</operatingAirline>" +
                                         "<flightNumber>" + dt.Rows[i]["d_flightNumber_0"].ToString() + "</flightNumber>" +
                                         "<origin>" + dt.Rows[i]["d_origin_0"].ToString() + "</origin>" +
                                         "<departureDate>" +  Depart.ToString("yyyy-MM-dd") + "</departureDate>" +
                                         "<departureTime>" + dt.Rows[i]["d_departTime_0"].ToString() + "</departureTime>" +
                                         "<destination>" + dt.Rows[i]["d_destination_0"].ToString() + "</destination>" +
                                         "<arrivalDate>" + DepartDateTime.ToString("yyyy-MM-dd") + "</arrivalDate>" +
                                         "<arrivalTime>" + dt.Rows[i]["d_arrivalTime_0"].ToString() + "</arrivalTime>" +
                                         "<equipment>" + dt.Rows[i]["d_equipment_0"].ToString() + "</equipment>" +
                                         "<cabin>" + cabinClassStr + "</cabin>" + "</leg>";

                                // A DBNull cell becomes an empty string, so the second test
                                // decides whether a connecting leg exists. The column itself must
                                // exist, or the indexer throws and the whole result is empty.
                                if (!Object.Equals(dt.Rows[i]["d_airline_1"], null) && dt.Rows[i]["d_airline_1"].ToString() != "")
                                {
                                    int departDaysCount1 = 0;

                                    if (dt.Rows[i]["d_dayCount_1"].ToString() != "")
                                    {
                                        departDaysCount1 = int.Parse(dt.Rows[i]["d_dayCount_1"].ToString());
                                    }

                                   
                                    // The connecting leg departs on leg one's arrival date and
                                    // arrives d_dayCount_1 days later. With counts 1 and 0, both
                                    // of its dates are D+1.
                                    DateTime DepartDateTime1 = DepartDateTime.AddDays(departDaysCount1);
                                    /*############################# First Leg Stop 1 ##################################*/
                                    departLegMomondoFormat = departLegMomondoFormat + "<leg><operatingAirline>" + dt.Rows[i]["d_airline_1"].ToString() + "</operatingAirline>" +
                                           "<flightNumber>" + dt.Rows[i]["d_flightNumber_1"].ToString() + "</flightNumber>" +
                                           "<origin>" + dt.Rows[i]["d_origin_1"].ToString() + "</origin>" +
                                           "<departureDate>" +  DepartDateTime.ToString("yyyy-MM-dd") + "</departureDate>" +
                                           "<departureTime>" + dt.Rows[i]["d_departTime_1"].ToString() + "</departureTime>" +
                                           "<destination>" + dt.Rows[i]["d_destination_1"].ToString() + "</destination>" +
                                           "<arrivalDate>" + DepartDateTime1.ToString("yyyy-MM-dd") + "</arrivalDate>" +
                                           "<arrivalTime>" + dt.Rows[i]["d_arrivalTime_1"].ToString() + "</arrivalTime>" +
                                           "<equipment>" + dt.Rows[i]["d_equipment_1"].ToString() + "</equipment>" +
                                           "<cabin>" + cabinClassStr + "</cabin>" + "</leg>";

                                }

                                // Return legs use the returndate argument and the a_* columns in
                                // the same way as the departure legs.
                                if (journeyType == "R")
                                {
                                    int arrivalDaysCount = 0;
                                    DateTime Return = Convert.ToDateTime(returndate);
                                    if (dt.Rows[i]["a_dayCount_0"].ToString() != "")
                                    {
                                        arrivalDaysCount = int.Parse(dt.Rows[i]["a_dayCount_0"].ToString());
                                    }
                                    DateTime ReturnDatetime = Return.AddDays(arrivalDaysCount);

                                    /*#############################Return First Leg##################################*/
                                    returnLegMomondoFormat = returnLegMomondoFormat + "<leg><operatingAirline>" + dt.Rows[i]["a_airline_0"].ToString() + "</operatingAirline>" +
                                            "<flightNumber>" + dt.Rows[i]["a_flightNumber_0"].ToString() + "</flightNumber>" +
                                            "<origin>" + dt.Rows[i]["a_origin_0"].ToString() + "</origin>" +
                                            "<departureDate>" +  Return.ToString("yyyy-MM-dd") + "</departureDate>" +
                                            "<departureTime>" + dt.Rows[i]["a_departTime_0"].ToString().Trim() + "</departureTime>" +
                                            "<destination>" + dt.Rows[i]["a_destination_0"].ToString() + "</destination>" +
                                            "<arrivalDate>" + ReturnDatetime.ToString("yyyy-MM-dd") + "</arrivalDate>" +
                                            "<arrivalTime>" + dt.Rows[i]["a_arrivalTime_0"].ToString().Trim() + "</arrivalTime>" +
                                            "<equipment>" + dt.Rows[i]["a_equipment_0"].ToString() + "</equipment>" +
                                            "<cabin>" + cabinClassStr + "</cabin>" + "</leg>";
                                    if (!Object.Equals(dt.Rows[i]["a_airline_1"], null) && dt.Rows[i]["a_airline_1"].ToString() != "")
                                    {
                                        int arrivalDaysCount1 = 0;

                                        if (dt.Rows[i]["a_dayCount_1"].ToString() != "")
                                        {
                                            arrivalDaysCount1 = int.Parse(dt.Rows[i]["a_dayCount_1"].ToString());
                                        }


                                        DateTime ReturnDatetime1 = ReturnDatetime.AddDays(arrivalDaysCount1);

                                        returnLegMomondoFormat = returnLegMomondoFormat + "<leg><operatingAirline>" + dt.Rows[i]["a_airline_1"].ToString() + "</operatingAirline>" +
                                                "<flightNumber>" + dt.Rows[i]["a_flightNumber_1"].ToString() + "</flightNumber>" +
                                                "<origin>" + dt.Rows[i]["a_origin_1"].ToString() + "</origin>" +
                                                "<departureDate>" +  ReturnDatetime.ToString("yyyy-MM-dd") + "</departureDate>" +
                                                "<departureTime>" + dt.Rows[i]["a_departTime_1"].ToString().Trim() + "</departureTime>" +
                                                "<destination>" + dt.Rows[i]["a_destination_1"].ToString() + "</destination>" +
                                                "<arrivalDate>" + ReturnDatetime1.ToString("yyyy-MM-dd") + "</arrivalDate>" +
                                                "<arrivalTime>" + dt.Rows[i]["a_arrivalTime_1"].ToString().Trim() + "</arrivalTime>" +
                                                "<equipment>" + dt.Rows[i]["a_equipment_1"].ToString() + "</equipment>" +
                                                "<cabin>" + cabinClassStr + "</cabin>" + "</leg>";
                                    }
                                }
                                cabinCode = "";
                                // Counts and stored fares go into fields shared with the online
                                // path. Convert.ToDecimal on an empty fare cell throws, which ends
                                // the whole build with an empty result.
                                adtCount = adtcount; chdCount = chdcount; infCount = infcount;
                                adtOfflineFare = Convert.ToDecimal(dt.Rows[i]["Fare"].ToString());
                                chdOfflineFare = Convert.ToDecimal(dt.Rows[i]["ChdFare"].ToString());
                                infOfflineFare = Convert.ToDecimal(dt.Rows[i]["InfFare"].ToString());


                                // Same country lookup as in getMasterAirDetails. A non-empty name
                                // without a hyphen throws here too.
                                countryStr = markup_function.getCountryName(arrivalCode);
                                if (countryStr != "")
                                {
                                    countryStr = countryStr.Split('-')[1].ToString();
                                }
                                else
                                {
                                    countryStr = "0";
                                }
                                // Markups are zero here, so the total is fares times counts only:
                                // an adult fare of 200 × 2 plus an infant fare of 40 × 1 gives
                                // 440.
                                adtMarkup = 0;
                                chdMarkup = 0;
                                infMarkup = 0;
                                // The offer id is parsed as an integer for the na_ index, so "007"
                                // becomes na_7 and a non-numeric id throws.
                                string offerId = dt.Rows[i]["Offer ID"].ToString();
                                /****************** Caculate Total ************************/
                                decimal total = 0;
                                total =  adtMarkup + (adtOfflineFare * adtCount);
                                // Uses the integer counts, whereas the online path tests the
                                // string counts.
                                if (chdCount > 0)
                                {
                                    total =  total + chdMarkup + (chdOfflineFare * chdCount);
                                }

                                if (infCount > 0)
                                {
                                    total =  total + infMarkup + (infOfflineFare * infCount);
                                }
                                /***********************************************************/

                                indexIdStr = "na_" + int.Parse(offerId).ToString();
                                string momondoAirlineCode = dt.Rows[i]["Airline Code"].ToString();
                                // Every matching stored row is appended; the minimum of 80 used on
                                // the online path is not applied here.
                                createMomondoMasterXml(departLegMomondoFormat, returnLegMomondoFormat, total.ToString(),momondoAirlineCode, indexIdStr, marketingMediaTPMasterXml, arrivalCode);
                            }

                        }
                    }
                }
            }
            // Sets the shared field as well as returning its value.
            momondoFinalMaster = momondoMasterXmlStr;
        }
        catch (Exception)
        {
            // Any failure discards everything built so far, because the partly built string is not
            // returned.
            momondoFinalMaster = "";
        }
        return momondoFinalMaster;

    }
    #endregion
}
