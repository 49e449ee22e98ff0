/*
 * Searches for priced flight solutions through the Universal API connection, or reuses a response
 * file already saved under xmlPath. It turns every solution into an indented MasterDetails XML
 * file and a growing string of <variant> fragments with price, encrypted landing URL and flight
 * segments. GetMaster_tp stores the inputs in fields, sends the request and hands the saved
 * response to getMasterAirDetails. That method loads it into a DataSet and, per solution, calls
 * BindFlightDetails, which filters shared DataTable fields and then runs BindSegmentRefDetails and
 * BindFareInfoRule. GetAirlineResponse adds variants from stored offline fares for carriers kept
 * in session.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using System.Xml.Linq;
using Travelport.UniversalApi.Connection.CSharp;
using System.Configuration;
using System.Web;
using Core.Common;

/// <summary>
/// Keeps search inputs, intermediate tables and the output string in instance fields, so the public
/// methods depend on earlier calls on the same instance; for example userHitStr, currencyCode and
/// landingWebsiteId left by GetMaster_tp are reused by GetAirlineResponse when already set.
/// </summary>
public class TP_MasterXmlFunctionJetRadar
{
    private ExceptionHandler exceptionHandler = new ExceptionHandler();
    /// <summary>
    /// GetMaster_tp calls this to prepare the low-fare search and loads the request file from
    /// xmlPath straight after the call.
    /// </summary>
    private TravelPortCompressResult TravelCompress = new TravelPortCompressResult();
    private string xmlPath;
    /// <summary>
    /// The constructor sets its Uri from the tpUrl setting; GetMaster_tp treats a null result from
    /// SendRequest as a server error.
    /// </summary>
    private Travelport.UniversalApi.Connection.CSharp.Connection tpConnection = new Travelport.UniversalApi.Connection.CSharp.Connection();
    /// <summary>
    /// Cabin word (Business, Economy, First or PremiumEconomy) passed to the search; it stays empty
    /// when the requested class matches none of the codes GetMaster_tp knows.
    /// </summary>
    private string cabinClassStr = "";
    private string Arr;
    private string Depart;
    private string depDate;
    private string retDate;
    private string jType;
    private string classCode;
    private string cabinClassCode;
    private string Adt;
    private string Chd;
    private string Inf;
    private string momondoTotAmt;
    private string momondoAirlineCode;
    private string momondoFinalMaster;
    /// <summary>
    /// Tables read from the response and their per-solution filtered copies; getMasterAirDetails
    /// reassigns the source tables from the DataSet, and the three Bind methods rebuild the dtNew*,
    /// dtDepartFlight and dtReturnFlight tables for each solution before the writer reads them.
    /// </summary>
    DataSet dataset = new DataSet();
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
    /// FlightDetails rows for the outbound and return segments, each tagged with its segment's
    /// FlightNumber and Carrier; the outbound table's FlightTime sum feeds the hours-and-minutes
    /// value given to the markup lookup.
    /// </summary>
    DataTable dtDepartFlight_Segment = new DataTable();
    DataTable dtReturnFlight_Segment = new DataTable();   
    /// <summary>
    /// Result of GetMaster_tp: the variant string on success, a fault element or fault text on
    /// failure, or null when no search ran and no saved response exists.
    /// </summary>
    private string flightBookingRes = "";
    private DataSet dsMasterAirDetails = new DataSet();
    private Encrypt encrypt = new Encrypt();
    /// <summary>
    /// Accumulates &lt;variant&gt; fragments from createJetRadarMasterXml with no enclosing root
    /// element; only GetAirlineResponse resets it, so repeated GetMaster_tp calls on one instance
    /// keep appending to it.
    /// </summary>
    private string momondoMasterXmlStr;
    private string feeStr;
    private string currencyCode;
    /// <summary>
    /// Set to "_OFF" for permitted-carrier searches; it is appended to the request, response and
    /// MasterAirDetails file names so those runs use their own files, and it selects the db_ plus
    /// 2000 index scheme.
    /// </summary>
    private string xmlNameSuffix = "";
    /// <summary>
    /// Base URL to which the encrypted query string is appended; GetMaster_tp reads it from the
    /// jetRadarlandingUrl setting and GetAirlineResponse from landingUrl.
    /// </summary>
    private string landingUrl;
    private string landingWebsiteId;
    private string landingUrlStr;
    private string encryptUrlStr;
    private string userHitStr;
    /// <summary>
    /// Running sums of segment FlightTime values in minutes, reset and reused several times inside
    /// each solution's loop.
    /// </summary>
    private int depTravelTime;
    private int retTravelTime;
    /// <summary>
    /// Per-passenger markups filled by reference from the markup lookup and later multiplied by the
    /// passenger counts.
    /// </summary>
    private decimal adtMarkup;
    private decimal chdMarkup;
    private decimal infMarkup;
    private string miscCharges = "0.00";
    private decimal totalMarkup;
    private int adtCount;
    private int chdCount;
    private int infCount;
    private string departCode;
    private string arrivalCode;
    private string departDt;
    private string websiteId;
    private string returnDt;
    private Markup_Function markup_function = new Markup_Function();
    private string countryStr;
    private string cabinCode;
    private string DepartType;
    private string ReturnType;
    private int rowCount;
    /// <summary>
    /// Per-passenger offline fares; filled by reference by the offline fare check in
    /// getMasterAirDetails and read from offline row columns in GetAirlineResponse.
    /// </summary>
    private decimal adtOfflineFare;
    private decimal chdOfflineFare;
    private decimal infOfflineFare;
    /// <summary>
    /// Itinerary index written as the index attribute and encrypted into the landing URL; its tp_,
    /// db_ or na_ prefix shows which path produced the price.
    /// </summary>
    private string indexIdStr;
    /// <summary>
    /// Base plus taxes per passenger type for the current solution, passed to the markup lookup;
    /// these are not reset between solutions, so a type absent from one solution keeps the value
    /// from an earlier one.
    /// </summary>
    private decimal adtTotFare;
    private decimal chdTotFare;
    private decimal infTotFare;
    /// <summary>
    /// Read from the tpUrl setting when the instance is created; the constructor turns it into the
    /// connection Uri, so a missing setting makes construction throw.
    /// </summary>
    private string tpUri = ConfigurationManager.AppSettings["tpUrl"];
    private string gdsProvider = "1P";
    private string targetBranch = "YOUR_TARGET_BRANCH";
    /// <summary>
    /// Offline fare helper: supplies the permitted and excluded carrier lists for the search and
    /// the stored offline airline rows read by GetAirlineResponse.
    /// </summary>
    private CheckOffline_OnlineFare offlineToOnline = new CheckOffline_OnlineFare();
    /// <summary>
    /// True while the GDS price is the one written; reset to true for each solution and set false
    /// only by the offline fare check.
    /// </summary>
    private bool isOnlineFare = true;
    private DataTable dtPassengerType = new DataTable();

    /// <summary>
    /// Sets en-GB culture on the calling thread so dates parse day first and decimals use a point,
    /// which the h.mm decimal built for the markup lookup and the date parsing in
    /// GetAirlineResponse rely on; then points the connection at the configured URL.
    /// </summary>
    public TP_MasterXmlFunctionJetRadar()
    {
        System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
        CultureInfo objCul = new CultureInfo("en-GB");
        System.Threading.Thread.CurrentThread.CurrentCulture = objCul;
        System.Threading.Thread.CurrentThread.CurrentUICulture = objCul;
        tpConnection.Uri = new Uri(tpUri);
    }
    /// <summary>
    /// Entry point for a search: copies inputs to fields, maps the cabin, optionally limits
    /// carriers, then either sends a new request or reparses a saved response and returns the
    /// variant string. A failed request is retried once; the retry loop ends only by returning.
    /// </summary>
    public string GetMaster_tp(string DepartDate, string ReturnDate, string DepartCode,
        string ArrivalCode, string cabinClass, int AdtCount, int ChdCount,
        int Infcount, string journeyType, string xmlPath, string userHit,
        string marketingMedia, string accountNo, string currency, bool? isonlyPermittedCarrier = null)
    {
        departCode = DepartCode;
        arrivalCode = ArrivalCode;
        websiteId = accountNo;
        departDt = DepartDate;
        adtCount = AdtCount;
        chdCount = ChdCount;
        infCount = Infcount;
        returnDt = ReturnDate;
        // GetTypeList looks up the type value for the airport code in the destination files; the
        // results go to the search as DepartType and ReturnType.
        if (!string.IsNullOrEmpty(DepartCode))
        {
            DepartType = GetTypeList(DepartCode);
        }
        if (!string.IsNullOrEmpty(ArrivalCode))
        {
            ReturnType = GetTypeList(ArrivalCode);
        }
        cabinClassCode = cabinClass;
        // Read on every call; a missing jetRadarlandingUrl setting throws here before any search
        // runs.
        landingUrl = ConfigurationManager.AppSettings["jetRadarlandingUrl"].ToString();
        landingWebsiteId = "websiteId=" + accountNo;
        userHitStr = userHit;
        currencyCode = currency;
        // Maps the requested class code to the cabin word for the search and the one-letter
        // cabinCode used in markup, offline checks and output; "BIZ", "C" and "J" all give
        // Business and J. Unknown codes leave both fields at their previous values.
        if (cabinClassCode == "BIZ" || cabinClassCode == "C" || cabinClassCode == "J")
        {
            cabinClassStr = "Business";
            cabinCode = "J";
        }
        else if (cabinClassCode == "ECO" || cabinClassCode == "Y")
        {
            cabinClassStr = "Economy";
            cabinCode = "Y";
        }
        else if (cabinClassCode == "FST" || cabinClassCode == "F")
        {
            cabinClassStr = "First";
            cabinCode = "F";
        }
        else if (cabinClassCode == "FLX" || cabinClassCode == "P")
        {
            cabinClassStr = "PremiumEconomy";
            cabinCode = "P";
        }
        // Stays null unless a permitted-carrier search is requested; null means the search is not
        // limited to a carrier list.
        List<string> permittedCarrier=null;
        // Permitted-carrier mode: switches to the _OFF file set and asks the offline helper which
        // carriers are allowed for this route, date, cabin and account.
        if (isonlyPermittedCarrier != null && isonlyPermittedCarrier == true)
        {
            xmlNameSuffix = "_OFF";
            permittedCarrier = offlineToOnline.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, accountNo);            
            // Carriers are stored in session keyed by position so GetAirlineResponse can walk them
            // later; a list ["X1","X2"] becomes 0 to X1 and 1 to X2.
            Hashtable htairline = new Hashtable();
            if (!object.ReferenceEquals(permittedCarrier, null))
            {
                for (int i = 0; i < permittedCarrier.Count(); i++)
                {
                    htairline.Add(i,permittedCarrier[i]);
                }
                HttpContext.Current.Session["airine"] = htairline;
            }
        }

        // Carriers to exclude for this account, passed to the search in both modes.
        List<string> notpermittedCarrier = offlineToOnline.FindListOfAirlinesCode(accountNo, null, null);        
        bool offloadRQExists = false;
        // A saved response file for this journey type and suffix means the search is skipped and
        // that file is reparsed instead.
        if (System.IO.File.Exists(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res"+ xmlNameSuffix + ".xml") == true)
        {
            offloadRQExists = true;
        }
        // Searches only in normal mode or when a permitted-carrier list came back; a
        // permitted-carrier request with no list and no saved file falls through to return null.
        if (isonlyPermittedCarrier == null || !object.ReferenceEquals(permittedCarrier, null))
        {
            if (offloadRQExists == false)
            {
                // Counts failed attempts: the first null or fault reply is retried, the second is
                // returned as the result.
                int reqCount = 0;
                while (true)
                {
                    // Prepares the low-fare request for these inputs; the request file it leaves
                    // under xmlPath is loaded on the next line.
                    TravelCompress.SearchLowFareSearch(DepartDate, ReturnDate, DepartCode, ArrivalCode, cabinClassStr, AdtCount, ChdCount,
                    Infcount, journeyType, xmlPath, DepartType, ReturnType, permittedCarrier, notpermittedCarrier, xmlNameSuffix, currency, false, accountNo, null, null, null);

                    XmlDocument xdTravelDoc = new XmlDocument();
                    xdTravelDoc.Load(xmlPath + "/01_1P_LowFareSearchReq_" + journeyType + "W_Rq" + xmlNameSuffix + ".xml");
                    XmlDocument xdTravelDocRef = xdTravelDoc;
                    // Sends the request and waits for the whole reply, which may be a SOAP fault
                    // rather than results.
                    XmlDocument xdtravelDocSearch = tpConnection.SendRequest(xdTravelDocRef);
                    // No reply: records a server error and tries once more; a second null ends the
                    // call with the MasterDetails fault element.
                    if (object.ReferenceEquals(xdtravelDocSearch, null))
                    {
                        flightBookingRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
                        if (reqCount != 0)
                        {
                            return flightBookingRes;
                        }
                        reqCount++;
                    }
                    else if (xdtravelDocSearch.InnerXml.ToString().Contains("<faultcode>"))
                    {
                        xdtravelDocSearch.Save(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                        XmlDocument document = new XmlDocument();
                        document.Load(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                        XmlNode node = document.SelectSingleNode("//faultstring");
                        flightBookingRes = node.InnerText;
                        if (reqCount != 0)
                        {
                            return flightBookingRes;
                        }
                        reqCount++;
                    }
                    else
                    {
                        // The reply is saved first because getMasterAirDetails reads the response
                        // back from disk, not from this document.
                        xdtravelDocSearch.Save(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                        try
                        {
                            // A false return or an empty variant string becomes a fault element;
                            // either way the loop ends by returning below.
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
                        catch (Exception ep)
                        {
                            // Only the stack trace is logged, not the exception message.
                            exceptionHandler.WriteApplicationError(ep.StackTrace);
                            flightBookingRes = "<faultError>Server error!!</faultError>";
                        }
                        return flightBookingRes;
                    }
                }
            }
        }
        // Saved-response path: the same parse and fault mapping as a fresh search, without
        // contacting the service; a fresh search never reaches here because it returns inside the
        // loop.
        if (offloadRQExists == true)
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
            // Reached only when no search ran and no saved response file exists.
            flightBookingRes = null;
        }
        return flightBookingRes;

    }
    /// <summary>
    /// Parses the saved response into a DataSet, writes MasterAirDetails_TP plus suffix as indented
    /// XML and builds one variant per AirPricingSolution. Returns true with the variant string in
    /// momondoFinalMaster, or false with an empty string after logging. Adt, Chd and Inf are the
    /// counts as text; comparing them with "0" decides which passenger blocks get values.
    /// </summary>
    private bool getMasterAirDetails(string Adt, string Chd, string Inf, string jType, string xmlPath, out string momondoFinalMaster, string marketingMediaMasterXmlGet, string accountNo)
    {
        XmlTextWriter xw = null;
        try
        {
            dataset = new DataSet();
            momondoFinalMaster = "";
            // ReadXml infers one table per repeated element name and adds <Parent>_Id columns
            // linking nested rows; the AirPricingSolution_Id, Journey_Id and AirPricingInfo_Id
            // lookups below depend on those columns.
            dataset.ReadXml(xmlPath + "/01_1P_LowFareSearchReq_" + jType + "W_res" + xmlNameSuffix + ".xml");
            if (!object.ReferenceEquals(dataset, null))
            {
                // A table the response lacks comes back null; for AirPricingSolution the Clone
                // below then throws and the method returns false.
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
                // A clone with decimal price columns so later code can treat TotalPrice, BasePrice
                // and Taxes as numbers.
                dtPricingSolutionClone = dtAirPricingSolution.Clone();
                dtPricingSolutionClone.Columns["TotalPrice"].DataType = typeof(decimal);
                dtPricingSolutionClone.Columns["BasePrice"].DataType = typeof(decimal);
                dtPricingSolutionClone.Columns["Taxes"].DataType = typeof(decimal);
                foreach (DataRow dr in dtAirPricingSolution.Rows)
                {
                    // Drops the first three characters of each price, so "GBP450.00" becomes
                    // "450.00", and writes the stripped text back into the source row before
                    // importing it.
                    string totPrice = dr["TotalPrice"].ToString().Remove(0, 3);
                    string basePrice = dr["BasePrice"].ToString().Remove(0, 3);
                    string taxPrice = dr["Taxes"].ToString().Remove(0, 3);
                    dr["TotalPrice"] = totPrice;
                    dr["BasePrice"] = basePrice;
                    dr["Taxes"] = taxPrice;
                    dtPricingSolutionClone.ImportRow(dr);
                }
                // Copies the clone so dtAirPricingSolution now holds the numeric prices in
                // response order; no sort is applied.
                dtAirPricingSolution = dtPricingSolutionClone.DefaultView.ToTable();
                // Overwrites any earlier MasterAirDetails file with the same suffix; a null
                // encoding makes XmlTextWriter write UTF-8.
                xw = new XmlTextWriter(xmlPath + "/MasterAirDetails_TP" + xmlNameSuffix + ".xml", null);
                xw.Formatting = System.Xml.Formatting.Indented;
                xw.WriteStartDocument();
                xw.WriteStartElement("MasterDetails");
                // Keeps the second part after splitting on '-', so "AB-CD" gives "CD"; an empty
                // result becomes "0". The value goes to the markup lookup.
                countryStr = markup_function.getCountryName(arrivalCode);
                if (countryStr != "")
                {
                    countryStr = countryStr.Split('-')[1].ToString();
                }
                else
                {
                    countryStr = "0";
                }
                // One ItineraryDetails element and one variant per pricing solution, in response
                // order.
                for (int j = 0; j < dtAirPricingSolution.Rows.Count; j++)
                {
                    // Clears per-solution values so offline fares, index or carrier from the
                    // previous solution never carry over.
                    isOnlineFare = true;
                    adtOfflineFare = 0;
                    chdOfflineFare = 0;
                    infOfflineFare = 0;
                    momondoTotAmt = "";
                    momondoAirlineCode = "";
                    indexIdStr = "";
                    decimal momondoMarkupAmt = 0;
                    string solutionId = dtAirPricingSolution.Rows[j]["AirPricingSolution_Id"].ToString();
                    // Fills dtDepartFlight, dtReturnFlight, dtNewAirPrice, dtNewFareRuleKeyInfo
                    // and the _Segment tables for this solution; everything below reads those
                    // fields.
                    BindFlightDetails(solutionId);

                    // to calculate total travel time  
                    string segCount = (dtDepartFlight.Rows.Count - 1).ToString();
                    // Carrier and booking class come from the earliest outbound segment; segCount
                    // above is the number of connections, so two segments give "1".
                    string airlineCodeStr = dtDepartFlight.Rows[0]["Carrier"].ToString();
                    string depBookingCode = dtDepartFlight.Rows[0]["BookingCode"].ToString();
                    string retBookingCode = null;
                    retTravelTime = 0;
                    // Sums return FlightTime minutes for the markup lookup and takes the first
                    // return booking code; with no return segments the time stays 0 and the code
                    // null.
                    if (!object.ReferenceEquals(dtReturnFlight, null))
                    {
                        for (int k = 0; k < dtReturnFlight.Rows.Count; k++)
                        {
                            retTravelTime += int.Parse(dtReturnFlight.Rows[k]["FlightTime"].ToString());
                        }
                        if (!object.ReferenceEquals(dtReturnFlight, null) && dtReturnFlight.Rows.Count > 0)
                        {
                            retBookingCode = dtReturnFlight.Rows[0]["BookingCode"].ToString();
                        }
                    }
                    // When ShowOfflineFare is true, the offline helper decides whether a stored
                    // fare replaces the GDS fare and fills the three offline fares by reference;
                    // return carrier and connection count are passed only for journey type "R".
                    if (bool.Parse(ConfigurationManager.AppSettings["ShowOfflineFare"].ToString()) == true)
                    {
                        string returnCarrier = "";
                        string returnSegCount = "0";
                        if (jType == "R")
                        {
                            returnCarrier = dtReturnFlight.Rows[0]["Carrier"].ToString();
                            returnSegCount = (dtReturnFlight.Rows.Count - 1).ToString();
                        }
                        CheckOffline_OnlineFare Co = new CheckOffline_OnlineFare();
                        isOnlineFare = Co.ConvertOffline_Online(departCode, arrivalCode, departDt, cabinCode, airlineCodeStr, int.Parse(segCount), ref adtOfflineFare, ref chdOfflineFare, ref infOfflineFare, Adt, Chd, Inf, returnCarrier, int.Parse(returnSegCount), accountNo, null, null, returnDt, null);
                    }
                    // Keeps three columns and drops duplicate rows, so passenger types sharing one
                    // fare rule appear once; row 0 supplies the fare type for markup and output.
                    dtNewFareRuleKeyInfo = dtNewFareRuleKeyInfo.DefaultView.ToTable(true, "FareRuleKey_Text", "FareInfoRef", "FareType");
                    // Base plus taxes per passenger type for the markup lookup; rows with an
                    // unknown type or an unparsable price are skipped without logging.
                    for (int ap = 0; ap < dtNewAirPrice.Rows.Count; ap++)
                    {
                        try
                        {
                            string paxTypeCode = dtNewAirPrice.Rows[ap]["PassengerType"].ToString();
                            decimal basePrice = decimal.Parse(dtNewAirPrice.Rows[ap]["BasePrice"].ToString().Remove(0, 3));
                            decimal taxPrice = decimal.Parse(dtNewAirPrice.Rows[ap]["Taxes"].ToString().Remove(0, 3));
                            if (paxTypeCode == "ADT")
                            {
                                adtTotFare = basePrice + taxPrice;
                            }
                            else if (paxTypeCode == "CNN")
                            {
                                chdTotFare = basePrice + taxPrice;
                            }
                            else if (paxTypeCode == "INF")
                            {
                                infTotFare = basePrice + taxPrice;
                            }
                        }
                        catch (Exception) { }
                    }
                    //  tptime calculation calculation
                    decimal depHours = 0;
                    // Hours and minutes for outbound (from FlightDetails times) and return travel,
                    // later packed into decimals of the form h.mm.
                    decimal depMints = 0;
                    decimal hrsMints = 0;
                    decimal retHours = 0;
                    decimal retMints = 0;
                    decimal finalTime = 0;
                    depTravelTime = 0;
                    for (int k = 0; k < dtDepartFlight_Segment.Rows.Count; k++)
                    {
                        depTravelTime += int.Parse(dtDepartFlight_Segment.Rows[k]["FlightTime"].ToString());
                    }
                    // Splits minutes into whole hours and rounded minutes: 135 minutes is 2.25
                    // hours, giving 2 hours and 15 minutes.
                    if (depTravelTime > 0)
                    {
                        double depHr = (double)depTravelTime / 60;
                        depHours = decimal.Parse(Math.Truncate(depHr).ToString());
                        depMints = Math.Round((decimal.Parse(depHr.ToString()) - depHours) * 60);
                    }
                    depTravelTime = 0;
                    if (retTravelTime > 0)
                    {
                        double retHr = (double)retTravelTime / 60;
                        retHours = decimal.Parse(Math.Truncate(retHr).ToString());
                        retMints = Math.Round((decimal.Parse(retHr.ToString()) - retHours) * 60);
                    }
                    retTravelTime = 0;
                    // Packs hours and minutes as "h.mm" text and parses it, so 2 h 15 m becomes
                    // 2.15 and 2 h 5 m becomes 2.05 because minutes are padded to two digits; zero
                    // time gives 0.00.
                    hrsMints = Convert.ToDecimal(depHours.ToString() + "." + depMints.ToString("00"));
                    finalTime = Convert.ToDecimal(retHours.ToString() + "." + retMints.ToString("00"));
                    // Connection counts per direction; no return segments give -1 for the return.
                    int depSegCount = dtDepartFlight.Rows.Count - 1;
                    int retSegCount = dtReturnFlight.Rows.Count - 1;
                    decimal momondoDepSegmentAmt = 0;
                    // Returns the total markup and fills adtMarkup, chdMarkup and infMarkup by
                    // reference from route, carrier, cabin, dates, durations, fare type, country
                    // and fares; "fareType" finds the FareType column because DataTable column
                    // lookup ignores case when the name is unambiguous.
                    totalMarkup = markup_function.getTotalMarkupWithMarkupType(departCode, arrivalCode, airlineCodeStr, cabinCode, adtCount, chdCount, infCount, departDt, returnDt,
                        hrsMints, finalTime, ref adtMarkup, ref chdMarkup, ref infMarkup, websiteId, dtNewFareRuleKeyInfo.Rows[0]["fareType"].ToString(), countryStr, adtTotFare, chdTotFare, infTotFare, depSegCount, retSegCount, depBookingCode, retBookingCode, null, null, null);
                    decimal momondoTotalMarkUpAmt = 0;
                    // Offline total is stored fares times counts: 2 adults at 200 and 1 child at
                    // 150 give 550.
                    if (!isOnlineFare)
                    {
                        momondoTotalMarkUpAmt = adtOfflineFare * adtCount;
                    }
                    // GDS markup total is per-passenger markup times count; child and infant parts
                    // are added only when their count text is not "0".
                    momondoDepSegmentAmt = (adtMarkup) * adtCount;
                    momondoMarkupAmt = momondoDepSegmentAmt;
                    if (Chd != "0")
                    {
                        momondoDepSegmentAmt += (chdMarkup) * chdCount;
                        if (!isOnlineFare)
                        {
                            momondoTotalMarkUpAmt += chdOfflineFare * chdCount;
                        }
                    }
                    if (Inf != "0")
                    {
                        momondoDepSegmentAmt += (infMarkup) * infCount;
                        if (!isOnlineFare)
                        {
                            momondoTotalMarkUpAmt += infOfflineFare * infCount;
                        }
                    }
                    // GDS price plus markup: TotalPrice 500.00 with 2 adults at 10 markup gives
                    // 520.00; rowTotAmt holds the same value for TotAmount.
                    momondoTotAmt = (decimal.Parse(dtAirPricingSolution.Rows[j]["TotalPrice"].ToString()) + momondoDepSegmentAmt).ToString();
                    string rowTotAmt = (decimal.Parse(dtAirPricingSolution.Rows[j]["TotalPrice"].ToString()) + momondoDepSegmentAmt).ToString();
                    // A higher offline total keeps the GDS price: with 550 against 520 the
                    // solution stays online.
                    if (momondoTotalMarkUpAmt > decimal.Parse(momondoTotAmt))
                    {
                        isOnlineFare = true;
                    }
                    // Normal searches use tp_<id> for GDS prices and db_<id+1000> for offline
                    // ones; _OFF searches always use db_<id+2000>, so solution 7 gives tp_7,
                    // db_1007 or db_2007.
                    if (xmlNameSuffix.ToUpper().Trim() != "_OFF")
                    {
                        if (isOnlineFare)
                        {
                            indexIdStr = "tp_" + solutionId;
                        }
                        else
                        {
                            indexIdStr = "db_" + (int.Parse(solutionId) + 1000).ToString();
                        }
                    }
                    else
                    {
                        indexIdStr = "db_" + (int.Parse(solutionId) + 2000).ToString();
                    }
                    xw.WriteStartElement("ItineraryDetails");
                    xw.WriteAttributeString("index", indexIdStr);
                    #region offline
                    // GDS price block: per-type base fare and taxes from the pricing rows with
                    // their prefix stripped, plus markup as misc fees; types with no passengers
                    // get empty elements so each itinerary has the same element names.
                    if (isOnlineFare)
                    {
                        xw.WriteStartElement("AdtCount");
                        xw.WriteString(Adt);
                        xw.WriteEndElement();//Adtcount
                        xw.WriteStartElement("AdtBaseFare");
                        // Pricing rows are read by position: row 0 as adult, row 1 as child when
                        // children travel, and infants from row 2 with children or row 1 without.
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

                            // With no child row ahead of it, the infant pricing row sits at index
                            // 1.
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
                        xw.WriteStartElement("TotAmount");
                        xw.WriteString(rowTotAmt);
                        xw.WriteEndElement();
                        xw.WriteStartElement("RowTotAmount");
                        xw.WriteString(dtAirPricingSolution.Rows[j]["TotalPrice"].ToString());
                        xw.WriteEndElement();
                    }
                    else
                    {
                        // Offline price block: stored fares as base fares with zero taxes and
                        // fees, and the offline total used as the itinerary and variant price.
                        xw.WriteStartElement("AdtCount");
                        xw.WriteString(Adt);
                        xw.WriteEndElement();//Adtcount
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
                        // The offline total is rebuilt here from the fares written in this block
                        // so TotAmount matches them.
                        momondoTotalMarkUpAmt = adtOfflineFare * adtCount;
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
                            momondoTotalMarkUpAmt += chdOfflineFare * chdCount;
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
                            momondoTotalMarkUpAmt += infOfflineFare * infCount;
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
                        // The variant price becomes the offline total instead of the marked-up GDS
                        // price.
                        momondoTotAmt = momondoTotalMarkUpAmt.ToString();
                        xw.WriteStartElement("TotAmount");
                        xw.WriteString(momondoTotalMarkUpAmt.ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("RowTotAmount");
                        xw.WriteString(momondoTotalMarkUpAmt.ToString());
                        xw.WriteEndElement();
                    }
                    #endregion
                    // Carrier of the earliest outbound segment; an empty outbound table makes
                    // Rows[0] throw and the parse returns false.
                    momondoAirlineCode = dtDepartFlight.Rows[0]["Carrier"].ToString();

                    xw.WriteStartElement("AirlineCode");
                    xw.WriteString(dtDepartFlight.Rows[0]["Carrier"].ToString());
                    xw.WriteEndElement();
                    string momondoDepSegmentStr = "";
                    depTravelTime = 0;
                    // One DepartPaxRow per outbound segment in departure order, while also
                    // building the <flight> fragments for the variant and summing minutes for
                    // DepartDuration.
                    for (int k = 0; k < dtDepartFlight.Rows.Count; k++)
                    {
                        xw.WriteStartElement("DepartPaxRow");
                        xw.WriteAttributeString("Id", k.ToString());
                        xw.WriteStartElement("DepartAirlineCode");
                        xw.WriteString(dtDepartFlight.Rows[k]["Carrier"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("DepartDepCityCode");
                        xw.WriteString(dtDepartFlight.Rows[k]["Origin"].ToString());
                        xw.WriteEndElement();
                        // DateTimeOffset keeps the offset given in the response, so HH:mm shows
                        // the time as given rather than converting it.
                        var DepDateTime = DateTimeOffset.Parse(dtDepartFlight.Rows[k]["DepartureTime"].ToString());
                        xw.WriteStartElement("DepartDepTime");
                        xw.WriteString(DepDateTime.ToString("HH:mm"));
                        xw.WriteEndElement();
                        xw.WriteStartElement("DepartDepDate");
                        xw.WriteString(DepDateTime.ToString("ddd, dd MMM yyyy"));
                        xw.WriteEndElement();
                        xw.WriteStartElement("DepartDepFlightno");
                        xw.WriteString(dtDepartFlight.Rows[k]["FlightNumber"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("DepartArrCityCode");
                        xw.WriteString(dtDepartFlight.Rows[k]["Destination"].ToString());
                        xw.WriteEndElement();
                        var ArrDateTime = DateTimeOffset.Parse(dtDepartFlight.Rows[k]["ArrivalTime"].ToString());
                        xw.WriteStartElement("DepartArrTime");
                        xw.WriteString(ArrDateTime.ToString("HH:mm"));
                        xw.WriteEndElement();
                        xw.WriteStartElement("DepartArrDate");
                        xw.WriteString(ArrDateTime.ToString("ddd, dd MMM yyyy"));
                        xw.WriteEndElement();
                        // BindSegmentRefDetails adds the terminal columns, so they exist whenever
                        // it completed; the empty-element branch covers a table built without
                        // them.
                        if (dtDepartFlight.Columns.Contains("OriginTerminal"))
                        {
                            xw.WriteStartElement("OriginTerminal");
                            xw.WriteString(dtDepartFlight.Rows[k]["OriginTerminal"].ToString());
                            xw.WriteEndElement();
                        }
                        else
                        {
                            xw.WriteStartElement("OriginTerminal");
                            xw.WriteEndElement();
                        }
                        if (dtDepartFlight.Columns.Contains("DestinationTerminal"))
                        {
                            xw.WriteStartElement("DestinationTerminal");
                            xw.WriteString(dtDepartFlight.Rows[k]["DestinationTerminal"].ToString());
                            xw.WriteEndElement();
                        }
                        else
                        {
                            xw.WriteStartElement("DestinationTerminal");
                            xw.WriteEndElement();
                        }

                        xw.WriteStartElement("TravelTime");
                        xw.WriteString(dtDepartFlight.Rows[k]["FlightTime"].ToString());
                        xw.WriteEndElement();

                        xw.WriteStartElement("Equipment");
                        xw.WriteString(dtDepartFlight.Rows[k]["Equipment"].ToString());
                        xw.WriteEndElement();

                        xw.WriteEndElement();

                        // Re-sums outbound minutes from AirSegment FlightTime for the displayed
                        // duration.
                        depTravelTime += int.Parse(dtDepartFlight.Rows[k]["FlightTime"].ToString());
                        // Builds one <flight> element per segment by string concatenation; the
                        // same carrier fills operating and marketing carrier, and baggage, fare
                        // code and two technical stops are left empty.
                        momondoDepSegmentStr = momondoDepSegmentStr + "<flight><operatingCarrier>" + dtDepartFlight.Rows[k]["Carrier"].ToString() +
                            "</operatingCarrier><marketingCarrier>" + dtDepartFlight.Rows[k]["Carrier"].ToString() +
                            "</marketingCarrier><number>" + dtDepartFlight.Rows[k]["FlightNumber"].ToString() +
                            "</number><departure>" + dtDepartFlight.Rows[k]["Origin"].ToString() +
                            "</departure><departureDate>" + DepDateTime.ToString("yyyy-MM-dd") +
                            "</departureDate><departureTime>" + DepDateTime.ToString("HH:mm").Trim() + "</departureTime><arrival>" +
                            dtDepartFlight.Rows[k]["Destination"].ToString() + "</arrival><arrivalDate>" + ArrDateTime.ToString("yyyy-MM-dd") +
                            "</arrivalDate><arrivalTime>" + ArrDateTime.ToString("HH:mm") + "</arrivalTime><equipment>" + dtDepartFlight.Rows[k]["Equipment"].ToString() +
                            "</equipment><cabin>" + cabinCode + "</cabin><baggage></baggage><handbags></handbags><baggageRecheck>false</baggageRecheck> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight>";
                    }

                    // Formats minutes as "Xh Ym": 135 gives "2h 15m"; zero minutes or no segments
                    // give "0h 0m".
                    if (depTravelTime > 0)
                    {
                        double hr = (double)depTravelTime / 60;
                        decimal hours = Math.Truncate(decimal.Parse(hr.ToString()));
                        decimal mints = Math.Round((decimal.Parse(hr.ToString()) - hours) * 60);
                        xw.WriteStartElement("DepartDuration");
                        xw.WriteString(hours.ToString() + "h " + mints.ToString() + "m");
                        xw.WriteEndElement();
                    }
                    else
                    {
                        xw.WriteStartElement("DepartDuration");
                        xw.WriteString("0h 0m");
                        xw.WriteEndElement();
                    }

                    string momondoRetSegmentStr = "";
                    retTravelTime = 0;
                    // Mirrors the outbound block; with no return segments nothing is written, and
                    // ReturnDuration appears only when return rows exist.
                    for (int k = 0; k < dtReturnFlight.Rows.Count; k++)
                    {
                        xw.WriteStartElement("ReturnPaxRow");
                        xw.WriteAttributeString("Id", k.ToString());
                        xw.WriteStartElement("ReturnAirlineCode");
                        xw.WriteString(dtReturnFlight.Rows[k]["Carrier"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("ReturnDepCityCode");
                        xw.WriteString(dtReturnFlight.Rows[k]["Origin"].ToString());
                        xw.WriteEndElement();
                        var DepDateTime = DateTimeOffset.Parse(dtReturnFlight.Rows[k]["DepartureTime"].ToString());
                        xw.WriteStartElement("ReturnDepTime");
                        xw.WriteString(DepDateTime.ToString("HH:mm"));
                        xw.WriteEndElement();
                        xw.WriteStartElement("ReturnDepDate");
                        xw.WriteString(DepDateTime.ToString("ddd, dd MMM yyyy"));
                        xw.WriteEndElement();
                        xw.WriteStartElement("ReturnDepFlightno");
                        xw.WriteString(dtReturnFlight.Rows[k]["FlightNumber"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("ReturnArrCityCode");
                        xw.WriteString(dtReturnFlight.Rows[k]["Destination"].ToString());
                        xw.WriteEndElement();
                        var ArrDateTime = DateTimeOffset.Parse(dtReturnFlight.Rows[k]["ArrivalTime"].ToString());
                        xw.WriteStartElement("ReturnArrTime");
                        xw.WriteString(ArrDateTime.ToString("HH:mm"));
                        xw.WriteEndElement();
                        xw.WriteStartElement("ReturnArrDate");
                        xw.WriteString(ArrDateTime.ToString("ddd, dd MMM yyyy"));
                        xw.WriteEndElement();
                        if (dtReturnFlight.Columns.Contains("OriginTerminal"))
                        {
                            xw.WriteStartElement("OriginTerminal");
                            xw.WriteString(dtReturnFlight.Rows[k]["OriginTerminal"].ToString());
                            xw.WriteEndElement();
                        }
                        else
                        {
                            xw.WriteStartElement("OriginTerminal");
                            xw.WriteEndElement();
                        }

                        if (dtReturnFlight.Columns.Contains("DestinationTerminal"))
                        {
                            xw.WriteStartElement("DestinationTerminal");
                            xw.WriteString(dtReturnFlight.Rows[k]["DestinationTerminal"].ToString());
                            xw.WriteEndElement();
                        }
                        else
                        {
                            xw.WriteStartElement("DestinationTerminal");
                            xw.WriteEndElement();
                        }
                        xw.WriteStartElement("TravelTime");
                        xw.WriteString(dtReturnFlight.Rows[k]["FlightTime"].ToString());
                        xw.WriteEndElement();

                        xw.WriteStartElement("Equipment");
                        xw.WriteString(dtReturnFlight.Rows[k]["Equipment"].ToString());
                        xw.WriteEndElement();

                        xw.WriteEndElement();

                        retTravelTime += int.Parse(dtReturnFlight.Rows[k]["FlightTime"].ToString());
                        momondoRetSegmentStr = momondoRetSegmentStr + "<flight><operatingCarrier>" + dtReturnFlight.Rows[k]["Carrier"].ToString() +
                            "</operatingCarrier><marketingCarrier>" + dtReturnFlight.Rows[k]["Carrier"].ToString() +
                            "</marketingCarrier><number>" + dtReturnFlight.Rows[k]["FlightNumber"].ToString() +
                            "</number><departure>" + dtReturnFlight.Rows[k]["Origin"].ToString() +
                            "</departure><departureDate>" + DepDateTime.ToString("yyyy-MM-dd") +
                            "</departureDate><departureTime>" + DepDateTime.ToString("HH:mm").Trim() + "</departureTime><arrival>" +
                            dtReturnFlight.Rows[k]["Destination"].ToString() + "</arrival><arrivalDate>" + ArrDateTime.ToString("yyyy-MM-dd") +
                            "</arrivalDate><arrivalTime>" + ArrDateTime.ToString("HH:mm") + "</arrivalTime><equipment>" + dtReturnFlight.Rows[k]["Equipment"].ToString() +
                            "</equipment><cabin>" + cabinCode + "</cabin><baggage></baggage><handbags></handbags><baggageRecheck>false</baggageRecheck> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight>";

                    }
                    if (dtReturnFlight.Rows.Count > 0)
                    {
                        if (retTravelTime > 0)
                        {
                            double hr = (double)retTravelTime / 60;
                            decimal hours = Math.Truncate(decimal.Parse(hr.ToString()));
                            decimal mints = Math.Round((decimal.Parse(hr.ToString()) - hours) * 60);
                            xw.WriteStartElement("ReturnDuration");
                            xw.WriteString(hours.ToString() + "h " + mints.ToString() + "m");
                            xw.WriteEndElement();
                        }
                        else
                        {
                            xw.WriteStartElement("ReturnDuration");
                            xw.WriteString("0h 0m");
                            xw.WriteEndElement();
                        }
                    }
                    xw.WriteComment("Misc Details");
                    // Repeats raw segment attributes per direction (key, group, unformatted times,
                    // distance, booking data), followed by the first distinct fare rule key, its
                    // FareInfoRef and fare type.
                    xw.WriteStartElement("MiscDetails");
                    for (int k = 0; k < dtDepartFlight.Rows.Count; k++)
                    {
                        xw.WriteStartElement("DepartMiscDetails");
                        xw.WriteAttributeString("Id", k.ToString());
                        xw.WriteStartElement("Key");
                        xw.WriteString(dtDepartFlight.Rows[k]["Key"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("Group");
                        xw.WriteString(dtDepartFlight.Rows[k]["Group"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("DepartureTime");
                        xw.WriteString(dtDepartFlight.Rows[k]["DepartureTime"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("ArrivalTime");
                        xw.WriteString(dtDepartFlight.Rows[k]["ArrivalTime"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("FlightTime");
                        xw.WriteString(dtDepartFlight.Rows[k]["FlightTime"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("Distance");
                        xw.WriteString(dtDepartFlight.Rows[k]["Distance"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("ETicketability");
                        xw.WriteString(dtDepartFlight.Rows[k]["ETicketability"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("Equipment");
                        xw.WriteString(dtDepartFlight.Rows[k]["Equipment"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("ChangeOfPlane");
                        xw.WriteString(dtDepartFlight.Rows[k]["ChangeOfPlane"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("ParticipantLevel");
                        xw.WriteString(dtDepartFlight.Rows[k]["ParticipantLevel"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("OptionalServicesIndicator");
                        xw.WriteString(dtDepartFlight.Rows[k]["OptionalServicesIndicator"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("AvailabilitySource");
                        xw.WriteString(dtDepartFlight.Rows[k]["AvailabilitySource"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("BookingCounts");
                        xw.WriteString(dtDepartFlight.Rows[k]["BookingCounts"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("BookingCode");
                        xw.WriteString(dtDepartFlight.Rows[k]["BookingCode"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("Origin");
                        xw.WriteString(dtDepartFlight.Rows[k]["Origin"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("Destination");
                        xw.WriteString(dtDepartFlight.Rows[k]["Destination"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("Carrier");
                        xw.WriteString(dtDepartFlight.Rows[k]["Carrier"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("FlightNumber");
                        xw.WriteString(dtDepartFlight.Rows[k]["FlightNumber"].ToString());
                        xw.WriteEndElement();
                        xw.WriteEndElement();
                    }
                    for (int k = 0; k < dtReturnFlight.Rows.Count; k++)
                    {
                        xw.WriteStartElement("ReturnMiscDetails");
                        xw.WriteAttributeString("Id", k.ToString());
                        xw.WriteStartElement("Key");
                        xw.WriteString(dtReturnFlight.Rows[k]["Key"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("Group");
                        xw.WriteString(dtReturnFlight.Rows[k]["Group"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("DepartureTime");
                        xw.WriteString(dtReturnFlight.Rows[k]["DepartureTime"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("ArrivalTime");
                        xw.WriteString(dtReturnFlight.Rows[k]["ArrivalTime"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("FlightTime");
                        xw.WriteString(dtReturnFlight.Rows[k]["FlightTime"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("Distance");
                        xw.WriteString(dtReturnFlight.Rows[k]["Distance"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("ETicketability");
                        xw.WriteString(dtReturnFlight.Rows[k]["ETicketability"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("Equipment");
                        xw.WriteString(dtReturnFlight.Rows[k]["Equipment"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("ChangeOfPlane");
                        xw.WriteString(dtReturnFlight.Rows[k]["ChangeOfPlane"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("ParticipantLevel");
                        xw.WriteString(dtReturnFlight.Rows[k]["ParticipantLevel"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("OptionalServicesIndicator");
                        xw.WriteString(dtReturnFlight.Rows[k]["OptionalServicesIndicator"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("AvailabilitySource");
                        xw.WriteString(dtReturnFlight.Rows[k]["AvailabilitySource"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("BookingCounts");
                        xw.WriteString(dtReturnFlight.Rows[k]["BookingCounts"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("BookingCode");
                        xw.WriteString(dtReturnFlight.Rows[k]["BookingCode"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("Origin");
                        xw.WriteString(dtReturnFlight.Rows[k]["Origin"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("Destination");
                        xw.WriteString(dtReturnFlight.Rows[k]["Destination"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("Carrier");
                        xw.WriteString(dtReturnFlight.Rows[k]["Carrier"].ToString());
                        xw.WriteEndElement();
                        xw.WriteStartElement("FlightNumber");
                        xw.WriteString(dtReturnFlight.Rows[k]["FlightNumber"].ToString());
                        xw.WriteEndElement();
                        xw.WriteEndElement();
                    }
                    xw.WriteStartElement("FareRuleKey");
                    xw.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareRuleKey_Text"].ToString());
                    xw.WriteEndElement();
                    xw.WriteStartElement("FareInfoRef");
                    xw.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareInfoRef"].ToString());
                    xw.WriteEndElement();
                    xw.WriteStartElement("FareType");
                    xw.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareType"].ToString());
                    xw.WriteEndElement();
                    // Closes MiscDetails, then ItineraryDetails.
                    xw.WriteEndElement();
                    xw.WriteEndElement();
                    // Appends this solution's variant with its final price (marked-up GDS or
                    // offline) and its index.
                    createJetRadarMasterXml(momondoDepSegmentStr, momondoRetSegmentStr, momondoTotAmt, momondoAirlineCode, indexIdStr, marketingMediaMasterXmlGet, arrivalCode);

                }
                // Closes MasterDetails and the file only after all solutions are written; an
                // exception earlier leaves the closing to the catch block.
                xw.WriteEndElement();
                xw.WriteEndDocument();
                xw.Close();
                // Returns the whole accumulated string, including variants from earlier calls on
                // this instance; with no solutions and no earlier variants it is null.
                momondoFinalMaster = momondoMasterXmlStr;
            }
            // Discards the ASP.NET session on success, including the carrier table stored under
            // "airine"; without an HTTP context this throws and the method returns false.
            HttpContext.Current.Session.Abandon();
            return true;
        }
        catch (Exception ex)
        {
            // Closes the partly written file so its handle is released; the log entry is prefixed
            // with userHitStr to tie it to the request.
            if (xw != null)
            {
                xw.Close();
            }
            exceptionHandler.WriteApplicationError(userHitStr + "\n" + ex.StackTrace);
            momondoFinalMaster = "";
            return false;
        }
    }
    /// <summary>
    /// Selects what belongs to one pricing solution: its journeys, its AirPricingInfo rows tagged
    /// with a passenger type code, and their BookingInfo rows, then calls BindSegmentRefDetails and
    /// BindFareInfoRule, which read these tables. Errors are logged and swallowed, leaving tables
    /// partly built for the caller.
    /// </summary>
    private void BindFlightDetails(string AirPriceSolId)
    {
        int airPriceCount;
        try
        {
            // Clone copies only the schema, so each call starts from empty filtered tables; a null
            // Journey table makes this line throw and the catch skips the rest.
            dtNewJouney = dtJourney.Clone();
            if (!object.ReferenceEquals(dtJourney, null))
            {
                for (int i = 0; i <= dtJourney.Rows.Count - 1; i++)
                {
                    if ((dtJourney.Rows[i]["AirPricingSolution_Id"].ToString() == AirPriceSolId))
                    {
                        dtNewJouney.ImportRow(dtJourney.Rows[i]);
                    }
                }
            }

            // Adds a PassengerType column filled below from the PassengerType table by matching
            // AirPricingInfo_Id.
            dtNewAirPrice = dtAirPriceInfo.Clone();
            dtNewAirPrice.Columns.Add("PassengerType");
            airPriceCount = 0;
            if (!object.ReferenceEquals(dtAirPriceInfo, null))
            {
                for (int i = 0; i < dtAirPriceInfo.Rows.Count; i++)
                {
                    if ((dtAirPriceInfo.Rows[i]["AirPricingSolution_Id"].ToString() == AirPriceSolId))
                    {
                        dtNewAirPrice.ImportRow(dtAirPriceInfo.Rows[i]);
                        try
                        {
                            // airPriceCount is the index of the row just imported, so the lookup
                            // uses that row's AirPricingInfo_Id; First() throws when no passenger
                            // row matches, which is logged and leaves the type empty.
                            string paxTypeCode = dtPassengerType.AsEnumerable().Where(r => r.Field<Int32>("AirPricingInfo_Id") == int.Parse(dtNewAirPrice.Rows[airPriceCount]["AirPricingInfo_Id"].ToString())).Select(r => r.Field<string>("Code")).First();
                            dtNewAirPrice.Rows[airPriceCount]["PassengerType"] = paxTypeCode;
                        }
                        catch (Exception ex)
                        {
                            exceptionHandler.WriteApplicationError(ex.StackTrace);
                        }
                        airPriceCount += 1;
                    }
                }
            }

            // BookingInfo rows for this solution's pricing infos, used to give each segment its
            // booking code.
            dtBookingInfoClone = dtBookingInfo.Clone();
            for (int i = 0; i < dtNewAirPrice.Rows.Count; i++)
            {
                for (int j = 0; j < dtBookingInfo.Rows.Count; j++)
                {
                    if ((dtNewAirPrice.Rows[i]["AirPricingInfo_Id"].ToString() == dtBookingInfo.Rows[j]["AirPricingInfo_Id"].ToString()))
                    {
                        dtBookingInfoClone.ImportRow(dtBookingInfo.Rows[j]);
                    }
                }
            }
            // Order matters: the segment step uses dtNewJouney and dtBookingInfoClone, and the
            // fare step uses dtNewAirPrice.
            BindSegmentRefDetails();
            BindFareInfoRule();
        }
        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
        }
    }
    /// <summary>
    /// Resolves this solution's segments through journey, AirSegmentRef and AirSegment, splits them
    /// by Group into outbound and return, sorts each by departure, attaches booking codes, and
    /// gathers FlightDetails rows and terminals per segment.
    /// </summary>
    private void BindSegmentRefDetails()
    {
        try
        {
            // AirSegmentRef rows whose Journey_Id belongs to the selected journeys.
            dtNewAirSegmentRef = dtAirSegmentRef.Clone();
            for (int i = 0; i < dtNewJouney.Rows.Count; i++)
            {
                for (int j = 0; j < dtAirSegmentRef.Rows.Count; j++)
                {
                    if ((dtAirSegmentRef.Rows[j]["Journey_Id"].ToString() == dtNewJouney.Rows[i]["Journey_Id"].ToString()))
                    {
                        dtNewAirSegmentRef.ImportRow(dtAirSegmentRef.Rows[j]);
                    }
                }
            }
            // Full AirSegment rows whose Key matches a referenced key; a key referenced twice is
            // imported twice.
            dtNewAirSeg = dtAirSegment.Clone();
            for (int i = 0; i < dtNewAirSegmentRef.Rows.Count; i++)
            {
                for (int j = 0; j < dtAirSegment.Rows.Count; j++)
                {
                    if ((dtAirSegment.Rows[j]["Key"].ToString() == dtNewAirSegmentRef.Rows[i]["Key"].ToString()))
                    {
                        dtNewAirSeg.ImportRow(dtAirSegment.Rows[j]);
                    }
                }
            }
            dtDepartFlight = dtNewAirSeg.Clone();
            dtReturnFlight = dtNewAirSeg.Clone();
            // j stays 0: each pass moves the first remaining row and removes it, so the loop ends
            // when the table is empty. Group "0" is outbound; any other group value goes to the
            // return table.
            for (int j = 0; j < dtNewAirSeg.Rows.Count;)
            {
                if (dtNewAirSeg.Rows.Count > 0)
                {
                    if (dtNewAirSeg.Rows[j]["Group"].ToString() == "0")
                    {
                        dtDepartFlight.ImportRow(dtNewAirSeg.Rows[j]);
                        dtNewAirSeg.Rows.RemoveAt(j);
                        dtNewAirSeg.AcceptChanges();
                    }
                    else
                    {
                        dtReturnFlight.ImportRow(dtNewAirSeg.Rows[j]);
                        dtNewAirSeg.Rows.RemoveAt(j);
                        dtNewAirSeg.AcceptChanges();
                    }
                }
            }
            // Sorts each direction by DepartureTime and replaces the table with the sorted copy,
            // so row 0 is the earliest segment used for carrier and booking code.
            DataView DepdataView = dtDepartFlight.DefaultView;
            DepdataView.Sort = "DepartureTime asc";
            dtDepartFlight = DepdataView.ToTable();
            DataView RetdataView = dtReturnFlight.DefaultView;
            RetdataView.Sort = "DepartureTime asc";
            dtReturnFlight = RetdataView.ToTable();
            // Added after sorting; BookingCode is filled below by matching segment Key to
            // BookingInfo SegmentRef, and when several pricing infos book the same segment the
            // last match is kept.
            dtDepartFlight.Columns.Add("BookingCounts");
            dtReturnFlight.Columns.Add("BookingCounts");
            dtDepartFlight.Columns.Add("BookingCode");
            dtReturnFlight.Columns.Add("BookingCode");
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
            for (int i = 0; i < dtReturnFlight.Rows.Count; i++)
            {
                for (int j = 0; j < dtBookingInfoClone.Rows.Count; j++)
                {
                    if (dtReturnFlight.Rows[i]["Key"].ToString() == dtBookingInfoClone.Rows[j]["SegmentRef"].ToString())
                    {
                        dtReturnFlight.Rows[i]["BookingCode"] = dtBookingInfoClone.Rows[j]["BookingCode"].ToString();
                        dtReturnFlight.AcceptChanges();
                    }
                }
            }
            // Empty FlightDetails-shaped tables plus FlightNumber and Carrier columns; the segment
            // tables get terminal columns, filled when FlightDetails carries them.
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
            int countDepart = 0;
            int countReturn = 0;
            // For each outbound segment, follows FlightDetailsRef by AirSegment_Id to
            // FlightDetails by Key; countDepart is the index of the row just imported, so
            // FlightNumber and Carrier land on that row.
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
                                dtDepartFlight_Segment.Rows[countDepart]["FlightNumber"] = dtDepartFlight.Rows[i]["FlightNumber"].ToString();
                                dtDepartFlight_Segment.Rows[countDepart]["Carrier"] = dtDepartFlight.Rows[i]["Carrier"].ToString();
                                // Terminals are copied onto the segment row only if the response
                                // had those attributes; with several detail rows for one segment
                                // the last one wins.
                                if (dtDepartFlight_Segment.Columns.Contains("OriginTerminal"))
                                {
                                    dtDepartFlight.Rows[i]["OriginTerminal"] = dtDepartFlight_Segment.Rows[countDepart]["OriginTerminal"];
                                }
                                if (dtDepartFlight_Segment.Columns.Contains("DestinationTerminal"))
                                {
                                    dtDepartFlight.Rows[i]["DestinationTerminal"] = dtDepartFlight_Segment.Rows[countDepart]["DestinationTerminal"];
                                }

                                countDepart++;
                            }
                        }

                    }
                }
            }
            // Same lookup for return segments, with its own counter.
            for (int i = 0; i < dtReturnFlight.Rows.Count; i++)
            {
                for (int j = 0; j < dtFlightDetailsRef.Rows.Count; j++)
                {
                    if (dtFlightDetailsRef.Rows[j]["AirSegment_Id"].ToString() == dtReturnFlight.Rows[i]["AirSegment_Id"].ToString())
                    {
                        for (int k = 0; k < dtFlightDetails.Rows.Count; k++)
                        {
                            if (dtFlightDetails.Rows[k]["Key"].ToString() == dtFlightDetailsRef.Rows[j]["Key"].ToString())
                            {
                                dtReturnFlight_Segment.ImportRow(dtFlightDetails.Rows[k]);
                                dtReturnFlight_Segment.Rows[countReturn]["FlightNumber"] = dtReturnFlight.Rows[i]["FlightNumber"].ToString();
                                dtReturnFlight_Segment.Rows[countReturn]["Carrier"] = dtReturnFlight.Rows[i]["Carrier"].ToString();
                                if (dtReturnFlight_Segment.Columns.Contains("OriginTerminal"))
                                {
                                    dtReturnFlight.Rows[i]["OriginTerminal"] = dtReturnFlight_Segment.Rows[countReturn]["OriginTerminal"];
                                }
                                if (dtReturnFlight_Segment.Columns.Contains("DestinationTerminal"))
                                {
                                    dtReturnFlight.Rows[i]["DestinationTerminal"] = dtReturnFlight_Segment.Rows[countReturn]["DestinationTerminal"];
                                }

                                countReturn++;
                            }
                        }

                    }
                }
            }
        }
        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
        }
    }
    /// <summary>
    /// Finds fare rule keys for the current solution: FareInfoRef rows of its pricing infos, then
    /// FareRuleKey rows pointing at those refs, then a FareType from each FareInfo's PrivateFare
    /// attribute.
    /// </summary>
    private void BindFareInfoRule()
    {
        try
        {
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
            // A fixed four-column table; ImportRow copies only same-named columns, so
            // FareRuleKey_Text, the column ReadXml names for an element's text when it also has
            // attributes, carries the key text.
            dtNewFareRuleKeyInfo = new DataTable();
            dtNewFareRuleKeyInfo.Columns.Add("FareInfoRef", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("ProviderCode", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("FareRuleKey_Text", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("FareInfo_Id", typeof(string));
            for (int i = 0; i < dtNewFareInfoRef.Rows.Count; i++)
            {
                for (int j = 0; j < dtFareRuleKey.Rows.Count; j++)
                {
                    if (dtFareRuleKey.Rows[j]["FareInfoRef"].ToString() == dtNewFareInfoRef.Rows[i]["key"].ToString())
                    {
                        dtNewFareRuleKeyInfo.ImportRow(dtFareRuleKey.Rows[j]);
                        dtNewFareRuleKeyInfo.AcceptChanges();
                    }
                }
            }
            try
            {
                // FareType is added here and any failure in this block is swallowed, leaving
                // FareType empty rather than stopping the solution.
                dtNewFareRuleKeyInfo.Columns.Add("FareType", typeof(string));
                for (int i = 0; i < dtNewFareRuleKeyInfo.Rows.Count; i++)
                {
                    for (int j = 0; j < dtFareInfo.Rows.Count; j++)
                    {
                        // Pairs rule key row i with FareInfoRef row i by position, so the two
                        // tables must line up; more rule keys than refs throws into the swallowing
                        // catch.
                        if (dtFareInfo.Rows[j]["Key"].ToString() == dtNewFareInfoRef.Rows[i]["key"].ToString())
                        {
                            if (dtFareInfo.Columns.Contains("PrivateFare"))
                            {
                                // Private only when the PrivateFare column exists and holds
                                // "PrivateFare"; a missing column or any other value gives
                                // PublicFaresOnly.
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
        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
        }
    }
    /// <summary>
    /// Appends one &lt;variant&gt; to momondoMasterXmlStr for the given price, index and segment
    /// fragments, with a landing URL whose query string carries website id, user hit, index, cabin
    /// and destination in encrypted form.
    /// </summary>
    private void createJetRadarMasterXml(string momondoDepSegmentStr, string momondoRetSegmentStr, string momondoTotAmt, string momondoAirlineCode, string indexId, string marketingMediaXmlfunc, string arrivalCode)
    {
        feeStr = "";
        landingUrlStr = "";
        encryptUrlStr = "";
        // Stored in feeStr; momondoTotAmt must parse as a decimal or getFeesString throws.
        feeStr = getFeesString(momondoTotAmt);
        // Before encryption the query reads like
        // websiteId=<account>&userHit=<hit>&indexId=tp_7&cabinClass=Y&desCode=<code>; cabinClass
        // comes from the cabinCode field.
        encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinCode + "&desCode=" + arrivalCode);
        landingUrlStr = landingUrl + encryptUrlStr;
        // Media "IM" adds an <img> element from the companyLogo setting; otherwise the variant
        // starts with the price.
        if (marketingMediaXmlfunc == "IM")
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<variant>" +
            "<img>" + ConfigurationManager.AppSettings["companyLogo"].ToString() + "</img>" +
            "<price>" + momondoTotAmt + "</price>" +
            "<currency>" + currencyCode + "</currency>" +
            "<url>" + landingUrlStr + "</url>" +
            "<seats></seats>" +
            "<isCharter>false</isCharter>" +
            "<commission>0</commission>" +
            "<segment>" + momondoDepSegmentStr + "</segment>";
        }
        else
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<variant>" +
            "<price>" + momondoTotAmt + "</price>" +
            "<currency>" + currencyCode + "</currency>" +
            "<url>" + landingUrlStr + "</url>" +
            "<seats></seats>" +
            "<isCharter>false</isCharter>" +
            "<commission>0</commission>" +
            "<segment>" + momondoDepSegmentStr + "</segment>";
        }
        // A second <segment> is written only when return flights exist; the variant is closed in
        // both cases.
        if (momondoRetSegmentStr != "")
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<segment>" + momondoRetSegmentStr + "</segment>" + "</variant>";
        }
        else
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "</variant>";
        }
    }
    /// <summary>
    /// Builds one &lt;fee&gt; per entry of the cardType setting, a comma list of name-percent
    /// pairs; each fee is that percent of the total rounded to 2 places and capped at
    /// cardMaxCharge. For "CardA-2" and a total of 520, 2/100 × 520 gives 10.40; with a cap of 8
    /// the fee is 8.
    /// </summary>
    private string getFeesString(string momondoTotAmt)
    {
        string[] creditCardMaxChareRule = ConfigurationManager.AppSettings["cardType"].ToString().Split(',');
        foreach (string creditCardMaxChare in creditCardMaxChareRule)
        {
            string[] cardDetails = creditCardMaxChare.Split('-');
            // An entry without '-' or with a non-numeric percent throws here.
            string cardCharge = Math.Round(decimal.Parse(cardDetails[1]) / 100 * decimal.Parse(momondoTotAmt), 2).ToString();
            if (decimal.Parse(cardCharge) <= decimal.Parse(ConfigurationManager.AppSettings["cardMaxCharge"].ToString()))
            {
                feeStr = feeStr + "<fee><paymentName>" + cardDetails[0] + "</paymentName><amount>" +
                    cardCharge + "</amount></fee>";
            }
            else
            {
                feeStr = feeStr + "<fee><paymentName>" + cardDetails[0] + "</paymentName><amount>" +
                    ConfigurationManager.AppSettings["cardMaxCharge"].ToString() + "</amount></fee>";
            }

        }
        return feeStr;
    }
    /// <summary>
    /// Builds variants from stored offline fares for the carriers GetMaster_tp saved in session
    /// under "airine": each matching offline row becomes one variant with up to two outbound and
    /// two return flights and an na_ index. Returns the variant string, or "" if anything throws,
    /// including when no carrier table is in session.
    /// </summary>
    public string GetAirlineResponse(string DepartCode, string ArrivalCode, string DepartDate, string returndate, string cabinCode, int adtcount, int chdcount, int infcount, string marketingMediaTPMasterXml, string journeyType, string userHit = null, string currency = null)
    {
        // Starts a fresh variant string, so only offline variants are returned here.
        momondoMasterXmlStr = "";
        Hashtable htairline = new Hashtable();
        DataTable dtOnline = new DataTable();
        DataTable dtGetAirDetails = new DataTable();
        string accountNo = ConfigurationManager.AppSettings["jetRadarAccountNo"].ToString();
        // Reuses values left by an earlier GetMaster_tp call; the parameters only fill fields that
        // are still empty.
        if (string.IsNullOrEmpty(userHitStr))
        {
            userHitStr = userHit;
        }
        if (string.IsNullOrEmpty(currencyCode))
        {
            currencyCode = currency;
        }
        // Sets the cabinCode field used in the encrypted landing URL; inside the loop the name
        // means the parameter, so per-row cabins never change this field.
        this.cabinCode = cabinCode;
        if (string.IsNullOrEmpty(landingWebsiteId))
        {
            landingWebsiteId = "websiteId=" + accountNo;
        }
        // Offline variants use the landingUrl setting as their base URL.
        landingUrl = ConfigurationManager.AppSettings["landingUrl"].ToString();
        // Offline airline rows for this route, date, cabin and the configured account; each row
        // describes up to two flights per direction through its d_ and a_ columns.
        dtGetAirDetails = offlineToOnline.GetDetailsOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, accountNo,null);
        // as Hashtable yields null when nothing is stored; the foreach below then throws into the
        // catch and the method returns "".
        htairline = HttpContext.Current.Session["airine"] as Hashtable;
        try
        {
            if (!object.ReferenceEquals(dtGetAirDetails, null))
            {
                if (dtGetAirDetails.Rows.Count > 0)
                {
                    // Hashtable enumeration order is not insertion order, so variants may not
                    // follow the order of the carrier list.
                    foreach (var key in htairline.Keys)
                    {
                        string momondDepStr = "";
                        string momondRetStr = "";
                        // Offline rows whose Airline Code equals this carrier; CopyToDataTable
                        // throws on an empty sequence, hence the Any check.
                        EnumerableRowCollection<DataRow> drFound = dtGetAirDetails.AsEnumerable().Where(s => s.Field<string>("Airline Code") == htairline[key].ToString());
                        if (drFound.Any())
                        {
                            dtOnline = drFound.CopyToDataTable();
                        }
                        else
                        {
                            dtOnline = new DataTable();
                        }

                        if (dtOnline.Rows.Count > 0)
                        {
                            for (int i = 0; i < dtOnline.Rows.Count; i++)
                            {
                                momondRetStr = "";
                                momondDepStr = "";
                                // Sets the cabinCode parameter from the row's Cabin Class Code; it
                                // goes into each <cabin> element and is cleared once the segments
                                // are built.
                                cabinCode = dtOnline.Rows[i]["Cabin Class Code"].ToString();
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
                                // To Get Depart Segment Date format
                                DateTime depDateConvert = Convert.ToDateTime(DepartDate);
                                // The first outbound flight departs on DepartDate, parsed day
                                // first under en-GB, and arrives d_dayCount_0 days later;
                                // departing 10/03 with a count of 1 gives arrival on 11 March.
                                int depCount = 0;
                                if (dtOnline.Rows[i]["d_dayCount_0"].ToString() != "")
                                {
                                    depCount = int.Parse(dtOnline.Rows[i]["d_dayCount_0"].ToString());
                                }
                                DateTime depDateFormat = depDateConvert.AddDays(depCount);
                                if (!string.IsNullOrEmpty(dtOnline.Rows[i]["d_airline_0"].ToString()))
                                {
                                    momondDepStr = momondDepStr + "<flight><operatingCarrier>" + dtOnline.Rows[i]["d_airline_0"].ToString() +
                            "</operatingCarrier><marketingCarrier>" + dtOnline.Rows[i]["d_airline_0"].ToString() +
                            "</marketingCarrier><number>" + dtOnline.Rows[i]["d_flightNumber_0"].ToString() +
                            "</number><departure>" + dtOnline.Rows[i]["d_origin_0"].ToString() +
                            "</departure><departureDate>" + depDateConvert.ToString("yyyy-MM-dd") +
                            "</departureDate><departureTime>" + dtOnline.Rows[i]["d_departTime_0"].ToString().Trim() +
                            "</departureTime><arrival>" +
                            dtOnline.Rows[i]["d_destination_0"].ToString() + "</arrival><arrivalDate>" +
                            depDateFormat.ToString("yyyy-MM-dd") +
                            "</arrivalDate><arrivalTime>" + dtOnline.Rows[i]["d_arrivalTime_0"].ToString().Trim() +
                            "</arrivalTime><equipment>" + dtOnline.Rows[i]["d_equipment_0"].ToString() +
                            "</equipment><cabin>" + cabinCode +
                            "</cabin><baggage></baggage><handbags></handbags><baggageRecheck>false</baggageRecheck> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight>";
                                }
                                // A second outbound flight departs on the first flight's arrival
                                // date and arrives d_dayCount_1 days after that; an empty count
                                // means the same day.
                                if (!object.ReferenceEquals(dtOnline.Rows[i]["d_airline_1"], null) && (dtOnline.Rows[i]["d_airline_1"].ToString() != ""))
                                {
                                    int depCount1 = 0;
                                    if (dtOnline.Rows[i]["d_dayCount_1"].ToString() != "")
                                    {
                                        depCount1 = int.Parse(dtOnline.Rows[i]["d_dayCount_1"].ToString());
                                    }
                                    DateTime depDateFormat1 = depDateFormat.AddDays(depCount1);
                                    momondDepStr = momondDepStr + "<flight><operatingCarrier>" + dtOnline.Rows[i]["d_airline_1"].ToString() +
                            "</operatingCarrier><marketingCarrier>" + dtOnline.Rows[i]["d_airline_1"].ToString() +
                            "</marketingCarrier><number>" + dtOnline.Rows[i]["d_flightNumber_1"].ToString() +
                            "</number><departure>" + dtOnline.Rows[i]["d_origin_1"].ToString() +
                            "</departure><departureDate>" + depDateFormat.ToString("yyyy-MM-dd") +
                            "</departureDate><departureTime>" + dtOnline.Rows[i]["d_departTime_1"].ToString().Trim() +
                            "</departureTime><arrival>" +
                            dtOnline.Rows[i]["d_destination_1"].ToString() + "</arrival><arrivalDate>" +
                            depDateFormat1.ToString("yyyy-MM-dd") +
                            "</arrivalDate><arrivalTime>" + dtOnline.Rows[i]["d_arrivalTime_1"].ToString().Trim() +
                            "</arrivalTime><equipment>" + dtOnline.Rows[i]["d_equipment_1"].ToString() +
                            "</equipment><cabin>" + cabinCode +
                            "</cabin><baggage></baggage><handbags></handbags><baggageRecheck>false</baggageRecheck> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight>";
                                }
                                // Return flights exist only for journey type "R" and use
                                // returndate and the a_ columns with the same day-count rules.
                                if (journeyType == "R")
                                {
                                    int retCount = 0;
                                    DateTime retDateConvert = Convert.ToDateTime(returndate);
                                    if (dtOnline.Rows[i]["a_dayCount_0"].ToString() != "")
                                    {
                                        retCount = int.Parse(dtOnline.Rows[i]["a_dayCount_0"].ToString());
                                    }
                                    DateTime retDateFormat = retDateConvert.AddDays(retCount);
                                    if (!string.IsNullOrEmpty(dtOnline.Rows[i]["a_airline_0"].ToString()))
                                    {
                                        momondRetStr = momondRetStr + "<flight><operatingCarrier>" + dtOnline.Rows[i]["a_airline_0"].ToString() +
                            "</operatingCarrier><marketingCarrier>" + dtOnline.Rows[i]["a_airline_0"].ToString() +
                            "</marketingCarrier><number>" + dtOnline.Rows[i]["a_flightNumber_0"].ToString() +
                            "</number><departure>" + dtOnline.Rows[i]["a_origin_0"].ToString() +
                            "</departure><departureDate>" + retDateConvert.ToString("yyyy-MM-dd") +
                            "</departureDate><departureTime>" + dtOnline.Rows[i]["a_departTime_0"].ToString().Trim() +
                            "</departureTime><arrival>" +
                            dtOnline.Rows[i]["a_destination_0"].ToString() + "</arrival><arrivalDate>" +
                            retDateFormat.ToString("yyyy-MM-dd") +
                            "</arrivalDate><arrivalTime>" + dtOnline.Rows[i]["a_arrivalTime_0"].ToString().Trim() +
                            "</arrivalTime><equipment>" + dtOnline.Rows[i]["a_equipment_0"].ToString() +
                            "</equipment><cabin>" + cabinCode +
                            "</cabin><baggage></baggage><handbags></handbags><baggageRecheck>false</baggageRecheck> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight> ";

                                    }
                                    if (!object.ReferenceEquals(dtOnline.Rows[i]["a_airline_1"], null) && (dtOnline.Rows[i]["a_airline_1"].ToString() != ""))
                                    {
                                        int retCount1 = 0;
                                        DateTime retDateConvert1 = retDateFormat;
                                        if (dtOnline.Rows[i]["a_dayCount_1"].ToString() != "")
                                        {
                                            retCount1 = int.Parse(dtOnline.Rows[i]["a_dayCount_1"].ToString());
                                        }
                                        DateTime retDateFormat1 = retDateConvert1.AddDays(retCount1);
                                        momondRetStr = momondRetStr + "<flight><operatingCarrier>" + dtOnline.Rows[i]["a_airline_1"].ToString() +
                            "</operatingCarrier><marketingCarrier>" + dtOnline.Rows[i]["a_airline_1"].ToString() +
                            "</marketingCarrier><number>" + dtOnline.Rows[i]["a_flightNumber_1"].ToString() +
                            "</number><departure>" + dtOnline.Rows[i]["a_origin_1"].ToString() +
                            "</departure><departureDate>" + retDateConvert1.ToString("yyyy-MM-dd") +
                            "</departureDate><departureTime>" + dtOnline.Rows[i]["a_departTime_1"].ToString().Trim() +
                            "</departureTime><arrival>" +
                            dtOnline.Rows[i]["a_destination_1"].ToString() + "</arrival><arrivalDate>" +
                            retDateFormat1.ToString("yyyy-MM-dd") +
                            "</arrivalDate><arrivalTime>" + dtOnline.Rows[i]["a_arrivalTime_1"].ToString().Trim() +
                            "</arrivalTime><equipment>" + dtOnline.Rows[i]["a_equipment_1"].ToString() +
                            "</equipment><cabin>" + cabinCode +
                            "</cabin><baggage></baggage><handbags></handbags> <baggageRecheck>false</baggageRecheck><fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight> ";
                                    }
                                }
                                // Clears the parameter only; the cabinCode field used in the URL
                                // keeps its value.
                                cabinCode = "";
                                adtCount = adtcount;
                                chdCount = chdcount;
                                infCount = infcount;
                                // Offline fares per passenger type; an empty or non-numeric value
                                // throws and the method returns "".
                                adtOfflineFare = Convert.ToDecimal(dtOnline.Rows[i]["Fare"].ToString());
                                chdOfflineFare = Convert.ToDecimal(dtOnline.Rows[i]["ChdFare"].ToString());
                                infOfflineFare = Convert.ToDecimal(dtOnline.Rows[i]["InfFare"].ToString());
                                countryStr = markup_function.getCountryName(arrivalCode);
                                if (countryStr != "")
                                {
                                    countryStr = countryStr.Split('-')[1].ToString();
                                }
                                else
                                {
                                    countryStr = "0";
                                }
                                // Markups are zeroed, so the price is the fares alone: 2 adults at
                                // 200 plus 1 child at 150 give 550.
                                adtMarkup = 0;
                                chdMarkup = 0;
                                infMarkup = 0;
                                string momondoNAFareIndexId = dtOnline.Rows[i]["Offer ID"].ToString();
                                decimal momondoNAMarkupAmt = 0;
                                momondoNAMarkupAmt = adtMarkup + (adtOfflineFare * adtCount);
                                if (chdCount > 0)
                                {
                                    momondoNAMarkupAmt = momondoNAMarkupAmt + (chdMarkup) + (chdOfflineFare * chdCount);
                                }
                                if (infCount > 0)
                                {
                                    momondoNAMarkupAmt = momondoNAMarkupAmt + (infMarkup) + (infOfflineFare * infCount);
                                }
                                // int.Parse normalises the offer id, so "0042" gives "na_42"; a
                                // non-numeric id throws into the catch.
                                indexIdStr = "na_" + int.Parse(momondoNAFareIndexId).ToString();
                                string momondoNAAirlineCode = dtOnline.Rows[i]["Airline Code"].ToString();
                                // Appends the variant with the offline total; ArrivalCode goes
                                // into the encrypted desCode.
                                createJetRadarMasterXml(momondDepStr, momondRetStr, momondoNAMarkupAmt.ToString(), momondoNAAirlineCode, indexIdStr, marketingMediaTPMasterXml, ArrivalCode);

                            }
                        }

                    }
                }
            }
            // Stores the variant string in the field and returns it below.
            momondoFinalMaster = momondoMasterXmlStr;
        }
        catch (Exception)
        {
            momondoFinalMaster = "";
        }
        return momondoFinalMaster;
    }
    /// <summary>
    /// Returns the type value of the first Destination whose code starts with the given text, else
    /// of one whose name contains it, from a file chosen by the text's first letter. With no match
    /// it returns the DestinationStr of an entry whose code starts with "NORESULT".
    /// </summary>
    public string GetTypeList(string prefixText)
    {
        // The first character, uppercased, names the file, so "lon" reads L.xml; an empty input
        // throws here.
        string prefixType = prefixText.Substring(0, 1).Trim().ToUpper();
        // Resolved through Server.MapPath, so this needs a current HTTP request.
        XElement xelement = XElement.Load(System.Web.HttpContext.Current.Server.MapPath("xmlfiles/Destination/" + prefixType + ".xml"));
        var items = from item in xelement.Elements("Destination")
                    where item.Element("code").Value.ToUpper().StartsWith(prefixText.ToUpper())
                    select item.Element("type").Value;
        var orgName = from item in xelement.Elements("Destination")
                      where item.Element("DestinationName").Value.ToUpper().Contains(prefixText.ToUpper())
                      select item.Element("type").Value;
        // Code matches come before name matches, so a code prefix wins over a name that merely
        // contains the text.
        var retAuto = items.Concat(orgName);
        if (!retAuto.Any())
        {
            prefixText = "NORESULT";
            retAuto = from item in xelement.Elements("Destination")
                      where item.Element("code").Value.ToUpper().StartsWith(prefixText.ToUpper())
                      select item.Element("DestinationStr").Value;
        }
        // When even the fallback finds nothing, FirstOrDefault gives null and ToString on it
        // throws.
        return retAuto.FirstOrDefault().ToString();
    }
}
