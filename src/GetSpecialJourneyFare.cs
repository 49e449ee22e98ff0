/*
 * Prices special-journey itineraries by comparing Travelport low-fare search results with offline
 * database fares, and produces two outputs: an indented MasterAirDetails XML file on disk and an
 * XML fragment string returned to the caller. GetSpecialJourneyFareDetail drives the whole flow.
 * It loads offline fares, which are cached in the HTTP session, reads special-journey settings,
 * then sends a search or reuses a saved response file, and walks each AirPricingSolution. For each
 * solution, BindFlightDetails, BindSegmentRefDetails and BindFareInfoRule fill shared DataTable
 * fields in that order, and the main loop reads them. Itineraries over a price threshold are
 * appended to momondoMasterXmlStr by createMomondoMasterXml or createJetRadarMasterXml.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Configuration;
using System.Data.SqlClient;
using System.Data;
using System.Diagnostics;
using Travelport.UniversalApi.Connection.CSharp;
using System.Collections;
using Core.Common;



/// <summary>
/// Keeps every intermediate table, cache and result string as an instance field, so one instance
/// carries state from call to call. The airline and airport name caches, the special-journey
/// settings and momondoMasterXmlStr all persist. A second call on the same object therefore appends
/// to the returned fragment instead of starting from an empty one.
/// </summary>
public class GetSpecialJourneyFare
{
    #region Declaration
    /// <summary>
    /// Suffix used in the names of the response file and the MasterAirDetails file, for example
    /// _Res_Z.xml and MasterAirDetails_TPZ.xml. It is set to "Z" again before the offline lookup
    /// and passed there as jType.
    /// </summary>
    string jTypeStr = "Z";
    /// <summary>
    /// Offline fares for the current search, filled by checkOfflineFare or taken from the session
    /// key dtofflineDBSpecialfare. The main loop matches each GDS itinerary against these rows by
    /// airline, via point, booking class and passenger count.
    /// </summary>
    DataTable dtofflineDBfare = new DataTable();
    /// <summary>
    /// Its Uri is assigned from the tpUrl app setting just before the request is sent. If that
    /// setting is missing, new Uri throws and the error ends in the outer catch of
    /// GetSpecialJourneyFareDetail.
    /// </summary>
    Connection tpConnection = new Connection();
    string tpUri = ConfigurationManager.AppSettings["tpUrl"];
    /// <summary>
    /// Provider code built into the request and response file names, for example
    /// 01_1P_LowFareSearchReq_RW_Rq.xml.
    /// </summary>
    string gdsProvider = "1P";
    string targetBranch = "YOUR_TARGET_BRANCH";
    ExceptionHandler exceptionHandler = new ExceptionHandler();
    OfflineMaster offlineMaster = new OfflineMaster();
    OfflineMasterHelper offlineMasterHelper = new OfflineMasterHelper();

    /// <summary>
    /// dataset receives the whole low-fare response through ReadXml, and the dt fields below hold
    /// its tables by element name. The columns ending in _Id that link these tables
    /// (AirPricingSolution_Id, AirPricingInfo_Id, Journey_Id, AirSegment_Id) are the relation keys
    /// that ReadXml creates for nested elements.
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

    /// <summary>
    /// Per-solution working tables. BindFlightDetails and its helpers rebuild them for one
    /// AirPricingSolution at a time, and the main loop reads them before the next solution replaces
    /// them.
    /// </summary>
    DataTable dtNewJouney = new DataTable();
    DataTable dtNewAirSegmentRef = new DataTable();
    DataTable dtNewAirSeg = new DataTable();
    /// <summary>
    /// Outbound segments (Group 0) of the current solution, sorted by departure time.
    /// BindSegmentRefDetails adds the BookingCode and terminal columns.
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
    DataTable dtPassengerType = new DataTable();

    DataTable dtGDSReturnData = new DataTable();
    /// <summary>
    /// FlightDetails rows for the outbound segments, appended in dtDepartFlight order, with
    /// FlightNumber and Carrier copied in. The main loop reads it with the same index j as
    /// dtDepartFlight, so it must hold at least as many rows.
    /// </summary>
    DataTable dtDepartFlight_Segment = new DataTable();

    Markup_Function markup_function = new Markup_Function();
    CommonFunction commonFunction = new CommonFunction();

    /// <summary>
    /// Name caches keyed by airline or airport code. airlineCodeStr and airportCodeStr are
    /// comma-joined lists of the codes already added, checked with Contains before each lookup, so
    /// CommonFunction is asked once per code for the life of the instance.
    /// </summary>
    Hashtable htAirLineName = new Hashtable();
    Hashtable htAirportName = new Hashtable();
    string airlineCodeStr = "";
    string airportCodeStr = "";
    /// <summary>
    /// Gates the call to BindFareInfoRule. BindSegmentRefDetails sets it to true on every run, so
    /// fare rule data is rebuilt for each solution.
    /// </summary>
    bool isFareVisible = true;
    Encrypt encrypt = new Encrypt();

    #endregion Declaration

    #region Parameters
    private string departCode;
    private string arrivalCode;
    private string departDate;
    private string cabinClass;
    private string adtCount;
    private string chdCount;
    private string infCount;

    private string cabinCodeStr;
    private decimal adtMarkup;
    private decimal chdMarkup;
    private decimal infMarkup;
    private decimal totalMarkup;
    private int depTravelTime;

    private int totalPax;


    /// <summary>
    /// momondoMasterXmlStr collects the flight or variant fragments of every qualifying itinerary.
    /// momondoFinalMaster is copied from it after the file is closed and is the value
    /// GetSpecialJourneyFareDetail returns.
    /// </summary>
    private string momondoFinalMaster;
    private string indexIdStr;
    private string landingUrl;
    private string landingUrlStr;
    private string landingWebsiteId;
    private string encryptUrlStr;
    private string userHitStr;
    private string cabinClassStr;
    private string cabinClassCode;
    private string feeStr;
    private string currencyCode;
    private string momondoMasterXmlStr;

    /// <summary>
    /// Copied from the first matching special-journey row in GetSepcialJourneyDetail. On a new
    /// instance they stay null until a match is found. That leaves the 30-day default return and
    /// the requested cabins in effect.
    /// </summary>
    private string SplReturnDays;
    private string SplInboundCabinCode;
    private string SplOutboundCabinCode;
    #endregion Parameters

    /// <summary>
    /// Returns the accumulated feed fragment for one search. Passenger counts arrive as strings and
    /// are parsed with int.Parse in several places, so a count that is not a number throws into the
    /// outer catch. Provider "JR" switches both the segment format and the builder used for the
    /// feed. On any exception the writer is closed and the stack trace is logged. The method then
    /// returns whatever momondoFinalMaster holds, which can be null.
    /// </summary>
    public string GetSpecialJourneyFareDetail(string DepartCode, string ArrivalCode, string DepartDate, string cabinCode,
                                              string adtcount, string chdcount, string infcount, string marketingMediaTPMasterXml,
                                              string journeyType, string xmlpath, string AccountNo, string userHit, string Provider = null)
    {
        // Declared outside the try so that the catch can close the file if writing stops partway.
        XmlTextWriter textWritter = null;
        try
        {
            // Infants are left out of totalPax, so the PaxCondition filter later compares offline
            // rows against adults plus children only. With 2 adults, 1 child and 1 infant,
            // totalPax is 3.
            totalPax = int.Parse(adtcount) + int.Parse(chdcount);
            string cabinClassCode = "";
            // cabinCodeStr keeps the raw code, such as "BIZ", for the feed's class element.
            // Meanwhile cabinCode is turned into a cabin name and cabinClassCode into a one-letter
            // class.
            cabinCodeStr = cabinCode;
            if (cabinCode == "BIZ")
            {
                cabinClassCode = "J";
                cabinCode = "Business";
            }
            else if (cabinCode == "ECO")
            {
                cabinClassCode = "Y";
                cabinCode = "Economy";
            }
            else if (cabinCode == "FST")
            {
                cabinClassCode = "F";
                cabinCode = "First";
            }
            else if (cabinCode == "FLX")
            {
                cabinClassCode = "P";
                cabinCode = "PremiumEconomy";
            }

            cabinClassStr = cabinCode;
            // A code that matches none of the four branches leaves cabinClassCode empty, so the
            // code itself becomes the class. For example, "J" passed in stays "J" for both the
            // markup lookup and the special-journey match.
            cabinClassCode = string.IsNullOrEmpty(cabinClassCode) ? cabinCode : cabinClassCode;
            userHitStr = userHit;
            landingUrl = ConfigurationManager.AppSettings["landingUrl"].ToString();
            // landingWebsiteId is the first pair of the query string that the two feed builders
            // encrypt into each landing URL.
            landingWebsiteId = "websiteId=" + AccountNo;
            currencyCode = ConfigurationManager.AppSettings["currencyCode"].ToString();
            // Offline fares go into the session only when the query returned rows, so an empty
            // result is queried again on the next call. A table already in the session is used as
            // it is for later calls in that session.
            if (System.Web.HttpContext.Current.Session["dtofflineDBSpecialfare"] == null)
            {
                // checkOfflineFare reads these fields instead of taking parameters, so they must
                // be set before it is called.
                departCode = DepartCode;
                arrivalCode = ArrivalCode;
                departDate = DepartDate;
                cabinClass = string.IsNullOrEmpty(cabinClassCode) ? cabinCode : cabinClassCode;
                adtCount = adtcount;
                chdCount = chdcount;
                infCount = infcount;
                jTypeStr = "Z";
                checkOfflineFare(AccountNo);
            }
            else
            {
                dtofflineDBfare = System.Web.HttpContext.Current.Session["dtofflineDBSpecialfare"] as System.Data.DataTable;
            }

            // Without offline fares, no search is sent, no file is written, and momondoFinalMaster
            // is returned unchanged.
            if (dtofflineDBfare != null && dtofflineDBfare.Rows.Count > 0)
            {
                // The distinct airline codes of the offline fares limit the GDS search to those
                // carriers. They are also checked against the AirlineCode of the special-journey
                // row.
                List<string> airlineCodeList = dtofflineDBfare.AsEnumerable()
                .Select(u => u.Field<string>("Airline Code")).Distinct().ToList();
                // Must run before the search so that SplReturnDays and the Spl cabin codes can
                // shape the request. It receives the one-letter class, which it matches against
                // OutboundCabinCode.
                GetSepcialJourneyDetail(AccountNo, DepartCode, ArrivalCode, airlineCodeList, cabinClassCode);

                // The saved response file works as a cache. When it already exists in xmlpath, no
                // request is sent and the earlier response is parsed again.
                if (!System.IO.File.Exists(xmlpath + "/01_" + gdsProvider + "_LowFareSearchReq_RW_Res_" + jTypeStr + ".xml"))
                {
                    string arrivalDate = "";
                    string retCabinCode = "";
                    // The return date is DepartDate plus SplReturnDays, or plus 30 days when no
                    // special row set it. With SplReturnDays "14" it is 14 days after DepartDate,
                    // formatted as yyyy-MM-dd. A value that is not a number makes int.Parse throw
                    // into the outer catch.
                    if (string.IsNullOrEmpty(SplReturnDays))
                    {
                        arrivalDate = DateTime.Parse(DepartDate).AddDays(30).ToString("yyyy-MM-dd");
                    }
                    else
                    {
                        arrivalDate = DateTime.Parse(DepartDate).AddDays(int.Parse(SplReturnDays)).ToString("yyyy-MM-dd");
                    }

                    // An OutboundCabinCode of J, Y, F or P replaces the cabin name for the
                    // outbound leg. An empty value, or any other value, keeps the name chosen from
                    // the requested cabin.
                    if (string.IsNullOrEmpty(SplOutboundCabinCode))
                    {
                    }
                    else if (SplOutboundCabinCode == "J")
                    {
                        cabinCode = "Business";
                    }
                    else if (SplOutboundCabinCode == "Y")
                    {
                        cabinCode = "Economy";
                    }
                    else if (SplOutboundCabinCode == "F")
                    {
                        cabinCode = "First";
                    }
                    else if (SplOutboundCabinCode == "P")
                    {
                        cabinCode = "PremiumEconomy";
                    }


                    retCabinCode = "";
                    // The inbound cabin defaults to the outbound one. With OutboundCabinCode J and
                    // no InboundCabinCode, Business is searched both ways; InboundCabinCode Y
                    // would search the return in Economy.
                    if (string.IsNullOrEmpty(SplInboundCabinCode))
                    {
                        retCabinCode = cabinCode;
                    }
                    else if (SplInboundCabinCode == "J")
                    {
                        retCabinCode = "Business";
                    }
                    else if (SplInboundCabinCode == "Y")
                    {
                        retCabinCode = "Economy";
                    }
                    else if (SplInboundCabinCode == "F")
                    {
                        retCabinCode = "First";
                    }
                    else if (SplInboundCabinCode == "P")
                    {
                        retCabinCode = "PremiumEconomy";
                    }

                    TravelPortCompressResult tpCompressResult = new TravelPortCompressResult();
                    tpConnection.Uri = new Uri(tpUri);
                    // Asks for a round trip ("R") limited to the offline airline list. The request
                    // is then read from 01_1P_LowFareSearchReq_RW_Rq.xml in xmlpath, so that file
                    // must exist once this call returns, or Doc.Load throws.
                    tpCompressResult.SearchLowFareSearch(DepartDate, arrivalDate, DepartCode, ArrivalCode, cabinCode,
                    int.Parse(adtcount), int.Parse(chdcount), int.Parse(infcount),
                    "R", xmlpath, "", "", airlineCodeList, null, "", null, true, AccountNo, null, retCabinCode, null);

                    XmlDocument Doc = new XmlDocument();
                    Doc.Load(xmlpath + "/01_" + gdsProvider + "_LowFareSearchReq_RW_Rq.xml");
                    XmlDocument successDoc = tpConnection.SendRequest(Doc);
                    // The response is saved only when SendRequest returns a document. Otherwise
                    // the ReadXml below finds no file and throws into the outer catch.
                    if (!object.Equals(successDoc, null)) successDoc.Save(xmlpath.ToString() + "/01_" + gdsProvider + "_LowFareSearchReq_RW_Res_" + jTypeStr + ".xml");
                }

                dataset = new DataSet();
                // ReadXml flattens the response into tables named after its elements. Every table
                // read below must be present in the response for the loop that uses it to work.
                dataset.ReadXml(xmlpath + "/01_" + gdsProvider + "_LowFareSearchReq_RW_Res_" + jTypeStr + ".xml");

                if (!object.Equals(dataset, null))
                {
                    // Clears any markup details stored in the session before this search's markup
                    // calls run.
                    System.Web.HttpContext.Current.Session["dtMarkupDetails"] = null;
                    dtAirPricingSolution = dataset.Tables["AirPricingSolution"];
                    dtJourney = dataset.Tables["Journey"];
                    dtFareInfo = dataset.Tables["FareInfo"];
                    dtAirSegment = dataset.Tables["AirSegment"];
                    dtFlightDetails = dataset.Tables["FlightDetails"];
                    dtFlightDetailsRef = dataset.Tables["FlightDetailsRef"];
                    dtFareRuleKey = dataset.Tables["FareRuleKey"];
                    dtBookingCodeInfo = dataset.Tables["CodeshareInfo"];
                    dtPassengerType = dataset.Tables["PassengerType"];
                    dtBookingInfo = dataset.Tables["BookingInfo"];
                    dtAirSegmentRef = dataset.Tables["AirSegmentRef"];
                    dtAirPriceInfo = dataset.Tables["AirPricingInfo"];
                    dtFareInfoRef = dataset.Tables["FareInfoRef"];
                    dtConnection = dataset.Tables["Connection"];

                    // The clone has the same columns but no rows, which is what allows the three
                    // price columns to be retyped as decimal before the cleaned rows are imported.
                    dtPricingSolutionClone = dtAirPricingSolution.Clone();

                    dtPricingSolutionClone.Columns["TotalPrice"].DataType = typeof(decimal);
                    dtPricingSolutionClone.Columns["BasePrice"].DataType = typeof(decimal);
                    dtPricingSolutionClone.Columns["Taxes"].DataType = typeof(decimal);

                    foreach (DataRow dr1 in dtAirPricingSolution.Rows)
                    {
                        // Drops the first three characters of each price, so "USD250.00" becomes
                        // "250.00" and can go into the decimal column. A string shorter than three
                        // characters makes Remove throw.
                        string TotalPrice = dr1["TotalPrice"].ToString().Remove(0, 3);
                        string BasePrice = dr1["BasePrice"].ToString().Remove(0, 3);
                        string Taxes = dr1["Taxes"].ToString().Remove(0, 3);
                        dr1["TotalPrice"] = TotalPrice;
                        dr1["BasePrice"] = BasePrice;
                        dr1["Taxes"] = Taxes;
                        dtPricingSolutionClone.ImportRow(dr1);
                    }
                    // Copies the retyped rows into a new table. No sort is set, so solutions keep
                    // the order of the response, and each row index i later becomes the dbso_
                    // index.
                    dtAirPricingSolution = dtPricingSolutionClone.DefaultView.ToTable();

                    // Overwrites MasterAirDetails_TPZ.xml in xmlpath on every run that reaches
                    // this point. The null encoding makes XmlTextWriter write UTF-8.
                    textWritter = new XmlTextWriter(xmlpath + "/MasterAirDetails_TP" + jTypeStr + ".xml", null);
                    textWritter.Formatting = Formatting.Indented;
                    textWritter.WriteStartDocument();
                    textWritter.WriteStartElement("MasterDetails");
                    // Each pricing solution becomes at most one ItineraryDetails element. Nothing
                    // is written when no offline fare matches its first carrier. Otherwise the
                    // cheaper of the marked-up GDS total and the offline total is written, and a
                    // tie goes to the offline fare.
                    for (int i = 0; i < dtAirPricingSolution.Rows.Count; i++)
                    {
                        decimal adtTotalFare = 0, chdTotalFare = 0, infTotalFare = 0;
                        decimal adtBaseFare = 0, chdBaseFare = 0, infBaseFare = 0;
                        decimal adtTotalFareWithMarkup = 0;
                        string airlineCode = "";
                        string indexId = "";
                        decimal totalAmt = 0;

                        string AirPriceSolId = dtAirPricingSolution.Rows[i]["AirPricingSolution_Id"].ToString();
                        // Fills dtDepartFlight, dtNewAirPrice, dtNewFareRuleKeyInfo and
                        // dtDepartFlight_Segment for this solution. The reads below take Rows[0]
                        // without a check, so they need at least one outbound segment.
                        BindFlightDetails(AirPriceSolId);

                        // The first outbound segment's carrier and booking class drive both the
                        // markup lookup and the offline match. A connecting itinerary is therefore
                        // matched on its first carrier only.
                        string depAirlineCode = dtDepartFlight.Rows[0]["Carrier"].ToString();
                        string bookingCode = dtDepartFlight.Rows[0]["BookingCode"].ToString();
                        string validityDate = null;

                        // ToTable(true, ...) keeps only these four columns and removes duplicate
                        // rows. Row 0 of the result supplies the fare type for the markup call and
                        // the fare rule fields written later, so at least one row must exist.
                        dtNewFareRuleKeyInfo = dtNewFareRuleKeyInfo.DefaultView.ToTable(true, "FareRuleKey_Text", "FareInfoRef", "FareType", "FareBasis");
                        // Each passenger fare is base price plus taxes, with the three-character
                        // prefix removed. A row that fails to parse is skipped by the empty catch,
                        // and that passenger type keeps 0. A row whose PassengerType lookup failed
                        // matches none of ADT, CNN or INF.
                        for (int ap = 0; ap < dtNewAirPrice.Rows.Count; ap++)
                        {
                            try
                            {
                                string passengerType = dtNewAirPrice.Rows[ap]["PassengerType"].ToString();
                                decimal basePrice = decimal.Parse(dtNewAirPrice.Rows[ap]["BasePrice"].ToString().Remove(0, 3));
                                decimal taxes = decimal.Parse(dtNewAirPrice.Rows[ap]["Taxes"].ToString().Remove(0, 3));
                                if (passengerType == "ADT")
                                {
                                    adtTotalFare = basePrice + taxes;
                                }
                                else if (passengerType == "CNN")
                                {
                                    chdTotalFare = basePrice + taxes;
                                }
                                else if (passengerType == "INF")
                                {
                                    infTotalFare = basePrice + taxes;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // Declared inside the loop, so they start at 0 for every solution.
                        // returnHour stays 0 because only the outbound leg is timed.
                        decimal depHour = 0, returnHour = 0, depFinalHour = 0, depMinute, returnFinalMinute = 0;
                        decimal depTotalHour;
                        depTravelTime = 0;

                        // FlightTime values are minutes, summed over all outbound segments and
                        // then split into hours and minutes. For example, 135 minutes is 2.25
                        // hours: truncated to 2, and the remainder 0.25 × 60 gives 15. depHour
                        // therefore becomes 2.15, not the decimal 2.25.
                        for (int k = 0; k < dtDepartFlight.Rows.Count; k++)
                        {
                            depTravelTime = depTravelTime + int.Parse(dtDepartFlight.Rows[k]["FlightTime"].ToString());
                        }

                        if (depTravelTime > 0)
                        {
                            double dt = ((double)depTravelTime / 60);

                            depFinalHour = decimal.Parse(Math.Truncate(dt).ToString());
                            returnFinalMinute = (Math.Round((decimal.Parse(dt.ToString()) - depFinalHour) * 60));
                        }
                        // Reset so that the segment loop further down can add the same minutes
                        // again for the DepartDuration text.
                        depTravelTime = 0;
                        // Minutes are padded to two digits, so 2 hours 5 minutes gives 2.05 rather
                        // than 2.5.
                        depHour = Convert.ToDecimal(depFinalHour.ToString() + "." + returnFinalMinute.ToString("00"));

                        // Stop count is the number of segments minus one, so three outbound
                        // segments give 2. This value is matched against the first part of an
                        // offline row's ViaPoint.
                        int departStopOverCount = dtDepartFlight.Rows.Count - 1;
                        int returnStopOverCount = dtReturnFlight.Rows.Count - 1;

                        // Returns a total, kept in totalMarkup, and sets adtMarkup, chdMarkup and
                        // infMarkup by ref. Only the per-passenger values are used below. The fare
                        // type argument comes from row 0 of dtNewFareRuleKeyInfo.
                        totalMarkup = markup_function.getTotalMarkupWithMarkupType(DepartCode, ArrivalCode, depAirlineCode, cabinClassCode, int.Parse(adtcount), int.Parse(chdcount), int.Parse(infcount),
                            DepartDate, "", depHour, returnHour, ref adtMarkup, ref chdMarkup, ref infMarkup, AccountNo, dtNewFareRuleKeyInfo.Rows[0]["fareType"].ToString(), null,
                            adtTotalFare, chdTotalFare, infTotalFare, departStopOverCount, returnStopOverCount, bookingCode, validityDate, "Z", null, null);

                        // Holds markup only: each passenger type's markup times its count. Markups
                        // of 10, 5 and 2 with 2 adults, 1 child and 1 infant give 20 + 5 + 2 = 27.
                        // Children and infants are added only when their count string is not "0".
                        adtTotalFareWithMarkup = adtMarkup * int.Parse(adtcount);
                        if (chdcount != "0") adtTotalFareWithMarkup = adtTotalFareWithMarkup + (chdMarkup * int.Parse(chdcount));
                        if (infcount != "0") adtTotalFareWithMarkup = adtTotalFareWithMarkup + (infMarkup * int.Parse(infcount));

                        // markupAmt and totEachAmount start out equal: the GDS TotalPrice plus the
                        // markup for all passengers, for example 500.00 + 27 = 527.00. markupAmt
                        // is replaced by the offline total if the offline fare wins.
                        string markupAmt = (decimal.Parse(dtAirPricingSolution.Rows[i]["TotalPrice"].ToString()) + adtTotalFareWithMarkup).ToString();
                        string totEachAmount = (decimal.Parse(dtAirPricingSolution.Rows[i]["TotalPrice"].ToString()) + adtTotalFareWithMarkup).ToString();

                        // An offline row matches when its Airline Code equals the first carrier.
                        // Its ViaPoint must be blank, or its part before '/' must equal the stop
                        // count. Its BookingClass must be empty or contain the booking code,
                        // tested as a substring, so "YBM" contains "B". PaxCondition compares
                        // PaxCount with totalPax: "=" needs equality, ">=" needs totalPax to be at
                        // least PaxCount, and "<=" needs it to be at most PaxCount. Any other
                        // non-empty value rejects the row, and an empty one accepts it.
                        EnumerableRowCollection<DataRow> query = from myRow in dtofflineDBfare.AsEnumerable()
                                                                 where myRow.Field<string>("Airline Code") == depAirlineCode &&
                                                                 (myRow.Field<string>("ViaPoint").Trim() == "" || myRow.Field<string>("ViaPoint").Split('/').First() == departStopOverCount.ToString())
                                                                 && (string.IsNullOrEmpty(myRow.Field<string>("BookingClass")) || myRow.Field<string>("BookingClass").Contains(bookingCode))
                                                                 && (!string.IsNullOrEmpty(myRow.Field<string>("PaxCondition")) ?
                                                                 myRow.Field<string>("PaxCondition").Trim() == "="
                                                                ? myRow.Field<int>("PaxCount") == totalPax
                                                                : (myRow.Field<string>("PaxCondition").Trim() == ">="
                                                                ? myRow.Field<int>("PaxCount") <= totalPax
                                                                : myRow.Field<string>("PaxCondition").Trim() == "<="
                                                                ? myRow.Field<int>("PaxCount") >= totalPax : false) : true)
                                                                select myRow;

                        // Sorted by the offline TotalPrice column in ascending order, so the first
                        // row is the cheapest match. Field<decimal> requires that column to be
                        // typed decimal.
                        var offlineQuery = query.OrderBy(myRow => myRow.Field<decimal>("TotalPrice"));

                        if (offlineQuery.Any())
                        {
                            DataRow firstDataRow = offlineQuery.FirstOrDefault();
                            bool isInvalid = false;
                            // Offline per-passenger fares are read by position (columns 5, 6 and
                            // 7), so the column order of the table from GetOfflineDBfare matters.
                            // With 100 for adults and 80 for children, 2 adults and 1 child give
                            // totalAmt 280. Child and infant fares are read only when their count
                            // is not "0".
                            adtBaseFare = decimal.Parse(firstDataRow[5].ToString());
                            totalAmt = adtBaseFare * int.Parse(adtcount);
                            if (!chdcount.Equals("0"))
                            {
                                chdBaseFare = decimal.Parse(firstDataRow[6].ToString());
                                totalAmt = totalAmt + (chdBaseFare * int.Parse(chdcount));
                            }
                            if (!infcount.Equals("0"))
                            {
                                infBaseFare = decimal.Parse(firstDataRow[7].ToString());
                                totalAmt = totalAmt + (infBaseFare * int.Parse(infcount));
                            }
                            // This index goes both into the element and into the encrypted landing
                            // URL of the feed entry, so the file and the feed share the same dbso_
                            // number.
                            indexId = "dbso_" + i.ToString();

                            textWritter.WriteStartElement("ItineraryDetails");
                            textWritter.WriteAttributeString("index", indexId);
                            // isInvalid is true when the marked-up GDS total is below the offline
                            // total, and then the GDS breakdown is written. An equal or higher GDS
                            // total writes the offline fares instead. For example, GDS 527 against
                            // offline 280 takes the offline branch.
                            if (decimal.Parse(totEachAmount) < totalAmt)
                            {
                                isInvalid = true;
                            }
                            if (isInvalid)
                            {
                                // This branch reads dtNewAirPrice rows by position: adult at 0,
                                // child at 1, and infant at 2, or at 1 when no children travel. It
                                // relies on the pricing infos arriving in that order. Markup is
                                // written in the MiscFees elements.
                                textWritter.WriteStartElement("AdtCount");
                                textWritter.WriteString(adtcount);
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("AdtBaseFare");
                                textWritter.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3));
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("RowAdtBaseFare");
                                textWritter.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3));
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("AdtTaxFees");
                                textWritter.WriteString(dtNewAirPrice.Rows[0]["Taxes"].ToString().Remove(0, 3));
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("AdtMiscFees");
                                textWritter.WriteString(adtMarkup.ToString());
                                textWritter.WriteEndElement();
                                if (chdcount != "0")
                                {
                                    textWritter.WriteStartElement("ChdCount");
                                    textWritter.WriteString(chdcount);
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("ChdBaseFare");
                                    textWritter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3));
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("RowChdBaseFare");
                                    textWritter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3));
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("ChdTaxFees");
                                    textWritter.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3));
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("ChdMiscFees");
                                    textWritter.WriteString(chdMarkup.ToString());
                                    textWritter.WriteEndElement();
                                }
                                else
                                {
                                    // Empty placeholder elements give every ItineraryDetails the
                                    // same child elements, whether or not children or infants
                                    // travel.
                                    textWritter.WriteStartElement("ChdCount");
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("ChdBaseFare");
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("ChdTaxFees");
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("ChdMiscFees");
                                    textWritter.WriteEndElement();
                                }
                                if (infcount != "0")
                                {
                                    textWritter.WriteStartElement("InfCount");
                                    textWritter.WriteString(infcount);
                                    textWritter.WriteEndElement();
                                    if (chdcount != "0")
                                    {
                                        textWritter.WriteStartElement("InfBaseFare");
                                        textWritter.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3));
                                        textWritter.WriteEndElement();
                                        textWritter.WriteStartElement("RowInfBaseFare");
                                        textWritter.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3));
                                        textWritter.WriteEndElement();
                                        textWritter.WriteStartElement("InfTaxFees");
                                        textWritter.WriteString(dtNewAirPrice.Rows[2]["Taxes"].ToString().Remove(0, 3));
                                        textWritter.WriteEndElement();
                                    }
                                    else
                                    {
                                        textWritter.WriteStartElement("InfBaseFare");
                                        textWritter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3));
                                        textWritter.WriteEndElement();
                                        textWritter.WriteStartElement("RowInfBaseFare");
                                        textWritter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3));
                                        textWritter.WriteEndElement();
                                        textWritter.WriteStartElement("InfTaxFees");
                                        textWritter.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3));
                                        textWritter.WriteEndElement();
                                    }
                                    textWritter.WriteStartElement("InfMiscFees");
                                    textWritter.WriteString(infMarkup.ToString());
                                    textWritter.WriteEndElement();
                                }
                                else
                                {
                                    textWritter.WriteStartElement("InfCount");
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("InfBaseFare");
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("InfTaxFees");
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("InfMiscFees");
                                    textWritter.WriteEndElement();
                                }
                                // TotAmount and TotAmountMarkup carry the marked-up price,
                                // RowTotAmount carries the bare GDS price, and markupAmt carries
                                // their difference, which is 27 in the earlier example.
                                textWritter.WriteStartElement("TotAmount");
                                textWritter.WriteString(totEachAmount);
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("RowTotAmount");
                                textWritter.WriteString(dtAirPricingSolution.Rows[i]["TotalPrice"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("TotAmountMarkup");
                                textWritter.WriteString(totEachAmount);
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("markupAmt");
                                textWritter.WriteString((decimal.Parse(totEachAmount) - decimal.Parse(dtAirPricingSolution.Rows[i]["TotalPrice"].ToString())).ToString());
                                textWritter.WriteEndElement();
                            }
                            else
                            {
                                // The offline branch writes the offline per-passenger fares as
                                // base fares, with taxes and misc fees fixed at 0.00. It
                                // recomputes the same totalAmt as above from the counts.
                                textWritter.WriteStartElement("AdtCount");
                                textWritter.WriteString(adtcount);
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("AdtBaseFare");
                                textWritter.WriteString(adtBaseFare.ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("RowAdtBaseFare");
                                textWritter.WriteString(adtBaseFare.ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("AdtTaxFees");
                                textWritter.WriteString("0.00");
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("AdtMiscFees");
                                textWritter.WriteString("0.00");
                                textWritter.WriteEndElement();
                                totalAmt = adtBaseFare * int.Parse(adtcount);
                                if (!chdcount.Equals("0"))
                                {
                                    textWritter.WriteStartElement("ChdCount");
                                    textWritter.WriteString(chdcount);
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("ChdBaseFare");
                                    textWritter.WriteString(chdBaseFare.ToString());
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("RowChdBaseFare");
                                    textWritter.WriteString(chdBaseFare.ToString());
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("ChdTaxFees");
                                    textWritter.WriteString("0.00");
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("ChdMiscFees");
                                    textWritter.WriteString("0.00");
                                    textWritter.WriteEndElement();
                                    totalAmt = totalAmt + (chdBaseFare * int.Parse(chdcount));
                                }
                                else
                                {
                                    textWritter.WriteStartElement("ChdCount");
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("ChdBaseFare");
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("ChdTaxFees");
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("ChdMiscFees");
                                    textWritter.WriteEndElement();
                                }
                                if (infcount != "0")
                                {
                                    textWritter.WriteStartElement("InfCount");
                                    textWritter.WriteString(infcount);
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("InfBaseFare");
                                    textWritter.WriteString(infBaseFare.ToString());
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("RowInfBaseFare");
                                    textWritter.WriteString(infBaseFare.ToString());
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("InfTaxFees");
                                    textWritter.WriteString("0.00");
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("InfMiscFees");
                                    textWritter.WriteString("0.00");
                                    textWritter.WriteEndElement();
                                    totalAmt = totalAmt + (infBaseFare * int.Parse(infcount));
                                }
                                else
                                {
                                    textWritter.WriteStartElement("InfCount");
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("InfBaseFare");
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("InfTaxFees");
                                    textWritter.WriteEndElement();
                                    textWritter.WriteStartElement("InfMiscFees");
                                    textWritter.WriteEndElement();
                                }
                                // markupAmt becomes the offline total, which the feed threshold
                                // and builders below use. The markupAmt element written here is
                                // always 0.
                                markupAmt = totalAmt.ToString();
                                textWritter.WriteStartElement("TotAmount");
                                textWritter.WriteString(totalAmt.ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("RowTotAmount");
                                textWritter.WriteString(totalAmt.ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("TotAmountMarkup");
                                textWritter.WriteString(totalAmt.ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("markupAmt");
                                textWritter.WriteString((totalAmt - totalAmt).ToString());
                                textWritter.WriteEndElement();
                            }
                            // airlineCode is the first outbound carrier and is passed to the feed
                            // builders as the marketing airline.
                            airlineCode = dtDepartFlight.Rows[0]["Carrier"].ToString();
                            textWritter.WriteStartElement("AirlineCode");
                            textWritter.WriteString(dtDepartFlight.Rows[0]["Carrier"].ToString());
                            textWritter.WriteEndElement();
                            textWritter.WriteStartElement("DepartAirlineCode");
                            textWritter.WriteString(dtDepartFlight.Rows[0]["Carrier"].ToString());
                            textWritter.WriteEndElement();
                            // Looks up and caches the airline name only when the code is not yet
                            // in airlineCodeStr. The hashtable read below needs the entry to
                            // exist.
                            if (!airlineCodeStr.Contains(dtDepartFlight_Segment.Rows[0]["Carrier"].ToString()))
                            {
                                htAirLineName.Add(dtDepartFlight_Segment.Rows[0]["Carrier"].ToString(), commonFunction.GetAirlineCode(dtDepartFlight_Segment.Rows[0]["Carrier"].ToString()));
                                airlineCodeStr = airlineCodeStr + dtDepartFlight_Segment.Rows[0]["Carrier"].ToString() + ",";
                            }
                            textWritter.WriteStartElement("DepartAirlineName");
                            textWritter.WriteString(htAirLineName[dtDepartFlight_Segment.Rows[0]["Carrier"].ToString()].ToString());
                            textWritter.WriteEndElement();
                            textWritter.WriteStartElement("DepartStopCount");
                            // DepartStopCount counts FlightDetails rows, while the markup call and
                            // the offline match used the segment count. The two agree when each
                            // segment has exactly one FlightDetails row.
                            textWritter.WriteString((dtDepartFlight_Segment.Rows.Count - 1).ToString());
                            textWritter.WriteEndElement();
                            textWritter.WriteStartElement("DepartDepCityCode");
                            textWritter.WriteString(dtDepartFlight_Segment.Rows[0]["Origin"].ToString());
                            textWritter.WriteEndElement();
                            textWritter.WriteStartElement("DepartArrCityCode");
                            textWritter.WriteString(dtDepartFlight_Segment.Rows[dtDepartFlight_Segment.Rows.Count - 1]["Destination"].ToString());
                            textWritter.WriteEndElement();
                            textWritter.WriteStartElement("DepartDepDate");
                            textWritter.WriteString(dtDepartFlight_Segment.Rows[0]["DepartureTime"].ToString());
                            textWritter.WriteEndElement();
                            textWritter.WriteStartElement("DepartArrDate");
                            textWritter.WriteString(dtDepartFlight_Segment.Rows[dtDepartFlight_Segment.Rows.Count - 1]["ArrivalTime"].ToString());
                            textWritter.WriteEndElement();
                            textWritter.WriteStartElement("Equipment");
                            textWritter.WriteString(dtDepartFlight_Segment.Rows[0]["Equipment"].ToString());
                            textWritter.WriteEndElement();
                            textWritter.WriteStartElement("DepartBookingCode");
                            textWritter.WriteString(dtDepartFlight.Rows[0]["BookingCode"].ToString());
                            textWritter.WriteEndElement();
                            string momondoDepSegmentStr = "";
                            string momondoRetSegmentStr = "";
                            depTravelTime = 0;
                            // Writes one DepartPaxRow per outbound segment and builds a feed
                            // fragment for the same segment. Airline and airport names come from
                            // the caches, which are filled here for codes not seen before.
                            for (int j = 0; j < dtDepartFlight.Rows.Count; j++)
                            {
                                if (!airlineCodeStr.Contains(dtDepartFlight_Segment.Rows[j]["Carrier"].ToString()))
                                {
                                    htAirLineName.Add(dtDepartFlight_Segment.Rows[j]["Carrier"].ToString(), commonFunction.GetAirlineCode(dtDepartFlight_Segment.Rows[j]["Carrier"].ToString()));
                                    airlineCodeStr = airlineCodeStr + dtDepartFlight_Segment.Rows[j]["Carrier"].ToString() + ",";
                                }
                                if (!airportCodeStr.Contains(dtDepartFlight_Segment.Rows[j]["Origin"].ToString()))
                                {
                                    htAirportName.Add(dtDepartFlight_Segment.Rows[j]["Origin"].ToString(), commonFunction.GetAirportName(dtDepartFlight_Segment.Rows[j]["Origin"].ToString()));
                                    airportCodeStr = airportCodeStr + dtDepartFlight_Segment.Rows[j]["Origin"].ToString() + ",";
                                }
                                if (!airportCodeStr.Contains(dtDepartFlight_Segment.Rows[j]["Destination"].ToString()))
                                {
                                    htAirportName.Add(dtDepartFlight_Segment.Rows[j]["Destination"].ToString(), commonFunction.GetAirportName(dtDepartFlight_Segment.Rows[j]["Destination"].ToString()));
                                    airportCodeStr = airportCodeStr + dtDepartFlight_Segment.Rows[j]["Destination"].ToString() + ",";
                                }

                                textWritter.WriteStartElement("DepartPaxRow");
                                textWritter.WriteAttributeString("Id", j.ToString());
                                textWritter.WriteStartElement("DepartAirlineCode");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["Carrier"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("DepartAirlineName");
                                textWritter.WriteString(htAirLineName[dtDepartFlight_Segment.Rows[j]["Carrier"].ToString()].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("DepartDepCityName");
                                textWritter.WriteString(htAirportName[dtDepartFlight_Segment.Rows[j]["Origin"].ToString()].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("DepartDepCityCode");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["Origin"].ToString());
                                textWritter.WriteEndElement();
                                // DateTimeOffset.Parse keeps the offset given in the segment's
                                // time string, so the HH:mm and date text show that local time,
                                // not server time.
                                DateTimeOffset departDT = DateTimeOffset.Parse(dtDepartFlight.Rows[j]["DepartureTime"].ToString());
                                textWritter.WriteStartElement("DepartDepTime");
                                textWritter.WriteString(departDT.ToString("HH:mm"));
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("DepartDepDate");
                                textWritter.WriteString(departDT.ToString("ddd, dd MMM yyyy"));
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("DepartDepFlightno");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["FlightNumber"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("DepartArrCityName");
                                textWritter.WriteString(htAirportName[dtDepartFlight_Segment.Rows[j]["Destination"].ToString()].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("DepartArrCityCode");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["Destination"].ToString());
                                textWritter.WriteEndElement();
                                DateTimeOffset arrivalDT = DateTimeOffset.Parse(dtDepartFlight.Rows[j]["ArrivalTime"].ToString());
                                textWritter.WriteStartElement("DepartArrTime");
                                textWritter.WriteString(arrivalDT.ToString("HH:mm"));
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("DepartArrDate");
                                textWritter.WriteString(arrivalDT.ToString("ddd, dd MMM yyyy"));
                                textWritter.WriteEndElement();
                                // BindSegmentRefDetails adds the terminal columns to
                                // dtDepartFlight. When a column is absent, an empty element is
                                // written so that each row keeps the same element set.
                                if (dtDepartFlight.Columns.Contains("OriginTerminal"))
                                {
                                    textWritter.WriteStartElement("OriginTerminal");
                                    textWritter.WriteString(dtDepartFlight.Rows[j]["OriginTerminal"].ToString());
                                    textWritter.WriteEndElement();
                                }
                                else
                                {
                                    textWritter.WriteStartElement("OriginTerminal");
                                    textWritter.WriteEndElement();
                                }
                                if (dtDepartFlight.Columns.Contains("DestinationTerminal"))
                                {
                                    textWritter.WriteStartElement("DestinationTerminal");
                                    textWritter.WriteString(dtDepartFlight.Rows[j]["DestinationTerminal"].ToString());
                                    textWritter.WriteEndElement();
                                }
                                else
                                {
                                    textWritter.WriteStartElement("DestinationTerminal");
                                    textWritter.WriteEndElement();
                                }
                                textWritter.WriteStartElement("TravelTime");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["FlightTime"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("Equipment");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["Equipment"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteEndElement();
                                // Sums FlightTime again for the DepartDuration text, since the
                                // earlier total was reset.
                                depTravelTime = depTravelTime + int.Parse(dtDepartFlight.Rows[j]["FlightTime"].ToString());

                                // Provider "JR" builds flight elements with both operating and
                                // marketing carrier set to the segment carrier, plus fixed false
                                // flags. Any other provider builds leg elements that add the fare
                                // basis from the first dtNewFareRuleKeyInfo row. The fragments
                                // build up in momondoDepSegmentStr for this itinerary only.
                                if (Provider == "JR")
                                {
                                    momondoDepSegmentStr = momondoDepSegmentStr + "<flight>" +
                        "<operatingCarrier>" + dtDepartFlight.Rows[j]["Carrier"].ToString() + "</operatingCarrier>" +
                        "<marketingCarrier>" + dtDepartFlight.Rows[j]["Carrier"].ToString() + "</marketingCarrier>" +
                        "<number>" + dtDepartFlight.Rows[j]["FlightNumber"].ToString() + "</number>" +
                        "<departure>" + dtDepartFlight.Rows[j]["Origin"].ToString() + "</departure>" +
                        "<departureDate>" + departDT.ToString("yyyy-MM-dd") + "</departureDate>" +
                        "<departureTime>" + departDT.ToString("HH:mm").Trim() + "</departureTime>" +
                        "<arrival>" + dtDepartFlight.Rows[j]["Destination"].ToString() + "</arrival>" +
                        "<arrivalDate>" + arrivalDT.ToString("yyyy-MM-dd") + "</arrivalDate>" +
                        "<arrivalTime>" + arrivalDT.ToString("HH:mm") + "</arrivalTime>" +
                        "<equipment>" + dtDepartFlight.Rows[j]["Equipment"].ToString() + "</equipment>" +
                        "<cabin>" + cabinClassStr + "</cabin>" +
                        "<baggage></baggage>" +
                        "<handbags></handbags>" +
                        "<baggageRecheck>false</baggageRecheck>" +
                        " <fareCode></fareCode>" +
                        "<isBus>false</isBus>" +
                        "<isTrain>false</isTrain>" +
                        "<technicalStop><airportCode></airportCode></technicalStop>" +
                        "<technicalStop><airportCode></airportCode></technicalStop>" +
                        "</flight>";
                                }
                                else
                                {
                                    momondoDepSegmentStr = momondoDepSegmentStr + "<leg>" +
                        "<operatingAirline>" + dtDepartFlight.Rows[j]["Carrier"].ToString() + "</operatingAirline>" +
                        "<flightNumber>" + dtDepartFlight.Rows[j]["FlightNumber"].ToString() + "</flightNumber>" +
                        "<origin>" + dtDepartFlight.Rows[j]["Origin"].ToString() + "</origin>" +
                        "<departureDate>" + departDT.ToString("yyyy-MM-dd") + "</departureDate>" +
                        "<departureTime>" + departDT.ToString("HH:mm").Trim() + "</departureTime>" +
                        "<destination>" + dtDepartFlight.Rows[j]["Destination"].ToString() + "</destination>" +
                        "<arrivalDate>" + arrivalDT.ToString("yyyy-MM-dd") + "</arrivalDate>" +
                        "<arrivalTime>" + arrivalDT.ToString("HH:mm") + "</arrivalTime>" +
                        "<equipment>" + dtDepartFlight.Rows[j]["Equipment"].ToString() + "</equipment>" +
                        "<cabin>" + cabinClassStr + "</cabin>" +
                        "<fareBasis>" + dtNewFareRuleKeyInfo.AsEnumerable().Select(x => x.Field<string>("FareBasis")).FirstOrDefault() + "</fareBasis>" +
                        "</leg>";
                                }
                            }

                            // Uses the same hours-and-minutes split as before, written as text:
                            // 135 minutes gives "2h 15m", and no flight time gives "0h 0m".
                            if (depTravelTime > 0)
                            {
                                double dt = ((double)depTravelTime / 60);
                                depTotalHour = decimal.Parse(Math.Truncate(dt).ToString());
                                depMinute = Math.Round((decimal.Parse(dt.ToString()) - depTotalHour) * 60);
                                textWritter.WriteStartElement("DepartDuration");
                                textWritter.WriteString(depTotalHour.ToString() + "h " + depMinute.ToString() + "m");
                                textWritter.WriteEndElement();
                            }
                            else
                            {
                                textWritter.WriteStartElement("DepartDuration");
                                textWritter.WriteString("0h 0m");
                                textWritter.WriteEndElement();
                            }

                            // MiscDetails repeats each segment's raw GDS attributes, including the
                            // segment Key, Group and full DepartureTime and ArrivalTime strings,
                            // ahead of the fare rule references.
                            textWritter.WriteComment("Misc Details");
                            textWritter.WriteStartElement("MiscDetails");
                            for (int j = 0; j < dtDepartFlight.Rows.Count; j++)
                            {
                                textWritter.WriteStartElement("DepartMiscDetails");
                                textWritter.WriteAttributeString("Id", j.ToString());
                                textWritter.WriteStartElement("Key");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["Key"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("Group");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["Group"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("DepartureTime");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["DepartureTime"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("ArrivalTime");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["ArrivalTime"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("FlightTime");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["FlightTime"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("Distance");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["Distance"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("ETicketability");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["ETicketability"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("Equipment");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["Equipment"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("ChangeOfPlane");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["ChangeOfPlane"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("ParticipantLevel");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["ParticipantLevel"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("OptionalServicesIndicator");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["OptionalServicesIndicator"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("AvailabilitySource");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["AvailabilitySource"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("BookingCounts");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["BookingCounts"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("BookingCode");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["BookingCode"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("Origin");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["Origin"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("Destination");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["Destination"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("Carrier");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["Carrier"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteStartElement("FlightNumber");
                                textWritter.WriteString(dtDepartFlight.Rows[j]["FlightNumber"].ToString());
                                textWritter.WriteEndElement();
                                textWritter.WriteEndElement();
                            }
                            // Fare rule fields come from row 0 only. A solution with several fare
                            // components writes only the first one's key, reference, type and
                            // basis.
                            textWritter.WriteStartElement("FareRuleKey");
                            textWritter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareRuleKey_Text"].ToString());
                            textWritter.WriteEndElement();
                            textWritter.WriteStartElement("FareInfoRef");
                            textWritter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareInfoRef"].ToString());
                            textWritter.WriteEndElement();
                            textWritter.WriteStartElement("FareType");
                            textWritter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareType"].ToString());
                            textWritter.WriteEndElement();
                            textWritter.WriteStartElement("FareBasis");
                            textWritter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareBasis"].ToString());
                            textWritter.WriteEndElement();
                            // The first call closes MiscDetails and the second closes
                            // ItineraryDetails.
                            textWritter.WriteEndElement();
                            textWritter.WriteEndElement();
                            // Only itineraries whose chosen total, either marked-up GDS or
                            // offline, is above 80 are added to the feed, so a total of exactly 80
                            // is left out. The ItineraryDetails element above has been written in
                            // either case.
                            if (Convert.ToDecimal(markupAmt) > Convert.ToDecimal(80))
                            {
                                if (Provider == "JR")
                                {
                                    createJetRadarMasterXml(momondoDepSegmentStr, momondoRetSegmentStr, markupAmt, airlineCode, indexId, marketingMediaTPMasterXml, ArrivalCode);
                                }
                                else
                                {
                                    createMomondoMasterXml(momondoDepSegmentStr, momondoRetSegmentStr, markupAmt, airlineCode, indexId, marketingMediaTPMasterXml, ArrivalCode);
                                }
                            }
                        }
                    }
                    // Closes MasterDetails and the file. The value returned is the whole
                    // accumulated fragment, which on a reused instance still holds entries from
                    // earlier calls.
                    textWritter.WriteEndElement();
                    textWritter.WriteEndDocument();
                    textWritter.Close();
                    momondoFinalMaster = momondoMasterXmlStr;

                }
            }
        }
        catch (Exception ex)
        {
            // Closing the writer here releases the file even when the document was left
            // unfinished. The stack trace, not the message, is logged.
            if (textWritter != null)
            {
                textWritter.Close();
            }
            exceptionHandler.WriteApplicationError(ex.StackTrace);
        }
        return momondoFinalMaster;
    }

    /// <summary>
    /// Builds the offline query from the fields the caller set. Child and infant counts are
    /// assigned only when they are not "0"; otherwise those properties keep whatever offlineMaster
    /// already held.
    /// </summary>
    private void checkOfflineFare(string accountNo)
    {
        offlineMaster.Depart = departCode;
        offlineMaster.Destination = arrivalCode;
        offlineMaster.DateFrom = DateTime.Parse(departDate);
        offlineMaster.CabinClassCode = cabinClass;
        offlineMaster.AdtCount = int.Parse(adtCount);
        if (chdCount != "0")
        {
            offlineMaster.ChdCount = int.Parse(chdCount);
        }
        if (infCount != "0")
        {
            offlineMaster.InfCount = int.Parse(infCount);
        }
        offlineMaster.AccountNo = accountNo;
        offlineMaster.jType = jTypeStr;
        dtofflineDBfare = offlineMasterHelper.GetOfflineDBfare(offlineMaster);

        if (dtofflineDBfare != null && dtofflineDBfare.Rows.Count > 0)
        {
            // Only a non-empty result is stored, so the session check in
            // GetSpecialJourneyFareDetail queries again after an empty result.
            System.Web.HttpContext.Current.Session["dtofflineDBSpecialfare"] = dtofflineDBfare;
        }
    }


    #region Function
    /// <summary>
    /// Collects the rows of one pricing solution from the shared response tables by matching on the
    /// _Id keys that ReadXml created. It then calls BindSegmentRefDetails and BindFareInfoRule,
    /// which read the tables filled here. Any exception is logged and the method returns normally.
    /// </summary>
    private void BindFlightDetails(string AirPriceSolId)
    {
        try

        {
            // Journeys of this solution, which BindSegmentRefDetails turns into segments.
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
            // PassengerType is added so that each pricing info carries its code (ADT, CNN or INF)
            // for the main loop's fare split.
            dtNewAirPrice.Columns.Add("PassengerType");
            // airPriceCount is the index of the row just imported into dtNewAirPrice. ImportRow
            // appends, and only matching rows are imported, so this index differs from i.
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
                            // Takes the first PassengerType row under this pricing info. If there
                            // is none, First throws, the error is logged, and PassengerType stays
                            // empty for that row.
                            string passengerType1 = dtPassengerType.AsEnumerable()
                            .Where(r => r.Field<int>("AirPricingInfo_Id") == int.Parse(dtNewAirPrice.Rows[airPriceCount]["AirPricingInfo_Id"].ToString()))
                            .Select(r => r.Field<string>("Code")).First();
                            dtNewAirPrice.Rows[airPriceCount]["PassengerType"] = passengerType1;
                        }
                        catch (Exception ex1)
                        {
                            exceptionHandler.WriteApplicationError(ex1.StackTrace);
                        }
                        airPriceCount++;
                    }
                }
            }

            // BookingInfo rows for every pricing info of the solution. They are later matched to
            // segments by SegmentRef to supply booking codes.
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

            // Order matters: the segment step needs dtNewJouney and dtBookingInfoClone, and the
            // fare rule step needs dtNewAirPrice.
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
    /// Resolves the solution's journeys into air segments, keeps the outbound ones, and adds
    /// booking codes, terminals and flight details. The joins go from Journey_Id to AirSegmentRef,
    /// then from its Key to the AirSegment Key, then from AirSegment_Id to FlightDetailsRef, and
    /// finally from its Key to the FlightDetails Key.
    /// </summary>
    private void BindSegmentRefDetails()
    {
        try
        {
            isFareVisible = true;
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
            // i is not incremented. Each Group 0 row is moved out with RemoveAt, so the next row
            // slides to index 0. The loop ends at the first Group 1 row or when dtNewAirSeg is
            // empty, so it relies on outbound rows coming before return rows.
            for (int i = 0; i < dtNewAirSeg.Rows.Count;)
            {
                if (dtNewAirSeg.Rows.Count > 0)
                {
                    if (dtNewAirSeg.Rows[i]["Group"].ToString() == "0")
                    {
                        dtDepartFlight.ImportRow(dtNewAirSeg.Rows[i]);

                        dtNewAirSeg.Rows.RemoveAt(i);
                        dtNewAirSeg.AcceptChanges();
                    }
                    else if (dtNewAirSeg.Rows[i]["Group"].ToString() == "1")
                    {
                        break;
                    }
                }
            }
            DataView view = dtDepartFlight.DefaultView;
            // Sorting on the DepartureTime text orders segments chronologically when all the
            // strings share one format and offset.
            view.Sort = "DepartureTime asc";
            dtDepartFlight = view.ToTable();

            // BookingCode is filled from BookingInfo rows whose SegmentRef equals the segment Key.
            // When several rows match, the last one read wins.
            dtDepartFlight.Columns.Add("BookingCounts");
            dtDepartFlight.Columns.Add("BookingCode");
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
            // dtDepartFlight_Segment copies the FlightDetails schema and adds FlightNumber and
            // Carrier. count_chk tracks the row just imported, so those columns and the terminals
            // are set on that row.
            dtDepartFlight_Segment = dtFlightDetails.Clone();
            dtDepartFlight.Columns.Add("OriginTerminal");
            dtDepartFlight.Columns.Add("DestinationTerminal");
            dtDepartFlight_Segment.Columns.Add("FlightNumber");
            dtDepartFlight_Segment.Columns.Add("Carrier");
            int count_chk = 0;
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
                                dtDepartFlight_Segment.Rows[count_chk]["FlightNumber"] = dtDepartFlight.Rows[i]["FlightNumber"].ToString();
                                dtDepartFlight_Segment.Rows[count_chk]["Carrier"] = dtDepartFlight.Rows[i]["Carrier"].ToString();
                                // Terminal values flow from FlightDetails back into the segment
                                // row, so the main loop can write them for each segment.
                                if (dtDepartFlight_Segment.Columns.Contains("OriginTerminal"))
                                {
                                    dtDepartFlight.Rows[i]["OriginTerminal"] = dtDepartFlight_Segment.Rows[count_chk]["OriginTerminal"];
                                }
                                if (dtDepartFlight_Segment.Columns.Contains("DestinationTerminal"))
                                {
                                    dtDepartFlight.Rows[i]["DestinationTerminal"] = dtDepartFlight_Segment.Rows[count_chk]["DestinationTerminal"];
                                }
                                count_chk++;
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
    /// Finds the fare infos of the solution's pricing infos and builds dtNewFareRuleKeyInfo, which
    /// holds the fare rule key, reference, fare type and fare basis that the main loop reads from
    /// row 0.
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

            // Builds a new table with a fixed schema. ImportRow copies FareRuleKey values into the
            // columns whose names match, so FareBasis starts empty and is filled below.
            dtNewFareRuleKeyInfo = new DataTable();
            dtNewFareRuleKeyInfo.Columns.Add("FareInfoRef", typeof(System.String));
            dtNewFareRuleKeyInfo.Columns.Add("ProviderCode", typeof(System.String));
            dtNewFareRuleKeyInfo.Columns.Add("FareRuleKey_Text", typeof(System.String));
            dtNewFareRuleKeyInfo.Columns.Add("FareInfo_Id", typeof(System.String));
            dtNewFareRuleKeyInfo.Columns.Add("FareBasis", typeof(System.String));
            for (int j = 0; j < dtNewFareInfoRef.Rows.Count; j++)
            {
                for (int k = 0; k < dtFareRuleKey.Rows.Count; k++)
                {
                    // The lower-case key column of dtNewFareInfoRef holds the FareInfo key, which
                    // is compared with the FareInfoRef of FareRuleKey.
                    if (dtFareRuleKey.Rows[k]["FareInfoRef"].ToString() == dtNewFareInfoRef.Rows[j]["key"].ToString())
                    {
                        dtNewFareRuleKeyInfo.ImportRow(dtFareRuleKey.Rows[k]);
                        dtNewFareRuleKeyInfo.AcceptChanges();
                    }
                }
            }
            try
            {
                dtNewFareRuleKeyInfo.Columns.Add("FareType", typeof(System.String));
                // Row k of dtNewFareRuleKeyInfo is paired with row k of dtNewFareInfoRef. This
                // assumes one rule key per fare info, in the same order. Errors here are caught
                // silently, so FareType can stay empty.
                for (int k = 0; k < dtNewFareRuleKeyInfo.Rows.Count; k++)
                {
                    for (int j = 0; j < dtFareInfo.Rows.Count; j++)
                    {
                        if (dtFareInfo.Rows[j]["Key"].ToString() == dtNewFareInfoRef.Rows[k]["key"].ToString())
                        {
                            // A fare counts as private only when the PrivateFare column exists and
                            // holds the text "PrivateFare"; otherwise it is public. The result
                            // reaches the markup call as the fare type.
                            if (dtFareInfo.Columns.Contains("PrivateFare"))
                            {
                                if (dtFareInfo.Rows[j]["PrivateFare"].ToString() == "PrivateFare")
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
                            dtNewFareRuleKeyInfo.Rows[k]["FareBasis"] = dtFareInfo.Rows[j]["FareBasis"].ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }
        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
        }
    }
    #endregion Function

    /// <summary>
    /// Appends one flight element for an itinerary to momondoMasterXmlStr. It holds price,
    /// currency, raw cabin code, card fees, an encrypted landing URL and the outbound segment
    /// fragment. Marketing medium "IM" adds the companyLogo image first. A second segment is added
    /// only when momondoRetSegmentStr is not empty; the main loop passes an empty string.
    /// </summary>
    private void createMomondoMasterXml(string momondoDepSegmentStr, string momondoRetSegmentStr, string momondoTotAmt, string momondoAirlineCode, string indexId,
                                           string marketingMediaXmlfunc, string arrivalCode)
    {
        // feeStr is cleared first because getFeesString appends to this same field. Without the
        // reset, one itinerary's fees would carry into the next.
        feeStr = "";
        landingUrlStr = "";
        encryptUrlStr = "";
        feeStr = getFeesString(momondoTotAmt);
        // The query string carries the website id, userHit, indexId, cabin name and destination.
        // Only its encrypted form is appended to landingUrl.
        encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinClassStr + "&desCode=" + arrivalCode);
        landingUrlStr = landingUrl + encryptUrlStr;
        if (marketingMediaXmlfunc == "IM")
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<flight>" +
            "<img>" + ConfigurationManager.AppSettings["companyLogo"].ToString() + "</img>" +
            "<price>" + momondoTotAmt + "</price>" +
            "<currency>" + currencyCode + "</currency>" +
            "<class>" + cabinCodeStr + "</class>" +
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
            "<class>" + cabinCodeStr + "</class>" +
            "<fees>" + feeStr + "</fees>" +
            "<url>" + landingUrlStr + "</url>" +
            "<marketingAirline>" + momondoAirlineCode + "</marketingAirline>" +
            "<segment>" + momondoDepSegmentStr + "</segment>";
        }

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
    /// cardType is a comma-separated list of Name-Percent pairs. Each fee is Percent/100 × total,
    /// rounded to 2 places with Math.Round's default banker's rounding, and capped at
    /// cardMaxCharge. For example, an entry "X-2.5" with a total of 300 gives 7.50; with a cap of
    /// 5, the amount written is 5.
    /// </summary>
    private string getFeesString(string momondoTotAmt)
    {
        string fee = ConfigurationManager.AppSettings["cardType"].ToString();
        string[] feeStr1 = fee.Split(',');
        foreach (string s in feeStr1)
        {

            string[] cardDetails = s.Split('-');
            string cardCharge = Math.Round((decimal.Parse(cardDetails[1]) / 100) * decimal.Parse(momondoTotAmt), 2).ToString();
            if (decimal.Parse(cardCharge) <= decimal.Parse(ConfigurationManager.AppSettings["cardMaxCharge"].ToString()))
            {
                feeStr = feeStr + "<fee>" + "<paymentName>" + cardDetails[0] + "</paymentName>" + "<amount>" + cardCharge + "</amount>" + "</fee>";
            }
            else
            {
                feeStr = feeStr + "<fee>" + "<paymentName>" + cardDetails[0] + "</paymentName>" + "<amount>" + ConfigurationManager.AppSettings["cardMaxCharge"].ToString() + "</amount>" + "</fee>";
            }

        }
        return feeStr;
    }

    /// <summary>
    /// Loads the special-journey rules for the website. It takes the first row whose Origin,
    /// Destination and OutboundCabinCode are each empty or contain the given value, tested as a
    /// substring, so Origin "LON/MAN" matches "MAN". The row's settings are copied only when its
    /// AirlineCode contains one of the offline airline codes. Otherwise, and after any swallowed
    /// exception, the Spl fields keep their earlier values.
    /// </summary>
    public void GetSepcialJourneyDetail(string websiteid, string origin = null, string destination = null, List<string> airlineCodeList = null, string cabin = null)
    {
        try
        {
            DataTable dtData = new DataTable();
            // offlineMaster is shared with checkOfflineFare. Setting Type and AccountNo here
            // leaves the earlier search fields in place on the same object.
            offlineMaster.Type = "S";
            offlineMaster.AccountNo = websiteid;

            dtData = offlineMasterHelper.GetSepcialJourney(offlineMaster);
            if (dtData != null && dtData.Rows.Count > 0)
            {
                var specialdataset = dtData.AsEnumerable()
                     .Where(x => (string.IsNullOrEmpty(x.Field<string>("Origin")) || x.Field<string>("Origin").Contains(origin)) &&
                 (string.IsNullOrEmpty(x.Field<string>("Destination")) || x.Field<string>("Destination").Contains(destination)) &&
                 (string.IsNullOrEmpty(x.Field<string>("OutboundCabinCode")) || x.Field<string>("OutboundCabinCode").Contains(cabin))).FirstOrDefault();

                if (specialdataset != null)
                {
                    foreach (string carriercode in airlineCodeList)
                    {
                        if (specialdataset["AirlineCode"].ToString().Contains(carriercode))
                        {
                            SplReturnDays = specialdataset["SpecialReturnDays"].ToString();
                            SplInboundCabinCode = specialdataset["InboundCabinCode"].ToString();
                            SplOutboundCabinCode = specialdataset["OutboundCabinCode"].ToString();
                            break;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Uses the same landing URL and append pattern as createMomondoMasterXml. It builds a variant
    /// element with empty seats, isCharter false and commission 0, and has no class, fees or
    /// airline elements. It is used when Provider is "JR", whose segment fragments are flight
    /// elements.
    /// </summary>
    private void createJetRadarMasterXml(string momondoDepSegmentStr, string momondoRetSegmentStr, string momondoTotAmt, string momondoAirlineCode, string indexId,
                                           string marketingMediaXmlfunc, string arrivalCode)
    {
        feeStr = "";
        landingUrlStr = "";
        encryptUrlStr = "";
        feeStr = getFeesString(momondoTotAmt);
        encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinClassStr + "&desCode=" + arrivalCode);
        landingUrlStr = landingUrl + encryptUrlStr;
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

        // As in the other builder, a return segment is wrapped only when one is passed in.
        if (momondoRetSegmentStr != "")
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<segment>" + momondoRetSegmentStr + "</segment></variant>";
        }
        else
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "</variant>";
        }
    }
}
