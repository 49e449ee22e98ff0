/*
 * Runs a low-fare flight search against the Mystifly API and turns the response into a
 * "MasterDetails" XML file with one ItineraryDetails element per priced itinerary. GetMaster_tp
 * stores the search parameters in fields, chooses a carrier filter and calls the API. If the
 * response reports success, it saves the raw XML to disk and calls getMasterAirDetails. That
 * method reads the saved file back into a DataSet and writes MasterAirDetailsPre_MY.xml. For each
 * itinerary, GetItinerararyPriceDetails first fills the shared dtDepartFlight, dtReturnFlight and
 * dtPrice tables, which the writer then reads, so that call must come before each itinerary is
 * written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Xml;
using System.Configuration;
using System.Globalization;

/// <summary>
/// One instance holds a single search's state in fields, including the airline and airport name
/// caches, which grow across every itinerary and every call made on the same instance.
/// </summary>
public class Mystifly_MasterXmlFunction
{

    #region SHARED VARIABLES
    /// <summary>
    /// Passenger counts copied from the GetMaster_tp arguments; getMasterAirDetails receives them
    /// again as strings and uses those copies for its fare arithmetic.
    /// </summary>
    private int adtCount;
    private int chdCount;
    private int infCount;
    /// <summary>
    /// Journey type from the caller; only the value "R" makes GetItinerararyPriceDetails and
    /// getMasterAirDetails build and write the inbound leg.
    /// </summary>
    private string jType;
    private string landingWebsiteId = "";
    private string momondoFinalMaster;
    private string marketingMediaMasterXml;
    private string flightBookingRes;
    private string userHitStr;
    private string currencyCode;
    private string departCode;
    private string arrivalCode;
    private string departDt;
    private string websiteId;
    private string returnDt;
    private string cabinClassCode;
    private string landingUrl;
    private string cabinCode;
    private string DepartType;
    private string ReturnType;
    /// <summary>
    /// File-name suffix passed to the API call; it is set to "_OFF" only when the permitted-carrier
    /// flag is true, and a later call on the same instance keeps the earlier value.
    /// </summary>
    private string xmlNameSuffix;
    private decimal adtOfflineFare;
    private decimal chdOfflineFare;
    private decimal infOfflineFare;
    private string indexIdStr;
    private string momondoTotAmt;
    private string momondoAirlineCode;
    private decimal adtTotFare;
    private decimal chdTotFare;
    private decimal infTotFare;
    /// <summary>
    /// Running total of segment JourneyDuration values for the leg being written; it is reset
    /// before the return leg and reused for it.
    /// </summary>
    private int depTravelTime;
    private int retTravelTime;
    private int hours;
    private int minutes;
    private int day;
    /// <summary>
    /// Whole layover hours summed over a leg; the matching minutes sum is kept separately in
    /// depLayOverMinutes and folded into hours after the segment loop.
    /// </summary>
    private int depLayOverTime;
    private int retLayOverTime;
    /// <summary>
    /// Countdown of segments still to process in the current leg; the layover step runs only while
    /// it is above 1, so the last segment never reads a row after itself.
    /// </summary>
    private int layOverDepart;
    private int layOverReturn;
    private int depLayOverMinutes;
    private int retLayOverMinutes;

    Markup_Function markup_function = new Markup_Function();
    CheckOffline_OnlineFare offlineToOnline = new CheckOffline_OnlineFare();
    CommonFunction commonFunction = new CommonFunction();
    /// <summary>
    /// Code-to-name caches filled through CommonFunction lookups; the comma-joined strings below
    /// record which codes were already added, so each code is looked up and added once.
    /// </summary>
    System.Collections.Hashtable htAirLineName = new System.Collections.Hashtable();
    System.Collections.Hashtable htAirportName = new System.Collections.Hashtable();
    string airlineCodeStr = "";
    string airportCodeStr = "";
    /// <summary>
    /// Working tables replaced on each search or itinerary; dtDepartFlight, dtReturnFlight and
    /// dtPrice carry data from GetItinerararyPriceDetails to the XML writer.
    /// </summary>
    DataSet dataset = new DataSet();
    DataTable dtOriginDestinations = new DataTable();
    DataTable dtPricedItineraries = new DataTable();
    DataTable dtFlightSegmentList = new DataTable();
    DataTable dtPassengerFare = new DataTable();
    DataTable dtOutboundLegs = new DataTable();
    DataTable dtFlightSeg = new DataTable();
    DataTable dtOutboundLegsClone = new DataTable();
    DataTable dtInboundLegsClone = new DataTable();
    DataTable dtResults = new DataTable();
    DataTable dtResultClone = new DataTable();
    DataTable dtPriceDetailsClone = new DataTable();
    DataTable dtPassenger = new DataTable();
    DataTable dtLeg = new DataTable();
    DataTable dtDepartFlight = new DataTable();
    DataTable dtReturnFlight = new DataTable();
    DataTable dtPrice = new DataTable();
    DataTable dtResult = new DataTable();
    bool isOnlineFare = true;
    bool isFareVisible = true;
    #endregion

    /// <summary>
    /// Sets en-GB as the thread culture, so later decimal.Parse calls read "." as the decimal point
    /// and the "ddd, dd MMM yyyy" dates are written with en-GB day and month names.
    /// </summary>
    public Mystifly_MasterXmlFunction()
    {

        CultureInfo MyCultureInfo = new CultureInfo("en-GB");
        System.Threading.Thread.CurrentThread.CurrentCulture = MyCultureInfo;
        System.Threading.Thread.CurrentThread.CurrentUICulture = MyCultureInfo;

    }


    #region MYSTIFLY MASTER XML CREATION    
    /// <summary>
    /// Returns "&lt;Success&gt;&lt;/Success&gt;" when the master file was written, a faultError
    /// string when the API gave no successful response or building the master file failed, and lets
    /// exceptions from LoadXml or Save reach the caller. Every argument is copied into fields
    /// before any work starts, because the helper methods read those fields rather than parameters.
    /// </summary>
    public string GetMaster_tp(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode, string cabinClass,
     int AdtCount, int ChdCount, int Infcount, string journeyType, string xmlPath, string userHit, string marketingMedia, string accountNo, bool? isonlyPermittedCarrier = null)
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
        // AppSettings returns null for a missing key, so a missing landingUrl or currencyCode
        // setting makes ToString throw here.
        landingUrl = ConfigurationManager.AppSettings["landingUrl"].ToString();
        landingWebsiteId = "websiteId=" + accountNo;
        userHitStr = userHit;
        jType = journeyType;
        currencyCode = ConfigurationManager.AppSettings["currencyCode"].ToString();
        // Maps the site's cabin names to single-letter codes, for example "ECO" becomes "Y"; the
        // check below passes any other value through unchanged.
        if (cabinClassCode == "BIZ")
        {
            cabinCode = "B";
        }
        else if (cabinClassCode == "ECO")
        {
            cabinCode = "Y";
        }
        else if (cabinClassCode == "FST")
        {
            cabinCode = "F";
        }
        else if (cabinClassCode == "FLX")
        {
            cabinCode = "P";
        }
        if (string.IsNullOrEmpty(cabinCode))
        {
            cabinCode = cabinClassCode;
        }
        string result;

        List<string> ValidatingCarrier = null;
        List<string> operatingCarrierCode = null;
        // Three carrier modes: true looks up validating carriers for the route, date and cabin and
        // marks files with "_OFF"; false sends no carrier lists; null (the default) looks up
        // operating carrier codes for the account and route.
        if (isonlyPermittedCarrier != null)
        {
            if (isonlyPermittedCarrier == true)
            {
                xmlNameSuffix = "_OFF";
                ValidatingCarrier = offlineToOnline.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, accountNo);
                var htAirlineName = new System.Collections.Hashtable();
                if (!object.Equals(ValidatingCarrier, null))
                {
                    for (int i = 0; i < ValidatingCarrier.Count(); i++)
                    {
                        // Keys are the list positions 0, 1, 2 and so on, each mapped to the
                        // carrier at that position, so readers of the session entry index it by
                        // number, not by code.
                        htAirlineName.Add(i, ValidatingCarrier[i]);
                    }
                    // Needs a live HttpContext; the entry is written only when the carrier list is
                    // not null.
                    HttpContext.Current.Session["airine"] = htAirlineName;
                }
            }
        }
        else
        {
            operatingCarrierCode = offlineToOnline.FindListOfAirlinesCode(accountNo, departCode, arrivalCode);
        }

        MystiflyAPICall mystiflyCall = new MystiflyAPICall();
        // Both carrier lists are passed through; at most one of them is non-null, depending on the
        // mode chosen above.
        result = mystiflyCall.GetLowFareSearchRes(DepartDate, ReturnDate, DepartCode, ArrivalCode, cabinCode, AdtCount, ChdCount, Infcount, journeyType, xmlPath, DepartType, ReturnType, ValidatingCarrier, operatingCarrierCode, xmlNameSuffix, null, false, accountNo, null);


        // A null or empty response, or one without the literal "<Success>true", is reported as no
        // flights without parsing.
        if (!string.IsNullOrEmpty(result) && result.Contains("<Success>true"))
        {

            XmlDocument xdoc = new XmlDocument();
            xdoc.LoadXml(result);
            // The file name depends only on journeyType, so a later search of the same type
            // overwrites it; getMasterAirDetails rebuilds this same path to read the file back.
            xdoc.Save(xmlPath + @"/01_MY_LowFareSearchReq_" + journeyType + "W_res.xml");
            // momondoFinalMaster is filled through the out parameter, and the
            // marketingMediaMasterXml field is passed on as it stands.
            if (getMasterAirDetails(AdtCount.ToString(), ChdCount.ToString(), Infcount.ToString(), journeyType, xmlPath, out momondoFinalMaster, marketingMediaMasterXml, accountNo))
            {

                flightBookingRes = "<Success></Success>";

            }
            else
            {
                flightBookingRes = "<faultError>Server error!!</faultError>";

            }
        }
        else
        {
            flightBookingRes = "<faultError>No flights found!!</faultError>";
        }


        return flightBookingRes;

    }

    /// <summary>
    /// Builds the master XML for up to MaxSolutions itineraries and returns true when it is
    /// written, or false when any exception occurs. Any parse failure, a missing table or column,
    /// or an empty LINQ result passed to CopyToDataTable ends the whole run. The out value is
    /// always set to an empty string.
    /// </summary>
    private bool getMasterAirDetails(string Adt, string Chd, string Inf, string jType, string xmlPath, out string momondoFinalMaster, string marketingMediaMasterXmlGet, string accountNo)
    {
        momondoFinalMaster = "";
        XmlTextWriter Results_TW = null;
        try
        {
            // ReadXml infers tables from the nested response, naming parent links "<Parent>_Id";
            // the PricedItineraries_Id and FlightFaresList_Id columns used below come from that
            // inference.
            dataset = new DataSet();
            dataset.ReadXml(xmlPath + "/01_MY_LowFareSearchReq_" + jType + "W_res.xml");
            if (!object.Equals(dataset, null))
            {
                // This local shadows the dtResults field. Grouping OriginDestinations rows by
                // PricedItineraries_Id and keeping the first row of each gives one row per
                // itinerary, so itineraries are counted, not segments.
                DataTable dtResults = (from x in dataset.Tables["OriginDestinations"].AsEnumerable()
                                       group x by x.Field<int>("PricedItineraries_Id") into x
                                       select x.FirstOrDefault()).CopyToDataTable();
                dtFlightSegmentList = dataset.Tables["FlightSegmentList"];
                dtOriginDestinations = dataset.Tables["OriginDestinations"];
                dtPricedItineraries = dataset.Tables["PricedItineraries"];
                dtPassengerFare = dataset.Tables["PassengerFare"];
                // Allowing maximum "MaxSolutions" offers to be displayed.
                int Count = int.Parse(ConfigurationManager.AppSettings["MaxSolutions"].ToString()) < dtResults.Rows.Count ? int.Parse(ConfigurationManager.AppSettings["MaxSolutions"].ToString()) : dtResults.Rows.Count;

                // The second XmlTextWriter argument is the encoding; here it is null. The writer
                // is closed on success and in the catch block, so the file is released either way.
                Results_TW = new XmlTextWriter(xmlPath + @"/MasterAirDetailsPre_MY.xml", null);
                Results_TW.Formatting = Formatting.Indented;
                Results_TW.WriteStartDocument();
                Results_TW.WriteStartElement("MasterDetails");

                // Count is the smaller of MaxSolutions and the itinerary total; for example, a
                // MaxSolutions of 50 with 120 itineraries writes MY_0 to MY_49.
                for (int i = 0; i <= Count - 1; i++)
                {

                    // Must run first in each pass: it replaces dtDepartFlight, dtReturnFlight and
                    // dtPrice, which everything written below for this itinerary reads.
                    GetItinerararyPriceDetails(int.Parse(dtResults.Rows[i]["PricedItineraries_Id"].ToString()));

                    Results_TW.WriteStartElement("ItineraryDetails");
                    Results_TW.WriteAttributeString("index", "MY_" + i.ToString());


                    decimal adtRowTotAmt = 0, adtBaseFare = 0, adtTax = 0;
                    // Adult Price Calculation                    
                    Results_TW.WriteStartElement("AdtCount");
                    Results_TW.WriteString(Adt);
                    Results_TW.WriteEndElement();
                    // The first PassengerFare row for the fare is used as the adult fare; child
                    // and infant rows are picked by PaxType instead.
                    adtBaseFare = decimal.Parse(dtPrice.Rows[0]["BaseFare"].ToString());
                    // Tax is derived as TotalFare minus BaseFare. Example: base 200 and total 260
                    // give a tax of 60, and with Adt "2" the row total is (200 + 60) * 2 = 520.
                    adtTax = decimal.Parse(dtPrice.Rows[0]["TotalFare"].ToString()) - adtBaseFare;                  
                    adtRowTotAmt = (adtBaseFare + adtTax) * int.Parse(Adt);

                    Results_TW.WriteStartElement("AdtBaseFare");
                    Results_TW.WriteString(adtBaseFare.ToString());
                    Results_TW.WriteEndElement();

                    Results_TW.WriteStartElement("RowAdtBaseFare");
                    Results_TW.WriteString(adtBaseFare.ToString());
                    Results_TW.WriteEndElement();

                    Results_TW.WriteStartElement("AdtTaxFees");
                    Results_TW.WriteString(adtTax.ToString());
                    Results_TW.WriteEndElement();

                    Results_TW.WriteStartElement("AdtMiscFees");
                    Results_TW.WriteEndElement();

                    // Counts arrive as strings, so only the exact text "0" counts as no children;
                    // the else branch writes the same element names empty so each itinerary has a
                    // consistent set of child-fare elements.
                    if (Chd != "0")
                    {
                        decimal chdRowTotAmt = 0, chdBaseFare = 0, chdTax = 0;
                        // The adult base and tax values are already written, so zeroing them has
                        // no effect on the output; adtRowTotAmt keeps the running total for all
                        // passenger types.
                        adtBaseFare = 0; adtTax = 0;
                        /* CHILD PRICE CALCULATION */
                        DataTable chdPrice = (from x in dtPrice.AsEnumerable() where x.Field<string>("PaxType") == "CHD" select x).CopyToDataTable();
                        // If no PassengerFare row has PaxType "CHD", CopyToDataTable throws on the
                        // empty result, and the outer catch makes the method return false.
                        chdBaseFare = decimal.Parse(chdPrice.Rows[0]["BaseFare"].ToString());
                        chdTax = decimal.Parse(chdPrice.Rows[0]["TotalFare"].ToString()) - chdBaseFare;
                        chdRowTotAmt = (chdBaseFare + chdTax) * int.Parse(Chd);
                        // Child total added to the running amount. Example: adults 520 plus two
                        // children at 150 + 40 gives 520 + 380 = 900.
                        adtRowTotAmt = adtRowTotAmt + chdRowTotAmt;


                        Results_TW.WriteStartElement("ChdCount");
                        Results_TW.WriteString(Chd);
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("ChdBaseFare");
                        Results_TW.WriteString(chdBaseFare.ToString());
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("RowChdBaseFare");
                        Results_TW.WriteString(chdBaseFare.ToString());
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("ChdTaxFees");
                        Results_TW.WriteString(chdTax.ToString());
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("ChdMiscFees");
                        Results_TW.WriteEndElement();
                    }
                    else
                    {
                        Results_TW.WriteStartElement("ChdCount");
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("ChdBaseFare");
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("ChdTaxFees");
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("ChdMiscFees");
                        Results_TW.WriteEndElement();
                    }
                    // Same pattern as the child block: empty elements when the count is the text
                    // "0", otherwise INF fare rows added to the running total.
                    if (Inf != "0")
                    {
                        Results_TW.WriteStartElement("InfCount");
                        Results_TW.WriteString(Inf);
                        Results_TW.WriteEndElement();

                        decimal infRowTotAmt = 0, infBaseFare = 0, infTax = 0;
                        // An INF count without an INF fare row throws here in the same way as the
                        // child case.
                        DataTable infPrice = (from x in dtPrice.AsEnumerable() where x.Field<string>("PaxType") == "INF" select x).CopyToDataTable();
                        infBaseFare = decimal.Parse(infPrice.Rows[0]["BaseFare"].ToString());
                        infTax = decimal.Parse(infPrice.Rows[0]["TotalFare"].ToString()) - infBaseFare;
                        infRowTotAmt = (infBaseFare + infTax) * int.Parse(Inf);
                        adtRowTotAmt = adtRowTotAmt + infRowTotAmt;

                        Results_TW.WriteStartElement("InfBaseFare");
                        Results_TW.WriteString(infBaseFare.ToString());
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("RowInfBaseFare");
                        Results_TW.WriteString(infBaseFare.ToString());
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("InfTaxFees");
                        Results_TW.WriteString(infTax.ToString());
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("InfMiscFees");
                        Results_TW.WriteEndElement();
                    }
                    else
                    {
                        Results_TW.WriteStartElement("InfCount");
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("InfBaseFare");
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("InfTaxFees");
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("InfMiscFees");
                        Results_TW.WriteEndElement();
                    }
                    // Youth elements are always written empty, because no youth fare is read.
                    Results_TW.WriteStartElement("YthCount");
                    Results_TW.WriteEndElement();

                    Results_TW.WriteStartElement("YthBaseFare");
                    Results_TW.WriteEndElement();

                    Results_TW.WriteStartElement("YthTaxFees");
                    Results_TW.WriteEndElement();

                    Results_TW.WriteStartElement("YthMiscFees");
                    Results_TW.WriteEndElement();

                    // TotAmount and RowTotAmount both carry the sum for all passengers of all
                    // types, while the base and tax elements above are per person.
                    Results_TW.WriteStartElement("TotAmount");
                    Results_TW.WriteString(adtRowTotAmt.ToString());
                    Results_TW.WriteEndElement();

                    Results_TW.WriteStartElement("RowTotAmount");
                    Results_TW.WriteString(adtRowTotAmt.ToString());
                    Results_TW.WriteEndElement();

                    Results_TW.WriteStartElement("TotAmountMarkup");
                    Results_TW.WriteEndElement();

                    Results_TW.WriteStartElement("markupAmt");
                    Results_TW.WriteEndElement();

                    // Both codes come from the first outbound segment only, even when later
                    // segments use other carriers.
                    Results_TW.WriteStartElement("AirlineCode");
                    Results_TW.WriteString(dtDepartFlight.Rows[0]["MarketingCarriercode"].ToString());
                    Results_TW.WriteEndElement();

                    Results_TW.WriteStartElement("DepartAirlineCode");
                    Results_TW.WriteString(dtDepartFlight.Rows[0]["MarketingCarriercode"].ToString());
                    Results_TW.WriteEndElement();

                    // Resets the per-leg accumulators before the outbound loop; the same variables
                    // are reset again before the return leg reuses them.
                    depTravelTime = 0;
                    layOverDepart = dtDepartFlight.Rows.Count;
                    string depStopDurationFlag = "";
                    depLayOverTime = 0;
                    depLayOverMinutes = 0;
                    for (int j = 0; j < dtDepartFlight.Rows.Count; j++)
                    {

                        // Substring test against the comma-joined list of codes already cached. A
                        // cache hit skips the lookup, so the Hashtable.Add runs once per new code
                        // even across itineraries.
                        if (!airlineCodeStr.Contains(dtDepartFlight.Rows[j]["MarketingCarriercode"].ToString()))
                        {
                            htAirLineName.Add(dtDepartFlight.Rows[j]["MarketingCarriercode"].ToString(), commonFunction.GetAirlineCode(dtDepartFlight.Rows[j]["MarketingCarriercode"].ToString()));
                            airlineCodeStr = airlineCodeStr + dtDepartFlight.Rows[j]["MarketingCarriercode"].ToString() + ",";
                        }

                        // Both departure and arrival airports are cached, so the name lookups
                        // below always find a key for this segment's codes.
                        if (!airportCodeStr.Contains(dtDepartFlight.Rows[j]["DepartureAirportLocationCode"].ToString()))
                        {
                            htAirportName.Add(dtDepartFlight.Rows[j]["DepartureAirportLocationCode"].ToString(), commonFunction.GetAirportName(dtDepartFlight.Rows[j]["DepartureAirportLocationCode"].ToString()));
                            airportCodeStr = airportCodeStr + dtDepartFlight.Rows[j]["DepartureAirportLocationCode"].ToString() + ",";
                        }


                        if (!airportCodeStr.Contains(dtDepartFlight.Rows[j]["ArrivalAirportLocationCode"].ToString()))
                        {
                            htAirportName.Add(dtDepartFlight.Rows[j]["ArrivalAirportLocationCode"].ToString(), commonFunction.GetAirportName(dtDepartFlight.Rows[j]["ArrivalAirportLocationCode"].ToString()));
                            airportCodeStr = airportCodeStr + dtDepartFlight.Rows[j]["ArrivalAirportLocationCode"].ToString() + ",";
                        }

                        // One DepartPaxRow per outbound segment, numbered from 0 in the order the
                        // join returned the rows.
                        Results_TW.WriteStartElement("DepartPaxRow");
                        Results_TW.WriteAttributeString("Id", j.ToString());

                        Results_TW.WriteStartElement("DepartAirlineCode");
                        Results_TW.WriteString(dtDepartFlight.Rows[j]["MarketingCarriercode"].ToString());
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("DepartAirlineName");
                        // Reads the name cached above; the Hashtable indexer returns null for a
                        // missing key, so this relies on the caching step just before it.
                        Results_TW.WriteString(htAirLineName[dtDepartFlight.Rows[j]["MarketingCarriercode"].ToString()].ToString());
                        Results_TW.WriteEndElement();


                        Results_TW.WriteStartElement("DepartDepCityName");
                        Results_TW.WriteString(htAirportName[dtDepartFlight.Rows[j]["DepartureAirportLocationCode"].ToString()].ToString());
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("DepartDepCityCode");
                        Results_TW.WriteString(dtDepartFlight.Rows[j]["DepartureAirportLocationCode"].ToString());
                        Results_TW.WriteEndElement();

                        // DateTimeOffset.Parse reads the response timestamp; the HH:mm and date
                        // strings keep the time and date as written in the response, not converted
                        // to the server's zone.
                        DateTimeOffset depDateTime = DateTimeOffset.Parse(dtDepartFlight.Rows[j]["DepartureDateTime"].ToString());
                        Results_TW.WriteStartElement("DepartDepTime");
                        Results_TW.WriteString(depDateTime.ToString("HH:mm"));
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("DepartDepDate");
                        Results_TW.WriteString(depDateTime.ToString("ddd, dd MMM yyyy"));
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("DepartDepFlightno");
                        Results_TW.WriteString(dtDepartFlight.Rows[j]["MarketingFlightNumber"].ToString());
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("DepartArrCityName");
                        Results_TW.WriteString(htAirportName[dtDepartFlight.Rows[j]["ArrivalAirportLocationCode"].ToString()].ToString());
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("DepartArrCityCode");
                        Results_TW.WriteString(dtDepartFlight.Rows[j]["ArrivalAirportLocationCode"].ToString());
                        Results_TW.WriteEndElement();

                        DateTimeOffset arrDateTime = DateTimeOffset.Parse(dtDepartFlight.Rows[j]["ArrivalDateTime"].ToString());
                        Results_TW.WriteStartElement("DepartArrTime");
                        Results_TW.WriteString(arrDateTime.ToString("HH:mm"));
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("DepartArrDate");
                        Results_TW.WriteString(arrDateTime.ToString("ddd, dd MMM yyyy"));
                        Results_TW.WriteEndElement();

                        // Terminal columns exist only when the response carried them for some
                        // segment, so the column check decides between a filled and an empty
                        // element.
                        if (dtDepartFlight.Columns.Contains("OriginTerminal"))
                        {
                            Results_TW.WriteStartElement("OriginTerminal");
                            Results_TW.WriteString(dtDepartFlight.Rows[j]["OriginTerminal"].ToString());
                            Results_TW.WriteEndElement();
                        }
                        else
                        {
                            Results_TW.WriteStartElement("OriginTerminal");
                            Results_TW.WriteEndElement();
                        }

                        if (dtDepartFlight.Columns.Contains("DestinationTerminal"))
                        {
                            Results_TW.WriteStartElement("DestinationTerminal");
                            Results_TW.WriteString(dtDepartFlight.Rows[j]["DestinationTerminal"].ToString());
                            Results_TW.WriteEndElement();
                        }
                        else
                        {
                            Results_TW.WriteStartElement("DestinationTerminal");
                            Results_TW.WriteEndElement();
                        }

                        // Travel Time calculation 
                        Results_TW.WriteStartElement("TravelTime");
                        // JourneyDuration is written as received here and summed as whole minutes
                        // below.
                        Results_TW.WriteString(dtDepartFlight.Rows[j]["JourneyDuration"].ToString());
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("Equipment");
                        Results_TW.WriteString(dtDepartFlight.Rows[j]["Equipment"].ToString());
                        Results_TW.WriteEndElement();

                        Results_TW.WriteStartElement("BookingCode");
                        Results_TW.WriteEndElement();
                        // The first call closes BookingCode and the second closes the DepartPaxRow
                        // for this segment.
                        Results_TW.WriteEndElement();

                        // Total flying minutes for the leg; for example, segments of 95 and 90
                        // give 185.
                        depTravelTime = depTravelTime + int.Parse(dtDepartFlight.Rows[j]["JourneyDuration"].ToString());


                        //wait time calculation:...........
                        if (layOverDepart > 1)
                        {

                            // The layover is the gap from this segment's arrival to the next
                            // segment's departure, so rows must be in flight order for the result
                            // to be meaningful.
                            DateTimeOffset dt = DateTimeOffset.Parse(dtDepartFlight.Rows[j]["ArrivalDateTime"].ToString());
                            DateTimeOffset nextdt = DateTimeOffset.Parse(dtDepartFlight.Rows[(j + 1)]["DepartureDateTime"].ToString());
                            day = 0; hours = 0; minutes = 0;
                            TimeSpan tt = nextdt.Subtract(dt);
                            // TimeSpan splits into days, hours and minutes. Example: a gap of 26 h
                            // 15 m gives Days 1 and Hours 2, so hours = 1 * 24 + 2 = 26 and the
                            // minutes add 15.
                            day = tt.Days;
                            if (day > 0)
                            { hours = (day * 24) + tt.Hours; }
                            else { hours = tt.Hours; }

                            depLayOverTime = hours + depLayOverTime;
                            minutes = tt.Minutes;
                            // Minutes are summed separately from hours, so several layovers can
                            // total 60 or more minutes; the block after the loop folds those into
                            // hours.
                            depLayOverMinutes = minutes + depLayOverMinutes;
                        }
                        // Counting down means the final segment, with a value of 1, is skipped for
                        // the layover step.
                        layOverDepart = layOverDepart - 1;
                    }

                    // Any exception in this block is swallowed, and depStopDurationFlag then stays
                    // empty for this leg.
                    try
                    {
                        string remainingMinutes;
                        if (depLayOverMinutes >= 60)
                        {
                            // Carries whole hours out of the minute sum. Example: 75 minutes gives
                            // 1.25, so one hour moves into depLayOverTime and round(0.25 * 60) =
                            // 15 minutes remain.
                            double totalHours = depLayOverMinutes / 60.0;
                            decimal wholeHours = decimal.Parse(Math.Truncate(totalHours).ToString());
                            remainingMinutes = Math.Round((decimal.Parse(totalHours.ToString()) - wholeHours) * 60).ToString();
                            depLayOverTime = (int)wholeHours + depLayOverTime;
                        }
                        else
                        {
                            remainingMinutes = depLayOverMinutes.ToString();
                        }

                        if (depLayOverTime != 0)
                        {
                            // Builds a number by joining hours and minutes with a point, which
                            // parses because of the en-GB culture set in the constructor. Example:
                            // 3 h 50 m becomes 3.50.
                            var hoursAndMinutes = decimal.Parse(depLayOverTime.ToString() + "." + remainingMinutes);
                            // Bands: up to 4 gives "1", above 4 up to 8 gives "2", above 8 gives
                            // "3"; for example, 4.30 falls in band "2".
                            if (hoursAndMinutes <= 4m)
                            {
                                depStopDurationFlag = "1";
                            }
                            else if (hoursAndMinutes > 4m && hoursAndMinutes <= 8m)
                            {
                                depStopDurationFlag = "2";
                            }
                            else
                            {
                                depStopDurationFlag = "3";
                            }
                        }
                        else
                        {
                            // A zero hour total takes band "1" without parsing, whatever the
                            // minutes are.
                            depStopDurationFlag = "1";
                        }
                    }
                    catch (Exception ex) { }

                    // A one-segment leg has no layover, so it is written as band "1" regardless of
                    // the computed flag.
                    if (dtDepartFlight.Rows.Count > 1)
                    {
                        Results_TW.WriteStartElement("DepStopDurationColor");
                        Results_TW.WriteString(depStopDurationFlag);
                        Results_TW.WriteEndElement();
                    }
                    else
                    {
                        Results_TW.WriteStartElement("DepStopDurationColor");
                        Results_TW.WriteString("1");
                        Results_TW.WriteEndElement();
                    }

                    // Converts the minute total to text. Example: 185 / 60 = 3.083…, whole hours
                    // 3, and round(0.083… * 60) = 5, giving "3h 5m".
                    if (depTravelTime > 0)
                    {
                        double totalHours = depTravelTime / 60.0;
                        decimal wholeHours = decimal.Parse(Math.Truncate(totalHours).ToString());
                        // The fraction goes through a double-to-string-to-decimal step before
                        // rounding to whole minutes.
                        decimal remainingMinutes = Math.Round((decimal.Parse(totalHours.ToString()) - wholeHours) * 60);
                        Results_TW.WriteStartElement("DepartDuration");
                        Results_TW.WriteString(wholeHours.ToString() + "h " + remainingMinutes.ToString() + "m");
                        Results_TW.WriteEndElement();
                    }
                    else
                    {
                        Results_TW.WriteStartElement("DepartDuration");
                        Results_TW.WriteString("0h 0m");
                        Results_TW.WriteEndElement();
                    }

                    // Clears the outbound totals so the return leg starts from zero; the
                    // dep-prefixed variables now hold return values.
                    depTravelTime = 0;
                    // Counts return segments even for one-way searches; only the "R" branch below
                    // uses it.
                    layOverDepart = dtReturnFlight.Rows.Count;
                    depStopDurationFlag = "";
                    depLayOverTime = 0;
                    depLayOverMinutes = 0;

                    if (jType == "R")
                    {
                        // Mirrors the outbound loop with Return-prefixed element names, sharing
                        // the same caches and layover arithmetic.
                        for (int j = 0; j < dtReturnFlight.Rows.Count; j++)
                        {

                            if (!airlineCodeStr.Contains(dtReturnFlight.Rows[j]["MarketingCarriercode"].ToString()))
                            {
                                htAirLineName.Add(dtReturnFlight.Rows[j]["MarketingCarriercode"].ToString(), commonFunction.GetAirlineCode(dtReturnFlight.Rows[j]["MarketingCarriercode"].ToString()));
                                airlineCodeStr = airlineCodeStr + dtReturnFlight.Rows[j]["MarketingCarriercode"].ToString() + ",";
                            }

                            if (!airportCodeStr.Contains(dtReturnFlight.Rows[j]["DepartureAirportLocationCode"].ToString()))
                            {
                                htAirportName.Add(dtReturnFlight.Rows[j]["DepartureAirportLocationCode"].ToString(), commonFunction.GetAirportName(dtReturnFlight.Rows[j]["DepartureAirportLocationCode"].ToString()));
                                airportCodeStr = airportCodeStr + dtReturnFlight.Rows[j]["DepartureAirportLocationCode"].ToString() + ",";
                            }


                            if (!airportCodeStr.Contains(dtReturnFlight.Rows[j]["ArrivalAirportLocationCode"].ToString()))
                            {
                                htAirportName.Add(dtReturnFlight.Rows[j]["ArrivalAirportLocationCode"].ToString(), commonFunction.GetAirportName(dtReturnFlight.Rows[j]["ArrivalAirportLocationCode"].ToString()));
                                airportCodeStr = airportCodeStr + dtReturnFlight.Rows[j]["ArrivalAirportLocationCode"].ToString() + ",";
                            }


                            //Build ReturnPax Node
                            Results_TW.WriteStartElement("ReturnPaxRow");
                            // Segment index within the return leg, starting at 0.
                            Results_TW.WriteAttributeString("Id", j.ToString());

                            Results_TW.WriteStartElement("ReturnAirlineCode");
                            Results_TW.WriteString(dtReturnFlight.Rows[j]["MarketingCarriercode"].ToString());
                            Results_TW.WriteEndElement();

                            Results_TW.WriteStartElement("ReturnAirlineName");
                            Results_TW.WriteString(htAirLineName[dtReturnFlight.Rows[j]["MarketingCarriercode"].ToString()].ToString());
                            Results_TW.WriteEndElement();


                            Results_TW.WriteStartElement("ReturnDepCityName");
                            Results_TW.WriteString(htAirportName[dtReturnFlight.Rows[j]["DepartureAirportLocationCode"].ToString()].ToString());
                            Results_TW.WriteEndElement();

                            Results_TW.WriteStartElement("ReturnDepCityCode");
                            Results_TW.WriteString(dtReturnFlight.Rows[j]["DepartureAirportLocationCode"].ToString());
                            Results_TW.WriteEndElement();

                            DateTimeOffset depDateTime = DateTimeOffset.Parse(dtReturnFlight.Rows[j]["DepartureDateTime"].ToString());
                            Results_TW.WriteStartElement("ReturnDepTime");
                            Results_TW.WriteString(depDateTime.ToString("HH:mm"));
                            Results_TW.WriteEndElement();

                            Results_TW.WriteStartElement("ReturnDepDate");
                            Results_TW.WriteString(depDateTime.ToString("ddd, dd MMM yyyy"));
                            Results_TW.WriteEndElement();

                            Results_TW.WriteStartElement("ReturnDepFlightno");
                            Results_TW.WriteString(dtReturnFlight.Rows[j]["MarketingFlightNumber"].ToString());
                            Results_TW.WriteEndElement();

                            Results_TW.WriteStartElement("ReturnArrCityName");
                            Results_TW.WriteString(htAirportName[dtReturnFlight.Rows[j]["ArrivalAirportLocationCode"].ToString()].ToString());
                            Results_TW.WriteEndElement();

                            Results_TW.WriteStartElement("ReturnArrCityCode");
                            Results_TW.WriteString(dtReturnFlight.Rows[j]["ArrivalAirportLocationCode"].ToString());
                            Results_TW.WriteEndElement();

                            DateTimeOffset arrDateTime = DateTimeOffset.Parse(dtReturnFlight.Rows[j]["ArrivalDateTime"].ToString());
                            Results_TW.WriteStartElement("ReturnArrTime");
                            Results_TW.WriteString(arrDateTime.ToString("HH:mm"));
                            Results_TW.WriteEndElement();

                            Results_TW.WriteStartElement("ReturnArrDate");
                            Results_TW.WriteString(arrDateTime.ToString("ddd, dd MMM yyyy"));
                            Results_TW.WriteEndElement();


                            if (dtReturnFlight.Columns.Contains("OriginTerminal"))
                            {
                                Results_TW.WriteStartElement("OriginTerminal");
                                Results_TW.WriteString(dtReturnFlight.Rows[j]["OriginTerminal"].ToString());
                                Results_TW.WriteEndElement();
                            }
                            else
                            {
                                Results_TW.WriteStartElement("OriginTerminal");
                                Results_TW.WriteEndElement();
                            }

                            if (dtReturnFlight.Columns.Contains("DestinationTerminal"))
                            {
                                Results_TW.WriteStartElement("DestinationTerminal");
                                Results_TW.WriteString(dtReturnFlight.Rows[j]["DestinationTerminal"].ToString());
                                Results_TW.WriteEndElement();
                            }
                            else
                            {
                                Results_TW.WriteStartElement("DestinationTerminal");
                                Results_TW.WriteEndElement();
                            }

                            // Travel Time calculation
                            Results_TW.WriteStartElement("TravelTime");
                            Results_TW.WriteString(dtReturnFlight.Rows[j]["JourneyDuration"].ToString());
                            Results_TW.WriteEndElement();

                            Results_TW.WriteStartElement("Equipment");
                            Results_TW.WriteString(dtReturnFlight.Rows[j]["Equipment"].ToString());
                            Results_TW.WriteEndElement();

                            Results_TW.WriteStartElement("BookingCode");
                            Results_TW.WriteEndElement();

                            Results_TW.WriteEndElement();

                            // Uses the outbound variable names, which hold the return leg totals
                            // after the reset above.
                            depTravelTime = depTravelTime + int.Parse(dtReturnFlight.Rows[j]["JourneyDuration"].ToString());


                            //wait time calculation:...........
                            if (layOverDepart > 1)
                            {

                                // Same gap calculation as outbound: this arrival to the next
                                // segment's departure, skipped for the last segment.
                                DateTimeOffset dt = DateTimeOffset.Parse(dtReturnFlight.Rows[j]["ArrivalDateTime"].ToString());
                                DateTimeOffset nextdt = DateTimeOffset.Parse(dtReturnFlight.Rows[(j + 1)]["DepartureDateTime"].ToString());
                                day = 0; hours = 0; minutes = 0;
                                TimeSpan tt = nextdt.Subtract(dt);
                                day = tt.Days;
                                if (day > 0)
                                { hours = (day * 24) + tt.Hours; }
                                else { hours = tt.Hours; }

                                depLayOverTime = hours + depLayOverTime;
                                minutes = tt.Minutes;
                                depLayOverMinutes = minutes + depLayOverMinutes;
                            }
                            layOverDepart = layOverDepart - 1;
                        }

                        // Same band calculation as outbound; a swallowed exception leaves the
                        // return flag empty.
                        try
                        {
                            string remainingMinutes;
                            if (depLayOverMinutes >= 60)
                            {
                                double totalHours = depLayOverMinutes / 60.0;
                                decimal wholeHours = decimal.Parse(Math.Truncate(totalHours).ToString());
                                remainingMinutes = Math.Round((decimal.Parse(totalHours.ToString()) - wholeHours) * 60).ToString();
                                depLayOverTime = (int)wholeHours + depLayOverTime;
                            }
                            else
                            {
                                remainingMinutes = depLayOverMinutes.ToString();
                            }

                            if (depLayOverTime != 0)
                            {
                                var hoursAndMinutes = decimal.Parse(depLayOverTime.ToString() + "." + remainingMinutes);
                                if (hoursAndMinutes <= 4m)
                                {
                                    depStopDurationFlag = "1";
                                }
                                else if (hoursAndMinutes > 4m && hoursAndMinutes <= 8m)
                                {
                                    depStopDurationFlag = "2";
                                }
                                else
                                {
                                    depStopDurationFlag = "3";
                                }
                            }
                            else
                            {
                                depStopDurationFlag = "1";
                            }
                        }
                        catch (Exception ex) { }

                        // A one-segment return is written as band "1", as on the outbound leg.
                        if (dtReturnFlight.Rows.Count > 1)
                        {
                            Results_TW.WriteStartElement("RetStopDurationColor");
                            Results_TW.WriteString(depStopDurationFlag);
                            Results_TW.WriteEndElement();
                        }
                        else
                        {
                            Results_TW.WriteStartElement("RetStopDurationColor");
                            Results_TW.WriteString("1");
                            Results_TW.WriteEndElement();
                        }

                        // Same minute-to-"Xh Ym" conversion as the outbound DepartDuration.
                        if (depTravelTime > 0)
                        {
                            double totalHours = depTravelTime / 60.0;
                            decimal wholeHours = decimal.Parse(Math.Truncate(totalHours).ToString());
                            decimal remainingMinutes = Math.Round((decimal.Parse(totalHours.ToString()) - wholeHours) * 60);
                            Results_TW.WriteStartElement("ReturnDuration");
                            Results_TW.WriteString(wholeHours.ToString() + "h " + remainingMinutes.ToString() + "m");
                            Results_TW.WriteEndElement();
                        }
                        else
                        {
                            Results_TW.WriteStartElement("ReturnDuration");
                            Results_TW.WriteString("0h 0m");
                            Results_TW.WriteEndElement();
                        }
                    }

                    // Writes keys and fare fields as empty elements; only the Id attributes carry
                    // a value.
                    Results_TW.WriteComment("Misc Details");
                    Results_TW.WriteStartElement("MiscDetails");
                    Results_TW.WriteStartElement("DepartMiscDetails");
                    Results_TW.WriteAttributeString("Id", "0");

                    Results_TW.WriteStartElement("Key");
                    Results_TW.WriteEndElement();
                    Results_TW.WriteEndElement();

                    // The ReturnMiscDetails block is present only for "R" journeys, matching the
                    // return rows above.
                    if (jType == "R")
                    {
                        Results_TW.WriteStartElement("ReturnMiscDetails");
                        Results_TW.WriteAttributeString("Id", "0");

                        Results_TW.WriteStartElement("Key");
                        Results_TW.WriteEndElement();
                        Results_TW.WriteEndElement();
                    }

                    Results_TW.WriteStartElement("FareRuleKey");
                    Results_TW.WriteEndElement();

                    Results_TW.WriteStartElement("FareInfoRef");
                    Results_TW.WriteEndElement();

                    Results_TW.WriteStartElement("FareType");
                    Results_TW.WriteEndElement();

                    Results_TW.WriteStartElement("FareBasis");
                    Results_TW.WriteEndElement();

                    Results_TW.WriteEndElement();

                    /////Master Data////
                    Results_TW.WriteStartElement("DepartAirlineName");
                    // The summary fields below come from the first and last outbound segments, so
                    // the summary spans the whole outbound leg.
                    Results_TW.WriteString(htAirLineName[dtDepartFlight.Rows[0]["MarketingCarriercode"].ToString()].ToString());
                    Results_TW.WriteEndElement();

                    Results_TW.WriteStartElement("DepartStopCount");
                    // Stops are segments minus one. Example: three segments give "2".
                    Results_TW.WriteString((dtDepartFlight.Rows.Count - 1).ToString());
                    Results_TW.WriteEndElement();

                    Results_TW.WriteStartElement("DepartDepCityCode");
                    Results_TW.WriteString(dtDepartFlight.Rows[0]["DepartureAirportLocationCode"].ToString());
                    Results_TW.WriteEndElement();

                    Results_TW.WriteStartElement("DepartArrCityCode");
                    // The last row's arrival airport is the leg's final destination.
                    Results_TW.WriteString(dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["ArrivalAirportLocationCode"].ToString());
                    Results_TW.WriteEndElement();

                    DateTimeOffset depDateTime_ = DateTimeOffset.Parse(dtDepartFlight.Rows[0]["DepartureDateTime"].ToString());
                    Results_TW.WriteStartElement("DepartDepDate");
                    // Despite the element name, this holds the first segment's departure time in
                    // HH:mm, and DepartArrDate holds the last segment's arrival time.
                    Results_TW.WriteString(depDateTime_.ToString("HH:mm"));
                    Results_TW.WriteEndElement();

                    DateTimeOffset arrDateTime_ = DateTimeOffset.Parse(dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["ArrivalDateTime"].ToString());
                    Results_TW.WriteStartElement("DepartArrDate");
                    Results_TW.WriteString(arrDateTime_.ToString("HH:mm"));
                    Results_TW.WriteEndElement();

                    Results_TW.WriteStartElement("Equipment");
                    Results_TW.WriteString(dtDepartFlight.Rows[0]["Equipment"].ToString());
                    Results_TW.WriteEndElement();

                    // The first call writes an empty DepartBookingCode and the second closes this
                    // itinerary's ItineraryDetails.
                    Results_TW.WriteStartElement("DepartBookingCode");
                    Results_TW.WriteEndElement();
                    Results_TW.WriteEndElement();
                }
                // Closes MasterDetails after the last itinerary; when Count is 0 the file holds
                // only an empty root.
                Results_TW.WriteEndElement();
                Results_TW.WriteEndDocument();
                Results_TW.Close();
            }
        }
        catch (Exception ex)
        {
            // The writer may still be null if the failure came before it was created, for example
            // in ReadXml.
            if (Results_TW != null)
            {
                Results_TW.Close();
            }
            // Any failure while building reports false, which GetMaster_tp turns into its
            // server-error message.
            return false;
        }
        return true;
    }

    /// <summary>
    /// Loads one itinerary's segments and fares into the shared tables that getMasterAirDetails
    /// reads right after this call. Outbound and inbound OriginDestinations rows are chosen by
    /// LegIndicator "0" and "1", then joined to FlightSegmentList on SegmentRef. The fare rows come
    /// from PassengerFare through the itinerary's FareRef.
    /// </summary>
    void GetItinerararyPriceDetails(int resultId)
    {
        // CopyToDataTable throws when no rows match, so an itinerary without an outbound row ends
        // the whole build through the caller's catch.
        dtOutboundLegsClone = (from x in dtOriginDestinations.AsEnumerable() where x.Field<int>("PricedItineraries_Id") == resultId && x.Field<string>("LegIndicator") == "0" select x).CopyToDataTable();
        if (dtOutboundLegsClone.Rows.Count > 0)
        {
            // The join yields segments in FlightSegmentList order, and the layover and first/last
            // segment logic in the caller depend on that order.
            dtDepartFlight = (from e1 in dtFlightSegmentList.AsEnumerable()
                              join e2 in dtOutboundLegsClone.AsEnumerable()
                              on e1.Field<string>("SegmentRef")
                              equals e2.Field<string>("SegmentRef")
                              select e1).CopyToDataTable();

        }
        // Inbound rows are fetched only for "R" journeys; otherwise dtReturnFlight keeps whatever
        // it held before.
        if (jType == "R")
        {
            dtInboundLegsClone = (from x in dtOriginDestinations.AsEnumerable() where x.Field<int>("PricedItineraries_Id") == resultId && x.Field<string>("LegIndicator") == "1" select x).CopyToDataTable();
            if (dtInboundLegsClone.Rows.Count > 0)
            {
                // Same SegmentRef join as outbound, giving the return segments in
                // FlightSegmentList order.
                dtReturnFlight = (from e1 in dtFlightSegmentList.AsEnumerable()
                                  join e2 in dtInboundLegsClone.AsEnumerable()
                                  on e1.Field<string>("SegmentRef")
                                  equals e2.Field<string>("SegmentRef")
                                  select e1).CopyToDataTable();
            }
        }

        // One PricedItineraries row per itinerary is expected; FirstOrDefault returns null when
        // none matches, and then dtPrice is not replaced.
        DataRow PriceDetailsClone = (from x in dtPricedItineraries.AsEnumerable() where x.Field<int>("PricedItineraries_Id") == resultId select x).FirstOrDefault<DataRow>();
        if (PriceDetailsClone != null)
        {
            // FareRef is matched against the inferred FlightFaresList_Id, giving all
            // passenger-type fare rows for the itinerary; the caller reads the first row as the
            // adult fare and filters the rest by PaxType.
            dtPrice = (from x in dtPassengerFare.AsEnumerable() where x.Field<int>("FlightFaresList_Id") == int.Parse(PriceDetailsClone["FareRef"].ToString()) select x).CopyToDataTable();
        }
    }
    #endregion
}
