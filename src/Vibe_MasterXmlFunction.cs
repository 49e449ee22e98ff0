/*
 * Runs one flight low-fare search and turns the saved response into an XML file of itinerary
 * summaries. GetMaster_tp copies the request values into fields and maps the cabin class to a
 * one-letter code. It then posts the request file read from xmlPath, saves a usable response back
 * under xmlPath, and calls getMasterAirDetails, which reloads that file into a DataSet. For each
 * flight, up to a configured cap, GetItinerararyPriceDetails first fills shared DataTable fields
 * with that flight's result, leg and passenger price rows; getMasterAirDetails then writes fares,
 * segments, layover bands, durations and keys into MasterAirDetailsPre_VB.xml. The caller gets
 * back only a marker string, and the constructor's en-GB thread culture governs the date and
 * number parsing throughout.
 */
using System;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;

/// <summary>
/// GetMaster_tp and the private methods pass data through instance fields rather than parameters,
/// so each step depends on the fields left by the step before it. One instance should therefore
/// carry one search at a time.
/// </summary>
public class Vibe_MasterXmlFunction
    {
    private string landingWebsiteId = "";
    /// <summary>
    /// Passenger counts from the last GetMaster_tp call; getMasterAirDetails gets the same counts
    /// again as strings and compares them against "0".
    /// </summary>
    private int adtCount, chdCount, infCount;
    /// <summary>
    /// Set from journeyType in GetMaster_tp and read by GetItinerararyPriceDetails. The code treats
    /// "R" as the case with inbound legs and "O" as outbound only. Inside getMasterAirDetails a
    /// parameter of the same name hides this field, but both carry the same journeyType value.
    /// </summary>
    private string jType;
    private string momondoFinalMaster;
    private string marketingMediaMasterXml;
    private string flightBookingRes;
    private string userHitStr, currencyCode;
    private string departCode, arrivalCode;
    private string departDt, websiteId, returnDt;
    private string cabinClassCode, landingUrl;
    private string cabinCode;
    private Markup_Function markup_function = new Markup_Function();
    string DepartType;
    string ReturnType;

    decimal adtOfflineFare = 0;
    decimal chdOfflineFare = 0;
    decimal infOfflineFare = 0;
    /// <summary>
    /// Holds the whole parsed search response. It is replaced at the start of each
    /// getMasterAirDetails call, and GetItinerararyPriceDetails reads its PriceDetails table
    /// directly.
    /// </summary>
    DataSet dataset = new DataSet();
    bool isOnlineFare = true;
    bool isFareVisible = true;
    /// <summary>
    /// The Clone-suffixed leg tables hold the response's full OutboundLegs and InboundLegs tables.
    /// The unsuffixed ones hold only the rows of the flight currently being written.
    /// </summary>
    DataTable dtOutboundLegs = new DataTable();
    DataTable dtInboundLegs = new DataTable();
    DataTable dtOutboundLegsClone = new DataTable();
    DataTable dtInboundLegsClone = new DataTable();
    /// <summary>
    /// The response's Result table, used to find key rows for return journeys. If a response has no
    /// Result table, this keeps whatever it held before.
    /// </summary>
    DataTable dtResults = new DataTable();

    /// <summary>
    /// The response's Results table, used to find key rows for one-way journeys.
    /// dtPriceDetailsClone holds PriceDetails rows of the current flight.
    /// </summary>
    DataTable dtResultClone = new DataTable();
    DataTable dtPriceDetailsClone = new DataTable();

    /// <summary>
    /// dtDepartFlight and dtReturnFlight receive the Leg rows of the current flight, one row per
    /// segment in Leg table order. First and last rows are read as the journey's start and end.
    /// </summary>
    DataTable dtPassenger = new DataTable();
    DataTable dtLeg = new DataTable();
    DataTable dtDepartFlight = new DataTable();
    DataTable dtReturnFlight = new DataTable();

    /// <summary>
    /// dtPrice holds Passenger price rows (Type, BasePrice, Tax) of the current flight. dtResult
    /// holds the result rows whose text becomes the Key elements.
    /// </summary>
    DataTable dtPrice = new DataTable();
    DataTable dtResult = new DataTable();

    string indexIdStr, momondoTotAmt, momondoAirlineCode;

    decimal adtTotFare = 0; decimal chdTotFare = 0; decimal infTotFare = 0;

    /// <summary>
    /// day, hours and minutes are scratch values reset before each time span is converted.
    /// depLayOverTime and depLayOverMinutes accumulate whole layover hours and leftover minutes for
    /// the direction being written, and are reused for the return trip.
    /// </summary>
    int depTravelTime = 0, retTravelTime = 0, hours, minutes, day, depLayOverTime = 0, retLayOverTime = 0;

    /// <summary>
    /// layOverDepart counts segments not yet visited in a leg loop, so the gap to a following
    /// segment is measured only while one exists.
    /// </summary>
    int layOverDepart, layOverReturn;
    int depLayOverMinutes = 0, retLayOverMinutes = 0;

    /// <summary>
    /// Sets en-GB as both culture and UI culture of the current thread, so it affects everything
    /// later run on that thread, not only this object. DateTimeOffset.Parse, the "H.M" decimal
    /// parsing of layover times and the weekday/month names in formatted dates all follow this
    /// culture.
    /// </summary>
    public Vibe_MasterXmlFunction()
    {
        CultureInfo culture = new CultureInfo("en-GB");
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;

    }
    /// <summary>
    /// Returns "&lt;Success&gt;&lt;/Success&gt;" only when getMasterAirDetails wrote the full
    /// itinerary file, and "&lt;faultError&gt;Server error!!&lt;/faultError&gt;" in every other
    /// case. Callers therefore read the itineraries from MasterAirDetailsPre_VB.xml under xmlPath,
    /// not from the return value. The parameters are stored in fields first because the private
    /// methods read them from there.
    /// </summary>
    public string GetMaster_tp(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode, string cabinClass, int AdtCount, int ChdCount, int Infcount, string journeyType, string xmlPath, string userHit, string marketingMedia, string accountNo, bool? isonlyPermittedCarrier = null)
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
        // landingUrl and currencyCode come from appSettings. A missing key makes ToString throw
        // here, outside any try block in this method.
        landingUrl = ConfigurationManager.AppSettings["landingUrl"].ToString();
        landingWebsiteId = "websiteId=" + accountNo;
        userHitStr = userHit;
        jType = journeyType;
        currencyCode = ConfigurationManager.AppSettings["currencyCode"].ToString();

        // Maps the request cabin class to a one-letter code: BIZ to B, ECO to E, FST to F and FLX
        // to P. Any other value leaves cabinCode as it was from an earlier call on this instance,
        // or null on the first call.
        if (cabinClassCode == "BIZ")
        {
            cabinCode = "B";
        }
        else if (cabinClassCode == "ECO")
        {
            cabinCode = "E";
        }
        else if (cabinClassCode == "FST")
        {
            cabinCode = "F";
        }
        else if (cabinClassCode == "FLX")
        {
            cabinCode = "P";
        }

        // The search call receives cabinCode rather than the three-letter class. The request
        // document is read from xmlPath right after the call returns, so the request file for this
        // journeyType must exist there by then.
        Vibe_DecompressResult postData = new Vibe_DecompressResult();
        //Search Function start
        postData.SearchLowFareSearch(DepartDate, ReturnDate, DepartCode, ArrivalCode, cabinCode, AdtCount, ChdCount, Infcount, journeyType, xmlPath, accountNo);
        //Search Function end
        XmlDocument requestDoc = new XmlDocument();
        // The file name embeds journeyType: "R" gives "01_VB_LowFareSearchReq_RW_Rq.xml". The
        // saved response uses the same stem ending in "W_res.xml".
        requestDoc.Load(xmlPath + "/01_VB_LowFareSearchReq_" + journeyType + "W_Rq.xml");
        // Posts the request XML to the "search/flight" path through postXMLData and gets the raw
        // response text back.
        string responseXml = postData.postXMLData("search/flight", requestDoc.OuterXml);
        // A response is usable only when it contains no "<faultstring>" text and is not empty.
        // Anything else skips parsing and yields the fault element.
        if (!responseXml.Contains("<faultstring>") && responseXml != "")
        {
            XmlDocument responseDoc = new XmlDocument();
            responseDoc.LoadXml(responseXml);
            // This save must come before getMasterAirDetails, because that method parses the
            // response from this file, not from the string in memory.
            responseDoc.Save(xmlPath + "/01_VB_LowFareSearchReq_" + journeyType + "W_res.xml");

            // A true result with an empty out string means the response had no Leg table, so
            // nothing was written. That case also returns the fault element.
            if (getMasterAirDetails(AdtCount.ToString(), ChdCount.ToString(), Infcount.ToString(), journeyType, xmlPath, out momondoFinalMaster, marketingMediaMasterXml, accountNo))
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
            flightBookingRes = "<faultError>Server error!!</faultError>";
        }
        return flightBookingRes;

    }

    /// <summary>
    /// Reads the saved response and writes one ItineraryDetails element per flight into
    /// MasterAirDetailsPre_VB.xml. Any exception while reading or writing makes it return false.
    /// Otherwise it returns true, with the out value set to "&lt;Success&gt;&lt;/Success&gt;" only
    /// when the whole document was completed.
    /// </summary>
    private bool getMasterAirDetails(string Adt, string Chd, string Inf, string jType, string xmlPath, out string momondoFinalMaster, string marketingMediaMasterXmlGet, string accountNo)
    {
        momondoFinalMaster = "";
        XmlTextWriter xmlMaster = null;
        try
        {
            // ReadXml infers one table per repeated element name and adds generated "<Parent>_Id"
            // columns that link nested elements. The filters and joins in
            // GetItinerararyPriceDetails depend on those columns, such as Flight_Id,
            // OutboundLegs_Id and PriceDetails_Id.
            dataset = new DataSet();
            dataset.ReadXml(xmlPath + "/01_VB_LowFareSearchReq_" + jType + "W_res.xml");


            // Without a Leg table there are no segments to describe. In that case no file is
            // written and the method returns true with an empty out value.
            if (!Equals(dataset, null) && dataset.Tables.Contains("Leg"))
            {
                if (dataset.Tables.Contains("Result"))
                {
                    dtResults = dataset.Tables["Result"];
                }
                // DataSet.Tables returns null for a missing name, so a response without one of
                // these tables fails later in GetItinerararyPriceDetails. That exception is caught
                // below and turned into false.
                dtResultClone = dataset.Tables["Results"];
                dtOutboundLegsClone = dataset.Tables["OutboundLegs"];
                dtInboundLegsClone = dataset.Tables["InboundLegs"];
                dtPassenger = dataset.Tables["Passenger"];
                dtLeg = dataset.Tables["Leg"];
                // Writes at most MaxSolutions flights. With MaxSolutions 50 and 120 Flight rows,
                // count is 50; with 12 Flight rows it is 12. A non-numeric setting throws in
                // int.Parse and is caught below.
                int count = int.Parse(ConfigurationManager.AppSettings["MaxSolutions"].ToString()) < dataset.Tables["Flight"].Rows.Count ? int.Parse(ConfigurationManager.AppSettings["MaxSolutions"].ToString()) : dataset.Tables["Flight"].Rows.Count;
                // A null encoding makes XmlTextWriter produce UTF-8 without an encoding attribute.
                // The file is overwritten on every call.
                xmlMaster = new XmlTextWriter(xmlPath + "/MasterAirDetailsPre_VB.xml", null);
                xmlMaster.Formatting = Formatting.Indented;
                xmlMaster.WriteStartDocument();
                xmlMaster.WriteStartElement("MasterDetails");
                // Iteration i handles Flight row i. That row's Flight_Id selects its rows from the
                // other tables, and its index attribute becomes "VB_0", "VB_1" and so on.
                for (int i = 0; i <= count - 1; i++)
                {

                    // This must run first in each iteration. It replaces dtResult, dtDepartFlight
                    // and dtReturnFlight, and dtPrice when outbound legs exist; every element
                    // written below reads those tables.
                    GetItinerararyPriceDetails(int.Parse(dataset.Tables["Flight"].Rows[i]["Flight_Id"].ToString()));

                    xmlMaster.WriteStartElement("ItineraryDetails");
                    xmlMaster.WriteAttributeString("index", "VB_" + i.ToString());

                    decimal totfare = 0;
                    decimal basefare = 0;
                    decimal taxfare = 0;

                    xmlMaster.WriteStartElement("AdtCount");
                    xmlMaster.WriteString(Adt);
                    xmlMaster.WriteEndElement();
                    // Adult figures come from the first dtPrice row, with no Type filter, and are
                    // multiplied by the adult count. Example: base 100, tax 20 and Adt "2" give
                    // totfare 240.
                    basefare = decimal.Parse(dtPrice.Rows[0]["BasePrice"].ToString());
                    taxfare = decimal.Parse(dtPrice.Rows[0]["Tax"].ToString());
                    totfare = (basefare + taxfare) * int.Parse(Adt);
                    xmlMaster.WriteStartElement("AdtBaseFare");
                    xmlMaster.WriteString(basefare.ToString());
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("RowAdtBaseFare");
                    xmlMaster.WriteString(basefare.ToString());
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("AdtTaxFees");
                    xmlMaster.WriteString(taxfare.ToString());
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("AdtMiscFees");
                    xmlMaster.WriteEndElement();
                    // Counts are compared as strings, so only exactly "0" skips this branch. The
                    // child price is the first Passenger row typed "Child". Example: base 75, tax
                    // 15 and Chd "1" add 90, turning 240 into 330. If no Child row exists,
                    // CopyToDataTable throws on the empty sequence and the whole call returns
                    // false.
                    if (Chd != "0")
                    {
                        basefare = 0;
                        taxfare = 0;
                        DataTable dtchd = dtPrice.AsEnumerable().Where(x => x.Field<string>("Type") == "Child").CopyToDataTable();
                        basefare = decimal.Parse(dtchd.Rows[0]["BasePrice"].ToString());
                        taxfare = decimal.Parse(dtchd.Rows[0]["Tax"].ToString());
                        totfare = totfare + (basefare + taxfare) * int.Parse(Chd);

                        xmlMaster.WriteStartElement("ChdCount");
                        xmlMaster.WriteString(Chd);
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("ChdBaseFare");
                        xmlMaster.WriteString(basefare.ToString());
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("RowChdBaseFare");
                        xmlMaster.WriteString(basefare.ToString());
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("ChdTaxFees");
                        xmlMaster.WriteString(taxfare.ToString());
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("ChdMiscFees");
                        xmlMaster.WriteEndElement();
                    }
                    else
                    {
                        // With no children, the count, base, tax and misc elements are still
                        // written, but empty.
                        xmlMaster.WriteStartElement("ChdCount");
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("ChdBaseFare");
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("ChdTaxFees");
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("ChdMiscFees");
                        xmlMaster.WriteEndElement();
                    }
                    // Infant pricing follows the child rule with "Infant" rows. Its amount is
                    // added to the same running totfare, which then holds the fare for all
                    // passengers.
                    if (Inf != "0")
                    {
                        xmlMaster.WriteStartElement("InfCount");
                        xmlMaster.WriteString(Inf);
                        xmlMaster.WriteEndElement();
                        DataTable dtInf = dtPrice.AsEnumerable().Where(x => x.Field<string>("Type") == "Infant").CopyToDataTable();
                        basefare = 0;
                        taxfare = 0;
                        basefare = decimal.Parse(dtInf.Rows[0]["BasePrice"].ToString());
                        taxfare = decimal.Parse(dtInf.Rows[0]["Tax"].ToString());
                        totfare = totfare + (basefare + taxfare) * int.Parse(Inf);
                        xmlMaster.WriteStartElement("InfBaseFare");
                        xmlMaster.WriteString(basefare.ToString());
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("RowInfBaseFare");
                        xmlMaster.WriteString(basefare.ToString());
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("InfTaxFees");
                        xmlMaster.WriteString(taxfare.ToString());
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("InfMiscFees");
                        xmlMaster.WriteEndElement();
                    }
                    else
                    {
                        xmlMaster.WriteStartElement("InfCount");
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("InfBaseFare");
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("InfTaxFees");
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("InfMiscFees");
                        xmlMaster.WriteEndElement();
                    }

                    // Youth elements are always written empty; no youth count is passed in.
                    xmlMaster.WriteStartElement("YthCount");
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("YthBaseFare");
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("YthTaxFees");
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("YthMiscFees");
                    xmlMaster.WriteEndElement();

                    // TotAmount and RowTotAmount both receive the summed fare before markup.
                    // TotAmountMarkup and markupAmt are left empty here.
                    xmlMaster.WriteStartElement("TotAmount");
                    xmlMaster.WriteString(totfare.ToString());
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("RowTotAmount");
                    xmlMaster.WriteString(totfare.ToString());
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("TotAmountMarkup");
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("markupAmt");
                    xmlMaster.WriteEndElement();

                    // The summary fields use the first segment for airline, departure airport and
                    // departure time, and the last segment for destination and arrival time.
                    // DepartStopCount is segments minus one, so 3 segments give "2".
                    xmlMaster.WriteStartElement("AirlineCode");
                    xmlMaster.WriteString(dtDepartFlight.Rows[0]["AirlineCode"].ToString());
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("DepartAirlineCode");
                    xmlMaster.WriteString(dtDepartFlight.Rows[0]["AirlineCode"].ToString());
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("DepartAirlineName");
                    xmlMaster.WriteString(dtDepartFlight.Rows[0]["AirlineName"].ToString());
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("DepartStopCount");
                    xmlMaster.WriteString((dtDepartFlight.Rows.Count - 1).ToString());
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("DepartDepCityCode");
                    xmlMaster.WriteString(dtDepartFlight.Rows[0]["DepartureAirportCode"].ToString());
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("DepartArrCityCode");
                    xmlMaster.WriteString(dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["DestinationAirportCode"].ToString());
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("DepartDepDate");
                    xmlMaster.WriteString(dtDepartFlight.Rows[0]["DepartureTime"].ToString());
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("DepartArrDate");
                    xmlMaster.WriteString(dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["ArrivalTime"].ToString());
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("Equipment");
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("DepartBookingCode");
                    // Columns such as Class and the terminals exist in the inferred Leg table only
                    // if some leg in the response carried them. Each is therefore checked before
                    // reading, and an empty element is written when absent.
                    if (dtDepartFlight.Columns.Contains("Class"))
                    {
                        xmlMaster.WriteString(dtDepartFlight.Rows[0]["Class"].ToString());
                    }
                    xmlMaster.WriteEndElement();

                    // Resets the outbound layover accumulators, which still hold values from the
                    // previous itinerary.
                    depTravelTime = 0;
                    layOverDepart = dtDepartFlight.Rows.Count;
                    string departlayoverimage = "";
                    depLayOverTime = 0;
                    depLayOverMinutes = 0;
                    // Each outbound segment becomes a DepartPaxRow whose Id is its position,
                    // starting at 0.
                    for (int p = 0; p < dtDepartFlight.Rows.Count; p++)
                    {
                        xmlMaster.WriteStartElement("DepartPaxRow");
                        xmlMaster.WriteAttributeString("Id", p.ToString());
                        xmlMaster.WriteStartElement("DepartAirlineCode");
                        xmlMaster.WriteString(dtDepartFlight.Rows[p]["AirlineCode"].ToString());
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("DepartAirlineName");
                        xmlMaster.WriteString(dtDepartFlight.Rows[p]["AirlineName"].ToString());
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("DepartDepCityName");
                        xmlMaster.WriteString(dtDepartFlight.Rows[p]["DepartureAirportName"].ToString());
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("DepartDepCityCode");
                        xmlMaster.WriteString(dtDepartFlight.Rows[p]["DepartureAirportCode"].ToString());
                        xmlMaster.WriteEndElement();

                        // The date is parsed only to reformat it with the pattern "ddd, dd MMM
                        // yyyy" (abbreviated weekday, day, abbreviated month, year) under the
                        // thread culture. The time column is written as received.
                        DateTimeOffset date3 = DateTimeOffset.Parse(dtDepartFlight.Rows[p]["DepartureDate"].ToString());
                        xmlMaster.WriteStartElement("DepartDepTime");
                        xmlMaster.WriteString(dtDepartFlight.Rows[p]["DepartureTime"].ToString());
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("DepartDepDate");
                        xmlMaster.WriteString(date3.ToString("ddd, dd MMM yyyy"));
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("DepartDepFlightno");
                        xmlMaster.WriteString(dtDepartFlight.Rows[p]["FlightNumber"].ToString());
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("DepartArrCityName");
                        xmlMaster.WriteString(dtDepartFlight.Rows[p]["DestinationAirportName"].ToString());
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("DepartArrCityCode");
                        xmlMaster.WriteString(dtDepartFlight.Rows[p]["DestinationAirportCode"].ToString());
                        xmlMaster.WriteEndElement();
                        DateTimeOffset date4 = DateTimeOffset.Parse(dtDepartFlight.Rows[p]["ArrivalDate"].ToString());
                        xmlMaster.WriteStartElement("DepartArrTime");
                        xmlMaster.WriteString(dtDepartFlight.Rows[p]["ArrivalTime"].ToString());
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("DepartArrDate");
                        xmlMaster.WriteString(date4.ToString("ddd, dd MMM yyyy"));
                        xmlMaster.WriteEndElement();
                        if (dtDepartFlight.Columns.Contains("OriginTerminal"))
                        {
                            xmlMaster.WriteStartElement("OriginTerminal");
                            xmlMaster.WriteString(dtDepartFlight.Rows[p]["OriginTerminal"].ToString());
                            xmlMaster.WriteEndElement();
                        }
                        else
                        {
                            xmlMaster.WriteStartElement("OriginTerminal");
                            xmlMaster.WriteEndElement();
                        }
                        if (dtDepartFlight.Columns.Contains("DestinationTerminal"))
                        {
                            xmlMaster.WriteStartElement("DestinationTerminal");
                            xmlMaster.WriteString(dtDepartFlight.Rows[p]["DestinationTerminal"].ToString());
                            xmlMaster.WriteEndElement();
                        }
                        else
                        {
                            xmlMaster.WriteStartElement("DestinationTerminal");
                            xmlMaster.WriteEndElement();
                        }
                        xmlMaster.WriteStartElement("TravelTime");
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("Equipment");
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteStartElement("BookingCode");
                        if (dtDepartFlight.Columns.Contains("Class"))
                        {
                            xmlMaster.WriteString(dtDepartFlight.Rows[p]["Class"].ToString());
                        }
                        xmlMaster.WriteEndElement();
                        //Layover Start
                        xmlMaster.WriteEndElement();
                        // The DepartPaxRow is closed just above, before the layover math.
                        // layOverDepart > 1 means another segment follows, so p + 1 stays in
                        // range. With 3 segments, gaps are measured after segments 0 and 1 only.
                        if (layOverDepart > 1)
                        {
                            // Date and time columns are joined with "T" so DateTimeOffset.Parse
                            // sees a single date-time string.
                            DateTimeOffset firstDateTime = DateTimeOffset.Parse(dtDepartFlight.Rows[p]["ArrivalDate"].ToString() + "T" + dtDepartFlight.Rows[p]["ArrivalTime"].ToString());
                            DateTimeOffset secondDateTime = DateTimeOffset.Parse(dtDepartFlight.Rows[p + 1]["DepartureDate"].ToString() + "T" + dtDepartFlight.Rows[p + 1]["DepartureTime"].ToString());
                            day = 0;
                            hours = 0;
                            minutes = 0;
                            // Whole hours are computed as days × 24 + Hours, with minutes kept
                            // apart. A gap of 1 day 2 h 40 m adds 26 to depLayOverTime and 40 to
                            // depLayOverMinutes.
                            TimeSpan span = secondDateTime.Subtract(firstDateTime);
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
                        layOverDepart--;
                    }

                    try
                    {
                        string remainingMinutes;
                        // Moves whole hours out of the summed minutes. Example: gaps of 50 and 40
                        // minutes sum to 90, giving 1.5; 1 hour is added to depLayOverTime and
                        // remainingMinutes becomes "30".
                        if (depLayOverMinutes >= 60)
                        {
                            double totalHours = depLayOverMinutes / 60d;
                            decimal wholeHours = decimal.Parse((Math.Truncate(totalHours)).ToString());
                            remainingMinutes = Math.Round((decimal.Parse(totalHours.ToString()) - wholeHours) * 60).ToString();
                            depLayOverTime = (int)wholeHours + depLayOverTime;
                        }
                        else
                        {
                            remainingMinutes = depLayOverMinutes.ToString();
                        }

                        if (depLayOverTime != 0)
                        {
                            // Hours and minutes are joined as text "H.M" and parsed as a decimal
                            // to pick a band: up to 4 gives "1", above 4 up to 8 gives "2", higher
                            // gives "3". Example: 3 h 50 m becomes 3.50 and band "1"; 4 h 5 m
                            // becomes "4.5", i.e. 4.5, and band "2". Zero whole hours always gives
                            // "1".
                            decimal hoursAndMinutes = decimal.Parse(depLayOverTime.ToString() + "." + remainingMinutes);
                            if (hoursAndMinutes <= 4m)
                            {
                                departlayoverimage = "1";
                            }
                            else if (hoursAndMinutes > 4m && hoursAndMinutes <= 8m)
                            {
                                departlayoverimage = "2";
                            }
                            else
                            {
                                departlayoverimage = "3";
                            }
                        }
                        else
                        {
                            departlayoverimage = "1";
                        }
                    }
                    catch (Exception)
                    {

                    }
                    // A single-segment trip has no layover to rate, so it always gets band "1".
                    if (dtDepartFlight.Rows.Count > 1)
                    {
                        xmlMaster.WriteStartElement("DepStopDurationColor");
                        xmlMaster.WriteString(departlayoverimage);
                        xmlMaster.WriteEndElement();
                    }
                    else
                    {
                        xmlMaster.WriteStartElement("DepStopDurationColor");
                        xmlMaster.WriteString("1");
                        xmlMaster.WriteEndElement();
                    }

                    //Layover End

                    DateTimeOffset startDateTime = DateTimeOffset.Parse(dtDepartFlight.Rows[0]["DepartureDate"].ToString() + "T" + dtDepartFlight.Rows[0]["DepartureTime"].ToString());
                    // The total duration runs from the first segment's departure to the last
                    // segment's arrival, so layovers are included.
                    DateTimeOffset endDateTime = DateTimeOffset.Parse(dtDepartFlight.Rows[(dtDepartFlight.Rows.Count - 1)]["ArrivalDate"].ToString() + "T" + dtDepartFlight.Rows[(dtDepartFlight.Rows.Count - 1)]["ArrivalTime"].ToString());
                    day = 0;
                    hours = 0;
                    minutes = 0;
                    // Days are folded into hours as for layovers. Example: a span of 1 day 2 h 15
                    // m gives departhours 26 and minutes 15, written as "26h 15m".
                    TimeSpan final = endDateTime.Subtract(startDateTime);
                    day = final.Days;
                    if (day > 0)
                    {
                        hours = (day * 24) + final.Hours;
                    }
                    else
                    {
                        hours = final.Hours;
                    }
                    int departhours = hours;
                    minutes = final.Minutes;
                    depLayOverMinutes = minutes;

                    string durationMinutes;

                    if (depLayOverMinutes >= 60)
                    {
                        double durationHours = depLayOverMinutes / 60d;
                        decimal durationWholeHours = decimal.Parse((Math.Truncate(durationHours)).ToString());
                        durationMinutes = Math.Round((decimal.Parse(durationHours.ToString()) - durationWholeHours) * 60).ToString();
                        departhours = (int)durationWholeHours + depLayOverTime;
                    }
                    else
                    {
                        durationMinutes = depLayOverMinutes.ToString();
                    }

                    xmlMaster.WriteStartElement("DepartDuration");
                    xmlMaster.WriteString(departhours.ToString() + "h " + durationMinutes + "m");
                    xmlMaster.WriteEndElement();

                    // Resets the accumulators for the return direction. layOverDepart now counts
                    // return segments; for a one-way trip, dtReturnFlight is the empty table from
                    // GetItinerararyPriceDetails, so it is 0.
                    depTravelTime = 0;
                    layOverDepart = dtReturnFlight.Rows.Count;
                    departlayoverimage = "";
                    depLayOverTime = 0;
                    depLayOverMinutes = 0;


                    // Runs only for "R". It writes ReturnPaxRow, RetStopDurationColor and
                    // ReturnDuration using the same steps as the outbound part, reusing the
                    // depart-named accumulators.
                    if (jType == "R")
                    {

                        // Each return segment becomes a ReturnPaxRow whose Id is its position,
                        // with the same date reformatting and column checks as the outbound rows.
                        for (int p = 0; p < dtReturnFlight.Rows.Count; p++)
                        {
                            xmlMaster.WriteStartElement("ReturnPaxRow");
                            xmlMaster.WriteAttributeString("Id", p.ToString());
                            xmlMaster.WriteStartElement("ReturnAirlineCode");
                            xmlMaster.WriteString(dtReturnFlight.Rows[p]["AirlineCode"].ToString());
                            xmlMaster.WriteEndElement();
                            xmlMaster.WriteStartElement("ReturnAirlineName");
                            xmlMaster.WriteString(dtReturnFlight.Rows[p]["AirlineName"].ToString());
                            xmlMaster.WriteEndElement();
                            xmlMaster.WriteStartElement("ReturnDepCityName");
                            xmlMaster.WriteString(dtReturnFlight.Rows[p]["DepartureAirportName"].ToString());
                            xmlMaster.WriteEndElement();
                            xmlMaster.WriteStartElement("ReturnDepCityCode");
                            xmlMaster.WriteString(dtReturnFlight.Rows[p]["DepartureAirportCode"].ToString());
                            xmlMaster.WriteEndElement();

                            DateTimeOffset date3 = DateTimeOffset.Parse(dtReturnFlight.Rows[p]["DepartureDate"].ToString());
                            xmlMaster.WriteStartElement("ReturnDepTime");
                            xmlMaster.WriteString(dtReturnFlight.Rows[p]["DepartureTime"].ToString());
                            xmlMaster.WriteEndElement();
                            xmlMaster.WriteStartElement("ReturnDepDate");
                            xmlMaster.WriteString(date3.ToString("ddd, dd MMM yyyy"));
                            xmlMaster.WriteEndElement();
                            xmlMaster.WriteStartElement("ReturnDepFlightno");
                            xmlMaster.WriteString(dtReturnFlight.Rows[p]["FlightNumber"].ToString());
                            xmlMaster.WriteEndElement();
                            xmlMaster.WriteStartElement("ReturnArrCityName");
                            xmlMaster.WriteString(dtReturnFlight.Rows[p]["DestinationAirportName"].ToString());
                            xmlMaster.WriteEndElement();
                            xmlMaster.WriteStartElement("ReturnArrCityCode");
                            xmlMaster.WriteString(dtReturnFlight.Rows[p]["DestinationAirportCode"].ToString());
                            xmlMaster.WriteEndElement();
                            DateTimeOffset date4 = DateTimeOffset.Parse(dtReturnFlight.Rows[p]["ArrivalDate"].ToString());
                            xmlMaster.WriteStartElement("ReturnArrTime");
                            xmlMaster.WriteString(dtReturnFlight.Rows[p]["ArrivalTime"].ToString());
                            xmlMaster.WriteEndElement();
                            xmlMaster.WriteStartElement("ReturnArrDate");
                            xmlMaster.WriteString(date4.ToString("ddd, dd MMM yyyy"));
                            xmlMaster.WriteEndElement();
                            if (dtReturnFlight.Columns.Contains("OriginTerminal"))
                            {
                                xmlMaster.WriteStartElement("OriginTerminal");
                                xmlMaster.WriteString(dtReturnFlight.Rows[p]["OriginTerminal"].ToString());
                                xmlMaster.WriteEndElement();
                            }
                            else
                            {
                                xmlMaster.WriteStartElement("OriginTerminal");
                                xmlMaster.WriteEndElement();
                            }
                            if (dtReturnFlight.Columns.Contains("DestinationTerminal"))
                            {
                                xmlMaster.WriteStartElement("DestinationTerminal");
                                xmlMaster.WriteString(dtReturnFlight.Rows[p]["DestinationTerminal"].ToString());
                                xmlMaster.WriteEndElement();
                            }
                            else
                            {
                                xmlMaster.WriteStartElement("DestinationTerminal");
                                xmlMaster.WriteEndElement();
                            }
                            xmlMaster.WriteStartElement("TravelTime");
                            xmlMaster.WriteEndElement();
                            xmlMaster.WriteStartElement("Equipment");
                            xmlMaster.WriteEndElement();
                            xmlMaster.WriteStartElement("BookingCode");
                            if (dtReturnFlight.Columns.Contains("Class"))
                            {
                                xmlMaster.WriteString(dtReturnFlight.Rows[p]["Class"].ToString());
                            }
                            xmlMaster.WriteEndElement();

                            //Layover Start
                            xmlMaster.WriteEndElement();
                            // As outbound, only segments with a following segment contribute a
                            // gap, and the ReturnPaxRow is already closed at this point.
                            if (layOverDepart > 1)
                            {
                                DateTimeOffset firstDateTime = DateTimeOffset.Parse(dtReturnFlight.Rows[p]["ArrivalDate"].ToString() + "T" + dtReturnFlight.Rows[p]["ArrivalTime"].ToString());
                                DateTimeOffset secondDateTime = DateTimeOffset.Parse(dtReturnFlight.Rows[p + 1]["DepartureDate"].ToString() + "T" + dtReturnFlight.Rows[p + 1]["DepartureTime"].ToString());
                                day = 0;
                                hours = 0;
                                minutes = 0;
                                TimeSpan span = secondDateTime.Subtract(firstDateTime);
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
                            layOverDepart--;
                        }

                        try
                        {
                            string remainingMinutes;
                            // Same hour carry and banding as outbound. Example: return gaps
                            // totalling 8 h 30 m give "8.30", which is above 8, so band "3".
                            if (depLayOverMinutes >= 60)
                            {
                                double totalHours = depLayOverMinutes / 60d;
                                decimal wholeHours = decimal.Parse((Math.Truncate(totalHours)).ToString());
                                remainingMinutes = Math.Round((decimal.Parse(totalHours.ToString()) - wholeHours) * 60).ToString();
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
                                    departlayoverimage = "1";
                                }
                                else if (hoursAndMinutes > 4m && hoursAndMinutes <= 8m)
                                {
                                    departlayoverimage = "2";
                                }
                                else
                                {
                                    departlayoverimage = "3";
                                }
                            }
                            else
                            {
                                departlayoverimage = "1";
                            }
                        }
                        catch (Exception)
                        {

                        }

                        // A single return segment is written as band "1", whatever the
                        // accumulators hold.
                        if (dtReturnFlight.Rows.Count > 1)
                        {
                            xmlMaster.WriteStartElement("RetStopDurationColor");
                            xmlMaster.WriteString(departlayoverimage);
                            xmlMaster.WriteEndElement();
                        }
                        else
                        {
                            xmlMaster.WriteStartElement("RetStopDurationColor");
                            xmlMaster.WriteString("1");
                            xmlMaster.WriteEndElement();
                        }


                        //Layover End

                        departhours = 0;
                        // Clears the duration values left by the outbound part before measuring
                        // the return span.
                        durationMinutes = "";
                        depLayOverMinutes = 0;
                        DateTimeOffset retDateTime = DateTimeOffset.Parse(dtReturnFlight.Rows[0]["DepartureDate"].ToString() + "T" + dtReturnFlight.Rows[0]["DepartureTime"].ToString());
                        DateTimeOffset retarrDateTime = DateTimeOffset.Parse(dtReturnFlight.Rows[(dtReturnFlight.Rows.Count - 1)]["ArrivalDate"].ToString() + "T" + dtReturnFlight.Rows[(dtReturnFlight.Rows.Count - 1)]["ArrivalTime"].ToString());
                        day = 0;
                        hours = 0;
                        minutes = 0;
                        // The return duration runs from the first return departure to the last
                        // return arrival, formatted like DepartDuration, e.g. "9h 5m".
                        TimeSpan retfinal = retarrDateTime.Subtract(retDateTime);
                        day = retfinal.Days;
                        if (day > 0)
                        {
                            hours = (day * 24) + retfinal.Hours;
                        }
                        else
                        {
                            hours = retfinal.Hours;
                        }
                        departhours = hours;
                        minutes = retfinal.Minutes;
                        depLayOverMinutes = minutes;

                        if (depLayOverMinutes >= 60)
                        {
                            double durationHours = depLayOverMinutes / 60d;
                            decimal durationWholeHours = decimal.Parse((Math.Truncate(durationHours)).ToString());
                            durationMinutes = Math.Round((decimal.Parse(durationHours.ToString()) - durationWholeHours) * 60).ToString();
                            departhours = (int)durationWholeHours + depLayOverTime;
                        }
                        else
                        {
                            durationMinutes = depLayOverMinutes.ToString();
                        }

                        xmlMaster.WriteStartElement("ReturnDuration");
                        xmlMaster.WriteString(departhours.ToString() + "h " + durationMinutes + "m");
                        xmlMaster.WriteEndElement();

                    }

                    //Misc Details
                    xmlMaster.WriteComment("Misc Details");
                    // MiscDetails carries the keys. For "O", the Key is the Result column of the
                    // first dtResult row; otherwise it is Result_Text. For "R", row 0 goes to
                    // DepartMiscDetails and row 1 to ReturnMiscDetails, so a return flight needs
                    // at least two result rows or the call returns false.
                    xmlMaster.WriteStartElement("MiscDetails");
                    xmlMaster.WriteStartElement("DepartMiscDetails");
                    xmlMaster.WriteAttributeString("Id", "0");
                    xmlMaster.WriteStartElement("Key");
                    if (jType == "O")
                    {
                        xmlMaster.WriteString(dtResult.Rows[0]["Result"].ToString());
                    }
                    else
                    {
                        xmlMaster.WriteString(dtResult.Rows[0]["Result_Text"].ToString());
                    }
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteEndElement();
                    if (jType == "R")
                    {
                        xmlMaster.WriteStartElement("ReturnMiscDetails");
                        xmlMaster.WriteAttributeString("Id", "0");
                        xmlMaster.WriteStartElement("Key");
                        if (jType == "O")
                        {
                            xmlMaster.WriteString(dtResult.Rows[0]["Result"].ToString());
                        }
                        else
                        {
                            xmlMaster.WriteString(dtResult.Rows[1]["Result_Text"].ToString());
                        }
                        xmlMaster.WriteEndElement();
                        xmlMaster.WriteEndElement();
                    }

                    // FareRuleKey is the ID column of Flight row i. FareInfoRef, FareType and
                    // FareBasis are written empty.
                    xmlMaster.WriteStartElement("FareRuleKey");
                    xmlMaster.WriteString(dataset.Tables["Flight"].Rows[i]["ID"].ToString());
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("FareInfoRef");
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("FareType");
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteStartElement("FareBasis");
                    xmlMaster.WriteEndElement();

                    // The first close ends MiscDetails and the second ends this ItineraryDetails.
                    xmlMaster.WriteEndElement();
                    xmlMaster.WriteEndElement();
                }
                // Closing the root and the writer completes the file. Only after that is the
                // success marker set.
                xmlMaster.WriteEndElement();
                xmlMaster.WriteEndDocument();
                xmlMaster.Close();
                momondoFinalMaster = "<Success></Success>";


            }


        }
        catch (Exception)
        {
            // Closes the writer so the file is released. The partly written file stays on disk and
            // false is returned.
            if (xmlMaster != null)
            {
                xmlMaster.Close();
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Narrows the response tables to the flight whose Flight_Id is resultId. For "O" it matches
    /// Results rows by Flight_Id; for "R" it matches Result rows whose Results_Id equals the same
    /// number. CopyToDataTable throws on an empty sequence, so each filter here must find at least
    /// one row; the caller's catch turns that into false.
    /// </summary>
    private void GetItinerararyPriceDetails(int resultId)
    {
        // These three tables are recreated on every call, so rows from the previous flight cannot
        // carry over. dtPrice is reassigned only inside the outbound branch below.
        dtResult = new DataTable();
        dtDepartFlight = new DataTable();
        dtReturnFlight = new DataTable();

        if (jType == "O")
        {
            dtResult = dtResultClone.AsEnumerable().Where(x => x.Field<int>("Flight_Id") == resultId).CopyToDataTable();
        }
        else
        {
            dtResult = dtResults.AsEnumerable().Where(x => x.Field<int>("Results_Id") == resultId).CopyToDataTable();
        }
        // Field<int> reads the generated link column, which must be an integer column with no
        // DBNull in the rows scanned.
        dtOutboundLegs = dtOutboundLegsClone.AsEnumerable().Where(x => x.Field<int>("Flight_Id") == resultId).CopyToDataTable();

        if (dtOutboundLegs.Rows.Count > 0)
        {
            // Keeps the Leg rows whose OutboundLegs_Id matches one of this flight's OutboundLegs
            // rows. Reading the ids as int? lets Leg rows whose id is DBNull, such as those under
            // inbound legs, be read without an exception.
            dtDepartFlight = (from e1 in dtLeg.AsEnumerable()
                              join e2 in dtOutboundLegs.AsEnumerable() on e1.Field<int?>("OutboundLegs_Id") equals e2.Field<int?>("OutboundLegs_Id")
                              select e1).CopyToDataTable();
            // Price data hangs under the outbound legs. PriceDetails rows are matched by
            // OutboundLegs_Id, and then Passenger rows whose PriceBreakdown_Id equals a
            // PriceDetails_Id are kept; selecting e2 makes dtPrice hold Passenger rows, not
            // PriceDetails rows.
            dtPriceDetailsClone = (from e1 in dataset.Tables["PriceDetails"].AsEnumerable()
                                   join e2 in dtOutboundLegs.AsEnumerable() on e1.Field<int?>("OutboundLegs_Id") equals e2.Field<int?>("OutboundLegs_Id")
                                   select e1).CopyToDataTable();

            dtPrice = (from e1 in dtPriceDetailsClone.AsEnumerable()
                       join e2 in dtPassenger.AsEnumerable() on e1.Field<int?>("PriceDetails_Id") equals e2.Field<int?>("PriceBreakdown_Id")
                       select e2).CopyToDataTable();
        }

        // Inbound legs are looked up only for "R", using the InboundLegs_Id link. For one-way
        // trips dtReturnFlight stays the empty table created above.
        if (jType == "R")
        {
            dtInboundLegs = dtInboundLegsClone.AsEnumerable().Where(x => x.Field<int>("Flight_Id") == resultId).CopyToDataTable();
            if (dtInboundLegs.Rows.Count > 0)
            {
                dtReturnFlight = (from e1 in dtLeg.AsEnumerable()
                                  join e2 in dtInboundLegs.AsEnumerable() on e1.Field<int?>("InboundLegs_Id") equals e2.Field<int?>("InboundLegs_Id")
                                  select e1).CopyToDataTable();
            }
        }
    }
}
