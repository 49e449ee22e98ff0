/*
 * Searches a flight route with a low-fare request, saves the response as a file, and turns that
 * file into an indented itinerary file plus a string of <flight> fragments, which the public entry
 * points return. GetMaster_tp decides which carriers to permit or exclude and sends up to two
 * requests through tpConnection unless a saved response already exists; it then hands the saved
 * file to getMasterAirDetails. That method reads the file into a DataSet and handles one pricing
 * solution at a time. For each one it calls BindFlightDetails, which uses BindSegmentRefDetails
 * and BindFareInfoRule to fill the shared dtNew*, dtDepartFlight, dtReturnFlight and isFareVisible
 * fields before the writer reads them. Stored fares can replace live ones, and GetAirlineResponse
 * turns stored airline offers named in the session into more fragments and a second itinerary
 * file. Per-search state lives in instance fields, so overlapping calls on one instance would
 * overwrite each other.
 */
using Core.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using Newtonsoft.Json;
using System.Web.Configuration;
using System.Web.Security;
using System.Data.SqlClient;
using System.Xml.Linq;
using Travelport.UniversalApi.Connection.CSharp;

/// <summary>
/// Holds one search's state in fields shared by the public methods and the private builders. The
/// constructor sets the thread culture and the request URI, so the parsing and formatting below
/// assume day-before-month dates and a "." decimal separator.
/// </summary>
public class TP_MasterXmlFunction
{
    /*************** Flight details objects declare ***********/


    string xmlPath, Arr, Depart, depDate, retDate, jType, classCode, cabinClassCode, Adt, Chd, Inf;

    /*** Momondo-AffiliateWinmodel Initialization for Masterxml ***/
    string cabinClassStr = "";
    /// <summary>
    /// momondoMasterXmlStr collects &lt;flight&gt; fragments across createMomondoMasterXml calls
    /// and is copied into momondoFinalMaster at the end of a build. feeStr, landingUrlStr and
    /// encryptUrlStr are rebuilt for each fragment, and momondoTotAmt and momondoAirlineCode are
    /// reset for each pricing solution.
    /// </summary>
    string momondoTotAmt, momondoAirlineCode, momondoFinalMaster, feeStr, currencyCode, momondoMasterXmlStr, landingUrl, landingUrlStr, landingWebsiteId, encryptUrlStr;
    /// <summary>
    /// Sums of segment FlightTime values in minutes. The builder resets and reuses them, first for
    /// the duration figure passed to the markup call and then for the printed duration text.
    /// </summary>
    int depTravelTime, retTravelTime;
    /// <summary>
    /// Per-passenger markup amounts that getTotalMarkupWithMarkupType fills by reference. They are
    /// multiplied by the passenger counts to give the markup added to a solution's total.
    /// </summary>
    decimal adtMarkup, chdMarkup, infMarkup, totalMarkup;
    /// <summary>
    /// Passenger counts as integers for arithmetic. The builder also gets the same counts as
    /// strings (Adt, Chd, Inf), which it writes into the output and compares with "0".
    /// </summary>
    int adtCount, chdCount, infCount;

    /// <summary>
    /// Search inputs copied in by GetMaster_tp so the builder and the markup calls can read them.
    /// countryStr is derived from arrivalCode, and cabinCode is the one-letter cabin mapped from
    /// cabinClassCode.
    /// </summary>
    string departCode, arrivalCode, departDt, websiteId, returnDt, countryStr, cabinCode, userHitStr;
    /// <summary>
    /// Destination types that GetTypeList looks up for the origin and destination codes; both are
    /// passed to the search request builder.
    /// </summary>
    string DepartType = string.Empty;
    string ReturnType = string.Empty;

    /// <summary>
    /// Replaced with a fresh DataSet each time getMasterAirDetails reads a saved response.
    /// </summary>
    DataSet dataset = new DataSet();
    DataTable dt = new DataTable();
    /// <summary>
    /// The dt* tables below point into that DataSet, one per element name in the response. The
    /// dtNew* tables and the depart and return tables are filtered copies for one solution, rebuilt
    /// by BindFlightDetails and its helpers.
    /// </summary>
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
    /// dtDepartFlight receives segments whose Group is "0" and dtReturnFlight receives the rest.
    /// Both are sorted by DepartureTime and gain BookingCounts, BookingCode and terminal columns
    /// after filtering.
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
    /// <summary>
    /// Copy of the pricing-solution schema whose price columns are retyped to decimal once their
    /// three-character prefix has been stripped.
    /// </summary>
    DataTable dtPricingSolutionClone = new DataTable();
    DataTable dtBookingInfo = new DataTable();
    DataTable dtBookingInfoClone = new DataTable();
    DataTable dtTaxInfo = new DataTable();

    string miscCharges = "0.00";
    /// <summary>
    /// FlightDetails rows joined to the depart and return segments. FlightNumber and Carrier are
    /// copied in from the owning segment so the row writers can look up airline and airport names.
    /// </summary>
    DataTable dtDepartFlight_Segment = new DataTable();
    DataTable dtReturnFlight_Segment = new DataTable();

    int rowCount = 0;
    /// <summary>
    /// Result returned by GetMaster_tp. Between the two request attempts it holds the last fault
    /// text, so a failure on the second pass returns that text.
    /// </summary>
    string flightBookingRes = "";
    DataSet dsMasterAirDetails = new DataSet();
    Encrypt encrypt = new Encrypt();
    /// <summary>
    /// Read from configuration in the constructor; tpUri becomes the endpoint of tpConnection.
    /// </summary>
    string tpUri, gdsProvider, targetBranch;

    ExceptionHandler exceptionHandler = new ExceptionHandler();
    TravelPortCompressResult TravelCompress = new TravelPortCompressResult();
    Travelport.UniversalApi.Connection.CSharp.Connection tpConnection = new Travelport.UniversalApi.Connection.CSharp.Connection();
    /// <summary>
    /// Empty for an ordinary search and "_OFF" when GetMaster_tp is asked to search permitted
    /// carriers. The suffix changes the request and response file names, the itinerary file name
    /// and the index prefix written for each itinerary.
    /// </summary>
    string xmlNameSuffix = "";
    Markup_Function markup_function = new Markup_Function();
    CheckOffline_OnlineFare offlineToOnline = new CheckOffline_OnlineFare();
    CommonFunction commonFunction = new CommonFunction();
    /// <summary>
    /// True while the live fare is shown. ConvertOffline_Online can set it false to switch the
    /// itinerary to stored fares, and the builder sets it back to true when the stored total is
    /// higher.
    /// </summary>
    bool isOnlineFare = true;
    DataTable dtAirlineCodeShare = new DataTable();
    DataTable dtInOutAirlineMaster = new DataTable();
    DataTable dtPassengerType = new DataTable();
    /// <summary>
    /// Cleared by BindSegmentRefDetails in three cases: the solution mixes carriers when
    /// configuration forbids it, it matches a stored depart/return airline pair, or it has a
    /// code-share segment flagged by configuration. While it is false the builder writes nothing
    /// for that solution.
    /// </summary>
    bool isFareVisible = true;

    /// <summary>
    /// Stored per-passenger fares supplied by ConvertOffline_Online or by a stored offer row. They
    /// are reset to zero before each pricing solution.
    /// </summary>
    decimal adtOfflineFare = 0;
    decimal chdOfflineFare = 0;
    decimal infOfflineFare = 0;

    /**************Code shared commissionable*****************/
    decimal adtTotFare = 0;
    /// <summary>
    /// Base plus tax for each passenger type, taken from the current solution's pricing rows and
    /// passed to the markup calculation.
    /// </summary>
    decimal chdTotFare = 0;
    decimal infTotFare = 0;
    /*********************************************************/
    string indexIdStr = "";
    /// <summary>
    /// Sets both culture settings of the current thread to en-GB, so the decimal.Parse,
    /// Convert.ToDateTime and ToString calls below use a "." decimal separator and day-before-month
    /// dates. A missing configuration key makes ToString throw a NullReferenceException here.
    /// </summary>
    public TP_MasterXmlFunction()
    {
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
        System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo("en-GB");
        System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
        System.Threading.Thread.CurrentThread.CurrentUICulture = cultureInfo;

        tpUri = ConfigurationManager.AppSettings["tpUrl"].ToString();
        gdsProvider = ConfigurationManager.AppSettings["tpGdsProvider"].ToString();
        targetBranch = ConfigurationManager.AppSettings["tpTargetBranch"].ToString();
        // The connection object keeps this URI for the SendRequest call made in GetMaster_tp.
        tpConnection.Uri = new Uri(tpUri);

    }

