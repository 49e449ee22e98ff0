/*
 * Runs a low-fare air search through the Travelport connection library for one route, date pair,
 * cabin and passenger mix, then flattens the saved response into an itinerary XML file.
 * GetMaster_tp copies the search criteria into instance fields and sends the request, unless a
 * response file for this journey type already exists. It then hands the saved response to
 * getMasterAirDetails. That method loads the response into a DataSet and, for each pricing
 * solution, calls BindFlightDetails, which calls BindSegmentRefDetails and BindFareInfoRule to
 * refill the shared dt* tables; it then reads those tables to write prices, markup, legs, layover
 * colours and fare keys. GetAirlineResponse writes a separate file from offline database fares,
 * and GetTypeList looks up a location type in per-letter destination files. Most state lives in
 * fields that are overwritten for each itinerary, so these calls depend on running in this order
 * on one instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using Travelport.UniversalApi.Connection.CSharp;
using System.Globalization;
using System.Collections;
using System.Configuration;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Caching;
using Core.Common;

public class TP_MasterXmlFunctionMeta
{
    string xmlPath;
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
    string momondoTotAmt;
    string momondoAirlineCode;
    string momondoFinalMaster;
    string feeStr;
    string currencyCode;
    string momondoMasterXmlStr;
    string landingUrl;
    string landingUrlStr;
    string landingWebsiteId;
    string encryptUrlStr;
    string userHitStr;
    /// <summary>
    /// Outbound flying time in minutes. It first holds the sum of every outbound leg's FlightTime
    /// as input to markup, is reset to 0, and is later set from the first FlightDetails TravelTime
    /// to print DepartDuration.
    /// </summary>
    int depTravelTime;
    int retTravelTime;
    /// <summary>
    /// Per-passenger markup amounts that getTotalMarkupWithMarkupType fills by ref for each
    /// itinerary; they are multiplied by the passenger counts to build the marked-up total.
    /// </summary>
    decimal adtMarkup;
    decimal chdMarkup;
    decimal infMarkup;
    decimal totalMarkup;
    int adtCount;
    int chdCount;
    int infCount;
    string departCode;
    string arrivalCode;
    string departDt;
    string websiteId;
    string returnDt;
    int rowCount;
    string DirStr;
    int hours;
    int minutes;
    int day;
    /// <summary>
    /// Count-down of outbound legs still to be visited in the leg loop; a following leg exists to
    /// measure a layover against only while this is above 1.
    /// </summary>
    int layOverDepart;
    int layOverReturn;
    /// <summary>
    /// Layover band written as DepStopDurationColor or RetStopDurationColor: "1" for at most 4
    /// hours in total, "2" for over 4 up to 8 hours, "3" for longer.
    /// </summary>
    string colorStr;
    /// <summary>
    /// Summed layover hours and minutes per direction, kept apart until the minutes are folded into
    /// hours after the leg loop.
    /// </summary>
    int depLayOverTime;
    int retLayOverTime;
    int depLayOverMinutes;
    int retLayOverMinutes;
    /// <summary>
    /// Per-passenger offline fares that ConvertOffline_Online fills by ref; they are reset to 0 at
    /// the start of each itinerary so an earlier itinerary's values are not reused.
    /// </summary>
    decimal adtOfflineFare;
    decimal chdOfflineFare;
    decimal infOfflineFare;
    string indexIdStr;
    /// <summary>
    /// Base plus tax per passenger type for the current pricing solution, passed to the markup
    /// function as the fare the markup is computed against.
    /// </summary>
    decimal adtTotFare;
    decimal chdTotFare;
    decimal infTotFare;
    ExceptionHandler exceptionHandler = new ExceptionHandler();
    TravelPortCompressResult TravelCompress = new TravelPortCompressResult();
    Travelport.UniversalApi.Connection.CSharp.Connection tpConnection = new Travelport.UniversalApi.Connection.CSharp.Connection();
    String cabinClassStr = "";
    DataSet dataset = new DataSet();

    DataTable dt = new DataTable();
    /// <summary>
    /// Tables taken from the response DataSet. ReadXml infers one table per repeated element name
    /// and links child rows through generated &lt;Parent&gt;_Id columns, which is why rows below
    /// are joined on AirPricingSolution_Id, Journey_Id, AirPricingInfo_Id and AirSegment_Id.
    /// </summary>
    DataTable dtAirPricingSolution = new DataTable();
    DataTable dtJourney = new DataTable();
    DataTable dtFareInfo = new DataTable();
    DataTable dtAirSegment = new DataTable();
    DataTable dtFlightDetails = new DataTable();
    DataTable dtFlightDetailsRef = new DataTable();
    DataTable dtAirPriceInfo = new DataTable();
    DataTable dtAirSegmentRef = new DataTable();
    /// <summary>
    /// The dtNew* tables hold only the rows that belong to the pricing solution being written;
    /// BindFlightDetails and its helpers rebuild them for each solution.
    /// </summary>
    DataTable dtNewJouney = new DataTable();
    DataTable dtNewAirSegmentRef = new DataTable();
    DataTable dtNewAirSeg = new DataTable();
    /// <summary>
    /// AirSegment rows for this solution, split by Group ("0" outbound, any other value return) and
    /// sorted by DepartureTime; the return table is empty for a one-way result.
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
    string miscCharges = "0.00";
    /// <summary>
    /// FlightDetails rows joined to each outbound or return segment, with FlightNumber and Carrier
    /// copied in; row 0's TravelTime supplies the printed duration.
    /// </summary>
    DataTable dtDepartFlight_Segment = new DataTable();
    DataTable dtReturnFlight_Segment = new DataTable();
    string flightBookingRes = "";
    DataSet dsMasterAirDetails = new DataSet();

    Encrypt encrypt = new Encrypt();
    /// <summary>
    /// Set to "_OFF" in permitted-carrier mode. It is appended to the request, response and output
    /// file names, so the two modes keep separate files, and it selects the 2000 index offset.
    /// </summary>
    string xmlNameSuffix = "";
    Markup_Function markup_function = new Markup_Function();
    /// <summary>
    /// Default search endpoint from the "tpUrl" app setting, used when the account has no URL of
    /// its own.
    /// </summary>
    private string tpUri = ConfigurationManager.AppSettings["tpUrl"];

    private string gdsProvider = "1P";
    private string targetBranch = "YOUR_TARGET_BRANCH";
    CheckOffline_OnlineFare offlineToOnline = new CheckOffline_OnlineFare();

    /// <summary>
    /// True while the API fare is kept for the current itinerary; set false when
    /// ConvertOffline_Online chooses an offline fare, and forced back to true if the offline total
    /// is the higher one.
    /// </summary>
    bool isOnlineFare = true;
    CommonFunction commonFunction = new CommonFunction();
    /// <summary>
    /// Cache of display names keyed by carrier or airport code. The comma lists airlineCodeStr and
    /// airportCodeStr record which codes are already present and act as the guard before
    /// Hashtable.Add, which throws on a duplicate key.
    /// </summary>
    Hashtable htAirLineName = new Hashtable();
    Hashtable htAirportName = new Hashtable();
    string airlineCodeStr = "";
    string airportCodeStr = "";
    string countryStr;
    string cabinCode;
    string DepartType;
    string ReturnType;
    string Airlinecode;
    /// <summary>
    /// Codeshare pairs for this account and route, used by BindSegmentRefDetails to hide
    /// itineraries whose segment is operated under a listed codeshare partner.
    /// </summary>
    DataTable dtAirlineCodeShare = new DataTable();
    DataTable dtPassengerType = new DataTable();
    /// <summary>
    /// Cleared by BindSegmentRefDetails when an itinerary mixes carriers, or fails the codeshare
    /// check, under the related app settings; getMasterAirDetails then writes nothing for that
    /// pricing solution.
    /// </summary>
    bool isFareVisible = true;
    /// <summary>
    /// Sets en-GB as the culture and UI culture of the current thread. Every decimal.Parse,
    /// Convert.ToDecimal and Convert.ToDateTime below then reads '.' as the decimal point and
    /// day-first dates, and day and month names are written in English. The setting stays on the
    /// thread after this object is gone.
    /// </summary>
    public TP_MasterXmlFunctionMeta()
    {
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
        CultureInfo culture = new CultureInfo("en-GB");
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
    }


    /// <summary>
    /// Returns the outcome of one search as a string: "&lt;Success&gt;&lt;/Success&gt;" once the
    /// itinerary file is written, a faultError or MasterDetails fault fragment, the response's
    /// faultstring text, or null when no search ran and no saved response exists. The itinerary
    /// file itself is written to xmlPath by getMasterAirDetails.
    /// </summary>
    public string GetMaster_tp(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode, string cabinClass, int AdtCount, int ChdCount, int Infcount, string journeyType, string xmlPath, string userHit, string marketingMedia, string accountNo, bool? isonlyPermittedCarrier = null, string Dir = null, string airlinecode = null)
    {
        // These fields carry the criteria into getMasterAirDetails and the markup and offline-fare
        // calls, which take them from the instance instead of from parameters.
        departCode = DepartCode;
        arrivalCode = ArrivalCode;
        websiteId = accountNo;
        departDt = DepartDate;
        adtCount = AdtCount;
        chdCount = ChdCount;
        infCount = Infcount;
        returnDt = ReturnDate;
        Airlinecode = airlinecode;
        if (!String.IsNullOrEmpty(DepartCode))
        {
            // GetTypeList reads the destination file for the code's first letter; the resulting
            // types are passed into the search for each end of the route.
            DepartType = GetTypeList(DepartCode);
        }
        if (!String.IsNullOrEmpty(ArrivalCode))
        {
            ReturnType = GetTypeList(ArrivalCode);
        }
        cabinClassCode = cabinClass;
        // landingUrl and the currency app settings are read with ToString, so a missing key throws
        // a NullReferenceException here before any search is made.
        landingUrl = ConfigurationManager.AppSettings["landingUrl"].ToString();
        landingWebsiteId = "websiteId=" + accountNo;
        userHitStr = userHit;
        currencyCode = ConfigurationManager.AppSettings["currencyCode"].ToString();
        // Maps the cabin code to the name sent in the search and the one-letter code used by
        // offline-fare and markup lookups; for example "FLX" gives PremiumEconomy and "P". Any
        // other value leaves cabinClassStr empty and cabinCode null.
        if (cabinClassCode == "BIZ")
        {
            cabinClassStr = "Business";
            cabinCode = "J";
        }
        else if (cabinClassCode == "ECO")
        {
            cabinClassStr = "Economy";
            cabinCode = "Y";
        }
        else if (cabinClassCode == "FST")
        {
            cabinClassStr = "First";
            cabinCode = "F";
        }
        else if (cabinClassCode == "FLX")
        {
            cabinClassStr = "PremiumEconomy";
            cabinCode = "P";
        }
        DirStr = Dir;
        List<string> lstOfAirlineCode = null;
        List<string> lstOfficeId = null;
        // Permitted-carrier mode: the "_OFF" suffix is set and the list of allowed airlines is
        // fetched. When the list exists it is stored in the session under "airine" as a Hashtable
        // from position (0, 1, 2…) to airline code, and GetAirlineResponse reads it back.
        if (isonlyPermittedCarrier != null && Convert.ToBoolean(isonlyPermittedCarrier))
        {
            xmlNameSuffix = "_OFF";
            lstOfAirlineCode = offlineToOnline.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, accountNo);
            Hashtable htAirportList = new Hashtable();
            if (!Object.Equals(lstOfAirlineCode, null))
            {
                for (int k = 0; k < lstOfAirlineCode.Count(); k++)
                {
                    htAirportList.Add(k, lstOfAirlineCode[k]);
                }
                HttpContext.Current.Session["airine"] = htAirportList;
            }
        }
        // Office IDs for the account are fetched in every mode and passed to the search with the
        // airline list.
        lstOfficeId = offlineToOnline.FindListOfAirlinesCode(accountNo, null, null);


        // A per-account siteConfig.xml under ~/SiteConfig/<accountNo> overrides the currency with
        // the currencyCode of its first row. If that column is missing, the catch falls back to
        // the app setting, which is also used when the file does not exist.
        string filePath = "~/SiteConfig/" + accountNo;
        if (System.IO.File.Exists(HttpContext.Current.Server.MapPath(filePath + "/siteConfig.xml")))
        {
            DataSet dsConfig = new DataSet();
            dsConfig.ReadXml(HttpContext.Current.Server.MapPath(filePath + "/siteConfig.xml"));
            if (!Object.Equals(dsConfig, null) && dsConfig.Tables[0].Rows.Count > 0)
            {
                try
                {
                    currencyCode = dsConfig.Tables[0].Rows[0]["currencyCode"].ToString();
                }
                catch
                {
                    currencyCode = ConfigurationManager.AppSettings["currencyCode"].ToString();
                }
            }
        }
        else
        {
            currencyCode = ConfigurationManager.AppSettings["currencyCode"].ToString();
        }

        // A response file from an earlier search of the same journey type and suffix
        // short-circuits the API call. For journeyType "R" and suffix "_OFF", the file checked is
        // 01_1P_LowFareSearchReq_RW_res_OFF.xml.
        bool isFileExists = false;
        if (File.Exists(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml"))
        {
            isFileExists = true;
        }


        // A search is sent when the carrier flag was not given, or when an airline list was found.
        // With the flag false the list stays null, so only a saved response can be used, and
        // without one the method returns null.
        if (Object.Equals(isonlyPermittedCarrier, null) || !Object.Equals(lstOfAirlineCode, null))
        {
            if (!isFileExists)
            {
                int i = 0;
                // At most two passes. A null or fault response on the first pass sets i and
                // continues; on the second pass the same outcome falls through to the return with
                // the fault text.
                while (true)
                {
                    // The search call receives every criterion plus the carrier and office lists.
                    // The Load below reads the matching "_Rq" request file from xmlPath, so this
                    // call has to leave that file there first.
                    TravelCompress.SearchLowFareSearch(DepartDate, ReturnDate, DepartCode, ArrivalCode, cabinClassStr, AdtCount, ChdCount, Infcount, journeyType, xmlPath, DepartType, ReturnType, lstOfAirlineCode, lstOfficeId, xmlNameSuffix, null, false, accountNo, DirStr, null, Airlinecode);


                    XmlDocument reqDoc = new XmlDocument();
                    reqDoc.Load(xmlPath + "/01_1P_LowFareSearchReq_" + journeyType + "W_Rq" + xmlNameSuffix + ".xml");





                    string strUri = string.Empty;
                    // Each account can carry its own endpoint, user name and password, read from
                    // the website API credentials for "Flight". Without an account number the
                    // connection keeps whatever credentials it already holds.
                    if (!string.IsNullOrEmpty(accountNo))
                    {
                        strUri = commonFunction.GetWebSiteApiCredential("URl", "Flight", accountNo).ToString();
                        tpConnection.UserName = commonFunction.GetWebSiteApiCredential("partnerId", "Flight", accountNo).ToString();
                        tpConnection.Password = commonFunction.GetWebSiteApiCredential("password", "Flight", accountNo).ToString();
                    }
                    // The account URL wins when it is non-empty; otherwise the default tpUrl
                    // endpoint is used.
                    if (!string.IsNullOrEmpty(strUri))
                    {
                        tpConnection.Uri = new Uri(strUri);
                    }
                    else
                    {
                       tpConnection.Uri = new Uri(tpUri);
                    }
                    XmlDocument resDoc = tpConnection.SendRequest(reqDoc);
                    // A null reply records a generic server-error fragment wrapped in
                    // MasterDetails, which is what the caller receives if the retry also returns
                    // null.
                    if (Object.Equals(resDoc, null))
                    {
                        flightBookingRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
                        if (i == 0)
                        {
                            i++;
                            continue;
                        }

                    }
                    else if (resDoc.InnerXml.ToString().Contains("<faultcode>"))
                    {
                        resDoc.Save(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                        XmlDocument resAirDoc = new XmlDocument();
                        resAirDoc.Load(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                        XmlNode faultCodeResNode = resAirDoc.SelectSingleNode("//faultstring");
                        flightBookingRes = faultCodeResNode.InnerText;
                        if (i == 0)
                        {
                            i++;
                            continue;
                        }

                    }
                    else
                    {
                        // A good reply is saved under the response file name first, because
                        // getMasterAirDetails reads that file rather than the in-memory document.
                        resDoc.Save(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                        try
                        {
                            if (getMasterAirDetails(AdtCount.ToString(), ChdCount.ToString(), Infcount.ToString(), journeyType, xmlPath, out momondoFinalMaster, marketingMedia, accountNo))
                            {
                                // getMasterAirDetails sets the out value to "<Success></Success>"
                                // on success and to "" on failure, so an empty string here means
                                // the file could not be written.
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
                            // Only the stack trace is logged; the caller receives the generic
                            // faultError fragment.
                            exceptionHandler.WriteApplicationError(ex.StackTrace);
                            flightBookingRes = "<faultError>Server error!!</faultError>";
                        }
                    }

                    // Reached after a success, or after a second failed pass, so the loop never
                    // runs more than twice.
                    return flightBookingRes;

                }



            }
        }

        // Uses the saved response without contacting the API; the result strings are the same as
        // in the live path.
        if (isFileExists)
        {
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
            // No saved response and no search (permitted-carrier mode with no airline list, or the
            // flag false): the caller gets null.
            flightBookingRes = null;
        }
        return flightBookingRes;
    }

    /// <summary>
    /// Builds MasterAirDetails_TP&lt;suffix&gt;.xml from the saved response: one ItineraryDetails
    /// element per visible pricing solution, with per-passenger fares, markup, outbound and return
    /// legs, layover colours, raw segment attributes and fare rule keys. Returns true with
    /// "&lt;Success&gt;&lt;/Success&gt;" in the out parameter, or false with "" after logging any
    /// exception.
    /// </summary>
    bool getMasterAirDetails(string Adt, string Chd, string Inf, string jType, string xmlPath, out string momondoFinalMaster, string marketingMediaMasterXmlGet, string accountNo)
    {
        XmlTextWriter xmlWriter = null;
        try
        {
            // A new DataSet for every call, so tables inferred from an earlier response cannot
            // leak into this one.
            dataset = new DataSet();

            momondoFinalMaster = "";
            dataset.ReadXml(xmlPath + "/01_1P_LowFareSearchReq_" + jType + "W_res" + xmlNameSuffix + ".xml");


            if (!Object.Equals(dataset, null))
            {
                MarkupHelper markUpHelper = new MarkupHelper();
                // Codeshare pairs are loaded before any solution is bound because
                // BindSegmentRefDetails reads them through the field.
                dtAirlineCodeShare = markUpHelper.GetAirlineCodeShare(accountNo, departCode, arrivalCode);
                dtAirPricingSolution = dataset.Tables["AirPricingSolution"];


                dtJourney = dataset.Tables["Journey"];
                dtFareInfo = dataset.Tables["FareInfo"];
                dtAirSegment = dataset.Tables["AirSegment"];
                dtFlightDetails = dataset.Tables["FlightDetails"];
                dtFlightDetailsRef = dataset.Tables["FlightDetailsRef"];
                dtFareRuleKey = dataset.Tables["FareRuleKey"];
                dtBookingCodeInfo = dataset.Tables["CodeshareInfo"];
                dtBookingInfo = dataset.Tables["BookingInfo"];
                dtAirSegmentRef = dataset.Tables["AirSegmentRef"];
                dtAirPriceInfo = dataset.Tables["AirPricingInfo"];
                dtFareInfoRef = dataset.Tables["FareInfoRef"];
                dtPassengerType = dataset.Tables["PassengerType"];
                dtConnection = dataset.Tables["Connection"];
                // The clone gets decimal price columns. Each row loses the first three characters
                // of its price strings (a currency code in a value such as GBP512.30), and
                // ImportRow converts the remaining text into the decimal columns. For example,
                // "GBP512.30" becomes 512.30.
                dtPricingSolutionClone = dtAirPricingSolution.Clone();
                dtPricingSolutionClone.Columns["TotalPrice"].DataType = typeof(decimal);
                dtPricingSolutionClone.Columns["BasePrice"].DataType = typeof(decimal);
                dtPricingSolutionClone.Columns["Taxes"].DataType = typeof(decimal);
                foreach (DataRow dr in dtAirPricingSolution.Rows)
                {
                    string totalFare = dr["TotalPrice"].ToString().Remove(0, 3);
                    string baseFare = dr["BasePrice"].ToString().Remove(0, 3);
                    string taxFare = dr["Taxes"].ToString().Remove(0, 3);
                    dr["TotalPrice"] = totalFare;
                    dr["BasePrice"] = baseFare;
                    dr["Taxes"] = taxFare;
                    dtPricingSolutionClone.ImportRow(dr);
                }
                // The converted copy replaces the string-typed table, so later reads of TotalPrice
                // return decimals that format without the prefix.
                dtAirPricingSolution = dtPricingSolutionClone.DefaultView.ToTable();
                // The writer creates or overwrites the output file; a null encoding makes
                // XmlTextWriter write UTF-8.
                xmlWriter = new XmlTextWriter(xmlPath + "/MasterAirDetails_TP" + xmlNameSuffix + ".xml", null);
                xmlWriter.Formatting = Formatting.Indented;
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("MasterDetails");

                // getCountryName returns a hyphen-separated string, and the part after the first
                // hyphen is passed to markup as the country; an empty result becomes "0".
                countryStr = markup_function.getCountryName(arrivalCode);
                if (countryStr != "")
                {
                    countryStr = countryStr.Split('-')[1].ToString();
                }
                else
                {
                    countryStr = "0";
                }

                // One pass per pricing solution. Offline fares, totals and the index id are reset
                // first because they are fields that still hold the previous solution's values.
                for (int k = 0; k < dtAirPricingSolution.Rows.Count; k++)
                {
                    isOnlineFare = true;
                    adtOfflineFare = 0;
                    chdOfflineFare = 0;
                    infOfflineFare = 0;
                    momondoTotAmt = "";
                    momondoAirlineCode = "";
                    decimal convertedTotalMarkupFare;
                    convertedTotalMarkupFare = 0;
                    indexIdStr = "";

                    string airPriceSolId = dtAirPricingSolution.Rows[k]["AirPricingSolution_Id"].ToString();
                    // Refills the per-solution tables and can clear isFareVisible, in which case
                    // the whole solution is skipped and no element is written.
                    BindFlightDetails(airPriceSolId);
                    if (isFareVisible)
                    {

                        // Stops count connections, so a two-leg outbound gives "1". Carrier and
                        // booking code come from the earliest outbound leg after sorting.
                        string noOfStops = (dtDepartFlight.Rows.Count - 1).ToString();
                        string airLineCodeStr = dtDepartFlight.Rows[0]["Carrier"].ToString();
                        string departFareBasis = dtDepartFlight.Rows[0]["BookingCode"].ToString();
                        string returnFareBasis = null;
                        retTravelTime = 0;
                        // Sums the FlightTime minutes of every return leg; it stays 0 for a
                        // one-way result, where the return table is empty.
                        if (!Object.Equals(dtReturnFlight, null))
                        {
                            for (int a = 0; a < dtReturnFlight.Rows.Count; a++)
                            {
                                retTravelTime = retTravelTime + int.Parse(dtReturnFlight.Rows[a]["FlightTime"].ToString());
                            }
                            if (!Object.Equals(dtReturnFlight, null) && dtReturnFlight.Rows.Count > 0)
                            {
                                returnFareBasis = dtReturnFlight.Rows[0]["BookingCode"].ToString();
                            }

                        }

                        // bool.Parse throws if ShowOfflineFare is missing or not true/false; the
                        // outer catch then makes the method return false without a file.
                        if (bool.Parse(ConfigurationManager.AppSettings["ShowOfflineFare"].ToString()))
                        {
                            string returnAirLineCode = "";
                            string totalNoOfReturnFlights = "0";
                            // Only a round trip ("R") reads a return carrier and return stop
                            // count; otherwise they stay "" and "0".
                            if (jType == "R")
                            {
                                returnAirLineCode = dtReturnFlight.Rows[0]["Carrier"].ToString();
                                totalNoOfReturnFlights = (dtReturnFlight.Rows.Count - 1).ToString();

                            }
                            CheckOffline_OnlineFare mb = new CheckOffline_OnlineFare();

                            // ConvertOffline_Online decides whether the API fare stays; when it
                            // returns false, it has filled the ref offline fares for adult, child
                            // and infant that are used below.
                            isOnlineFare = mb.ConvertOffline_Online(departCode, arrivalCode, departDt, cabinCode, airLineCodeStr, int.Parse(noOfStops), ref adtOfflineFare, ref chdOfflineFare, ref infOfflineFare, Adt, Chd, Inf, returnAirLineCode, int.Parse(totalNoOfReturnFlights), accountNo, departFareBasis, returnFareBasis, returnDt, xmlPath);

                        }


                        // Removes duplicate rule rows over the four listed columns, so repeated
                        // fare components with the same key, reference, type and basis count once.
                        dtNewFareRuleKeyInfo = dtNewFareRuleKeyInfo.DefaultView.ToTable(true, new string[4] { "FareRuleKey_Text", "FareInfoRef", "FareType", "FareBasis" });


                        //adt/cnn/inf total
                        for (int p = 0; p < dtNewAirPrice.Rows.Count; p++)
                        {
                            try
                            {
                                string passengerType = dtNewAirPrice.Rows[p]["PassengerType"].ToString();
                                decimal basefareStr = decimal.Parse(dtNewAirPrice.Rows[p]["BasePrice"].ToString().Remove(0, 3));
                                decimal taxfareStr = decimal.Parse(dtNewAirPrice.Rows[p]["Taxes"].ToString().Remove(0, 3));
                                if (passengerType == "ADT")
                                {
                                    adtTotFare = (basefareStr + taxfareStr);
                                }
                                else if (passengerType == "CNN")
                                {
                                    chdTotFare = basefareStr + taxfareStr;
                                }
                                else if (passengerType == "INF")
                                {
                                    infTotFare = basefareStr + taxfareStr;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }




                        decimal depTravelTimeStr = 0;
                        decimal retTravelTimeStr = 0;
                        decimal depTravelHr = 0;
                        decimal depTravelMin = 0;
                        decimal returnTravelHr = 0;
                        decimal returnTravelMin = 0;
                        depTravelTime = 0;
                        // Converts total outbound flying minutes to hours and minutes. For 150
                        // minutes: 150 / 60 = 2.5, whole hours 2, minutes round(0.5 × 60) = 30.
                        for (int d = 0; d < dtDepartFlight.Rows.Count; d++)
                        {
                            depTravelTime = depTravelTime + int.Parse(dtDepartFlight.Rows[d]["FlightTime"].ToString());
                        }

                        if (depTravelTime > 0)
                        {
                            double depTravelTimeTemp = depTravelTime / 60d;
                            depTravelHr = decimal.Parse(Math.Truncate(depTravelTimeTemp).ToString());
                            depTravelMin = Math.Round((decimal.Parse(depTravelTimeTemp.ToString()) - depTravelHr) * 60m);

                        }
                        depTravelTime = 0;
                        if (retTravelTime > 0)
                        {
                            double depTravelTimeTemp = retTravelTime / 60d;
                            returnTravelHr = decimal.Parse(Math.Truncate(depTravelTimeTemp).ToString());
                            returnTravelMin = Math.Round((decimal.Parse(depTravelTimeTemp.ToString()) - returnTravelHr) * 60m);
                        }
                        retTravelTime = 0;
                        // Hours and minutes are joined into one decimal of the form h.mm for the
                        // markup rules; 2 h 30 m becomes 2.30 and 7 h 5 m becomes 7.05.
                        depTravelTimeStr = Convert.ToDecimal(depTravelHr.ToString() + "." + depTravelMin.ToString("00"));
                        retTravelTimeStr = Convert.ToDecimal(returnTravelHr.ToString() + "." + returnTravelMin.ToString("00"));
                        // Connection counts per direction for markup; a one-way result has an
                        // empty return table, so retFlights is -1.
                        int departFlights = dtDepartFlight.Rows.Count - 1;
                        int retFlights = dtReturnFlight.Rows.Count - 1;
                        // Fills adtMarkup, chdMarkup and infMarkup by ref and returns the total.
                        // The fare type comes from the first distinct rule row; DataTable column
                        // lookup ignores case, so "fareType" finds the FareType column.
                        totalMarkup = markup_function.getTotalMarkupWithMarkupType(departCode, arrivalCode, airLineCodeStr,
                            cabinCode, adtCount, chdCount, infCount, departDt, returnDt,
                            depTravelTimeStr, retTravelTimeStr, ref adtMarkup, ref chdMarkup, ref infMarkup, websiteId, dtNewFareRuleKeyInfo.Rows[0]["fareType"].ToString(),
                            countryStr, adtTotFare, chdTotFare, infTotFare, departFlights, retFlights, departFareBasis, returnFareBasis,
                             null, null, null);

                        // Offline total for comparison: each per-person offline fare times its
                        // passenger count, built only when an offline fare was chosen.
                        decimal convertedOfflineFare;
                        convertedOfflineFare = 0;
                        if (!isOnlineFare)
                        {
                            convertedOfflineFare = adtOfflineFare * adtCount;
                        }

                        // The markup total adds child and infant markup only when those counts are
                        // not "0". Example: adult markup 10 with 2 adults and child markup 5 with
                        // 1 child gives 10 × 2 + 5 × 1 = 25.
                        convertedTotalMarkupFare = adtMarkup * adtCount;
                        if (Chd != "0")
                        {
                            convertedTotalMarkupFare = convertedTotalMarkupFare + (chdMarkup * chdCount);
                            if (!isOnlineFare)
                            {
                                convertedOfflineFare = convertedOfflineFare + (chdOfflineFare * chdCount);
                            }
                        }
                        if (Inf != "0")
                        {
                            convertedTotalMarkupFare = convertedTotalMarkupFare + (infMarkup * infCount);
                            if (!isOnlineFare)
                            {
                                convertedOfflineFare = convertedOfflineFare + (infOfflineFare * infCount);
                            }
                        }

                        // The marked-up total is the solution's TotalPrice plus the markup total;
                        // with 400.00 and 25 it is 425.00.
                        momondoTotAmt = (decimal.Parse(dtAirPricingSolution.Rows[k]["TotalPrice"].ToString()) + convertedTotalMarkupFare).ToString();
                        // If the offline total is higher than the marked-up API total, the API
                        // fare is kept; for example, an offline total of 450 against 425 keeps the
                        // API fare.
                        if (convertedOfflineFare > decimal.Parse(momondoTotAmt))
                        {
                            isOnlineFare = true;
                        }
                        // The index records where the fare came from. For solution id "3": "tp_3"
                        // for the API fare, "db_1003" for a chosen offline fare, and "db_2003" in
                        // permitted-carrier ("_OFF") mode. A non-numeric id makes int.Parse throw
                        // into the outer catch.
                        if (xmlNameSuffix.ToUpper().Trim() != "_OFF")
                        {
                            if (isOnlineFare)
                            {
                                indexIdStr = "tp_" + airPriceSolId;
                            }
                            else
                            {
                                indexIdStr = "db_" + (int.Parse(airPriceSolId) + 1000).ToString();
                            }
                        }
                        else
                        {
                            indexIdStr = "db_" + (int.Parse(airPriceSolId) + 2000).ToString();
                        }

                        xmlWriter.WriteStartElement("ItineraryDetails");
                        xmlWriter.WriteAttributeString("index", indexIdStr);

                        // API fare branch. Per-person base and tax come from the solution's
                        // AirPricingInfo rows by position, assuming adult first, then child, then
                        // infant, each with its three-character prefix removed.
                        if (isOnlineFare)
                        {


                            xmlWriter.WriteStartElement("AdtCount");
                            xmlWriter.WriteString(Adt);
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("AdtBaseFare");
                            xmlWriter.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3));
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("RowAdtBaseFare");
                            xmlWriter.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3));
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("AdtTaxFees");
                            xmlWriter.WriteString(dtNewAirPrice.Rows[0]["Taxes"].ToString().Remove(0, 3));
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("AdtMiscFees");
                            // The per-adult markup is written as AdtMiscFees, so base + tax + misc
                            // gives the marked-up price for one adult.
                            xmlWriter.WriteString(adtMarkup.ToString());
                            xmlWriter.WriteEndElement();




                            if (Chd != "0")
                            {
                                xmlWriter.WriteStartElement("ChdCount");
                                xmlWriter.WriteString(Chd);
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("ChdBaseFare");
                                xmlWriter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3));
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("RowChdBaseFare");
                                xmlWriter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3));
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("ChdTaxFees");
                                xmlWriter.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3));
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("ChdMiscFees");
                                xmlWriter.WriteString(chdMarkup.ToString());
                                xmlWriter.WriteEndElement();
                            }
                            else
                            {
                                xmlWriter.WriteStartElement("ChdCount");
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("ChdBaseFare");
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("ChdTaxFees");
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("ChdMiscFees");
                                xmlWriter.WriteEndElement();

                            }

                            if (Inf != "0")
                            {
                                xmlWriter.WriteStartElement("InfCount");
                                xmlWriter.WriteString(Inf);
                                xmlWriter.WriteEndElement();

                                // The infant row is AirPricingInfo row 2 when a child row precedes
                                // it, and row 1 when there are no children.
                                if (Chd != "0")
                                {
                                    xmlWriter.WriteStartElement("InfBaseFare");
                                    xmlWriter.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3));
                                    xmlWriter.WriteEndElement();
                                    xmlWriter.WriteStartElement("RowInfBaseFare");
                                    xmlWriter.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3));
                                    xmlWriter.WriteEndElement();
                                    xmlWriter.WriteStartElement("InfTaxFees");
                                    xmlWriter.WriteString(dtNewAirPrice.Rows[2]["Taxes"].ToString().Remove(0, 3));
                                    xmlWriter.WriteEndElement();

                                }
                                else
                                {
                                    xmlWriter.WriteStartElement("InfBaseFare");
                                    xmlWriter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3));
                                    xmlWriter.WriteEndElement();
                                    xmlWriter.WriteStartElement("RowInfBaseFare");
                                    xmlWriter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3));
                                    xmlWriter.WriteEndElement();
                                    xmlWriter.WriteStartElement("InfTaxFees");
                                    xmlWriter.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3));
                                    xmlWriter.WriteEndElement();
                                }
                                xmlWriter.WriteStartElement("InfMiscFees");
                                xmlWriter.WriteString(infMarkup.ToString());
                                xmlWriter.WriteEndElement();
                            }
                            else
                            {
                                xmlWriter.WriteStartElement("InfCount");
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("InfBaseFare");
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("InfTaxFees");
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("InfMiscFees");
                                xmlWriter.WriteEndElement();

                            }

                            // Youth elements are always written empty; this search never prices
                            // that type.
                            xmlWriter.WriteStartElement("YthCount");
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("YthBaseFare");
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("YthTaxFees");
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("YthMiscFees");
                            xmlWriter.WriteEndElement();

                            // TotAmount and TotAmountMarkup both carry the marked-up total,
                            // RowTotAmount the API total, and markupAmt their difference (425.00 −
                            // 400.00 = 25.00 in the example above).
                            xmlWriter.WriteStartElement("TotAmount");
                            xmlWriter.WriteString(momondoTotAmt);
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("RowTotAmount");
                            xmlWriter.WriteString(dtAirPricingSolution.Rows[k]["TotalPrice"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("TotAmountMarkup");
                            xmlWriter.WriteString(momondoTotAmt);
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("markupAmt");
                            xmlWriter.WriteString((decimal.Parse(momondoTotAmt) - decimal.Parse(dtAirPricingSolution.Rows[k]["TotalPrice"].ToString())).ToString());
                            xmlWriter.WriteEndElement();
                        }
                        else
                        {

                            xmlWriter.WriteStartElement("AdtCount");
                            xmlWriter.WriteString(Adt);
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("AdtBaseFare");
                            xmlWriter.WriteString(adtOfflineFare.ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("RowAdtBaseFare");
                            xmlWriter.WriteString(adtOfflineFare.ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("AdtTaxFees");
                            xmlWriter.WriteString("0.00");
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("AdtMiscFees");
                            xmlWriter.WriteString("0.00");
                            xmlWriter.WriteEndElement();


                            // The offline total is rebuilt here from the same per-person fares and
                            // counts, so it does not depend on the value computed before the
                            // branch.
                            convertedOfflineFare = 0;
                            convertedOfflineFare = adtOfflineFare * adtCount;

                            if (Chd != "0")
                            {
                                xmlWriter.WriteStartElement("ChdCount");
                                xmlWriter.WriteString(Chd);
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("ChdBaseFare");
                                xmlWriter.WriteString(chdOfflineFare.ToString());
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("RowChdBaseFare");
                                xmlWriter.WriteString(chdOfflineFare.ToString());
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("ChdTaxFees");
                                xmlWriter.WriteString("0.00");
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("ChdMiscFees");
                                xmlWriter.WriteString("0.00");
                                xmlWriter.WriteEndElement();
                                convertedOfflineFare = convertedOfflineFare + (chdOfflineFare * chdCount);
                            }
                            else
                            {
                                xmlWriter.WriteStartElement("ChdCount");
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("ChdBaseFare");
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("ChdTaxFees");
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("ChdMiscFees");
                                xmlWriter.WriteEndElement();

                            }

                            if (Inf != "0")
                            {
                                xmlWriter.WriteStartElement("InfCount");
                                xmlWriter.WriteString(Inf);
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("InfBaseFare");
                                xmlWriter.WriteString(infOfflineFare.ToString());
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("RowInfBaseFare");
                                xmlWriter.WriteString(infOfflineFare.ToString());
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("InfTaxFees");
                                xmlWriter.WriteString("0.00");
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("InfMiscFees");
                                xmlWriter.WriteString("0.00");
                                xmlWriter.WriteEndElement();
                                convertedOfflineFare = convertedOfflineFare + (infOfflineFare * infCount);
                            }
                            else
                            {
                                xmlWriter.WriteStartElement("InfCount");
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("InfBaseFare");
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("InfTaxFees");
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteStartElement("InfMiscFees");
                                xmlWriter.WriteEndElement();

                            }
                            // The offline total becomes this itinerary's amount. No markup is
                            // added, so markupAmt is written as zero.
                            momondoTotAmt = convertedOfflineFare.ToString();
                            xmlWriter.WriteStartElement("TotAmount");
                            xmlWriter.WriteString(convertedOfflineFare.ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("RowTotAmount");
                            xmlWriter.WriteString(convertedOfflineFare.ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("TotAmountMarkup");
                            xmlWriter.WriteString(convertedOfflineFare.ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("markupAmt");
                            xmlWriter.WriteString((convertedOfflineFare - convertedOfflineFare).ToString());
                            xmlWriter.WriteEndElement();

                        }

                        // The summary carrier is the earliest outbound leg's carrier, written as
                        // both AirlineCode and DepartAirlineCode.
                        momondoAirlineCode = dtDepartFlight.Rows[0]["Carrier"].ToString();
                        xmlWriter.WriteStartElement("AirlineCode");
                        xmlWriter.WriteString(dtDepartFlight.Rows[0]["Carrier"].ToString());
                        xmlWriter.WriteEndElement();


                        xmlWriter.WriteStartElement("DepartAirlineCode");
                        xmlWriter.WriteString(dtDepartFlight.Rows[0]["Carrier"].ToString());
                        xmlWriter.WriteEndElement();
                        // Looks up the airline name once per code and reuses it from the Hashtable
                        // for every later itinerary in this call.
                        if (!airlineCodeStr.Contains(dtDepartFlight.Rows[0]["Carrier"].ToString()))
                        {
                            htAirLineName.Add(dtDepartFlight.Rows[0]["Carrier"].ToString(), commonFunction.GetAirlineCode(dtDepartFlight.Rows[0]["Carrier"].ToString()));
                            airlineCodeStr = airlineCodeStr + dtDepartFlight.Rows[0]["Carrier"].ToString() + ",";
                        }
                        xmlWriter.WriteStartElement("DepartAirlineName");
                        xmlWriter.WriteString(htAirLineName[dtDepartFlight.Rows[0]["Carrier"].ToString()].ToString());
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteStartElement("DepartStopCount");
                        xmlWriter.WriteString((dtDepartFlight.Rows.Count - 1).ToString());
                        xmlWriter.WriteEndElement();


                        xmlWriter.WriteStartElement("DepartDepCityCode");
                        xmlWriter.WriteString(dtDepartFlight.Rows[0]["Origin"].ToString());
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteStartElement("DepartArrCityCode");
                        // The summary arrival city comes from the last FlightDetails row joined to
                        // the outbound legs, not from the last AirSegment row.
                        xmlWriter.WriteString(dtDepartFlight_Segment.Rows[dtDepartFlight_Segment.Rows.Count - 1]["Destination"].ToString());
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteStartElement("DepartDepDate");
                        xmlWriter.WriteString(dtDepartFlight.Rows[0]["DepartureTime"].ToString());
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteStartElement("DepartArrDate");
                        xmlWriter.WriteString(dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["ArrivalTime"].ToString());
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteStartElement("Equipment");
                        xmlWriter.WriteString(dtDepartFlight.Rows[0]["Equipment"].ToString());
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteStartElement("DepartBookingCode");
                        xmlWriter.WriteString(dtDepartFlight.Rows[0]["BookingCode"].ToString());
                        xmlWriter.WriteEndElement();



                        // Per-leg outbound pass: it caches names, writes one DepartPaxRow per leg,
                        // and sums the layover time between each leg and the next.
                        depTravelTime = 0;
                        layOverDepart = dtDepartFlight.Rows.Count;
                        colorStr = "";
                        depLayOverTime = 0;
                        depLayOverMinutes = 0;
                        for (int d = 0; d < dtDepartFlight.Rows.Count; d++)
                        {
                            if (!airlineCodeStr.Contains(dtDepartFlight.Rows[d]["Carrier"].ToString()))
                            {
                                htAirLineName.Add(dtDepartFlight.Rows[d]["Carrier"].ToString(), commonFunction.GetAirlineCode(dtDepartFlight.Rows[d]["Carrier"].ToString()));
                                airlineCodeStr = airlineCodeStr + dtDepartFlight.Rows[d]["Carrier"].ToString() + ",";
                            }

                            if (!airportCodeStr.Contains(dtDepartFlight.Rows[d]["Origin"].ToString()))
                            {
                                htAirportName.Add(dtDepartFlight.Rows[d]["Origin"].ToString(), commonFunction.GetAirportName(dtDepartFlight.Rows[d]["Origin"].ToString()));
                                airportCodeStr = airportCodeStr + dtDepartFlight.Rows[d]["Origin"].ToString() + ",";
                            }

                            if (!airportCodeStr.Contains(dtDepartFlight.Rows[d]["Destination"].ToString()))
                            {
                                htAirportName.Add(dtDepartFlight.Rows[d]["Destination"].ToString(), commonFunction.GetAirportName(dtDepartFlight.Rows[d]["Destination"].ToString()));
                                airportCodeStr = airportCodeStr + dtDepartFlight.Rows[d]["Destination"].ToString() + ",";
                            }

                            xmlWriter.WriteStartElement("DepartPaxRow");
                            xmlWriter.WriteAttributeString("Id", d.ToString());
                            xmlWriter.WriteStartElement("DepartAirlineCode");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["Carrier"].ToString());
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("DepartAirlineName");
                            xmlWriter.WriteString(htAirLineName[dtDepartFlight.Rows[d]["Carrier"].ToString()].ToString());
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("DepartDepCityName");
                            xmlWriter.WriteString(htAirportName[dtDepartFlight.Rows[d]["Origin"].ToString()].ToString());
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("DepartDepCityCode");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["Origin"].ToString());
                            xmlWriter.WriteEndElement();

                            // DateTimeOffset keeps the offset given in the timestamp, so HH:mm
                            // shows the clock time at that offset, and the date uses the en-GB day
                            // and month names.
                            DateTimeOffset dt1 = DateTimeOffset.Parse(dtDepartFlight.Rows[d]["DepartureTime"].ToString());

                            xmlWriter.WriteStartElement("DepartDepTime");
                            xmlWriter.WriteString(dt1.ToString("HH:mm"));
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("DepartDepDate");
                            xmlWriter.WriteString(dt1.ToString("ddd, dd MMM yyyy"));
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("DepartDepFlightno");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["FlightNumber"].ToString());
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("DepartArrCityName");
                            xmlWriter.WriteString(htAirportName[dtDepartFlight.Rows[d]["Destination"].ToString()].ToString());
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("DepartArrCityCode");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["Destination"].ToString());
                            xmlWriter.WriteEndElement();

                            DateTimeOffset dt2 = DateTimeOffset.Parse(dtDepartFlight.Rows[d]["ArrivalTime"].ToString());

                            xmlWriter.WriteStartElement("DepartArrTime");
                            xmlWriter.WriteString(dt2.ToString("HH:mm"));
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("DepartArrDate");
                            xmlWriter.WriteString(dt2.ToString("ddd, dd MMM yyyy"));
                            xmlWriter.WriteEndElement();

                            // Terminal columns exist only if BindSegmentRefDetails added them;
                            // without them an empty element keeps the row's shape.
                            if (dtDepartFlight.Columns.Contains("OriginTerminal"))
                            {
                                xmlWriter.WriteStartElement("OriginTerminal");
                                xmlWriter.WriteString(dtDepartFlight.Rows[d]["OriginTerminal"].ToString());
                                xmlWriter.WriteEndElement();
                            }
                            else
                            {
                                xmlWriter.WriteStartElement("OriginTerminal");
                                xmlWriter.WriteEndElement();
                            }
                            if (dtDepartFlight.Columns.Contains("DestinationTerminal"))
                            {
                                xmlWriter.WriteStartElement("DestinationTerminal");
                                xmlWriter.WriteString(dtDepartFlight.Rows[d]["DestinationTerminal"].ToString());
                                xmlWriter.WriteEndElement();
                            }
                            else
                            {
                                xmlWriter.WriteStartElement("DestinationTerminal");
                                xmlWriter.WriteEndElement();
                            }



                            xmlWriter.WriteStartElement("TravelTime");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["FlightTime"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("Equipment");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["Equipment"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteEndElement();

                            // The printed outbound duration comes from the first FlightDetails
                            // row's TravelTime, not from the FlightTime sum used for markup.
                            if (d == 0)
                            {
                                depTravelTime = int.Parse(dtDepartFlight_Segment.Rows[d]["TravelTime"].ToString());
                            }

                            // While another leg follows, the gap from this leg's arrival to the
                            // next leg's departure is added: whole days count as 24 hours each,
                            // plus the remaining hours, and minutes are kept apart. A gap of 1 day
                            // 2 h 15 m adds 26 hours and 15 minutes.
                            if (layOverDepart > 1)
                            {
                                DateTimeOffset dt5 = DateTimeOffset.Parse(dtDepartFlight.Rows[d]["ArrivalTime"].ToString());
                                DateTimeOffset dt6 = DateTimeOffset.Parse(dtDepartFlight.Rows[d + 1]["DepartureTime"].ToString());
                                day = 0;
                                hours = 0;
                                minutes = 0;
                                TimeSpan span = dt6.Subtract(dt5);
                                day = span.Days;
                                if (day > 0)
                                {
                                    hours = (day * 24) + span.Hours;
                                }
                                else
                                {
                                    hours = span.Hours;
                                }
                                depLayOverTime = hours + depLayOverTime;
                                minutes = span.Minutes;
                                depLayOverMinutes = minutes + depLayOverMinutes;
                            }
                            layOverDepart = layOverDepart - 1;
                        }
                        // Minutes of 60 or more are folded into hours before banding. Layovers of
                        // 1 h 45 m and 2 h 30 m give 3 hours and 75 minutes; 75 / 60 = 1.25 gives
                        // 1 more hour and 15 minutes, so the value is 4.15, which is over 4 and up
                        // to 8, giving band "2". No layover hours at all gives band "1".
                        try
                        {
                            string remainingMinutes;
                            if (depLayOverMinutes >= 60)
                            {
                                double totalHours = depLayOverMinutes / 60d;
                                decimal wholeHours = decimal.Parse(Math.Truncate(totalHours).ToString());
                                remainingMinutes = Math.Round((decimal.Parse(totalHours.ToString()) - wholeHours) * 60m).ToString();
                                depLayOverTime = (int)wholeHours + depLayOverTime;
                            }
                            else
                            {
                                remainingMinutes = depLayOverMinutes.ToString();
                            }

                            if (depLayOverTime != 0)
                            {
                                decimal hoursAndMinutes = decimal.Parse(depLayOverTime.ToString() + "." + remainingMinutes);
                                if (hoursAndMinutes <= 4m)
                                {
                                    colorStr = "1";
                                }
                                else if (hoursAndMinutes > 4m && hoursAndMinutes <= 8m)
                                {
                                    colorStr = "2";
                                }
                                else
                                {
                                    colorStr = "3";
                                }
                            }
                            else
                            {
                                colorStr = "1";
                            }
                        }
                        catch (Exception ey)
                        {
                            exceptionHandler.WriteAPIError(ey.StackTrace);
                        }
                        // A single-leg outbound has no layover, so its colour is always "1".
                        if (dtDepartFlight.Rows.Count > 1)
                        {
                            xmlWriter.WriteStartElement("DepStopDurationColor");
                            xmlWriter.WriteString(colorStr);

                            xmlWriter.WriteEndElement();
                        }
                        else
                        {
                            xmlWriter.WriteStartElement("DepStopDurationColor");
                            xmlWriter.WriteString("1");

                            xmlWriter.WriteEndElement();
                        }






                        // Formats TravelTime minutes as "Xh Ym". For 425 minutes: 425 / 60 ≈
                        // 7.083, whole hours 7, minutes round(0.083 × 60) = 5, giving "7h 5m";
                        // zero or less prints "0h 0m".
                        if (depTravelTime > 0)
                        {
                            double totalHours = depTravelTime / 60d;
                            decimal wholeHours = decimal.Parse(Math.Truncate(totalHours).ToString());
                            decimal minutes = Math.Round((decimal.Parse(totalHours.ToString()) - wholeHours) * 60m);
                            xmlWriter.WriteStartElement("DepartDuration");
                            xmlWriter.WriteString(wholeHours.ToString() + "h " + minutes.ToString() + "m");
                            xmlWriter.WriteEndElement();
                        }
                        else
                        {
                            xmlWriter.WriteStartElement("DepartDuration");
                            xmlWriter.WriteString("0h 0m");
                            xmlWriter.WriteEndElement();
                        }
                        // The return pass mirrors the outbound one; for a one-way result the table
                        // is empty, so nothing is written and the layover values stay 0.
                        retTravelTime = 0;
                        colorStr = "";
                        retLayOverTime = 0;
                        retLayOverMinutes = 0;
                        layOverReturn = dtReturnFlight.Rows.Count;
                        for (int r = 0; r < dtReturnFlight.Rows.Count; r++)
                        {
                            if (!airlineCodeStr.Contains(dtReturnFlight.Rows[r]["Carrier"].ToString()))
                            {
                                htAirLineName.Add(dtReturnFlight.Rows[r]["Carrier"].ToString(), commonFunction.GetAirlineCode(dtReturnFlight.Rows[r]["Carrier"].ToString()));
                                airlineCodeStr = airlineCodeStr + dtReturnFlight.Rows[r]["Carrier"].ToString() + ",";
                            }

                            if (!airportCodeStr.Contains(dtReturnFlight.Rows[r]["Origin"].ToString()))
                            {
                                htAirportName.Add(dtReturnFlight.Rows[r]["Origin"].ToString(), commonFunction.GetAirportName(dtReturnFlight.Rows[r]["Origin"].ToString()));
                                airportCodeStr = airportCodeStr + dtReturnFlight.Rows[r]["Origin"].ToString() + ",";
                            }

                            if (!airportCodeStr.Contains(dtReturnFlight.Rows[r]["Destination"].ToString()))
                            {
                                htAirportName.Add(dtReturnFlight.Rows[r]["Destination"].ToString(), commonFunction.GetAirportName(dtReturnFlight.Rows[r]["Destination"].ToString()));
                                airportCodeStr = airportCodeStr + dtReturnFlight.Rows[r]["Destination"].ToString() + ",";
                            }
                            xmlWriter.WriteStartElement("ReturnPaxRow");
                            xmlWriter.WriteAttributeString("Id", r.ToString());
                            xmlWriter.WriteStartElement("ReturnAirlineCode");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["Carrier"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("ReturnAirlineName");
                            xmlWriter.WriteString(htAirLineName[dtReturnFlight.Rows[r]["Carrier"].ToString()].ToString());
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("ReturnDepCityName");
                            xmlWriter.WriteString(htAirportName[dtReturnFlight.Rows[r]["Origin"].ToString()].ToString());
                            xmlWriter.WriteEndElement();


                            xmlWriter.WriteStartElement("ReturnDepCityCode");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["Origin"].ToString());
                            xmlWriter.WriteEndElement();



                            DateTimeOffset dt3 = DateTimeOffset.Parse(dtReturnFlight.Rows[r]["DepartureTime"].ToString());


                            xmlWriter.WriteStartElement("ReturnDepTime");
                            xmlWriter.WriteString(dt3.ToString("HH:mm"));
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("ReturnDepDate");
                            xmlWriter.WriteString(dt3.ToString("ddd, dd MMM yyyy"));
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("ReturnDepFlightno");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["FlightNumber"].ToString());
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("ReturnArrCityName");
                            xmlWriter.WriteString(htAirportName[dtReturnFlight.Rows[r]["Destination"].ToString()].ToString());
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("ReturnArrCityCode");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["Destination"].ToString());
                            xmlWriter.WriteEndElement();


                            DateTimeOffset dt4 = DateTimeOffset.Parse(dtReturnFlight.Rows[r]["ArrivalTime"].ToString());

                            xmlWriter.WriteStartElement("ReturnArrTime");
                            xmlWriter.WriteString(dt4.ToString("HH:mm"));
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("ReturnArrDate");
                            xmlWriter.WriteString(dt4.ToString("ddd, dd MMM yyyy"));
                            xmlWriter.WriteEndElement();

                            if (dtReturnFlight.Columns.Contains("OriginTerminal"))
                            {
                                xmlWriter.WriteStartElement("OriginTerminal");
                                xmlWriter.WriteString(dtReturnFlight.Rows[r]["OriginTerminal"].ToString());
                                xmlWriter.WriteEndElement();
                            }
                            else
                            {
                                xmlWriter.WriteStartElement("OriginTerminal");
                                xmlWriter.WriteEndElement();
                            }
                            if (dtReturnFlight.Columns.Contains("DestinationTerminal"))
                            {
                                xmlWriter.WriteStartElement("DestinationTerminal");
                                xmlWriter.WriteString(dtReturnFlight.Rows[r]["DestinationTerminal"].ToString());
                                xmlWriter.WriteEndElement();
                            }
                            else
                            {
                                xmlWriter.WriteStartElement("DestinationTerminal");
                                xmlWriter.WriteEndElement();
                            }



                            xmlWriter.WriteStartElement("TravelTime");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["FlightTime"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("Equipment");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["Equipment"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteEndElement();

                            if (r == 0)
                            {
                                // As outbound, the printed return duration uses the first return
                                // FlightDetails row's TravelTime.
                                retTravelTime = int.Parse(dtReturnFlight_Segment.Rows[r]["TravelTime"].ToString());
                            }


                            if (layOverReturn > 1)
                            {
                                DateTimeOffset dt5 = DateTimeOffset.Parse(dtReturnFlight.Rows[r]["ArrivalTime"].ToString());
                                DateTimeOffset dt6 = DateTimeOffset.Parse(dtReturnFlight.Rows[r + 1]["DepartureTime"].ToString());
                                day = 0;
                                hours = 0;
                                minutes = 0;
                                TimeSpan span = dt6.Subtract(dt5);
                                day = span.Days;
                                if (day > 0)
                                {
                                    hours = (day * 24) + span.Hours;
                                }
                                else
                                {
                                    hours = span.Hours;
                                }
                                retLayOverTime = hours + retLayOverTime;
                                minutes = span.Minutes;
                                retLayOverMinutes = minutes + retLayOverMinutes;
                            }
                            layOverReturn = layOverReturn - 1;
                        }
                        // Same banding as outbound, with whole-number remaining minutes; any
                        // exception here is ignored and leaves the colour as last set.
                        try
                        {
                            int remainingMinutes;
                            if (retLayOverMinutes >= 60)
                            {
                                double totalHours = retLayOverMinutes / 60d;
                                decimal wholeHours = decimal.Parse(Math.Truncate(totalHours).ToString());
                                remainingMinutes = int.Parse(Math.Round((decimal.Parse(totalHours.ToString()) - wholeHours) * 60m).ToString());
                                retLayOverTime = (int)wholeHours + retLayOverTime;
                            }
                            else
                            {
                                remainingMinutes = retLayOverMinutes;
                            }

                            if (retLayOverTime != 0)
                            {
                                decimal hoursAndMinutes = decimal.Parse(retLayOverTime.ToString() + "." + remainingMinutes);
                                if (hoursAndMinutes <= 4m)
                                {
                                    colorStr = "1";
                                }
                                else if (hoursAndMinutes > 4m && hoursAndMinutes <= 8m)
                                {
                                    colorStr = "2";
                                }
                                else
                                {
                                    colorStr = "3";
                                }
                            }
                            else
                            {
                                colorStr = "1";
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // The return summary elements are written only when return legs exist, so
                        // one-way itineraries have no ReturnStopCount, ReturnDuration or
                        // RetStopDurationColor.
                        if (dtReturnFlight.Rows.Count > 0)
                        {

                            if (dtReturnFlight.Rows.Count > 1)
                            {
                                xmlWriter.WriteStartElement("RetStopDurationColor");
                                xmlWriter.WriteString(colorStr);
                                xmlWriter.WriteEndElement();
                            }
                            else
                            {
                                xmlWriter.WriteStartElement("RetStopDurationColor");
                                xmlWriter.WriteString("1");
                                xmlWriter.WriteEndElement();
                            }

                            xmlWriter.WriteStartElement("ReturnAirlineName");
                            xmlWriter.WriteString(htAirLineName[dtReturnFlight.Rows[0]["Carrier"].ToString()].ToString());
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("ReturnAirlineCode");
                            xmlWriter.WriteString(dtReturnFlight.Rows[0]["Carrier"].ToString());
                            xmlWriter.WriteEndElement();


                            xmlWriter.WriteStartElement("ReturnStopCount");
                            xmlWriter.WriteString((dtReturnFlight.Rows.Count - 1).ToString());
                            xmlWriter.WriteEndElement();


                            xmlWriter.WriteStartElement("ReturnDepCityCode");
                            xmlWriter.WriteString(dtReturnFlight.Rows[0]["Origin"].ToString());
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("ReturnArrCityCode");
                            xmlWriter.WriteString(dtReturnFlight.Rows[dtReturnFlight.Rows.Count - 1]["Destination"].ToString());
                            xmlWriter.WriteEndElement();


                            xmlWriter.WriteStartElement("ReturnDepDate");
                            xmlWriter.WriteString(dtReturnFlight.Rows[0]["DepartureTime"].ToString());
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("ReturnArrDate");
                            xmlWriter.WriteString(dtReturnFlight.Rows[dtReturnFlight.Rows.Count - 1]["ArrivalTime"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("ReturnBookingCode");
                            xmlWriter.WriteString(dtReturnFlight.Rows[0]["BookingCode"].ToString());
                            xmlWriter.WriteEndElement();

                            if (retTravelTime > 0)
                            {
                                double totalHours = retTravelTime / 60d;
                                decimal wholeHours = decimal.Parse(Math.Truncate(totalHours).ToString());
                                decimal minutes = Math.Round((decimal.Parse(totalHours.ToString()) - wholeHours) * 60m);
                                xmlWriter.WriteStartElement("ReturnDuration");
                                xmlWriter.WriteString(wholeHours.ToString() + "h " + minutes.ToString() + "m");
                                xmlWriter.WriteEndElement();
                            }
                            else
                            {
                                xmlWriter.WriteStartElement("ReturnDuration");
                                xmlWriter.WriteString("0h 0m");
                                xmlWriter.WriteEndElement();
                            }


                        }

                        // MiscDetails repeats each leg's raw segment attributes (key, group,
                        // times, booking code and counts, carrier, flight number) in the form
                        // received from the response, for use after the search.
                        xmlWriter.WriteComment("Misc Details");
                        xmlWriter.WriteStartElement("MiscDetails");
                        for (int d = 0; d < dtDepartFlight.Rows.Count; d++)
                        {
                            xmlWriter.WriteStartElement("DepartMiscDetails");
                            xmlWriter.WriteAttributeString("Id", d.ToString());
                            xmlWriter.WriteStartElement("Key");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["Key"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("Group");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["Group"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("DepartureTime");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["DepartureTime"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("ArrivalTime");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["ArrivalTime"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("FlightTime");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["FlightTime"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("Distance");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["Distance"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("ETicketability");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["ETicketability"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("Equipment");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["Equipment"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("ChangeOfPlane");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["ChangeOfPlane"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("ParticipantLevel");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["ParticipantLevel"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("OptionalServicesIndicator");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["OptionalServicesIndicator"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("AvailabilitySource");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["AvailabilitySource"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("BookingCounts");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["BookingCounts"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("BookingCode");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["BookingCode"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("Origin");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["Origin"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("Destination");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["Destination"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("Carrier");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["Carrier"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("FlightNumber");
                            xmlWriter.WriteString(dtDepartFlight.Rows[d]["FlightNumber"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteEndElement();
                        }
                        for (int r = 0; r < dtReturnFlight.Rows.Count; r++)
                        {
                            xmlWriter.WriteStartElement("ReturnMiscDetails");
                            xmlWriter.WriteAttributeString("Id", r.ToString());
                            xmlWriter.WriteStartElement("Key");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["Key"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("Group");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["Group"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("DepartureTime");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["DepartureTime"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("ArrivalTime");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["ArrivalTime"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("FlightTime");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["FlightTime"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("Distance");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["Distance"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("ETicketability");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["ETicketability"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("Equipment");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["Equipment"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("ChangeOfPlane");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["ChangeOfPlane"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("ParticipantLevel");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["ParticipantLevel"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("OptionalServicesIndicator");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["OptionalServicesIndicator"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("AvailabilitySource");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["AvailabilitySource"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("BookingCounts");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["BookingCounts"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("BookingCode");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["BookingCode"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("Origin");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["Origin"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("Destination");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["Destination"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("Carrier");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["Carrier"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteStartElement("FlightNumber");
                            xmlWriter.WriteString(dtReturnFlight.Rows[r]["FlightNumber"].ToString());
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteEndElement();
                        }

                        // Fare rule key, reference, type and basis come from the first distinct
                        // rule row only, even when the solution has several fare components.
                        xmlWriter.WriteStartElement("FareRuleKey");
                        xmlWriter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareRuleKey_Text"].ToString());
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteStartElement("FareInfoRef");
                        xmlWriter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareInfoRef"].ToString());
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteStartElement("FareType");
                        xmlWriter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareType"].ToString());
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteStartElement("FareBasis");
                        xmlWriter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareBasis"].ToString());
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteStartElement("APISessionId");
                        xmlWriter.WriteString(userHitStr);
                        xmlWriter.WriteEndElement();
                        // The first end closes MiscDetails and the second closes this itinerary's
                        // ItineraryDetails.
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteEndElement();


                    }

                }
                // Closes the MasterDetails root; Close flushes the file to disk.
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndDocument();
                xmlWriter.Close();
            }
            // Abandoning the session discards everything stored in it for this request, including
            // the "airine" list that GetMaster_tp may have saved.
            HttpContext.Current.Session.Abandon();
            momondoFinalMaster = "<Success></Success>";
            return true;
        }
        catch (Exception exce)
        {
            // On any failure the writer is closed so the file handle is released; the partly
            // written file is left as it is, the user hit and stack trace are logged, and the
            // caller gets false with "".
            if (xmlWriter != null)
            {
                xmlWriter.Close();
            }
            exceptionHandler.WriteApplicationError(userHitStr + "\n" + exce.StackTrace);
            momondoFinalMaster = "";
            return false;
        }
    }

    /// <summary>
    /// Gathers the rows that belong to one pricing solution: its journeys, its AirPricingInfo rows
    /// tagged with passenger type, and their BookingInfo rows. It then binds segments, and binds
    /// fare rules only if the itinerary is still visible. Exceptions are logged and leave the
    /// tables as far as they got.
    /// </summary>
    private void BindFlightDetails(string AirPriceSolId)
    {
        try
        {
            // Journeys whose AirPricingSolution_Id matches the id are copied into a fresh clone,
            // so earlier solutions' journeys are dropped.
            dtNewJouney = dtJourney.Clone();

            if (!Object.Equals(dtJourney, null))
            {
                for (int j = 0; j <= dtJourney.Rows.Count - 1; j++)
                {
                    if (dtJourney.Rows[j]["AirPricingSolution_Id"].ToString() == AirPriceSolId)
                    {
                        dtNewJouney.ImportRow(dtJourney.Rows[j]);
                    }

                }
            }





            // Each matching AirPricingInfo row is copied and tagged with the Code of its
            // PassengerType row. airPriceCount indexes the row just imported, because ImportRow
            // appends. If no PassengerType row matches, First throws, the error is logged and the
            // type stays empty.
            dtNewAirPrice = dtAirPriceInfo.Clone();
            dtNewAirPrice.Columns.Add("PassengerType");
            int airPriceCount = 0;
            if (!Object.Equals(dtAirPriceInfo, null))
            {
                for (int j = 0; j < dtAirPriceInfo.Rows.Count; j++)
                {
                    if (dtAirPriceInfo.Rows[j]["AirPricingSolution_Id"].ToString() == AirPriceSolId)
                    {
                        dtNewAirPrice.ImportRow(dtAirPriceInfo.Rows[j]);

                        try
                        {
                            string passengerType = (from r in dtPassengerType.AsEnumerable()
                                                    where r.Field<int>("AirPricingInfo_Id") == int.Parse(dtNewAirPrice.Rows[airPriceCount]["AirPricingInfo_Id"].ToString())
                                                    select r.Field<string>("Code")).First();
                            dtNewAirPrice.Rows[airPriceCount]["PassengerType"] = passengerType;
                        }
                        catch (Exception ey)
                        {
                            exceptionHandler.WriteApplicationError(ey.StackTrace);
                        }
                        airPriceCount++;
                    }

                }
            }

            // Keeps only the BookingInfo rows of this solution's pricing infos; they supply each
            // segment's booking code.
            dtBookingInfoClone = dtBookingInfo.Clone();
            for (int k = 0; k < dtNewAirPrice.Rows.Count; k++)
            {
                for (int i = 0; i < dtBookingInfo.Rows.Count; i++)
                {
                    if (dtNewAirPrice.Rows[k]["AirPricingInfo_Id"].ToString() == dtBookingInfo.Rows[i]["AirPricingInfo_Id"].ToString())
                    {
                        dtBookingInfoClone.ImportRow(dtBookingInfo.Rows[i]);
                    }
                }
            }



            // Segment binding has to run before fare rules because it resets isFareVisible to true
            // and may clear it again.
            BindSegmentRefDetails();
            if (isFareVisible)
            {
                BindFareInfoRule();
            }
        }

        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
        }
    }

    /// <summary>
    /// Builds dtDepartFlight and dtReturnFlight for the current solution through journey →
    /// AirSegmentRef → AirSegment. It adds booking codes, applies the same-airline and codeshare
    /// visibility rules, and attaches FlightDetails rows with terminals.
    /// </summary>
    private void BindSegmentRefDetails()
    {
        try
        {
            isFareVisible = true;
            // Segment references are chosen by Journey_Id and segments by Key, so a segment used
            // in two journeys of the solution is imported once per reference.
            dtNewAirSegmentRef = dtAirSegmentRef.Clone();
            for (int j = 0; j < dtNewJouney.Rows.Count; j++)
            {
                for (int i = 0; i < dtAirSegmentRef.Rows.Count; i++)
                {
                    if (dtAirSegmentRef.Rows[i]["Journey_Id"].ToString() == dtNewJouney.Rows[j]["Journey_Id"].ToString())
                    {
                        dtNewAirSegmentRef.ImportRow(dtAirSegmentRef.Rows[i]);
                    }
                }
            }
            dtNewAirSeg = dtAirSegment.Clone();
            for (int h = 0; h < dtNewAirSegmentRef.Rows.Count; h++)
            {
                for (int s = 0; s < dtAirSegment.Rows.Count; s++)
                {
                    if (dtAirSegment.Rows[s]["Key"].ToString() == dtNewAirSegmentRef.Rows[h]["Key"].ToString())
                    {
                        dtNewAirSeg.ImportRow(dtAirSegment.Rows[s]);
                    }
                }
            }
            dtDepartFlight = dtNewAirSeg.Clone();
            dtReturnFlight = dtNewAirSeg.Clone();
            string carrierStr = "";
            int ib = 0;
            // The index is never advanced. Each pass moves row 0 into the outbound or return table
            // and removes it, so the loop ends when dtNewAirSeg is empty. ib counts passes so the
            // first row's carrier is captured once.
            for (int i = 0; i < dtNewAirSeg.Rows.Count; )
            {
                if (dtNewAirSeg.Rows.Count > 0)
                {
                    try
                    {
                        // With isSameAirline set to "1", any segment whose carrier differs from
                        // the first segment's hides the itinerary; a missing setting is ignored by
                        // the empty catch.
                        if (ConfigurationManager.AppSettings["isSameAirline"].ToString() == "1")
                        {
                            if (ib == 0)
                            {
                                carrierStr = dtNewAirSeg.Rows[0]["Carrier"].ToString();
                            }
                            if (carrierStr != dtNewAirSeg.Rows[i]["Carrier"].ToString())
                            {
                                isFareVisible = false;
                            }
                        }
                    }
                    catch
                    {
                    }

                    // Group "0" marks the outbound direction; every other group value is treated
                    // as return.
                    if (dtNewAirSeg.Rows[i]["Group"].ToString() == "0")
                    {
                        dtDepartFlight.ImportRow(dtNewAirSeg.Rows[i]);
                        dtNewAirSeg.Rows.RemoveAt(i);
                        dtNewAirSeg.AcceptChanges();


                    }
                    else
                    {
                        dtReturnFlight.ImportRow(dtNewAirSeg.Rows[i]);


                        dtNewAirSeg.Rows.RemoveAt(i);
                        dtNewAirSeg.AcceptChanges();
                    }
                }
                ib = ib + 1;
            }


            // ReadXml leaves DepartureTime as text, so the order is the text order of the
            // timestamps.
            DataView view = dtDepartFlight.DefaultView;
            view.Sort = "DepartureTime asc";
            dtDepartFlight = view.ToTable();

            DataView view1 = dtReturnFlight.DefaultView;
            view1.Sort = "DepartureTime asc";
            dtReturnFlight = view1.ToTable();


            // BookingCode and BookingCounts are added empty; BookingCode is filled from
            // BookingInfo by matching the segment Key to SegmentRef.
            dtDepartFlight.Columns.Add("BookingCounts");
            dtReturnFlight.Columns.Add("BookingCounts");

            dtDepartFlight.Columns.Add("BookingCode");
            dtReturnFlight.Columns.Add("BookingCode");
            for (int k = 0; k < dtDepartFlight.Rows.Count; k++)
            {
                if (isFareVisible)
                {
                    for (int i = 0; i < dtBookingInfoClone.Rows.Count; i++)
                    {
                        if (dtDepartFlight.Rows[k]["Key"].ToString() == dtBookingInfoClone.Rows[i]["SegmentRef"].ToString())
                        {

                            dtDepartFlight.Rows[k]["BookingCode"] = dtBookingInfoClone.Rows[i]["BookingCode"].ToString();
                            dtDepartFlight.AcceptChanges();
                        }

                    }
                    // With CodeShareDisabled set to "1", a leg is hidden when a CodeshareInfo row
                    // for that same segment names an operating carrier that differs from the
                    // marketing carrier and appears in the configured codeshare list for that
                    // carrier. A CodeshareInfo row for another segment, or one whose operator
                    // equals the carrier, ends the inner check for that row.
                    if (ConfigurationManager.AppSettings["CodeShareDisabled"].ToString() == "1")
                    {
                        if (dtBookingCodeInfo != null && dtBookingCodeInfo.Rows.Count > 0)
                        {
                            for (int i = 0; i <= dtBookingCodeInfo.Rows.Count - 1; i++)
                            {
                                if (dtAirlineCodeShare != null && dtAirlineCodeShare.Rows.Count > 0)
                                {
                                    for (int ij = 0; ij < dtAirlineCodeShare.Rows.Count; ij++)
                                    {
                                        if (dtAirlineCodeShare.Rows[ij]["airlineCode"].ToString().Equals(dtDepartFlight.Rows[k]["Carrier"].ToString()) && dtAirlineCodeShare.Rows[ij]["airlineCode_codeShare"].ToString().Contains(dtBookingCodeInfo.Rows[i]["OperatingCarrier"].ToString()))
                                        {
                                            if (dtBookingCodeInfo.Rows[i]["AirSegment_Id"].ToString() != dtDepartFlight.Rows[k]["AirSegment_Id"].ToString() || dtBookingCodeInfo.Rows[i]["OperatingCarrier"].ToString() == dtDepartFlight.Rows[k]["Carrier"].ToString())
                                            {
                                                break;
                                            }
                                            else
                                            {
                                                isFareVisible = false;
                                                break;
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }
            // Return legs are checked only while the itinerary is still visible after the outbound
            // pass.
            if (isFareVisible)
            {
                for (int k = 0; k < dtReturnFlight.Rows.Count; k++)
                {
                    if (isFareVisible)
                    {
                        for (int i = 0; i < dtBookingInfoClone.Rows.Count; i++)
                        {
                            if (dtReturnFlight.Rows[k]["Key"].ToString() == dtBookingInfoClone.Rows[i]["SegmentRef"].ToString())
                            {
                                dtReturnFlight.Rows[k]["BookingCode"] = dtBookingInfoClone.Rows[i]["BookingCode"].ToString();
                                dtReturnFlight.AcceptChanges();
                            }
                        }
                    }
                    if (ConfigurationManager.AppSettings["CodeShareDisabled"].ToString() == "1")
                    {
                        if (dtBookingCodeInfo != null && dtBookingCodeInfo.Rows.Count > 0)
                        {
                            for (int i = 0; i <= dtBookingCodeInfo.Rows.Count - 1; i++)
                            {
                                if (dtAirlineCodeShare != null && dtAirlineCodeShare.Rows.Count > 0)
                                {
                                    for (int ij = 0; ij < dtAirlineCodeShare.Rows.Count; ij++)
                                    {
                                        if (dtAirlineCodeShare.Rows[ij]["airlineCode"].ToString().Equals(dtReturnFlight.Rows[k]["Carrier"].ToString()) && dtAirlineCodeShare.Rows[ij]["airlineCode_codeShare"].ToString().Contains(dtBookingCodeInfo.Rows[i]["OperatingCarrier"].ToString()))
                                        {
                                            if (dtBookingCodeInfo.Rows[i]["AirSegment_Id"].ToString() != dtReturnFlight.Rows[k]["AirSegment_Id"].ToString() || dtBookingCodeInfo.Rows[i]["OperatingCarrier"].ToString() == dtReturnFlight.Rows[k]["Carrier"].ToString())
                                            {
                                                break;
                                            }
                                            else
                                            {
                                                isFareVisible = false;
                                                break;
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }

            // For visible itineraries, FlightDetails rows are joined through FlightDetailsRef on
            // AirSegment_Id and Key. Flight number and carrier are copied onto them, and their
            // terminals are copied back onto the leg when those columns exist.
            if (isFareVisible)
            {
                dtDepartFlight_Segment = dtFlightDetails.Clone();
                dtReturnFlight_Segment = dtFlightDetails.Clone();

                dtDepartFlight.Columns.Add("OriginTerminal");
                dtDepartFlight.Columns.Add("DestinationTerminal");
                dtReturnFlight.Columns.Add("OriginTerminal");
                dtReturnFlight.Columns.Add("DestinationTerminal");

                dtDepartFlight_Segment.Columns.Add("FlightNumber");
                dtReturnFlight_Segment.Columns.Add("FlightNumber");
                dtDepartFlight_Segment.Columns.Add("Carrier");
                dtReturnFlight_Segment.Columns.Add("Carrier");

                // d and rc track the index of the row just appended to each FlightDetails table,
                // since ImportRow always appends at the end.
                int d = 0;
                int rc = 0;
                for (int k = 0; k < dtDepartFlight.Rows.Count; k++)
                {
                    for (int j = 0; j < dtFlightDetailsRef.Rows.Count; j++)
                    {
                        if (dtFlightDetailsRef.Rows[j]["AirSegment_Id"].ToString() == dtDepartFlight.Rows[k]["AirSegment_Id"].ToString())
                        {
                            for (int i = 0; i < dtFlightDetails.Rows.Count; i++)
                            {
                                if (dtFlightDetails.Rows[i]["Key"].ToString() == dtFlightDetailsRef.Rows[j]["Key"].ToString())
                                {
                                    dtDepartFlight_Segment.ImportRow(dtFlightDetails.Rows[i]);
                                    dtDepartFlight_Segment.Rows[d]["FlightNumber"] = dtDepartFlight.Rows[k]["FlightNumber"].ToString();
                                    dtDepartFlight_Segment.Rows[d]["Carrier"] = dtDepartFlight.Rows[k]["Carrier"].ToString();

                                    if (dtDepartFlight_Segment.Columns.Contains("OriginTerminal"))
                                    {

                                        dtDepartFlight.Rows[k]["OriginTerminal"] = dtDepartFlight_Segment.Rows[d]["OriginTerminal"];
                                    }
                                    if (dtDepartFlight_Segment.Columns.Contains("DestinationTerminal"))
                                    {

                                        dtDepartFlight.Rows[k]["DestinationTerminal"] = dtDepartFlight_Segment.Rows[d]["DestinationTerminal"];
                                    }
                                    d++;
                                }
                            }
                        }
                    }
                }
                for (int k = 0; k < dtReturnFlight.Rows.Count; k++)
                {
                    for (int j = 0; j < dtFlightDetailsRef.Rows.Count; j++)
                    {
                        if (dtFlightDetailsRef.Rows[j]["AirSegment_Id"].ToString() == dtReturnFlight.Rows[k]["AirSegment_Id"].ToString())
                        {
                            for (int i = 0; i < dtFlightDetails.Rows.Count; i++)
                            {
                                if (dtFlightDetails.Rows[i]["Key"].ToString() == dtFlightDetailsRef.Rows[j]["Key"].ToString())
                                {

                                    dtReturnFlight_Segment.ImportRow(dtFlightDetails.Rows[i]);
                                    dtReturnFlight_Segment.Rows[rc]["FlightNumber"] = dtReturnFlight.Rows[k]["FlightNumber"].ToString();
                                    dtReturnFlight_Segment.Rows[rc]["Carrier"] = dtReturnFlight.Rows[k]["Carrier"].ToString();
                                    if (dtReturnFlight_Segment.Columns.Contains("OriginTerminal"))
                                    {
                                        dtReturnFlight.Rows[k]["OriginTerminal"] = dtReturnFlight_Segment.Rows[rc]["OriginTerminal"];
                                    }
                                    if (dtReturnFlight_Segment.Columns.Contains("DestinationTerminal"))
                                    {

                                        dtReturnFlight.Rows[k]["DestinationTerminal"] = dtReturnFlight_Segment.Rows[rc]["DestinationTerminal"];
                                    }

                                    rc++;
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception myerror)
        {
            exceptionHandler.WriteApplicationError(myerror.StackTrace);
        }
    }

    /// <summary>
    /// Collects the FareInfoRef rows of this solution's pricing infos, copies the matching
    /// FareRuleKey rows into a new table, then sets FareType and FareBasis on each rule row from
    /// FareInfo. Errors in the type pass are ignored; other errors are logged.
    /// </summary>
    private void BindFareInfoRule()
    {
        try
        {
            dtNewFareInfoRef = dtFareInfoRef.Clone();
            for (int k = 0; k < dtNewAirPrice.Rows.Count; k++)
            {
                for (int i = 0; i < dtFareInfoRef.Rows.Count; i++)
                {
                    if (dtFareInfoRef.Rows[i]["AirPricingInfo_Id"].ToString() == dtNewAirPrice.Rows[k]["AirPricingInfo_Id"].ToString())
                    {
                        dtNewFareInfoRef.ImportRow(dtFareInfoRef.Rows[i]);
                    }
                }
            }

            // A new table each call, so rule rows from the previous solution are gone; FareType is
            // added later, inside its own try.
            dtNewFareRuleKeyInfo = new DataTable();
            dtNewFareRuleKeyInfo.Columns.Add("FareInfoRef", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("ProviderCode", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("FareRuleKey_Text", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("FareInfo_Id", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("FareBasis", typeof(string));
            for (int k = 0; k < dtNewFareInfoRef.Rows.Count; k++)
            {
                for (int i = 0; i < dtFareRuleKey.Rows.Count; i++)
                {
                    // A rule key row belongs to a reference when its FareInfoRef equals the
                    // reference's key.
                    if (dtFareRuleKey.Rows[i]["FareInfoRef"].ToString() == dtNewFareInfoRef.Rows[k]["key"].ToString())
                    {
                        dtNewFareRuleKeyInfo.ImportRow(dtFareRuleKey.Rows[i]);
                        dtNewFareRuleKeyInfo.AcceptChanges();
                    }
                }
            }
            try
            {
                // Rule row k is compared with reference row k, so the two tables are read in step.
                // FareType is "PrivateFaresOnly" only when FareInfo has a PrivateFare column whose
                // value is "PrivateFare"; otherwise it is "PublicFaresOnly".
                dtNewFareRuleKeyInfo.Columns.Add("FareType", typeof(string));
                for (int k = 0; k < dtNewFareRuleKeyInfo.Rows.Count; k++)
                {
                    for (int i = 0; i < dtFareInfo.Rows.Count; i++)
                    {
                        if (dtFareInfo.Rows[i]["Key"].ToString() == dtNewFareInfoRef.Rows[k]["key"].ToString())
                        {
                            if (dtFareInfo.Columns.Contains("PrivateFare"))
                            {
                                if (dtFareInfo.Rows[i]["PrivateFare"].ToString() == "PrivateFare")
                                {
                                    dtNewFareRuleKeyInfo.Rows[k]["FareType"] = "PrivateFaresOnly";
                                }
                                else
                                {
                                    dtNewFareRuleKeyInfo.Rows[k]["FareType"] = "PublicFaresOnly";
                                }
                            }
                            else
                            {
                                dtNewFareRuleKeyInfo.Rows[k]["FareType"] = "PublicFaresOnly";
                            }
                            dtNewFareRuleKeyInfo.Rows[k]["FareBasis"] = dtFareInfo.Rows[i]["FareBasis"].ToString();
                        }
                    }

                }
            }
            catch (Exception)
            {
            }
        }
        catch (Exception myerror)
        {
            exceptionHandler.WriteApplicationError(myerror.StackTrace);
        }
    }



    /// <summary>
    /// Writes MasterAirDetails_DB_OFF.xml from offline database fares for the route and dates, when
    /// any exist. Failures while writing set the output field to "". The method returns that
    /// field's current value, which getMasterOffline_ItineraryXML itself does not change.
    /// </summary>
    public string GetAirlineResponse(string DepartCode, string ArrivalCode, string DepartDate, string returndate, string cabinCode, int adtcount, int chdcount, int infcount, string marketingMediaTPMasterXml, string journeyType, string xmlpath, string AccountNo)
    {
        momondoMasterXmlStr = "";
        Hashtable htAirportList = new Hashtable();
        DataTable dtAirlineinfo = new DataTable();
        DataTable dtOfflineAirlineDetails = new DataTable();
        dtOfflineAirlineDetails = offlineToOnline.GetDetailsOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, AccountNo, journeyType);
        htAirportList = (Hashtable)HttpContext.Current.Session["airine"];

        try
        {
            if (!Object.Equals(dtOfflineAirlineDetails, null))
            {
                if (dtOfflineAirlineDetails.Rows.Count > 0)
                {
                    // The offline file is written only when the lookup returned at least one row.
                    getMasterOffline_ItineraryXML(dtOfflineAirlineDetails, DepartDate, returndate, adtcount.ToString(), chdcount.ToString(), infcount.ToString(), xmlpath);
                }
            }
        }
        catch (Exception)
        {
            momondoFinalMaster = "";
        }
        return (momondoFinalMaster);
    }

    /// <summary>
    /// Writes one ItineraryDetails element per offline row: per-passenger fares multiplied by
    /// counts, up to two legs each way, and dates shifted by the row's day counts. Times and city
    /// fields are copied from the row, and elements the database cannot supply are written empty.
    /// Unlike the API file, the root element is MasterAirDetails.
    /// </summary>
    private void getMasterOffline_ItineraryXML(DataTable dtofflineDBfare_Itinerary, string DepartDate, string returndate, string Adt, string Chd, string Inf, string xmlpathStr)
    {
        DateTime adTotrDepDate = new DateTime();
        adTotrDepDate = new DateTime();
        XmlTextWriter xmlWriter = new XmlTextWriter(xmlpathStr + "/MasterAirDetails_DB_OFF.xml", null);
        xmlWriter.Formatting = Formatting.Indented;
        xmlWriter.WriteStartDocument();
        xmlWriter.WriteStartElement("MasterAirDetails");
        for (int k = 0; k < dtofflineDBfare_Itinerary.Rows.Count; k++)
        {
            decimal totalFare;
            totalFare = 0;
            // Base fares are the per-person database fare times the passenger count. Example: a
            // Fare of 120 with 2 adults gives 240, and with one child at 90 the total is 330.
            // Taxes and misc fees are written as 0.00.
            decimal adtConvFare = decimal.Parse(dtofflineDBfare_Itinerary.Rows[k]["Fare"].ToString()) * int.Parse(Adt);
            xmlWriter.WriteStartElement("ItineraryDetails");
            // "na_" plus the row's Offer ID marks the itinerary as coming from the offline table.
            xmlWriter.WriteAttributeString("index", "na_" + dtofflineDBfare_Itinerary.Rows[k]["Offer ID"].ToString());

            xmlWriter.WriteStartElement("AdtCount");
            xmlWriter.WriteString(Adt);
            xmlWriter.WriteEndElement();
            xmlWriter.WriteStartElement("AdtBaseFare");
            xmlWriter.WriteString((adtConvFare).ToString());
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("AdtTaxFees");
            xmlWriter.WriteString("0.00");
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("AdtMiscFees");
            xmlWriter.WriteString("0.00");
            xmlWriter.WriteEndElement();
            totalFare = adtConvFare;

            if (Chd != "0")
            {
                decimal chdConvFare = decimal.Parse(dtofflineDBfare_Itinerary.Rows[k]["ChdFare"].ToString()) * int.Parse(Chd);
                xmlWriter.WriteStartElement("ChdCount");
                xmlWriter.WriteString(Chd);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("ChdBaseFare");
                xmlWriter.WriteString((chdConvFare).ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("ChdTaxFees");
                xmlWriter.WriteString("0.00");
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("ChdMiscFees");
                xmlWriter.WriteString("0.00");
                xmlWriter.WriteEndElement();

                totalFare = totalFare + chdConvFare;
            }
            else
            {
                xmlWriter.WriteStartElement("ChdCount");
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("ChdBaseFare");
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("ChdTaxFees");
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("ChdMiscFees");
                xmlWriter.WriteEndElement();

            }


            if (Inf != "0")
            {

                decimal infConvFare = decimal.Parse(dtofflineDBfare_Itinerary.Rows[k]["InfFare"].ToString()) * int.Parse(Inf);
                xmlWriter.WriteStartElement("InfCount");
                xmlWriter.WriteString(Inf);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("InfBaseFare");
                xmlWriter.WriteString((infConvFare).ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("InfTaxFees");
                xmlWriter.WriteString("0.00");
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("InfMiscFees");
                xmlWriter.WriteString("0.00");
                xmlWriter.WriteEndElement();
                totalFare = totalFare + infConvFare;
            }
            else
            {
                xmlWriter.WriteStartElement("InfCount");
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("InfBaseFare");
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("InfTaxFees");
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("InfMiscFees");
                xmlWriter.WriteEndElement();
            }


            xmlWriter.WriteStartElement("TotAmount");
            xmlWriter.WriteString(totalFare.ToString());
            xmlWriter.WriteEndElement();



            xmlWriter.WriteStartElement("AirlineCode");
            xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["Airline Code"].ToString().Trim());
            xmlWriter.WriteEndElement();


            xmlWriter.WriteStartElement("AirlineName");
            xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["Airline Code"].ToString().Trim());
            xmlWriter.WriteEndElement();



            string departFlights = "";
            string retFlight = "";
            // A second outbound airline column that is not empty means one stop ("1"); otherwise
            // "0". The same rule applies to the return side.
            if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[k]["d_airline_1"].ToString()))
            {
                departFlights = "1";
            }
            else
            {
                departFlights = "0";
            }
            if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[k]["a_airline_1"].ToString()))
            {
                retFlight = "1";
            }
            else
            {
                retFlight = "0";
            }

            xmlWriter.WriteStartElement("DepartStopCount");
            xmlWriter.WriteString(departFlights);
            xmlWriter.WriteEndElement();



            xmlWriter.WriteStartElement("DepartAirlineCode");
            xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_airline_0"].ToString().Trim());
            xmlWriter.WriteEndElement();
            xmlWriter.WriteStartElement("DepartAirlineName");
            xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_airline_0"].ToString().Trim());
            xmlWriter.WriteEndElement();



            // The "ddd,dd MMM yyyy" pattern has no space after the comma, unlike the API file's
            // "ddd, dd MMM yyyy".
            xmlWriter.WriteStartElement("DepartDepDate");
            xmlWriter.WriteString(string.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(DepartDate)));
            xmlWriter.WriteEndElement();

            Convert.ToDateTime(DepartDate).AddDays(1);

            xmlWriter.WriteStartElement("ReturnStopCount");
            xmlWriter.WriteString(retFlight);
            xmlWriter.WriteEndElement();



            xmlWriter.WriteStartElement("ReturnAirlineCode");
            xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_airline_0"].ToString().Trim());
            xmlWriter.WriteEndElement();
            xmlWriter.WriteStartElement("ReturnAirlineName");
            xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_airline_0"].ToString().Trim());
            xmlWriter.WriteEndElement();

            // The first outbound leg arrives d_dayCount_0 days after the departure date. An empty
            // value counts as 0; a value of 1 puts the arrival on the next day.
            int ii = 0;
            DateTime departDate = Convert.ToDateTime(DepartDate);
            if (dtofflineDBfare_Itinerary.Rows[k]["d_dayCount_0"].ToString() != "")
            {
                ii = int.Parse(dtofflineDBfare_Itinerary.Rows[k]["d_dayCount_0"].ToString());
            }
            DateTime spaceDepartDate = departDate.AddDays(ii);

            spaceDepartDate.AddDays(2);
            if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[k]["d_airline_0"].ToString()))
            {
                xmlWriter.WriteStartElement("DepartPaxRow");
                xmlWriter.WriteAttributeString("Id", "0");
                xmlWriter.WriteStartElement("DepartAirlineCode");
                xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_airline_0"].ToString().Trim());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartAirlineName");
                xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_airline_0"].ToString().Trim());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartDepCityName");
                xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_origin_0"].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartDepCityCode");
                xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_origin_0"].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartDepTime");
                xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_departTime_0"].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartDepDate");
                xmlWriter.WriteString(string.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(departDate)));
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartDepFlightno");
                xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_flightNumber_0"].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartArrCityName");
                xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_destination_0"].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartArrCityCode");
                xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_destination_0"].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartArrTime");
                xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_arrivalTime_0"].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartArrDate");
                xmlWriter.WriteString(string.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(spaceDepartDate)));
                xmlWriter.WriteEndElement();


                xmlWriter.WriteStartElement("OriginTerminal");
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("DestinationTerminal");
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("TravelTime");
                xmlWriter.WriteEndElement();

                xmlWriter.WriteEndElement();

            }


            // The second outbound leg departs on the first leg's arrival date and arrives
            // d_dayCount_1 days later.
            if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[k]["d_airline_1"].ToString()))
            {
                int ij = 0;
                if (dtofflineDBfare_Itinerary.Rows[k]["d_dayCount_1"].ToString() != "")
                {
                    ij = int.Parse(dtofflineDBfare_Itinerary.Rows[k]["d_dayCount_1"].ToString());
                }
                DateTime secondDepartDate = spaceDepartDate;
                DateTime secondArrivalDate = secondDepartDate.AddDays(ij);
                secondArrivalDate.AddDays(2);
                xmlWriter.WriteStartElement("DepartPaxRow");
                xmlWriter.WriteAttributeString("Id", "1");
                xmlWriter.WriteStartElement("DepartAirlineCode");
                xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_airline_1"].ToString().Trim());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartAirlineName");
                xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_airline_1"].ToString().Trim());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartDepCityName");
                xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_origin_1"].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartDepCityCode");
                xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_origin_1"].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartDepTime");
                xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_departTime_1"].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartDepDate");
                xmlWriter.WriteString(string.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(secondDepartDate)));
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartDepFlightno");
                xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_flightNumber_1"].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartArrCityName");
                xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_destination_1"].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartArrCityCode");
                xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_destination_1"].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartArrTime");
                xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["d_arrivalTime_1"].ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("DepartArrDate");
                xmlWriter.WriteString(string.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(secondArrivalDate)));
                xmlWriter.WriteEndElement();


                xmlWriter.WriteStartElement("OriginTerminal");
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("DestinationTerminal");
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("TravelTime");
                xmlWriter.WriteEndElement();

                xmlWriter.WriteEndElement();
            }



            // Offline rows always get colour "1" and an empty DepartDuration, since no layover or
            // flying time is available.
            xmlWriter.WriteStartElement("DepStopDurationColor");
            xmlWriter.WriteString("1");
            xmlWriter.WriteEndElement();


            xmlWriter.WriteStartElement("DepartDuration");
            xmlWriter.WriteEndElement();



            // Return legs are written only when the row's jType is "R". They start from the return
            // date parameter and shift their dates by a_dayCount_0 and a_dayCount_1 in the same
            // way as the outbound legs.
            if (dtofflineDBfare_Itinerary.Rows[k]["jType"].ToString().Equals("R"))
            {
                int jj = 0;
                DateTime returnDate = Convert.ToDateTime(returndate);
                if (dtofflineDBfare_Itinerary.Rows[k]["a_dayCount_0"].ToString() != "")
                {
                    jj = int.Parse(dtofflineDBfare_Itinerary.Rows[k]["a_dayCount_0"].ToString());
                }
                DateTime spaceReturnDate = returnDate.AddDays(jj);

                if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[k]["a_airline_0"].ToString()))
                {
                    xmlWriter.WriteStartElement("ReturnPaxRow");
                    xmlWriter.WriteAttributeString("Id", "0");
                    xmlWriter.WriteStartElement("ReturnAirlineCode");
                    xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_airline_0"].ToString().Trim());
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteStartElement("ReturnAirlineName");
                    xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_airline_0"].ToString().Trim());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("ReturnDepCityName");
                    xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_origin_0"].ToString());
                    xmlWriter.WriteEndElement();


                    xmlWriter.WriteStartElement("ReturnDepCityCode");
                    xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_origin_0"].ToString());
                    xmlWriter.WriteEndElement();



                    xmlWriter.WriteStartElement("ReturnDepTime");
                    xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_departTime_0"].ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("ReturnDepDate");
                    xmlWriter.WriteString(string.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(returnDate)));
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("ReturnDepFlightno");
                    xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_flightNumber_0"].ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("ReturnArrCityName");
                    xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_destination_0"].ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("ReturnArrCityCode");
                    xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_destination_0"].ToString());
                    xmlWriter.WriteEndElement();



                    xmlWriter.WriteStartElement("ReturnArrTime");
                    xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_arrivalTime_0"].ToString());
                    xmlWriter.WriteEndElement();
                    adTotrDepDate = Convert.ToDateTime(adTotrDepDate).AddDays(1);

                    xmlWriter.WriteStartElement("ReturnArrDate");
                    xmlWriter.WriteString(string.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(spaceReturnDate)));
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("OriginTerminal");
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteStartElement("DestinationTerminal");
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteStartElement("TravelTime");
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();
                }

                if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[k]["a_airline_1"].ToString()))
                {
                    int i = 0;
                    DateTime Date = spaceReturnDate;
                    if (dtofflineDBfare_Itinerary.Rows[k]["a_dayCount_1"].ToString() != "")
                    {
                        i = int.Parse(dtofflineDBfare_Itinerary.Rows[k]["a_dayCount_1"].ToString());
                    }
                    DateTime adTotrDepDate1 = Date.AddDays(i);




                    xmlWriter.WriteStartElement("ReturnPaxRow");
                    xmlWriter.WriteAttributeString("Id", "1");
                    xmlWriter.WriteStartElement("ReturnAirlineCode");
                    xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_airline_1"].ToString().Trim());
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteStartElement("ReturnAirlineName");
                    xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_airline_1"].ToString().Trim());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("ReturnDepCityName");
                    xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_origin_1"].ToString());
                    xmlWriter.WriteEndElement();


                    xmlWriter.WriteStartElement("ReturnDepCityCode");
                    xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_origin_1"].ToString());
                    xmlWriter.WriteEndElement();



                    xmlWriter.WriteStartElement("ReturnDepTime");
                    xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_departTime_1"].ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("ReturnDepDate");
                    xmlWriter.WriteString(string.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(Date)));
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("ReturnDepFlightno");
                    xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_flightNumber_1"].ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("ReturnArrCityName");
                    xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_destination_1"].ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("ReturnArrCityCode");
                    xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_destination_1"].ToString());
                    xmlWriter.WriteEndElement();



                    xmlWriter.WriteStartElement("ReturnArrTime");
                    xmlWriter.WriteString(dtofflineDBfare_Itinerary.Rows[k]["a_arrivalTime_1"].ToString());
                    xmlWriter.WriteEndElement();
                    adTotrDepDate = Convert.ToDateTime(adTotrDepDate).AddDays(1);

                    xmlWriter.WriteStartElement("ReturnArrDate");
                    xmlWriter.WriteString(string.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(adTotrDepDate1)));
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("OriginTerminal");
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteStartElement("DestinationTerminal");
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteStartElement("TravelTime");
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();
                }

            }


            // Empty ReturnDuration, MiscDetails and FareType elements keep the element set close
            // to the API itineraries.
            xmlWriter.WriteStartElement("ReturnDuration");
            xmlWriter.WriteEndElement();


            xmlWriter.WriteStartElement("MiscDetails");
            xmlWriter.WriteStartElement("SessionID");
            xmlWriter.WriteEndElement();


            xmlWriter.WriteStartElement("AirlineIndex");
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("FareType");
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();


            xmlWriter.WriteStartElement("FareType");
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();

        }
        xmlWriter.WriteEndElement();
        xmlWriter.WriteEndDocument();
        xmlWriter.Close();
    }
    /// <summary>
    /// Returns the "type" of the first destination whose code starts with, or whose name contains,
    /// the given text, searched case-insensitively.
    /// </summary>
    public string GetTypeList(string prefixText)
    {
        // The file is chosen by the first letter: "LON" loads xmlfiles/Destination/L.xml. An empty
        // string makes Substring throw.
        string searchStr = prefixText.Substring(0, 1).Trim().ToUpper();
        XElement element = XElement.Load(HttpContext.Current.Server.MapPath("xmlfiles/Destination/" + searchStr + ".xml"));
        // Code-prefix matches come first and name matches after them, so a code match wins over a
        // name match.
        IEnumerable<string> query = from x in element.Elements("Destination")
                                    where x.Element("code").Value.ToUpper().StartsWith(prefixText.ToUpper())
                                    select x.Element("type").Value;
        IEnumerable<string> query1 = from x in element.Elements("Destination")
                                     where x.Element("DestinationName").Value.ToUpper().Contains(prefixText.ToUpper())
                                     select x.Element("type").Value;
        IEnumerable<string> query3 = query.Concat(query1);
        // When nothing matches, entries whose code starts with "NORESULT" are searched instead,
        // and their DestinationStr is returned in place of a type.
        if (!query3.Any())
        {
            prefixText = "NORESULT";
            query3 = from noRes in element.Elements("Destination")
                     where noRes.Element("code").Value.ToUpper().StartsWith(prefixText.ToUpper())
                     select noRes.Element("DestinationStr").Value;
        }
        // Takes the first result; if even the fallback finds nothing, FirstOrDefault gives null
        // and ToString throws.
        return (query3.FirstOrDefault().ToString());
    }
}