    /// <summary>
    /// Returns the feed string for a search, fault text when the request fails, or null when no
    /// search ran and no saved response exists. With isonlyPermittedCarrier null, the search
    /// excludes the carriers from FindListOfAirlinesCode. With true, it searches the permitted
    /// carriers from FindListOfAirlines and uses the "_OFF" file suffix. With false, no list is
    /// built and no request is sent, so only a previously saved response can produce a result.
    /// </summary>
    public string GetMaster_tp(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode, string cabinClass, int AdtCount, int ChdCount, int Infcount, string journeyType, string xmlPath, string userHit, string marketingMedia, string accountNo, bool? isonlyPermittedCarrier = null)
    {

        // Copies the inputs into fields because getMasterAirDetails, the markup call and
        // createMomondoMasterXml read them from there rather than from parameters.
        departCode = DepartCode; arrivalCode = ArrivalCode; websiteId = accountNo;
        departDt = DepartDate;
        adtCount = AdtCount; chdCount = ChdCount; infCount = Infcount;

        returnDt = ReturnDate;

        // GetTypeList raises a NullReferenceException when neither of its lookups finds a row, so
        // a code missing from the destination files ends this call with that exception.
        if (!string.IsNullOrEmpty(DepartCode))
        {
            DepartType = GetTypeList(DepartCode);
        }
        if (!string.IsNullOrEmpty(ArrivalCode))
        {
            ReturnType = GetTypeList(ArrivalCode);
        }

        cabinClassCode = cabinClass;

        // landingUrl and landingWebsiteId feed the encrypted link that createMomondoMasterXml
        // writes into each <flight>.
        landingUrl = ConfigurationManager.AppSettings["landingUrl"].ToString();
        landingWebsiteId = "websiteId=" + accountNo;
        userHitStr = userHit;
        currencyCode = ConfigurationManager.AppSettings["currencyCode"].ToString();



        // Maps the four cabin codes to the request cabin name and a one-letter code; for example,
        // "FLX" gives "PremiumEconomy" and "P". Any other value leaves cabinClassStr and cabinCode
        // as they were, which is "" and null on a fresh instance.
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

        List<string> airline = null;
        List<string> airlineOffline = null;

        // Three cases follow. Null builds an excluded-carrier list for the request, true builds a
        // permitted-carrier list and switches to the "_OFF" file names, and false builds neither.
        if (isonlyPermittedCarrier != null)
        {
            if (isonlyPermittedCarrier == true)
            {
                xmlNameSuffix = "_OFF";
                airline = offlineToOnline.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, accountNo);
                // The permitted carriers are stored in session under "airine" with keys 0 to n-1,
                // and GetAirlineResponse later reads this table to pick stored offers by carrier.
                // A null list stores nothing.
                Hashtable htairline = new Hashtable();
                if (!object.Equals(airline, null))
                {
                    for (int i = 0; i < airline.Count(); i++)
                    {
                        htairline.Add(i, airline[i]);
                    }
                    HttpContext.Current.Session["airine"] = htairline;
                }
            }
        }
        else
        {
            airlineOffline = offlineToOnline.FindListOfAirlinesCode(accountNo, departCode, arrivalCode);
        }
        bool isresExist = false;
        // A saved response acts as a cache. With journeyType "R" and suffix "_OFF", the file
        // checked is xmlPath + "/01_1P_LowFareSearchReq_RW_res_OFF.xml", and when it exists no
        // request is sent.
        if (System.IO.File.Exists(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml"))
        {
            isresExist = true;
        }
        // A search runs when isonlyPermittedCarrier is null, or when it is true and
        // FindListOfAirlines returned a list. With false, airline stays null and this block is
        // skipped.
        if (object.Equals(isonlyPermittedCarrier, null) || !object.Equals(airline, null))
        {
            if (isresExist == false)
            {
                // Two attempts. A null response or a fault on the first pass moves on to the
                // second pass, and a successful response ends the loop once the build is done. A
                // fault on the second pass leaves its fault string as the result.
                for (int i = 0; i <= 1; i++)
                {
                    // The request builder receives the carrier lists and the suffix. The request
                    // it produces is loaded next from the "_Rq" file with the same journey type
                    // and suffix.
                    TravelCompress.SearchLowFareSearch(DepartDate, ReturnDate, DepartCode, ArrivalCode, cabinClassStr, AdtCount, ChdCount, Infcount, journeyType, xmlPath, DepartType: DepartType, ReturnType: ReturnType, DBOfferPermittedAirlineList: airline, prohibitedAirlineCodeList: airlineOffline, xmlNameSuffix: xmlNameSuffix, accountNo: accountNo);
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.Load(xmlPath + "/01_1P_LowFareSearchReq_" + journeyType + "W_Rq" + xmlNameSuffix + ".xml");
                    XmlDocument responseDoc = tpConnection.SendRequest(xDoc);
                    // A null response sets a server-error result. On the first pass the loop
                    // retries; on the second it breaks and returns that result.
                    if (object.Equals(responseDoc, null))
                    {
                        flightBookingRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
                        if (i == 0)
                            continue;
                        break;
                    }
                    // A fault response is saved under the same "_res" name before its faultstring
                    // is read, so on a later call with the same path and suffix the file-exists
                    // check finds it.
                    if (responseDoc.InnerXml.Contains("<faultcode>"))
                    {
                        responseDoc.Save(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.Load(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                        XmlNode faultErrorNode = xmlDoc.SelectSingleNode("//faultstring");
                        flightBookingRes = faultErrorNode.InnerText;
                        if (i == 0)
                            continue;
                    }
                    else
                    {
                        // The successful response is written to disk first because
                        // getMasterAirDetails reads the file, not the in-memory document.
                        responseDoc.Save(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                        try
                        {
                            // momondoFinalMaster is a field passed as the out argument, so the
                            // feed built inside is visible both here and in the field afterwards.
                            // An empty feed and a false return both become the server-error
                            // markup.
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
                        catch (Exception ex)
                        {
                            // Only the stack trace is logged, and the result becomes the
                            // server-error markup.
                            exceptionHandler.WriteApplicationError(ex.StackTrace);
                            flightBookingRes = "<faultError>Server error!!</faultError>";
                        }
                        break;
                    }
                }
                // Returns from inside the search block, so the saved-file branch below runs only
                // when no search was attempted.
                return flightBookingRes;
            }
        }
        // Saved-file path: a response saved by an earlier call is rebuilt without sending a
        // request. This path is also the only one taken when isonlyPermittedCarrier is false.
        if (isresExist == true)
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
            // With no search and no saved file the result is null rather than error markup.
            flightBookingRes = null;
        }
        return flightBookingRes;

    }

    /** getMasterAirDetails Function for get Masterxml Flight Details **/
    private bool getMasterAirDetails(string Adt, string Chd, string Inf, string jType, string xmlPath, out string momondoFinalMaster, string marketingMediaMasterXmlGet,string accountNo)
    {
        // Reads the saved response for jType and xmlNameSuffix and writes MasterAirDetails_TP plus
        // the suffix into xmlPath, with one ItineraryDetails element per visible pricing solution.
        // It also appends a <flight> fragment for each visible solution whose total is above 80.
        // It returns true with the collected feed in the out parameter, or false with "" when
        // anything throws. Adt, Chd and Inf arrive as strings and are compared with "0" to decide
        // which passenger blocks are filled.
        XmlTextWriter xtw = null;
        try
        {
            dataset = new DataSet();
            momondoFinalMaster = "";
            // DataSet.ReadXml infers one table per repeated element and links nested elements
            // through generated integer <Parent>_Id columns. That is where the
            // AirPricingSolution_Id, Journey_Id, AirSegment_Id and AirPricingInfo_Id columns used
            // below come from. Element text that sits alongside attributes lands in a <Name>_Text
            // column.
            dataset.ReadXml(xmlPath + "/01_1P_LowFareSearchReq_" + jType + "W_res" + xmlNameSuffix + ".xml");
            if (!object.Equals(dataset, null))
            {
                MarkupHelper markuphelper = new MarkupHelper();
                // Code-share rules and depart/return airline pairs for this account and route.
                // BindSegmentRefDetails reads both when deciding isFareVisible.
                dtAirlineCodeShare = markuphelper.GetAirlineCodeShare(accountNo,departCode,arrivalCode);
                dtInOutAirlineMaster = markuphelper.GetInOutAirlineMaster(accountNo);
                // Tables[name] returns null for an element absent from the response. Using such a
                // null table below throws, which ends the build with false.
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

                // Clone copies the schema without rows, so the price columns can still be retyped
                // to decimal before rows are imported.
                dtPricingSolutionClone = dtAirPricingSolution.Clone();
                dtPricingSolutionClone.Columns["TotalPrice"].DataType = typeof(decimal);
                dtPricingSolutionClone.Columns["BasePrice"].DataType = typeof(decimal);
                dtPricingSolutionClone.Columns["Taxes"].DataType = typeof(decimal);

                foreach (DataRow dr in dtAirPricingSolution.Rows)
                {
                    // Remove(0, 3) drops the first three characters so the rest parses as a
                    // number; for example, "XYZ512.30" becomes "512.30". The shortened text is
                    // written back into the source row and converted to decimal when the row is
                    // imported into the clone.
                    string TotalPrice = dr["TotalPrice"].ToString().Remove(0, 3);
                    string BasePrice = dr["BasePrice"].ToString().Remove(0, 3);
                    string Taxes = dr["Taxes"].ToString().Remove(0, 3);

                    dr["TotalPrice"] = TotalPrice;
                    dr["BasePrice"] = BasePrice;
                    dr["Taxes"] = Taxes;

                    dtPricingSolutionClone.ImportRow(dr);
                }

                // With no sort or filter set, DefaultView.ToTable copies the clone in its original
                // order. From here on dtAirPricingSolution holds decimal prices with no prefix.
                dtAirPricingSolution = dtPricingSolutionClone.DefaultView.ToTable();

                // A null encoding makes XmlTextWriter write UTF-8 with no encoding attribute in
                // the declaration. Each build overwrites the file at this path.
                xtw = new XmlTextWriter(xmlPath + "/MasterAirDetails_TP" + xmlNameSuffix + ".xml", null);
                xtw.Formatting = System.Xml.Formatting.Indented;
                xtw.WriteStartDocument();
                xtw.WriteStartElement("MasterDetails");
                // The country string is split at '-' and the second part is kept, so "A-B" gives
                // "B". A non-empty value without '-' throws and ends the build, and an empty value
                // becomes "0".
                countryStr = markup_function.getCountryName(arrivalCode);
                if (!(countryStr == ""))
                {
                    countryStr = countryStr.Split('-')[1].ToString();
                }
                else
                    countryStr = "0";
                // The per-solution fields are reset first because BindFlightDetails and the
                // offline check write them as shared state or by reference.
                for (int i = 0; i < dtAirPricingSolution.Rows.Count; i++)
                {
                    isOnlineFare = true;
                    adtOfflineFare = 0;
                    chdOfflineFare = 0;
                    infOfflineFare = 0;
                    momondoTotAmt = ""; momondoAirlineCode = ""; indexIdStr = "";

                    decimal totmarkup = default(decimal);
                    string airPriceSolutionId = dtAirPricingSolution.Rows[i]["AirPricingSolution_Id"].ToString();
                    // Fills dtDepartFlight, dtReturnFlight, dtNewAirPrice, dtNewFareRuleKeyInfo,
                    // the segment detail tables and isFareVisible for this solution; everything
                    // below reads those fields.
                    BindFlightDetails(airPriceSolutionId);
                    if (isFareVisible == true)
                    {
                        // Stops are segments minus one, so three outbound segments give "2".
                        string DepartConnectionStop = (dtDepartFlight.Rows.Count - 1).ToString();//depart connection stop
                        string airLineCode = dtDepartFlight.Rows[0]["Carrier"].ToString();// depart carrier code
                        string departBookingCode = dtDepartFlight.Rows[0]["BookingCode"].ToString();
                        string returnBookingCode = null;
                        retTravelTime = 0;

                        // Sums the return flight minutes for the markup call and takes the first
                        // return booking code. A one-way solution has no return rows, so the code
                        // stays null and the time stays 0.
                        if (!object.Equals(dtReturnFlight, null))
                        {
                            for (int j = 0; j < dtReturnFlight.Rows.Count; j++)
                            {
                                retTravelTime = retTravelTime + int.Parse(dtReturnFlight.Rows[j]["FlightTime"].ToString());
                            }
                            if (!object.Equals(dtReturnFlight, null) && dtReturnFlight.Rows.Count > 0)
                            {
                                returnBookingCode = dtReturnFlight.Rows[0]["BookingCode"].ToString();
                            }
                        }
                        // With ShowOfflineFare on, a stored fare may replace the live one. For
                        // jType "R", the return carrier and stop count come from the first return
                        // row, which must exist.
                        if (bool.Parse(ConfigurationManager.AppSettings["ShowOfflineFare"].ToString()))
                        {
                            String returnCarrier = "";
                            String returnStopCount = "0";
                            if (jType == "R")
                            {
                                returnCarrier = dtReturnFlight.Rows[0]["Carrier"].ToString();
                                returnStopCount = (dtReturnFlight.Rows.Count - 1).ToString();
                            }
                            CheckOffline_OnlineFare offfaretoonlinefare = new CheckOffline_OnlineFare();
                            // ConvertOffline_Online returns whether the live fare stays, and fills
                            // the three stored fares by reference.
                            isOnlineFare = offfaretoonlinefare.ConvertOffline_Online(departCode, arrivalCode, departDt, cabinCode, airLineCode, int.Parse(DepartConnectionStop), ref adtOfflineFare, ref chdOfflineFare, ref infOfflineFare, Adt, Chd, Inf, returnCarrier, int.Parse(returnStopCount), accountNo, departBookingCode, returnBookingCode, returnDt, xmlPath);
                        }

                        // Keeps distinct combinations of the four columns, so passenger types that
                        // share one fare rule collapse into one row. The FareType column read here
                        // is added in BindFareInfoRule, and this reassignment drops the other
                        // columns.
                        dtNewFareRuleKeyInfo = dtNewFareRuleKeyInfo.DefaultView.ToTable(true, "FareRuleKey_Text", "FareInfoRef", "FareType", "FareBasis");
                        // Sets the per-type totals to base plus taxes after stripping the
                        // three-character prefix. A row that fails to parse is skipped, and that
                        // type's total keeps its earlier value.
                        for (int ap = 0; ap < dtNewAirPrice.Rows.Count; ap++)
                        {
                            try
                            {
                                string passengerType = dtNewAirPrice.Rows[ap]["PassengerType"].ToString();
                                decimal basePrice = decimal.Parse(dtNewAirPrice.Rows[ap]["BasePrice"].ToString().Remove(0, 3));
                                decimal taxPrice = decimal.Parse(dtNewAirPrice.Rows[ap]["Taxes"].ToString().Remove(0, 3));
                                if (passengerType == "ADT")
                                {
                                    adtTotFare = basePrice + taxPrice;
                                }
                                else if (passengerType == "CNN")
                                {
                                    chdTotFare = basePrice + taxPrice;
                                }
                                else if (passengerType == "INF")
                                {
                                    infTotFare = basePrice + taxPrice;
                                }

                            }
                            catch (Exception ex)
                            {

                            }
                        }
                        // Durations are turned into an hours.minutes number for the markup call,
                        // not into decimal hours.
                        decimal depTravelHr = 0, depTravelMin = 0, dephrTemp = 0, depminTemp = 0, returnTravelHr = 0, returnTravelMin = 0;
                        decimal depTravelTimeStr = default(decimal), retTravelTimeStr = default(decimal);
                        depTravelTime = 0;
                        for (int k = 0; k < dtDepartFlight.Rows.Count; k++)
                        {
                            depTravelTime = depTravelTime + int.Parse(dtDepartFlight.Rows[k]["FlightTime"].ToString());
                        }
                        if (depTravelTime > 0)
                        {
                            // Example: 135 minutes gives 2.25, so the hours are 2 and the minutes
                            // are Math.Round(0.25 × 60) = 15.
                            double depTravelTimeTemp = (depTravelTime / 60d);
                            depTravelHr = decimal.Parse(Math.Truncate(depTravelTimeTemp).ToString());
                            depTravelMin = Math.Round((decimal.Parse(depTravelTimeTemp.ToString()) - depTravelHr) * 60m);
                        }
                        depTravelTime = 0;
                        if (retTravelTime > 0)
                        {
                            double depTravelTimeTemp = (retTravelTime / 60d);
                            returnTravelHr = decimal.Parse(Math.Truncate(depTravelTimeTemp).ToString());
                            returnTravelMin = Math.Round((decimal.Parse(depTravelTimeTemp.ToString()) - returnTravelHr) * 60m);
                        }
                        retTravelTime = 0;
                        // Joins the hours and the zero-padded minutes: 2 and 15 give 2.15, and 2
                        // and 5 give 2.05. With no flight time both parts are 0 and the value is
                        // 0.00.
                        depTravelTimeStr = Convert.ToDecimal(depTravelHr.ToString() + "." + depTravelMin.ToString("00"));
                        retTravelTimeStr = Convert.ToDecimal(returnTravelHr.ToString() + "." + returnTravelMin.ToString("00"));
                        // A one-way solution has no return rows, so rtnConnCount is -1.
                        int depConnCount = (dtDepartFlight.Rows.Count - 1), rtnConnCount = (dtReturnFlight.Rows.Count - 1);

                        // The fare type comes from the first distinct rule row, and the call fills
                        // adtMarkup, chdMarkup and infMarkup by reference. An empty rule table
                        // makes Rows[0] throw, which ends the build with false.
                        totalMarkup = markup_function.getTotalMarkupWithMarkupType(departCode, arrivalCode, airLineCode, cabinCode, adtCount, chdCount, infCount, departDt, returnDt, depTravelTimeStr, retTravelTimeStr, ref adtMarkup, ref chdMarkup, ref infMarkup, websiteId, dtNewFareRuleKeyInfo.Rows[0]["fareType"].ToString(), countryStr, adtTotFare, chdTotFare, infTotFare, depConnCount, rtnConnCount, departBookingCode, returnBookingCode);

                        // depMarkup collects the stored fare total (each fare times its passenger
                        // count). It is filled only when the stored fare was chosen.
                        decimal depMarkup = 0;
                        if (!isOnlineFare)
                        {
                            depMarkup = (adtOfflineFare * adtCount);// to get offline total fare
                        }
                        // Example: 2 adults with markup 10 and 1 child with markup 5 give a
                        // totmarkup of 25. The child and infant parts are added only when their
                        // string counts are not "0".
                        totmarkup = adtMarkup * adtCount;
                        if (Chd != "0")
                        {
                            totmarkup = totmarkup + (chdMarkup * chdCount);
                            if (!isOnlineFare)
                            {
                                depMarkup = depMarkup + (chdOfflineFare * chdCount);// to get offline total fare
                            }
                        }
                        if (Inf != "0")
                        {
                            totmarkup = totmarkup + (infMarkup * infCount);
                            if (!isOnlineFare)
                            {
                                depMarkup = depMarkup + (infOfflineFare * infCount);// to get offline total fare
                            }
                        }

                        // The shown total is the solution's TotalPrice plus the passenger markup,
                        // e.g. 512.30 + 25 = 537.30. momondoTotAmt1 keeps this value for the
                        // live-fare elements, while momondoTotAmt may be replaced by the stored
                        // total later.
                        momondoTotAmt = (decimal.Parse(dtAirPricingSolution.Rows[i]["TotalPrice"].ToString()) + totmarkup).ToString();
                        string momondoTotAmt1 = (decimal.Parse(dtAirPricingSolution.Rows[i]["TotalPrice"].ToString()) + totmarkup).ToString();
                        // If the stored total is higher than the marked-up live total, the live
                        // fare is used after all; with stored 600 against live 537.30, the
                        // itinerary stays live.
                        if (depMarkup > decimal.Parse(momondoTotAmt))
                            isOnlineFare = true;
                        // The index id records where the fare came from. With solution id "7", a
                        // live fare gives "tp_7" and a stored fare gives "db_1007"; an "_OFF"
                        // search gives "db_2007" whatever the fare source.
                        if (xmlNameSuffix.ToUpper().Trim() != "_OFF")
                        {
                            if (isOnlineFare)
                            {
                                indexIdStr = "tp_" + airPriceSolutionId;
                            }
                            else
                            {
                                indexIdStr = "db_" + (int.Parse(airPriceSolutionId) + 1000).ToString();
                            }
                        }
                        else
                        {
                            indexIdStr = "db_" + (int.Parse(airPriceSolutionId) + 2000).ToString();
                        }
                        xtw.WriteStartElement("ItineraryDetails");
                        xtw.WriteAttributeString("index", indexIdStr);

                        // Live branch: passenger price rows are read by position. Row 0 is the
                        // adult and row 1 the child; the infant is row 2 when children are present
                        // and row 1 otherwise, so the response must list its pricing rows in that
                        // order.
                        if (isOnlineFare)
                        {
                            xtw.WriteStartElement("AdtCount"); xtw.WriteString(Adt); xtw.WriteEndElement();
                            xtw.WriteStartElement("AdtBaseFare"); xtw.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3)); xtw.WriteEndElement();
                            xtw.WriteStartElement("RowAdtBaseFare"); xtw.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3)); xtw.WriteEndElement();
                            xtw.WriteStartElement("AdtTaxFees"); xtw.WriteString(dtNewAirPrice.Rows[0]["Taxes"].ToString().Remove(0, 3)); xtw.WriteEndElement();
                            // The MiscFees elements carry the per-passenger markup, while base and
                            // tax come from the pricing row without markup.
                            xtw.WriteStartElement("AdtMiscFees"); xtw.WriteString(adtMarkup.ToString()); xtw.WriteEndElement();

                            if (Chd != "0")
                            {
                                xtw.WriteStartElement("ChdCount"); xtw.WriteString(Chd); xtw.WriteEndElement();
                                xtw.WriteStartElement("ChdBaseFare"); xtw.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3)); xtw.WriteEndElement();
                                xtw.WriteStartElement("RowChdBaseFare"); xtw.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3)); xtw.WriteEndElement();
                                xtw.WriteStartElement("ChdTaxFees"); xtw.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3)); xtw.WriteEndElement();
                                xtw.WriteStartElement("ChdMiscFees"); xtw.WriteString(chdMarkup.ToString()); xtw.WriteEndElement();
                            }
                            else
                            {
                                // The empty elements give every itinerary the same set of elements
                                // whether or not a passenger type is present.
                                xtw.WriteStartElement("ChdCount"); xtw.WriteEndElement();
                                xtw.WriteStartElement("ChdBaseFare"); xtw.WriteEndElement();
                                xtw.WriteStartElement("ChdTaxFees"); xtw.WriteEndElement();
                                xtw.WriteStartElement("ChdMiscFees"); xtw.WriteEndElement();
                            }
                            if (Inf != "0")
                            {
                                xtw.WriteStartElement("InfCount"); xtw.WriteString(Inf); xtw.WriteEndElement();
                                if (Chd != "0")
                                {
                                    xtw.WriteStartElement("InfBaseFare"); xtw.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3)); xtw.WriteEndElement();
                                    xtw.WriteStartElement("RowInfBaseFare"); xtw.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3)); xtw.WriteEndElement();
                                    xtw.WriteStartElement("InfTaxFees"); xtw.WriteString(dtNewAirPrice.Rows[2]["Taxes"].ToString().Remove(0, 3)); xtw.WriteEndElement();
                                }
                                else
                                {
                                    xtw.WriteStartElement("InfBaseFare"); xtw.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3)); xtw.WriteEndElement();
                                    xtw.WriteStartElement("RowInfBaseFare"); xtw.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3)); xtw.WriteEndElement();
                                    xtw.WriteStartElement("InfTaxFees"); xtw.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3)); xtw.WriteEndElement();
                                }
                                xtw.WriteStartElement("InfMiscFees"); xtw.WriteString(infMarkup.ToString()); xtw.WriteEndElement();
                            }
                            else
                            {
                                xtw.WriteStartElement("InfCount"); xtw.WriteEndElement();
                                xtw.WriteStartElement("InfBaseFare"); xtw.WriteEndElement();
                                xtw.WriteStartElement("InfTaxFees"); xtw.WriteEndElement();
                                xtw.WriteStartElement("InfMiscFees"); xtw.WriteEndElement();
                            }
                            xtw.WriteStartElement("YthCount"); xtw.WriteEndElement();
                            xtw.WriteStartElement("YthBaseFare"); xtw.WriteEndElement();
                            xtw.WriteStartElement("YthTaxFees"); xtw.WriteEndElement();
                            xtw.WriteStartElement("YthMiscFees"); xtw.WriteEndElement();
                            // TotAmount and TotAmountMarkup carry the marked-up total,
                            // RowTotAmount carries the unmodified solution total, and markupAmt is
                            // the difference between them, e.g. 537.30 - 512.30 = 25.00.
                            xtw.WriteStartElement("TotAmount"); xtw.WriteString(momondoTotAmt1); xtw.WriteEndElement();
                            xtw.WriteStartElement("RowTotAmount"); xtw.WriteString(dtAirPricingSolution.Rows[i]["TotalPrice"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("TotAmountMarkup"); xtw.WriteString(momondoTotAmt1); xtw.WriteEndElement();
                            xtw.WriteStartElement("markupAmt");
                            xtw.WriteString((decimal.Parse(momondoTotAmt1) - decimal.Parse(dtAirPricingSolution.Rows[i]["TotalPrice"].ToString())).ToString());
                            xtw.WriteEndElement();
                        }
                        else
                        {
                            // Stored-fare branch: base fares are the stored per-passenger fares
                            // with zero taxes and fees, and the total is fare times count with no
                            // markup. For example, 2 adults at 300 and 1 child at 200 give 800.
                            xtw.WriteStartElement("AdtCount"); xtw.WriteString(Adt); xtw.WriteEndElement();
                            xtw.WriteStartElement("AdtBaseFare"); xtw.WriteString(adtOfflineFare.ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("RowAdtBaseFare"); xtw.WriteString(adtOfflineFare.ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("AdtTaxFees"); xtw.WriteString("0.00"); xtw.WriteEndElement();
                            xtw.WriteStartElement("AdtMiscFees"); xtw.WriteString("0.00"); xtw.WriteEndElement();
                            decimal TotalFare = (adtOfflineFare) * adtCount;
                            if (Chd != "0")
                            {
                                xtw.WriteStartElement("ChdCount"); xtw.WriteString(Chd); xtw.WriteEndElement();
                                xtw.WriteStartElement("ChdBaseFare"); xtw.WriteString(chdOfflineFare.ToString()); xtw.WriteEndElement();
                                xtw.WriteStartElement("RowChdBaseFare"); xtw.WriteString(chdOfflineFare.ToString()); xtw.WriteEndElement();
                                xtw.WriteStartElement("ChdTaxFees"); xtw.WriteString("0.00"); xtw.WriteEndElement();
                                xtw.WriteStartElement("ChdMiscFees"); xtw.WriteString("0.00"); xtw.WriteEndElement();
                                TotalFare = TotalFare + (chdOfflineFare) * chdCount;
                            }
                            else
                            {
                                xtw.WriteStartElement("ChdCount"); xtw.WriteEndElement();
                                xtw.WriteStartElement("ChdBaseFare"); xtw.WriteEndElement();
                                xtw.WriteStartElement("ChdTaxFees"); xtw.WriteEndElement();
                                xtw.WriteStartElement("ChdMiscFees"); xtw.WriteEndElement();
                            }
                            if (Inf != "0")
                            {
                                xtw.WriteStartElement("InfCount"); xtw.WriteString(Inf); xtw.WriteEndElement();
                                xtw.WriteStartElement("InfBaseFare"); xtw.WriteString(infOfflineFare.ToString()); xtw.WriteEndElement();
                                xtw.WriteStartElement("RowInfBaseFare"); xtw.WriteString(infOfflineFare.ToString()); xtw.WriteEndElement();
                                xtw.WriteStartElement("InfTaxFees"); xtw.WriteString("0.00"); xtw.WriteEndElement();
                                xtw.WriteStartElement("InfMiscFees"); xtw.WriteString("0.00"); xtw.WriteEndElement();
                                TotalFare = TotalFare + (infOfflineFare) * infCount;
                            }
                            else
                            {
                                xtw.WriteStartElement("InfCount"); xtw.WriteEndElement();
                                xtw.WriteStartElement("InfBaseFare"); xtw.WriteEndElement();
                                xtw.WriteStartElement("InfTaxFees"); xtw.WriteEndElement();
                                xtw.WriteStartElement("InfMiscFees"); xtw.WriteEndElement();
                            }
                            // momondoTotAmt takes the stored total, so the feed fragment and its
                            // fees use it.
                            momondoTotAmt = TotalFare.ToString();
                            xtw.WriteStartElement("TotAmount"); xtw.WriteString(TotalFare.ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("RowTotAmount"); xtw.WriteString(TotalFare.ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("TotAmountMarkup"); xtw.WriteString(TotalFare.ToString()); xtw.WriteEndElement();

                            // markupAmt is zero because no markup applies to stored fares.
                            xtw.WriteStartElement("markupAmt"); xtw.WriteString((TotalFare - TotalFare).ToString()); xtw.WriteEndElement();

                        }
                        // The summary elements take the airline and booking code from the first
                        // depart segment. Names, stops, cities and times come from the joined
                        // flight-detail rows, so the stop count here counts flight-detail rows
                        // rather than segments.
                        momondoAirlineCode = dtDepartFlight.Rows[0]["Carrier"].ToString();
                        xtw.WriteStartElement("AirlineCode"); xtw.WriteString(dtDepartFlight.Rows[0]["Carrier"].ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("DepartAirlineCode"); xtw.WriteString(dtDepartFlight.Rows[0]["Carrier"].ToString()); xtw.WriteEndElement();
                        // GetAirlineCode and GetAirportName look up display names from the codes.
                        // dtDepartFlight_Segment is read with the same index as dtDepartFlight,
                        // which lines up only when each segment has exactly one flight-detail row.
                        xtw.WriteStartElement("DepartAirlineName"); xtw.WriteString(commonFunction.GetAirlineCode(dtDepartFlight_Segment.Rows[0]["Carrier"].ToString())); xtw.WriteEndElement();
                        xtw.WriteStartElement("DepartStopCount"); xtw.WriteString((dtDepartFlight_Segment.Rows.Count - 1).ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("DepartDepCityCode"); xtw.WriteString(dtDepartFlight_Segment.Rows[0]["Origin"].ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("DepartArrCityCode"); xtw.WriteString(dtDepartFlight_Segment.Rows[dtDepartFlight_Segment.Rows.Count - 1]["Destination"].ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("DepartDepDate"); xtw.WriteString(dtDepartFlight_Segment.Rows[0]["DepartureTime"].ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("DepartArrDate"); xtw.WriteString(dtDepartFlight_Segment.Rows[dtDepartFlight_Segment.Rows.Count - 1]["ArrivalTime"].ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("Equipment"); xtw.WriteString(dtDepartFlight_Segment.Rows[0]["Equipment"].ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("DepartBookingCode"); xtw.WriteString(dtDepartFlight.Rows[0]["BookingCode"].ToString()); xtw.WriteEndElement();
                        // Writes one DepartPaxRow and builds one leg fragment for the feed per
                        // outbound segment. depTravelTime is summed again here for the printed
                        // duration.
                        string momondoDepSegmentStr = ""; depTravelTime = 0;
                        for (int j = 0; j < dtDepartFlight.Rows.Count; j++)
                        {
                            xtw.WriteStartElement("DepartPaxRow");
                            xtw.WriteAttributeString("Id", j.ToString());
                            xtw.WriteStartElement("DepartAirlineCode"); xtw.WriteString(dtDepartFlight.Rows[j]["Carrier"].ToString()); xtw.WriteEndElement();
                            string apDepAirlineName = commonFunction.GetAirlineCode(dtDepartFlight_Segment.Rows[j]["Carrier"].ToString());
                            xtw.WriteStartElement("DepartAirlineName"); xtw.WriteString(apDepAirlineName); xtw.WriteEndElement();
                            string DepCityName = commonFunction.GetAirportName(dtDepartFlight_Segment.Rows[j]["Origin"].ToString());
                            xtw.WriteStartElement("DepartDepCityName"); xtw.WriteString(DepCityName); xtw.WriteEndElement();
                            xtw.WriteStartElement("DepartDepCityCode"); xtw.WriteString(dtDepartFlight.Rows[j]["Origin"].ToString()); xtw.WriteEndElement();
                            // DateTimeOffset.Parse keeps the offset found in the text, so "HH:mm"
                            // prints the clock time as given in the response, not a converted
                            // time.
                            DateTimeOffset departDate = DateTimeOffset.Parse(dtDepartFlight.Rows[j]["DepartureTime"].ToString());
                            xtw.WriteStartElement("DepartDepTime"); xtw.WriteString(departDate.ToString("HH:mm")); xtw.WriteEndElement();
                            xtw.WriteStartElement("DepartDepDate"); xtw.WriteString(departDate.ToString("ddd, dd MMM yyyy")); xtw.WriteEndElement();
                            xtw.WriteStartElement("DepartDepFlightno");
                            xtw.WriteString(dtDepartFlight.Rows[j]["FlightNumber"].ToString());
                            xtw.WriteEndElement();
                            string DepartName = commonFunction.GetAirportName(dtDepartFlight_Segment.Rows[j]["Destination"].ToString());
                            xtw.WriteStartElement("DepartArrCityName"); xtw.WriteString(DepartName); xtw.WriteEndElement();
                            xtw.WriteStartElement("DepartArrCityCode"); xtw.WriteString(dtDepartFlight.Rows[j]["Destination"].ToString()); xtw.WriteEndElement();
                            DateTimeOffset arrivalDate = DateTimeOffset.Parse(dtDepartFlight.Rows[j]["ArrivalTime"].ToString());
                            xtw.WriteStartElement("DepartArrTime"); xtw.WriteString(arrivalDate.ToString("HH:mm")); xtw.WriteEndElement();
                            xtw.WriteStartElement("DepartArrDate"); xtw.WriteString(arrivalDate.ToString("ddd, dd MMM yyyy")); xtw.WriteEndElement();
                            // The terminal columns exist only when BindSegmentRefDetails reached
                            // the flight-detail join; otherwise empty elements are written.
                            if (dtDepartFlight.Columns.Contains("OriginTerminal"))
                            {
                                xtw.WriteStartElement("OriginTerminal");
                                xtw.WriteString(dtDepartFlight.Rows[j]["OriginTerminal"].ToString()); xtw.WriteEndElement();
                            }
                            else
                            {
                                xtw.WriteStartElement("OriginTerminal");
                                xtw.WriteEndElement();
                            }
                            if (dtDepartFlight.Columns.Contains("DestinationTerminal"))
                            {
                                xtw.WriteStartElement("DestinationTerminal"); xtw.WriteString(dtDepartFlight.Rows[j]["DestinationTerminal"].ToString()); xtw.WriteEndElement();
                            }
                            else
                            {
                                xtw.WriteStartElement("DestinationTerminal"); xtw.WriteEndElement();
                            }
                            xtw.WriteStartElement("TravelTime"); xtw.WriteString(dtDepartFlight.Rows[j]["FlightTime"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("Equipment"); xtw.WriteString(dtDepartFlight.Rows[j]["Equipment"].ToString()); xtw.WriteEndElement();
                            xtw.WriteEndElement();
                            depTravelTime = depTravelTime + int.Parse(dtDepartFlight.Rows[j]["FlightTime"].ToString());
                            // Outbound legs carry the first FareBasis of the distinct rule table.
                            // The cabin name is the search cabin, not a value from the segment.
                            momondoDepSegmentStr = momondoDepSegmentStr + "<leg><operatingAirline>" + dtDepartFlight.Rows[j]["Carrier"].ToString() + "</operatingAirline><flightNumber>" + dtDepartFlight.Rows[j]["FlightNumber"].ToString() + "</flightNumber><origin>" + dtDepartFlight.Rows[j]["Origin"].ToString() + "</origin><departureDate>" + departDate.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + departDate.ToString("HH:mm").Trim() + "</departureTime><destination>" + dtDepartFlight.Rows[j]["Destination"].ToString() + "</destination><arrivalDate>" + arrivalDate.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + arrivalDate.ToString("HH:mm") + "</arrivalTime><equipment>" + dtDepartFlight.Rows[j]["Equipment"].ToString() + "</equipment><cabin>" + cabinClassStr + "</cabin><fareBasis>" + dtNewFareRuleKeyInfo.AsEnumerable().Select(x => x.Field<string>("FareBasis")).FirstOrDefault() + "</fareBasis></leg>";
                        }
                        // Example: 135 minutes prints "2h 15m", and zero minutes prints "0h 0m".
                        if (depTravelTime > 0)
                        {
                            double depTravelTimeTemp = (depTravelTime / 60d);
                            decimal hr = decimal.Parse(Math.Truncate(depTravelTimeTemp).ToString());
                            decimal min = Math.Round((decimal.Parse(depTravelTimeTemp.ToString()) - hr) * 60m);
                            xtw.WriteStartElement("DepartDuration"); xtw.WriteString(hr.ToString() + "h " + min.ToString() + "m"); xtw.WriteEndElement();
                        }
                        else
                        {
                            xtw.WriteStartElement("DepartDuration"); xtw.WriteString("0h 0m"); xtw.WriteEndElement();
                        }

                        // Return rows mirror the outbound ones. On a one-way solution this loop
                        // writes nothing and the return leg string stays "", which tells
                        // createMomondoMasterXml to close the flight after one segment.
                        string momondoRetSegmentStr = ""; retTravelTime = 0;
                        for (int j = 0; j < dtReturnFlight.Rows.Count; j++)
                        {
                            xtw.WriteStartElement("ReturnPaxRow");
                            xtw.WriteAttributeString("Id", j.ToString());
                            xtw.WriteStartElement("ReturnAirlineCode"); xtw.WriteString(dtReturnFlight.Rows[j]["Carrier"].ToString()); xtw.WriteEndElement();
                            string apRetAirlineName = commonFunction.GetAirlineCode(dtReturnFlight_Segment.Rows[j]["Carrier"].ToString());
                            xtw.WriteStartElement("ReturnAirlineName"); xtw.WriteString(apRetAirlineName); xtw.WriteEndElement();
                            string retDepName = commonFunction.GetAirportName(dtReturnFlight_Segment.Rows[j]["Origin"].ToString());
                            xtw.WriteStartElement("ReturnDepCityName"); xtw.WriteString(retDepName); xtw.WriteEndElement();
                            xtw.WriteStartElement("ReturnDepCityCode"); xtw.WriteString(dtReturnFlight.Rows[j]["Origin"].ToString()); xtw.WriteEndElement();
                            DateTimeOffset departDate = DateTimeOffset.Parse(dtReturnFlight.Rows[j]["DepartureTime"].ToString());
                            xtw.WriteStartElement("ReturnDepTime"); xtw.WriteString(departDate.ToString("HH:mm")); xtw.WriteEndElement();
                            xtw.WriteStartElement("ReturnDepDate"); xtw.WriteString(departDate.ToString("ddd, dd MMM yyyy")); xtw.WriteEndElement();
                            xtw.WriteStartElement("ReturnDepFlightno");
                            xtw.WriteString(dtReturnFlight.Rows[j]["FlightNumber"].ToString());
                            xtw.WriteEndElement();
                            string retArrName = commonFunction.GetAirportName(dtReturnFlight_Segment.Rows[j]["Destination"].ToString());
                            xtw.WriteStartElement("ReturnArrCityName"); xtw.WriteString(retArrName); xtw.WriteEndElement();
                            xtw.WriteStartElement("ReturnArrCityCode"); xtw.WriteString(dtReturnFlight.Rows[j]["Destination"].ToString()); xtw.WriteEndElement();
                            DateTimeOffset arrivalDate = DateTimeOffset.Parse(dtReturnFlight.Rows[j]["ArrivalTime"].ToString());
                            xtw.WriteStartElement("ReturnArrTime"); xtw.WriteString(arrivalDate.ToString("HH:mm")); xtw.WriteEndElement();
                            xtw.WriteStartElement("ReturnArrDate"); xtw.WriteString(arrivalDate.ToString("ddd, dd MMM yyyy")); xtw.WriteEndElement();
                            if (dtReturnFlight.Columns.Contains("OriginTerminal"))
                            {
                                xtw.WriteStartElement("OriginTerminal");
                                xtw.WriteString(dtReturnFlight.Rows[j]["OriginTerminal"].ToString()); xtw.WriteEndElement();
                            }
                            else
                            {
                                xtw.WriteStartElement("OriginTerminal");
                                xtw.WriteEndElement();
                            }
                            if (dtReturnFlight.Columns.Contains("DestinationTerminal"))
                            {
                                xtw.WriteStartElement("DestinationTerminal"); xtw.WriteString(dtReturnFlight.Rows[j]["DestinationTerminal"].ToString()); xtw.WriteEndElement();
                            }
                            else
                            {
                                xtw.WriteStartElement("DestinationTerminal"); xtw.WriteEndElement();
                            }
                            xtw.WriteStartElement("TravelTime"); xtw.WriteString(dtReturnFlight.Rows[j]["FlightTime"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("Equipment"); xtw.WriteString(dtReturnFlight.Rows[j]["Equipment"].ToString()); xtw.WriteEndElement();
                            xtw.WriteEndElement();
                            retTravelTime = retTravelTime + int.Parse(dtReturnFlight.Rows[j]["FlightTime"].ToString());
                            // Return legs carry the last FareBasis of the distinct rule table.
                            momondoRetSegmentStr = momondoRetSegmentStr + "<leg><operatingAirline>" + dtReturnFlight.Rows[j]["Carrier"].ToString() + "</operatingAirline><flightNumber>" + dtReturnFlight.Rows[j]["FlightNumber"].ToString() + "</flightNumber><origin>" + dtReturnFlight.Rows[j]["Origin"].ToString() + "</origin><departureDate>" + departDate.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + departDate.ToString("HH:mm").Trim() + "</departureTime><destination>" + dtReturnFlight.Rows[j]["Destination"].ToString() + "</destination><arrivalDate>" + arrivalDate.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + arrivalDate.ToString("HH:mm") + "</arrivalTime><equipment>" + dtReturnFlight.Rows[j]["Equipment"].ToString() + "</equipment><cabin>" + cabinClassStr + "</cabin><fareBasis>" + dtNewFareRuleKeyInfo.AsEnumerable().Select(x => x.Field<string>("FareBasis")).LastOrDefault() + "</fareBasis></leg>";
                        }

                        // The return summary elements are written only when the solution has
                        // return segments.
                        if (dtReturnFlight.Rows.Count > 0)
                        {
                            xtw.WriteStartElement("ReturnAirlineName"); xtw.WriteString(commonFunction.GetAirlineCode(dtReturnFlight_Segment.Rows[0]["Carrier"].ToString())); xtw.WriteEndElement();
                            xtw.WriteStartElement("ReturnAirlineCode"); xtw.WriteString(dtReturnFlight.Rows[0]["Carrier"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("ReturnStopCount"); xtw.WriteString((dtReturnFlight_Segment.Rows.Count - 1).ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("ReturnDepCityCode"); xtw.WriteString(dtReturnFlight_Segment.Rows[0]["Origin"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("ReturnArrCityCode"); xtw.WriteString(dtReturnFlight_Segment.Rows[dtReturnFlight_Segment.Rows.Count - 1]["Destination"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("ReturnDepDate"); xtw.WriteString(dtReturnFlight.Rows[0]["DepartureTime"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("ReturnArrDate"); xtw.WriteString(dtReturnFlight.Rows[dtReturnFlight.Rows.Count - 1]["ArrivalTime"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("ReturnBookingCode"); xtw.WriteString(dtReturnFlight.Rows[0]["BookingCode"].ToString()); xtw.WriteEndElement();
                            if (retTravelTime > 0)
                            {
                                double retTravelTimeTemp = (retTravelTime / 60d);
                                decimal retHr = decimal.Parse(Math.Truncate(retTravelTimeTemp).ToString());
                                decimal retMin = Math.Round((decimal.Parse(retTravelTimeTemp.ToString()) - retHr) * 60m);
                                xtw.WriteStartElement("ReturnDuration"); xtw.WriteString(retHr.ToString() + "h " + retMin.ToString() + "m"); xtw.WriteEndElement();
                            }
                            else
                            {
                                xtw.WriteStartElement("ReturnDuration"); xtw.WriteString("0h 0m"); xtw.WriteEndElement();
                            }
                        }

                        // --------Misc Deatilss:
                        xtw.WriteComment("Misc Details");
                        // MiscDetails repeats the raw segment attributes for each segment. A
                        // column missing from the AirSegment table throws ArgumentException, which
                        // ends the whole build with false.
                        xtw.WriteStartElement("MiscDetails");

                        for (int j = 0; j < dtDepartFlight.Rows.Count; j++)
                        {
                            xtw.WriteStartElement("DepartMiscDetails");
                            xtw.WriteAttributeString("Id", j.ToString());
                            xtw.WriteStartElement("Key"); xtw.WriteString(dtDepartFlight.Rows[j]["Key"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("Group"); xtw.WriteString(dtDepartFlight.Rows[j]["Group"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("DepartureTime"); xtw.WriteString(dtDepartFlight.Rows[j]["DepartureTime"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("ArrivalTime"); xtw.WriteString(dtDepartFlight.Rows[j]["ArrivalTime"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("FlightTime"); xtw.WriteString(dtDepartFlight.Rows[j]["FlightTime"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("Distance"); xtw.WriteString(dtDepartFlight.Rows[j]["Distance"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("ETicketability"); xtw.WriteString(dtDepartFlight.Rows[j]["ETicketability"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("Equipment"); xtw.WriteString(dtDepartFlight.Rows[j]["Equipment"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("ChangeOfPlane"); xtw.WriteString(dtDepartFlight.Rows[j]["ChangeOfPlane"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("ParticipantLevel"); xtw.WriteString(dtDepartFlight.Rows[j]["ParticipantLevel"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("OptionalServicesIndicator"); xtw.WriteString(dtDepartFlight.Rows[j]["OptionalServicesIndicator"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("AvailabilitySource"); xtw.WriteString(dtDepartFlight.Rows[j]["AvailabilitySource"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("BookingCounts"); xtw.WriteString(dtDepartFlight.Rows[j]["BookingCounts"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("BookingCode"); xtw.WriteString(dtDepartFlight.Rows[j]["BookingCode"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("Origin"); xtw.WriteString(dtDepartFlight.Rows[j]["Origin"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("Destination"); xtw.WriteString(dtDepartFlight.Rows[j]["Destination"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("Carrier"); xtw.WriteString(dtDepartFlight.Rows[j]["Carrier"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("FlightNumber"); xtw.WriteString(dtDepartFlight.Rows[j]["FlightNumber"].ToString()); xtw.WriteEndElement();
                            xtw.WriteEndElement();
                        }
                        for (int j = 0; j < dtReturnFlight.Rows.Count; j++)
                        {
                            xtw.WriteStartElement("ReturnMiscDetails");
                            xtw.WriteAttributeString("Id", j.ToString());
                            xtw.WriteStartElement("Key"); xtw.WriteString(dtReturnFlight.Rows[j]["Key"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("Group"); xtw.WriteString(dtReturnFlight.Rows[j]["Group"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("DepartureTime"); xtw.WriteString(dtReturnFlight.Rows[j]["DepartureTime"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("ArrivalTime"); xtw.WriteString(dtReturnFlight.Rows[j]["ArrivalTime"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("FlightTime"); xtw.WriteString(dtReturnFlight.Rows[j]["FlightTime"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("Distance"); xtw.WriteString(dtReturnFlight.Rows[j]["Distance"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("ETicketability"); xtw.WriteString(dtReturnFlight.Rows[j]["ETicketability"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("Equipment"); xtw.WriteString(dtReturnFlight.Rows[j]["Equipment"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("ChangeOfPlane"); xtw.WriteString(dtReturnFlight.Rows[j]["ChangeOfPlane"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("ParticipantLevel"); xtw.WriteString(dtReturnFlight.Rows[j]["ParticipantLevel"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("OptionalServicesIndicator"); xtw.WriteString(dtReturnFlight.Rows[j]["OptionalServicesIndicator"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("AvailabilitySource"); xtw.WriteString(dtReturnFlight.Rows[j]["AvailabilitySource"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("BookingCounts"); xtw.WriteString(dtReturnFlight.Rows[j]["BookingCounts"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("BookingCode"); xtw.WriteString(dtReturnFlight.Rows[j]["BookingCode"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("Origin"); xtw.WriteString(dtReturnFlight.Rows[j]["Origin"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("Destination"); xtw.WriteString(dtReturnFlight.Rows[j]["Destination"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("Carrier"); xtw.WriteString(dtReturnFlight.Rows[j]["Carrier"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("FlightNumber"); xtw.WriteString(dtReturnFlight.Rows[j]["FlightNumber"].ToString()); xtw.WriteEndElement();
                            xtw.WriteEndElement();
                        }

                        // The fare rule values come from the first distinct rule row only, even
                        // when passenger types carry different rules.
                        xtw.WriteStartElement("FareRuleKey"); xtw.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareRuleKey_Text"].ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("FareInfoRef"); xtw.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareInfoRef"].ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("FareType"); xtw.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareType"].ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("FareBasis"); xtw.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareBasis"].ToString()); xtw.WriteEndElement();

                        // Closes MiscDetails. The brand elements that follow belong to
                        // ItineraryDetails, which the next end call closes.
                        xtw.WriteEndElement();
                        xtw.WriteStartElement("BrandName"); xtw.WriteEndElement();
                        xtw.WriteStartElement("UpSellBrandName"); xtw.WriteEndElement();
                        xtw.WriteEndElement();


                        // A feed fragment is added only for totals above 80, but the itinerary
                        // element is written either way.
                        if (Convert.ToDecimal(momondoTotAmt) > 80)
                        {
                            createMomondoMasterXml(momondoDepSegmentStr, momondoRetSegmentStr, momondoTotAmt, momondoAirlineCode, indexIdStr, marketingMediaMasterXmlGet, arrivalCode);
                        }
                    }
                }
                // Closes the root and the file. GetMaster_tp does not clear momondoMasterXmlStr,
                // so on a fresh instance with no fragment the out value is null, and GetMaster_tp
                // passes that on as a null result.
                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Close();
                momondoFinalMaster = momondoMasterXmlStr;
            }
            // Session.Abandon ends the session once the current request completes. The "airine"
            // table stored earlier can therefore still be read later in the same request.
            HttpContext.Current.Session.Abandon();
            return true;
        }
        catch (Exception ex)
        {
            // Closes the writer so the partly written file is released. The stack trace is logged
            // together with userHitStr, and the out value becomes "".
            if (xtw != null)
            {
                xtw.Close();
            }
            exceptionHandler.WriteApplicationError(userHitStr + "\n" + ex.StackTrace);
            momondoFinalMaster = "";
            return false;
        }
    }

    /*Bind BookingFlight Details From TP Dataset*/
    private void BindFlightDetails(string AirPriceSolId)
    {
        // Builds the tables for one solution, AirPriceSolId: its journeys, its pricing rows with a
        // PassengerType column added, and its booking rows. It then builds the segment and
        // fare-rule tables. An exception is logged and leaves the fields partly filled, and the
        // caller reads them as they are.
        try
        {

            // Journeys of this solution, matched on the generated AirPricingSolution_Id.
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

            dtNewAirPrice = dtAirPriceInfo.Clone();
            // PassengerType is added to the clone so each pricing row can carry its type code for
            // the totals in getMasterAirDetails.
            dtNewAirPrice.Columns.Add("PassengerType");
            // airPriceCount is the index of the row just imported. Rows are imported only on a
            // match, while the loop index i counts source rows.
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
                            // Field<int> works because ReadXml creates the generated _Id columns
                            // as integers. First throws when no PassengerType row matches; that is
                            // logged and the type is left empty.
                            string passengerType = dtPassengerType.AsEnumerable().Where(r => r.Field<int>("AirPricingInfo_Id") == int.Parse(dtNewAirPrice.Rows[airPriceCount]["AirPricingInfo_Id"].ToString()))
                                                                                  .Select(r => r.Field<string>("Code")).First();
                            dtNewAirPrice.Rows[airPriceCount]["PassengerType"] = passengerType;
                        }
                        catch (Exception ex)
                        {
                            exceptionHandler.WriteApplicationError(ex.StackTrace);
                        }
                        airPriceCount++;
                    }
                }
            }
            // Booking rows whose AirPricingInfo_Id belongs to this solution's pricing rows; they
            // supply the segment booking codes later.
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
            // The segment step runs first because it sets isFareVisible, which decides whether the
            // fare rules are read at all.
            BindSegmentRefDetails();
            if (isFareVisible == true)
            {
                BindFareInfoRule();
            }
        }
        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
        }
    }

    /*Bind Air Segment Refrence Details*/
    private void BindSegmentRefDetails()
    {
        try
        {
            // Set to true at the start of this pass and cleared by any of the checks below.
            isFareVisible = true; // code shared fare issue
            // Takes the segment references for the solution's journeys, then the segments they
            // point at by Key. A segment referenced twice is imported twice.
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
            dtReturnFlight = dtNewAirSeg.Clone();
            String airlineSTR = "";
            int dlAirCount = 0;
            // The loop never advances i. Each pass moves row 0 to the depart or return table and
            // removes it, so the loop ends when the table is empty. For example, three segments
            // take three passes with dlAirCount 0, 1 and 2.
            for (int i = 0; i < dtNewAirSeg.Rows.Count;)
            {
                if (dtNewAirSeg.Rows.Count > 0)
                {
                    try
                    {
                        // With isSameJourneyAirline set to "1", the fare is hidden when a
                        // segment's carrier differs from the first segment's carrier, which
                        // airlineSTR records on the first pass only. A missing key skips the
                        // check.
                        if (ConfigurationManager.AppSettings["isSameJourneyAirline"] != null && ConfigurationManager.AppSettings["isSameJourneyAirline"].ToString() == "1")
                        {
                            if (dlAirCount == 0)
                            {
                                airlineSTR = dtNewAirSeg.Rows[0]["Carrier"].ToString();
                            }
                            if (airlineSTR != dtNewAirSeg.Rows[i]["Carrier"].ToString())
                            {
                                isFareVisible = false; // code shared fare issue
                            }
                        }
                    }
                    catch
                    {

                    }
                    // Group "0" is the outbound leg, and any other group counts as the return leg.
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
                dlAirCount++;
            }
            // DepartureTime is a text column, so the sort compares strings. Timestamps written in
            // one fixed format with one offset still sort in time order.
            DataView dv1 = dtDepartFlight.DefaultView;
            dv1.Sort = "DepartureTime asc"; // Sorting with air segment depart date
            dtDepartFlight = dv1.ToTable();
            DataView dv2 = dtReturnFlight.DefaultView;
            dv2.Sort = "DepartureTime asc"; // Sorting with air segment depart date
            dtReturnFlight = dv2.ToTable();
            try
            {
                // A round trip is hidden when the account's in/out table has a row whose
                // departAirlineCode contains the first outbound carrier and whose
                // returnAirlineCode contains the first return carrier; both are substring tests.
                // CopyToDataTable throws when no row matches, and the empty catch then leaves the
                // fare visible.
                if (dtReturnFlight.Rows.Count > 0)
                {
                    DataTable dtInOutAL = dtInOutAirlineMaster.AsEnumerable().Where(x => x.Field<string>("departAirlineCode").Contains(dtDepartFlight.Rows[0]["Carrier"].ToString())).CopyToDataTable();
                    if (dtInOutAL != null && dtInOutAL.Rows.Count > 0)
                    {
                        DataRow dr = dtInOutAL.AsEnumerable().Where(x => x.Field<string>("returnAirlineCode").Contains(dtReturnFlight.Rows[0]["Carrier"].ToString())).FirstOrDefault();
                        if (dr != null)
                        {
                            isFareVisible = false; // code shared fare issue
                        }
                    }
                }
            }
            catch(Exception ex)
            {

            }
            // These columns are added after the sort, so they start empty on every row.
            dtDepartFlight.Columns.Add("BookingCounts");
            dtReturnFlight.Columns.Add("BookingCounts");
            /* Show airline code and connectionStop according to BookingCode*/
            dtDepartFlight.Columns.Add("BookingCode");
            dtReturnFlight.Columns.Add("BookingCode");

            for (int i = 0; i < dtDepartFlight.Rows.Count; i++)
            {
                if (isFareVisible == true) // code shared fare issue
                {
                    // BookingCode comes from the booking row whose SegmentRef equals the segment
                    // Key; with several matches the last one wins.
                    for (int j = 0; j < dtBookingInfoClone.Rows.Count; j++)
                    {
                        if (dtDepartFlight.Rows[i]["Key"].ToString() == dtBookingInfoClone.Rows[j]["SegmentRef"].ToString())
                        {
                            dtDepartFlight.Rows[i]["BookingCode"] = dtBookingInfoClone.Rows[j]["BookingCode"].ToString();
                            dtDepartFlight.AcceptChanges();
                        }
                    }

                    //////////////Code Shared handling/////////////
                    if (ConfigurationManager.AppSettings["CodeShareDisabled"].ToString() == "1" && dtBookingCodeInfo != null && dtBookingCodeInfo.Rows.Count > 0)
                    {
                        // With CodeShareDisabled set to "1", a segment is hidden when a
                        // CodeshareInfo row on that segment names an operating carrier that
                        // differs from the marketing carrier. This applies only if the code-share
                        // table lists that operating carrier for the marketing carrier. The inner
                        // break leaves only the code-share loop, at the first config row whose
                        // list contains the operating carrier.
                        for (int j = 0; j <= dtBookingCodeInfo.Rows.Count - 1; j++)
                        {
                            if (dtAirlineCodeShare != null && dtAirlineCodeShare.Rows.Count > 0)
                            {
                                for (int k = 0; k < dtAirlineCodeShare.Rows.Count; k++)
                                {
                                    if (dtAirlineCodeShare.Rows[k]["airlineCode"].ToString().Equals(dtDepartFlight.Rows[i]["Carrier"].ToString()))
                                    {
                                        if (dtAirlineCodeShare.Rows[k]["airlineCode_codeShare"].ToString().Contains(dtBookingCodeInfo.Rows[j]["OperatingCarrier"].ToString()))
                                        {
                                            if (dtBookingCodeInfo.Rows[j]["AirSegment_Id"].ToString() == dtDepartFlight.Rows[i]["AirSegment_Id"].ToString())
                                            {
                                                if (dtBookingCodeInfo.Rows[j]["OperatingCarrier"].ToString() != dtDepartFlight.Rows[i]["Carrier"].ToString())
                                                {
                                                    isFareVisible = false;
                                                    break;
                                                }
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        /////////////////////////////////////////////
                    }
                }
            }
            if (isFareVisible == true) // code shared fare issue
            {
                // The return side runs only while the fare is still visible and applies the same
                // booking-code and code-share rules. The code-share test still runs for later
                // return rows after an earlier row has hidden the fare.
                for (int i = 0; i < dtReturnFlight.Rows.Count; i++)
                {
                    if (isFareVisible == true) // code shared fare issue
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
                    //////////////Code Shared handling/////////////
                    if (ConfigurationManager.AppSettings["CodeShareDisabled"].ToString() == "1" && dtBookingCodeInfo != null && dtBookingCodeInfo.Rows.Count > 0)
                    {
                        // Same code-share rule as the outbound side, keyed on the return segment's
                        // AirSegment_Id.
                        for (int j = 0; j <= dtBookingCodeInfo.Rows.Count - 1; j++)
                        {
                            if (dtAirlineCodeShare != null && dtAirlineCodeShare.Rows.Count > 0)
                            {
                                for (int k = 0; k < dtAirlineCodeShare.Rows.Count; k++)
                                {
                                    if (dtAirlineCodeShare.Rows[k]["airlineCode"].ToString().Equals(dtReturnFlight.Rows[i]["Carrier"].ToString()))
                                    {
                                        if (dtAirlineCodeShare.Rows[k]["airlineCode_codeShare"].ToString().Contains(dtBookingCodeInfo.Rows[j]["OperatingCarrier"].ToString()))
                                        {
                                            if (dtBookingCodeInfo.Rows[j]["AirSegment_Id"].ToString() == dtReturnFlight.Rows[i]["AirSegment_Id"].ToString())
                                            {
                                                if (dtBookingCodeInfo.Rows[j]["OperatingCarrier"].ToString() != dtReturnFlight.Rows[i]["Carrier"].ToString())
                                                {
                                                    isFareVisible = false;
                                                    break;
                                                }
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    /////////////////////////////////////////////
                }
            }
            // The flight-detail join runs only for visible fares. The segment detail tables are
            // recreated from the FlightDetails schema, with FlightNumber and Carrier columns
            // added.
            if (isFareVisible == true)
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
                // dep_Count and ret_Count index the rows appended to the detail tables, so the
                // copied FlightNumber and Carrier land on the row just imported.
                int dep_Count = 0, ret_Count = 0;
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
                                    dtDepartFlight_Segment.Rows[dep_Count]["FlightNumber"] = dtDepartFlight.Rows[i]["FlightNumber"].ToString();
                                    dtDepartFlight_Segment.Rows[dep_Count]["Carrier"] = dtDepartFlight.Rows[i]["Carrier"].ToString();
                                    // Terminals are copied from the flight detail back to the
                                    // segment when the response carries them. A segment with
                                    // several detail rows keeps the last row's terminals.
                                    if (dtDepartFlight_Segment.Columns.Contains("OriginTerminal"))
                                    {
                                        dtDepartFlight.Rows[i]["OriginTerminal"] = dtDepartFlight_Segment.Rows[dep_Count]["OriginTerminal"];
                                    }
                                    if (dtDepartFlight_Segment.Columns.Contains("DestinationTerminal"))
                                    {
                                        dtDepartFlight.Rows[i]["DestinationTerminal"] = dtDepartFlight_Segment.Rows[dep_Count]["DestinationTerminal"];

                                    }
                                    dep_Count++;
                                }
                            }
                        }
                    }
                }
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
                                    // Return details are joined the same way: segment, then
                                    // FlightDetailsRef by AirSegment_Id, then FlightDetails by
                                    // Key.
                                    dtReturnFlight_Segment.ImportRow(dtFlightDetails.Rows[k]);
                                    dtReturnFlight_Segment.Rows[ret_Count]["FlightNumber"] = dtReturnFlight.Rows[i]["FlightNumber"].ToString();
                                    dtReturnFlight_Segment.Rows[ret_Count]["Carrier"] = dtReturnFlight.Rows[i]["Carrier"].ToString();
                                    if (dtReturnFlight_Segment.Columns.Contains("OriginTerminal"))
                                    {
                                        dtReturnFlight.Rows[i]["OriginTerminal"] = dtReturnFlight_Segment.Rows[ret_Count]["OriginTerminal"];

                                    }
                                    if (dtReturnFlight_Segment.Columns.Contains("DestinationTerminal"))
                                    {
                                        dtReturnFlight.Rows[i]["DestinationTerminal"] = dtReturnFlight_Segment.Rows[ret_Count]["DestinationTerminal"];

                                    }
                                    ret_Count++;
                                }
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

    private void BindFareInfoRule()
    {
        // Collects the fare references of this solution's pricing rows and the rule keys those
        // references point at. For each rule key it then fills the fare basis and a FareType of
        // "PrivateFaresOnly" or "PublicFaresOnly". Errors in the FareType step are swallowed;
        // other errors are logged.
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

            // A fresh table with named columns. ImportRow copies values only into columns whose
            // names match, so FareRuleKey_Text, FareInfoRef and ProviderCode come from the
            // rule-key rows, and FareBasis is filled later.
            dtNewFareRuleKeyInfo = new DataTable();
            dtNewFareRuleKeyInfo.Columns.Add("FareInfoRef", typeof(System.String));
            dtNewFareRuleKeyInfo.Columns.Add("ProviderCode", typeof(System.String));
            dtNewFareRuleKeyInfo.Columns.Add("FareRuleKey_Text", typeof(System.String));
            dtNewFareRuleKeyInfo.Columns.Add("FareInfo_Id", typeof(System.String));
            dtNewFareRuleKeyInfo.Columns.Add("FareBasis", typeof(System.String));

            for (int i = 0; i < dtNewFareInfoRef.Rows.Count; i++)
            {
                for (int j = 0; j < dtFareRuleKey.Rows.Count; j++)
                {
                    // Rule keys are matched by their FareInfoRef value against the reference row's
                    // "key" column.
                    if (dtFareRuleKey.Rows[j]["FareInfoRef"].ToString() == dtNewFareInfoRef.Rows[i]["key"].ToString())
                    {
                        dtNewFareRuleKeyInfo.ImportRow(dtFareRuleKey.Rows[j]);
                        dtNewFareRuleKeyInfo.AcceptChanges();
                    }
                }
            }


            try
            {
                dtNewFareRuleKeyInfo.Columns.Add("FareType", typeof(System.String));
                // Rule row i is paired with reference row i. The two line up when each fare
                // reference has exactly one rule key, in the same order.
                for (int i = 0; i < dtNewFareRuleKeyInfo.Rows.Count; i++)
                {
                    for (int j = 0; j < dtFareInfo.Rows.Count; j++)
                    {
                        if (dtFareInfo.Rows[j]["Key"].ToString() == dtNewFareInfoRef.Rows[i]["key"].ToString())
                        {
                            if (dtFareInfo.Columns.Contains("PrivateFare"))
                            {
                                // A PrivateFare value of "PrivateFare" marks the row private; any
                                // other value, or no such column in the response, marks it public.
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
                            // Fare basis of the matched FareInfo row; getMasterAirDetails uses it
                            // in the leg fragments and the FareBasis element.
                            dtNewFareRuleKeyInfo.Rows[i]["FareBasis"] = dtFareInfo.Rows[j]["FareBasis"].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
        }
    }

    private void createMomondoMasterXml(string momondoDepSegmentStr, string momondoRetSegmentStr, string momondoTotAmt, string momondoAirlineCode, string indexId, string marketingMediaXmlfunc, string arrivalCode)
    {
        // Appends one <flight> fragment for the given total, carrier, index and leg strings. The
        // fee and URL fields are cleared first because getFeesString appends to feeStr.
        feeStr = "";
        landingUrlStr = "";
        encryptUrlStr = "";

        feeStr = getFeesString(momondoTotAmt);
        // The landing query carries the account, userHit, index id, cabin name and destination,
        // e.g. "websiteId=A1&userHit=U&indexId=tp_7&cabinClass=Economy&desCode=XYZ". It is passed
        // through Encrypt_QueryString and the result is appended to landingUrl.
        encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinClassStr + "&desCode=" + arrivalCode);
        landingUrlStr = landingUrl + encryptUrlStr;

        // Marketing media "IM" adds the configured logo as an <img> element; other values leave it
        // out.
        if (marketingMediaXmlfunc == "IM")
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<flight><img>" + ConfigurationManager.AppSettings["companyLogo"].ToString() + "</img><price>" + momondoTotAmt + "</price><currency>" + currencyCode + "</currency><class>" + cabinClassCode + "</class><fees>" + feeStr + "</fees><url>" + landingUrlStr + "</url><marketingAirline>" + momondoAirlineCode + "</marketingAirline><segment>" + momondoDepSegmentStr + "</segment>";
        }
        else
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<flight><price>" + momondoTotAmt + "</price><currency>" + currencyCode + "</currency><class>" + cabinClassCode + "</class><fees>" + feeStr + "</fees><url>" + landingUrlStr + "</url><marketingAirline>" + momondoAirlineCode + "</marketingAirline><segment>" + momondoDepSegmentStr + "</segment>";
        }
        // A non-empty return leg string adds a second <segment>; a one-way flight closes after
        // one.
        if (momondoRetSegmentStr != "")
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<segment>" + momondoRetSegmentStr + "</segment></flight>";
        }
        else
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "</flight>";
        }
    }

    private string getFeesString(string momondoTotAmt)
    {
        // cardType is a comma-separated list of "name-percent" pairs. Each pair adds a <fee> of
        // percent/100 times the total, rounded to two places and capped at cardMaxCharge. For
        // example, "CardA-2.5" with a total of 400 gives 10.00, and with cardMaxCharge 8 the fee
        // written is 8. Math.Round on a decimal rounds halves to even.
        string[] cardArr = ConfigurationManager.AppSettings["cardType"].ToString().Split(',');
        foreach (string strCardArr in cardArr)
        {
            String[] strCardCharge = strCardArr.Split('-');
            string cardCharge = Math.Round(((decimal.Parse(strCardCharge[1].ToString()) / 100) * decimal.Parse(momondoTotAmt)), 2).ToString();
            if (decimal.Parse(cardCharge) <= decimal.Parse(ConfigurationManager.AppSettings["cardMaxCharge"].ToString()))
                feeStr = feeStr + "<fee><paymentName>" + strCardCharge[0].ToString() + "</paymentName><amount>" + cardCharge + "</amount></fee>";
            else
                feeStr = feeStr + "<fee><paymentName>" + strCardCharge[0].ToString() + "</paymentName><amount>" + ConfigurationManager.AppSettings["cardMaxCharge"].ToString() + "</amount></fee>";
        }
        return feeStr;
    }
    public string GetAirlineResponse(string DepartCode, string ArrivalCode, string DepartDate, string returndate, string cabinCode, int adtcount, int chdcount, int infcount, string marketingMediaTPMasterXml, string journeyType, string xmlpath, string AccountNo, string userHit = null)
    {
        // Builds feed fragments from stored offers. GetDetailsOfAirlines returns offer rows for
        // the route, date, cabin and account. The rows matching each carrier saved in session by
        // GetMaster_tp become <flight> fragments, and all offer rows are also written to
        // MasterAirDetails_DB_OFF.xml. Returns the feed, or "" when anything throws.
        landingUrl = ConfigurationManager.AppSettings["landingUrl"].ToString();
        landingWebsiteId = "websiteId=" + AccountNo;
        // The feed string is cleared here, unlike in GetMaster_tp, so this result holds only
        // stored-offer fragments.
        momondoMasterXmlStr = "";
        userHitStr = userHit;
        currencyCode = ConfigurationManager.AppSettings["currencyCode"].ToString();
        DataTable dt = new DataTable();
        DataTable dts = new DataTable();
        dts = offlineToOnline.GetDetailsOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, AccountNo, journeyType);
        Hashtable htairline = new Hashtable();
        // The session table exists only after GetMaster_tp ran with isonlyPermittedCarrier true
        // and found carriers. When offers exist but the table is null, the foreach throws and the
        // call returns "".
        htairline = HttpContext.Current.Session["airine"] as Hashtable;
        try
        {
            if (!object.Equals(dts, null) && dts.Rows.Count > 0)
            {
                foreach (var key in htairline.Keys)
                {
                    string desSeg = "", retSeg = "";
                    // Offers are grouped by carrier in the order the Hashtable enumerates its
                    // keys, which is not guaranteed to be the insertion order.
                    var query = from s in dts.AsEnumerable() where s.Field<string>("Airline Code") == htairline[key].ToString() select s;
                    if (query.Any())
                    {
                        dt = query.CopyToDataTable();
                    }
                    else
                    {
                        dt = new DataTable();
                    }
                    if (dt.Rows.Count > 0)
                    {
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            retSeg = ""; desSeg = "";
                            // Maps the offer's one-letter cabin back to the cabin name and code
                            // used in the fragment; for example, "J" gives "Business" and "BIZ".
                            // cabinCode is cleared again at the end of the row.
                            cabinCode = dt.Rows[i]["Cabin Class Code"].ToString();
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
                            DateTime departDate;
                            // DepartDate is parsed with the en-GB culture, so it must be in
                            // day-month order. d_dayCount_0 adds days to it to give the first
                            // leg's arrival date; an empty count means the same day.
                            DateTime departDateTime = Convert.ToDateTime(DepartDate);
                            int depDayCount = 0;
                            if (dt.Rows[i]["d_dayCount_0"].ToString() != "")
                            {
                                depDayCount = int.Parse(dt.Rows[i]["d_dayCount_0"].ToString());
                            }
                            DateTime depArrDate = departDateTime.AddDays(depDayCount);
                            desSeg = desSeg + "<leg><operatingAirline>" + dt.Rows[i]["d_airline_0"].ToString() + "</operatingAirline><flightNumber>" + dt.Rows[i]["d_flightNumber_0"].ToString() + "</flightNumber><origin>" + dt.Rows[i]["d_origin_0"].ToString() + "</origin><departureDate>" + departDateTime.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dt.Rows[i]["d_departTime_0"].ToString().Trim() + "</departureTime><destination>" + dt.Rows[i]["d_destination_0"].ToString() + "</destination><arrivalDate>" + depArrDate.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dt.Rows[i]["d_arrivalTime_0"].ToString() + "</arrivalTime><equipment>" + dt.Rows[i]["d_equipment_0"].ToString() + "</equipment><cabin>" + cabinClassStr + "</cabin></leg>";

                            // A second outbound leg departs on the first leg's arrival date, and
                            // its own day count gives its arrival date. With counts 1 and 0, the
                            // second leg both departs and arrives one day after DepartDate.
                            if ((dt.Rows[i]["d_airline_1"] != null) && (dt.Rows[i]["d_airline_1"].ToString() != ""))
                            {
                                int depDayCount1 = 0;
                                if (dt.Rows[i]["d_dayCount_1"].ToString() != "")
                                {
                                    depDayCount1 = int.Parse(dt.Rows[i]["d_dayCount_1"].ToString());
                                }
                                departDate = depArrDate;
                                DateTime depArrDate1 = departDate.AddDays(depDayCount1);
                                desSeg = desSeg + "<leg><operatingAirline>" + dt.Rows[i]["d_airline_1"].ToString() + "</operatingAirline><flightNumber>" + dt.Rows[i]["d_flightNumber_1"].ToString() + "</flightNumber><origin>" + dt.Rows[i]["d_origin_1"].ToString() + "</origin><departureDate>" + departDate.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dt.Rows[i]["d_departTime_1"].ToString().Trim() + "</departureTime><destination>" + dt.Rows[i]["d_destination_1"].ToString() + "</destination><arrivalDate>" + depArrDate1.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dt.Rows[i]["d_arrivalTime_1"].ToString() + "</arrivalTime><equipment>" + dt.Rows[i]["d_equipment_1"].ToString() + "</equipment><cabin>" + cabinClassStr + "</cabin></leg>";
                            }

                            // The return legs use returndate and the a_ columns in the same way,
                            // and are built only when journeyType is "R".
                            if (journeyType == "R")
                            {
                                int retDayCount = 0;
                                DateTime retDate = Convert.ToDateTime(returndate);
                                if (dt.Rows[i]["a_dayCount_0"].ToString() != "")
                                {
                                    retDayCount = int.Parse(dt.Rows[i]["a_dayCount_0"].ToString());
                                }
                                DateTime retArrDate = retDate.AddDays(retDayCount);
                                retSeg = retSeg + "<leg><operatingAirline>" + dt.Rows[i]["a_airline_0"].ToString() + "</operatingAirline><flightNumber>" + dt.Rows[i]["a_flightNumber_0"].ToString() + "</flightNumber><origin>" + dt.Rows[i]["a_origin_0"].ToString() + "</origin><departureDate>" + retDate.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dt.Rows[i]["a_departTime_0"].ToString().Trim() + "</departureTime><destination>" + dt.Rows[i]["a_destination_0"].ToString() + "</destination><arrivalDate>" + retArrDate.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dt.Rows[i]["a_arrivalTime_0"].ToString().Trim() + "</arrivalTime><equipment>" + dt.Rows[i]["a_equipment_0"].ToString() + "</equipment><cabin>" + cabinClassStr + "</cabin></leg>";
                                if ((dt.Rows[i]["a_airline_1"] != null) && (dt.Rows[i]["a_airline_1"].ToString() != ""))
                                {
                                    int retDayCount1 = 0;
                                    departDate = retArrDate;
                                    if (dt.Rows[i]["a_dayCount_1"].ToString() != "")
                                    {
                                        retDayCount1 = int.Parse(dt.Rows[i]["a_dayCount_1"].ToString());
                                    }
                                    DateTime retArrDate1 = departDate.AddDays(retDayCount1);
                                    retSeg = retSeg + "<leg><operatingAirline>" + dt.Rows[i]["a_airline_1"].ToString() + "</operatingAirline><flightNumber>" + dt.Rows[i]["a_flightNumber_1"].ToString() + "</flightNumber><origin>" + dt.Rows[i]["a_origin_1"].ToString() + "</origin><departureDate>" + departDate.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dt.Rows[i]["a_departTime_1"].ToString().Trim() + "</departureTime><destination>" + dt.Rows[i]["a_destination_1"].ToString() + "</destination><arrivalDate>" + retArrDate1.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dt.Rows[i]["a_arrivalTime_1"].ToString().Trim() + "</arrivalTime><equipment>" + dt.Rows[i]["a_equipment_1"].ToString() + "</equipment><cabin>" + cabinClassStr + "</cabin></leg>";
                                }
                            }
                            cabinCode = "";
                            adtCount = adtcount;
                            chdCount = chdcount;
                            infCount = infcount;
                            // Stored per-passenger fares from the offer row. Convert.ToDecimal
                            // throws on empty text, which ends the whole call with "".
                            adtOfflineFare = Convert.ToDecimal(dt.Rows[i]["Fare"].ToString());
                            chdOfflineFare = Convert.ToDecimal(dt.Rows[i]["ChdFare"].ToString());
                            infOfflineFare = Convert.ToDecimal(dt.Rows[i]["InfFare"].ToString());
                            countryStr = markup_function.getCountryName(arrivalCode);
                            if (!(countryStr == ""))
                            {
                                countryStr = countryStr.Split('-')[1].ToString();
                            }
                            else
                                countryStr = "0";
                            // Markups are zero here, so the total is fare times count: 2 adults at
                            // 300 and 1 child at 200 give 800.
                            adtMarkup = 0;
                            chdMarkup = 0;
                            infMarkup = 0;

                            string offerid = dt.Rows[i]["Offer ID"].ToString();
                            decimal totalMarkup = 0;
                            totalMarkup = adtMarkup + (adtOfflineFare * adtCount);
                            if (chdCount > 0)
                            {
                                totalMarkup = totalMarkup + (chdMarkup + (chdOfflineFare * chdCount));
                            }
                            if (infCount > 0)
                            {
                                totalMarkup = totalMarkup + (infMarkup + infOfflineFare * infCount);
                            }

                            // Parsing the offer id drops leading zeros, so "0042" gives "na_42". A
                            // non-numeric id throws and the call returns "".
                            indexIdStr = "na_" + int.Parse(offerid).ToString();
                            string airlineCode = dt.Rows[i]["Airline Code"].ToString();
                            createMomondoMasterXml(desSeg, retSeg, totalMarkup.ToString(), airlineCode, indexIdStr, marketingMediaTPMasterXml, ArrivalCode);
                        }
                    }
                }
            }
            // The feed is stored in the field, then the itinerary file is written for all offer
            // rows, including rows whose carrier is not in the session table.
            momondoFinalMaster = momondoMasterXmlStr;
            if (dts.Rows.Count > 0)
            {
                getMasterOffline_ItineraryXML(dts, DepartDate, returndate, adtcount.ToString(), chdcount.ToString(), infcount.ToString(), xmlpath);
            }

        }
        catch (Exception ex)
        {
            momondoFinalMaster = "";

        }
        return momondoFinalMaster;
    }

    private void getMasterOffline_ItineraryXML(DataTable dtofflineDBfare_Itinerary, string DepartDate, string returndate, string Adt, string Chd, string Inf, string xmlpathStr)
    {

        // Writes one ItineraryDetails per stored offer row into MasterAirDetails_DB_OFF.xml under
        // a MasterAirDetails root. The index is "na_" plus the raw Offer ID text, without the
        // integer parse used for the feed index. Base fares here are fare times count, so an adult
        // fare of 300 with Adt "2" writes 600, and TotAmount is the sum with zero taxes.
        XmlTextWriter xtw = new XmlTextWriter(xmlpathStr + "/MasterAirDetails_DB_OFF.xml", null);
        xtw.Formatting = System.Xml.Formatting.Indented;
        xtw.WriteStartDocument();
        xtw.WriteStartElement("MasterAirDetails");
        for (int i = 0; i < dtofflineDBfare_Itinerary.Rows.Count; i++)
        {
            decimal totAmt = 0;
            decimal adtTootAmt = (decimal.Parse(dtofflineDBfare_Itinerary.Rows[i]["Fare"].ToString()) * int.Parse(Adt));

            xtw.WriteStartElement("ItineraryDetails");
            xtw.WriteAttributeString("index", "na_" + dtofflineDBfare_Itinerary.Rows[i]["Offer ID"].ToString());
            xtw.WriteStartElement("AdtCount"); xtw.WriteString(Adt); xtw.WriteEndElement();
            xtw.WriteStartElement("AdtBaseFare"); xtw.WriteString(adtTootAmt.ToString()); xtw.WriteEndElement();
            xtw.WriteStartElement("AdtTaxFees"); xtw.WriteString("0.00"); xtw.WriteEndElement();
            xtw.WriteStartElement("AdtMiscFees"); xtw.WriteString("0.00"); xtw.WriteEndElement();
            totAmt = adtTootAmt;


            // Child and infant amounts are added only when their string counts are not "0";
            // otherwise empty elements keep the shape.
            if (Chd != "0")
            {
                decimal chdTootAmt = (decimal.Parse(dtofflineDBfare_Itinerary.Rows[i]["ChdFare"].ToString()) * int.Parse(Chd));
                xtw.WriteStartElement("ChdCount"); xtw.WriteString(Chd); xtw.WriteEndElement();
                xtw.WriteStartElement("ChdBaseFare"); xtw.WriteString(chdTootAmt.ToString()); xtw.WriteEndElement();
                xtw.WriteStartElement("ChdTaxFees"); xtw.WriteString("0.00"); xtw.WriteEndElement();
                xtw.WriteStartElement("ChdMiscFees"); xtw.WriteString("0.00"); xtw.WriteEndElement();
                totAmt = totAmt + chdTootAmt;
            }
            else
            {
                xtw.WriteStartElement("ChdCount"); xtw.WriteEndElement();
                xtw.WriteStartElement("ChdBaseFare"); xtw.WriteEndElement();
                xtw.WriteStartElement("ChdTaxFees"); xtw.WriteEndElement();
                xtw.WriteStartElement("ChdMiscFees"); xtw.WriteEndElement();
            }
            if (Inf != "0")
            {
                decimal infTootAmt = (decimal.Parse(dtofflineDBfare_Itinerary.Rows[i]["InfFare"].ToString()) * int.Parse(Inf));
                xtw.WriteStartElement("InfCount"); xtw.WriteString(Inf); xtw.WriteEndElement();
                xtw.WriteStartElement("InfBaseFare"); xtw.WriteString(infTootAmt.ToString()); xtw.WriteEndElement();
                xtw.WriteStartElement("InfTaxFees"); xtw.WriteString("0.00"); xtw.WriteEndElement();
                xtw.WriteStartElement("InfMiscFees"); xtw.WriteString("0.00"); xtw.WriteEndElement();
                totAmt = totAmt + infTootAmt;
            }
            else
            {
                xtw.WriteStartElement("InfCount"); xtw.WriteEndElement();
                xtw.WriteStartElement("InfBaseFare"); xtw.WriteEndElement();
                xtw.WriteStartElement("InfTaxFees"); xtw.WriteEndElement();
                xtw.WriteStartElement("InfMiscFees"); xtw.WriteEndElement();
            }
            xtw.WriteStartElement("TotAmount"); xtw.WriteString(totAmt.ToString()); xtw.WriteEndElement();
            xtw.WriteStartElement("AirlineCode"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["Airline Code"].ToString().Trim()); xtw.WriteEndElement();
            // The name elements receive the carrier code, because no name lookup is made here.
            xtw.WriteStartElement("AirlineName"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["Airline Code"].ToString().Trim()); xtw.WriteEndElement();

            // A non-empty second-leg carrier means one stop. These rows describe at most two legs
            // per direction.
            string departStop = "", returnStop = "";
            if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[i]["d_airline_1"].ToString()))
            {
                departStop = "1";
            }
            else
            {
                departStop = "0";
            }

            if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[i]["a_airline_1"].ToString()))
            {
                returnStop = "1";
            }
            else
            {
                returnStop = "0";
            }

            xtw.WriteStartElement("DepartStopCount"); xtw.WriteString(departStop); xtw.WriteEndElement();
            xtw.WriteStartElement("DepartAirlineCode"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_airline_0"].ToString().Trim()); xtw.WriteEndElement();
            xtw.WriteStartElement("DepartAirlineName"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_airline_0"].ToString().Trim()); xtw.WriteEndElement();
            // The date format "ddd,dd MMM yyyy" has no space after the comma, unlike the format in
            // the live itinerary file.
            xtw.WriteStartElement("DepartDepDate"); xtw.WriteString(string.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(DepartDate))); xtw.WriteEndElement();
            xtw.WriteStartElement("ReturnStopCount"); xtw.WriteString(returnStop); xtw.WriteEndElement();
            xtw.WriteStartElement("ReturnAirlineCode"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_airline_0"].ToString().Trim()); xtw.WriteEndElement();
            xtw.WriteStartElement("ReturnAirlineName"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_airline_0"].ToString().Trim()); xtw.WriteEndElement();


            // depDate2 is the first leg's arrival date and also the second leg's departure date;
            // the second leg's arrival adds d_dayCount_1 to it.
            int depDayCount = 0;
            DateTime depDate1 = Convert.ToDateTime(DepartDate);
            if (dtofflineDBfare_Itinerary.Rows[i]["d_dayCount_0"].ToString() != "")
            {
                depDayCount = int.Parse(dtofflineDBfare_Itinerary.Rows[i]["d_dayCount_0"].ToString());
            }
            DateTime depDate2 = depDate1.AddDays(depDayCount);

            if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[i]["d_airline_0"].ToString()))
            {
                xtw.WriteStartElement("DepartPaxRow");
                xtw.WriteAttributeString("Id", "0");
                xtw.WriteStartElement("DepartAirlineCode"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_airline_0"].ToString().Trim()); xtw.WriteEndElement();
                xtw.WriteStartElement("DepartAirlineName"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_airline_0"].ToString().Trim()); xtw.WriteEndElement();
                xtw.WriteStartElement("DepartDepCityName"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_origin_0"].ToString()); xtw.WriteEndElement();
                xtw.WriteStartElement("DepartDepCityCode"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_origin_0"].ToString()); xtw.WriteEndElement();
                xtw.WriteStartElement("DepartDepTime"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_departTime_0"].ToString()); xtw.WriteEndElement();
                xtw.WriteStartElement("DepartDepDate"); xtw.WriteString(string.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(depDate1))); xtw.WriteEndElement();
                xtw.WriteStartElement("DepartDepFlightno");
                xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_flightNumber_0"].ToString());
                xtw.WriteEndElement();
                xtw.WriteStartElement("DepartArrCityName"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_destination_0"].ToString()); xtw.WriteEndElement();
                xtw.WriteStartElement("DepartArrCityCode"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_destination_0"].ToString()); xtw.WriteEndElement();
                xtw.WriteStartElement("DepartArrTime"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_arrivalTime_0"].ToString()); xtw.WriteEndElement();
                xtw.WriteStartElement("DepartArrDate"); xtw.WriteString(string.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(depDate2))); xtw.WriteEndElement();

                xtw.WriteStartElement("OriginTerminal"); xtw.WriteEndElement();
                xtw.WriteStartElement("DestinationTerminal"); xtw.WriteEndElement();
                xtw.WriteStartElement("TravelTime"); xtw.WriteEndElement();
                xtw.WriteEndElement();
            }
            if ((!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[i]["d_airline_1"].ToString())))
            {
                int depDayCount1 = 0;
                if (dtofflineDBfare_Itinerary.Rows[i]["d_dayCount_1"].ToString() != "")
                {
                    depDayCount1 = int.Parse(dtofflineDBfare_Itinerary.Rows[i]["d_dayCount_1"].ToString());
                }
                DateTime depDate5 = depDate2.AddDays(depDayCount1);

                xtw.WriteStartElement("DepartPaxRow");
                xtw.WriteAttributeString("Id", "1");
                xtw.WriteStartElement("DepartAirlineCode"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_airline_1"].ToString().Trim()); xtw.WriteEndElement();
                xtw.WriteStartElement("DepartAirlineName"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_airline_1"].ToString().Trim()); xtw.WriteEndElement();
                xtw.WriteStartElement("DepartDepCityName"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_origin_1"].ToString()); xtw.WriteEndElement();
                xtw.WriteStartElement("DepartDepCityCode"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_origin_1"].ToString()); xtw.WriteEndElement();
                xtw.WriteStartElement("DepartDepTime"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_departTime_1"].ToString()); xtw.WriteEndElement();
                xtw.WriteStartElement("DepartDepDate"); xtw.WriteString(string.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(depDate2))); xtw.WriteEndElement();
                xtw.WriteStartElement("DepartDepFlightno");
                xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_flightNumber_1"].ToString());
                xtw.WriteEndElement();
                xtw.WriteStartElement("DepartArrCityName"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_destination_1"].ToString()); xtw.WriteEndElement();
                xtw.WriteStartElement("DepartArrCityCode"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_destination_1"].ToString()); xtw.WriteEndElement();
                xtw.WriteStartElement("DepartArrTime"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_arrivalTime_1"].ToString()); xtw.WriteEndElement();
                xtw.WriteStartElement("DepartArrDate"); xtw.WriteString(string.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(depDate5))); xtw.WriteEndElement();

                xtw.WriteStartElement("OriginTerminal"); xtw.WriteEndElement();
                xtw.WriteStartElement("DestinationTerminal"); xtw.WriteEndElement();
                xtw.WriteStartElement("TravelTime"); xtw.WriteEndElement();
                xtw.WriteEndElement();
            }

            // DepStopDurationColor is a fixed "1", and the duration, terminal and travel-time
            // elements stay empty because the offer rows supply no such values.
            xtw.WriteStartElement("DepStopDurationColor"); xtw.WriteString("1"); xtw.WriteEndElement();
            xtw.WriteStartElement("DepartDuration"); xtw.WriteEndElement();
            // Return legs depend on the offer row's jType column rather than on the journey type
            // passed to GetAirlineResponse. returndate must parse whenever that column is "R".
            if (dtofflineDBfare_Itinerary.Rows[i]["jType"].ToString().Equals("R"))
            {
                int retDayCount = 0;
                DateTime retDate = Convert.ToDateTime(returndate);
                if (dtofflineDBfare_Itinerary.Rows[i]["a_dayCount_0"].ToString() != "")
                {
                    retDayCount = int.Parse(dtofflineDBfare_Itinerary.Rows[i]["a_dayCount_0"].ToString());
                }
                // The first return leg's arrival adds a_dayCount_0 to returndate, and the second
                // leg departs on that date.
                DateTime retDate1 = retDate.AddDays(retDayCount);
                if ((!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[i]["a_airline_0"].ToString())))
                {
                    xtw.WriteStartElement("ReturnPaxRow");
                    xtw.WriteAttributeString("Id", "0");
                    xtw.WriteStartElement("ReturnAirlineCode"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_airline_0"].ToString().Trim()); xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnAirlineName"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_airline_0"].ToString().Trim()); xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnDepCityName"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_origin_0"].ToString()); xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnDepCityCode"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_origin_0"].ToString()); xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnDepTime"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_departTime_0"].ToString()); xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnDepDate"); xtw.WriteString(string.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(retDate))); xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnDepFlightno");
                    xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_flightNumber_0"].ToString());
                    xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnArrCityName"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_destination_0"].ToString()); xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnArrCityCode"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_destination_0"].ToString()); xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnArrTime"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_arrivalTime_0"].ToString()); xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnArrDate"); xtw.WriteString(string.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(retDate1))); xtw.WriteEndElement();

                    xtw.WriteStartElement("OriginTerminal"); xtw.WriteEndElement();
                    xtw.WriteStartElement("DestinationTerminal"); xtw.WriteEndElement();
                    xtw.WriteStartElement("TravelTime"); xtw.WriteEndElement();
                    xtw.WriteEndElement();
                }
                if ((!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[i]["a_airline_1"].ToString())))
                {
                    int retDayCount1 = 0;

                    if (dtofflineDBfare_Itinerary.Rows[i]["a_dayCount_1"].ToString() != "")
                    {
                        retDayCount1 = int.Parse(dtofflineDBfare_Itinerary.Rows[i]["a_dayCount_1"].ToString());
                    }
                    DateTime retDate1_1 = retDate1.AddDays(retDayCount1);

                    xtw.WriteStartElement("ReturnPaxRow");
                    xtw.WriteAttributeString("Id", "1");
                    xtw.WriteStartElement("ReturnAirlineCode"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_airline_1"].ToString().Trim()); xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnAirlineName"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_airline_1"].ToString().Trim()); xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnDepCityName"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_origin_1"].ToString()); xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnDepCityCode"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_origin_1"].ToString()); xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnDepTime"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_departTime_1"].ToString()); xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnDepDate"); xtw.WriteString(string.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(retDate1))); xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnDepFlightno");
                    xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_flightNumber_1"].ToString());
                    xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnArrCityName"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_destination_1"].ToString()); xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnArrCityCode"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_destination_1"].ToString()); xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnArrTime"); xtw.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_arrivalTime_1"].ToString()); xtw.WriteEndElement();
                    xtw.WriteStartElement("ReturnArrDate"); xtw.WriteString(string.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(retDate1_1))); xtw.WriteEndElement();

                    xtw.WriteStartElement("OriginTerminal"); xtw.WriteEndElement();
                    xtw.WriteStartElement("DestinationTerminal"); xtw.WriteEndElement();
                    xtw.WriteStartElement("TravelTime"); xtw.WriteEndElement();
                    xtw.WriteEndElement();
                }
            }
            // The closing elements follow the live itinerary layout, with empty session, index and
            // fare-type values.
            xtw.WriteStartElement("ReturnDuration"); xtw.WriteEndElement();
            xtw.WriteStartElement("MiscDetails");
            xtw.WriteStartElement("SessionID"); xtw.WriteEndElement();
            xtw.WriteStartElement("AirlineIndex"); xtw.WriteEndElement();
            xtw.WriteStartElement("FareType"); xtw.WriteEndElement();
            xtw.WriteEndElement();
            xtw.WriteStartElement("FareType"); xtw.WriteEndElement();
            xtw.WriteEndElement();
        }
        xtw.WriteEndElement();
        xtw.WriteEndDocument();
        xtw.Close();
    }
    public string GetTypeList(string prefixText)
    {
        // Finds a destination type for a code or a name fragment. It loads the file named after
        // the first letter; for example, "abc" loads /xmlfiles/Destination/A.xml under the
        // application root. It then collects the types of entries whose code starts with the text
        // and of entries whose name contains it. With no match it returns the DestinationStr of an
        // entry whose code starts with "NORESULT". If that is missing too, FirstOrDefault gives
        // null and ToString throws.
        string origDest = prefixText.Substring(0, 1).Trim().ToUpper();
        XElement doc = XElement.Load(HttpContext.Current.Server.MapPath("/xmlfiles/Destination/" + origDest + ".xml"));

        IEnumerable<string> autoType = doc.Elements("Destination")
                                .Where(x => x.Element("code").Value.ToUpper().StartsWith(prefixText.ToUpper()))
                                .Select(x => x.Element("type").Value);
        IEnumerable<string> autoType1 = doc.Elements("Destination")
                               .Where(x => x.Element("DestinationName").Value.ToUpper().Contains(prefixText.ToUpper()))
                               .Select(x => x.Element("type").Value);

        // Concat puts code matches ahead of name matches, so FirstOrDefault prefers a code match.
        IEnumerable<string> autofinal = autoType.Concat(autoType1);

        if (!autofinal.Any())
        {
            prefixText = "NORESULT";
            autofinal = doc.Elements("Destination")
                           .Where(noRes => noRes.Element("code").Value.ToUpper().StartsWith(prefixText.ToUpper()))
                           .Select(noRes => noRes.Element("DestinationStr").Value);
        }
        return autofinal.FirstOrDefault().ToString();
    }

}
