/*
 * Converts a supplier's pre-processed flight search results into a final itinerary XML file,
 * applying markup or offline fares and dropping itineraries that fail the airline rules.
 * GetCommonFilter reads MasterAirDetailsPre_<apiType>.xml into a DataSet and walks its
 * ItineraryDetails rows by index. For each index it pulls that itinerary's depart and return
 * segments and misc keys out of the child tables. Each itinerary is checked against the
 * same-airline rule and, for BR, the code-share rule. Visible itineraries are priced through
 * Markup_Function and, when offline fares are enabled, CheckOffline_OnlineFare, then written as
 * one ItineraryDetails element of MasterAirDetails_<apiType>.xml. The steps inside the loop pass
 * results to each other through instance fields, so their order matters.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Xml;
using System.Configuration;

/// <summary>
/// Keeps its working state in fields. jType, SameJourneyAirline and the fare and markup totals are
/// not reset at the start of a call, so a fresh instance per search starts them from their initial
/// values.
/// </summary>
public class CommonFilter
{
    /// <summary>
    /// Filled by ReadXml from the pre file. The loop relies on its tables ItineraryDetails,
    /// DepartPaxRow, ReturnPaxRow, DepartMiscDetails, ReturnMiscDetails and MiscDetails, and on the
    /// ItineraryDetails_Id and MiscDetails_Id key columns.
    /// </summary>
    DataSet dsMasterXml = new DataSet();

    /// <summary>
    /// Journey type. It starts as O and becomes R once a ReturnPaxRow table is found, and nothing
    /// in the method sets it back. It gates the return misc details, the ReturnDuration element and
    /// the return arguments of the offline fare check.
    /// </summary>
    string jType = "O";
    /// <summary>
    /// Airline of the first depart segment. Every other segment is compared against it when
    /// isSameJourneyAirline is 1.
    /// </summary>
    string SameJourneyAirline = "";
    /// <summary>
    /// Lower-cased adult passenger type passed to the markup calculation. It is filled only for BR
    /// and stays empty for the other APIs.
    /// </summary>
    string AdtPaxType = string.Empty;
    int retTravelTime;

    /// <summary>
    /// Segments of the current itinerary's return leg. It stays an empty table when the pre file
    /// has no ReturnPaxRow table, so the return loops below then run zero times.
    /// </summary>
    DataTable dtReturnFlight = new DataTable();
    /// <summary>
    /// Segments of the current itinerary's outbound leg, in file order. Row 0 is the first flight
    /// and the last row holds the final arrival.
    /// </summary>
    DataTable dtDepartFlight = new DataTable();
    /// <summary>
    /// Single-row copy of the current ItineraryDetails row; fares, durations and passenger counts
    /// are read from Rows[0].
    /// </summary>
    DataTable dtItineraryDetails = new DataTable();
    /// <summary>
    /// Misc rows of the current itinerary's outbound leg; only the Key of the first row is written
    /// out.
    /// </summary>
    DataTable dtDepartMiscDetails = new DataTable();
    /// <summary>
    /// Misc rows of the current itinerary's return leg, filled only for round trips.
    /// </summary>
    DataTable dtReturnMiscDetails = new DataTable();
    DataTable dtMiscDetails = new DataTable();

    /// <summary>
    /// Result of the offline fare check for the current itinerary. When true, the supplier fare
    /// plus markup is written; when false, the offline fares are written instead.
    /// </summary>
    bool isOnlineFare = true;
    /// <summary>
    /// Set back to true at the start of each itinerary. Any failed airline or code-share check sets
    /// it to false, and the itinerary is then left out of the output.
    /// </summary>
    bool isFareVisible = true;
    /// <summary>
    /// Country part taken from the arrival code's lookup, passed to the markup calculation.
    /// </summary>
    string countryStr;
    /// <summary>
    /// Value of the index attribute of the itinerary being written.
    /// </summary>
    string indexIdStr;
    /// <summary>
    /// Per-passenger-type offline fares, filled by reference from the offline fare check.
    /// </summary>
    decimal adtOfflineFare, chdOfflineFare, infOfflineFare;
    /// <summary>
    /// Per-passenger-type supplier fare (base plus taxes), passed to the markup calculation.
    /// </summary>
    decimal adtTotFare, chdTotFare, infTotFare;
    /// <summary>
    /// Per-type markups, filled by reference from the markup calculation, plus the total it
    /// returns.
    /// </summary>
    decimal adtMarkup, chdMarkup, infMarkup, totalMarkup;

    /// <summary>
    /// Supplies both the country lookup and the markup calculation.
    /// </summary>
    Markup_Function markup_function = new Markup_Function();
    
    /// <summary>
    /// Receives the stack trace when the run fails.
    /// </summary>
    ExceptionHandler exception = new ExceptionHandler();
    /// <summary>
    /// Code-share rows for this account and route, used only for BR results to hide itineraries.
    /// </summary>
    DataTable dtAirlineCodeShare = new DataTable();

    /// <summary>
    /// Reads the pre file for apiType from xmlPath and writes MasterAirDetails_&lt;apiType&gt;.xml
    /// in the same folder. Adt, Chd and Inf are passenger counts given as strings: they are
    /// compared with "0" and parsed with int.Parse. The method returns nothing, and any exception
    /// is logged and swallowed.
    /// </summary>
    public void GetCommonFilter(string departCode, string arrivalCode, string departDt, string returnDt, string cabinCode, string Adt, string Chd, string Inf, string apiType, string xmlPath, string userHit, string accountNo)
    {
        // Declared outside the try so the catch block can reach it and close the output file.
        XmlTextWriter objXmlWriterCb = null;
        try
        {
            // getCountryName returns dash-separated text and the second part is kept, so A-B gives
            // B; an empty result becomes "0".
            countryStr = markup_function.getCountryName(arrivalCode);
            if (countryStr != "")
            {
                countryStr = countryStr.Split('-')[1].ToString();
            }
            else
            {
                countryStr = "0";
            }
            // One pre file is loaded per call, chosen by apiType. Any other value loads nothing,
            // so the ItineraryDetails lookup in the loop header finds no table, and the outer
            // catch ends the run after the output file has been created.
            if (apiType == "VB")
            {
                dsMasterXml.ReadXml(xmlPath + "/MasterAirDetailsPre_VB.xml");
            }
            if (apiType == "BR")
            {
                dsMasterXml.ReadXml(xmlPath + "/MasterAirDetailsPre_BR.xml");
            }
            if (apiType == "CB")
            {
                dsMasterXml.ReadXml(xmlPath + "/MasterAirDetailsPre_CB.xml");
            }
            if (apiType == "MY")
            {
                dsMasterXml.ReadXml(xmlPath + "/MasterAirDetailsPre_MY.xml");
            }
            if (!object.Equals(dsMasterXml, null))
            {
                MarkupHelper markuphelper = new MarkupHelper();

                // Fetched once per call, before the loop, so every itinerary is checked against
                // the same code-share list.
                dtAirlineCodeShare = markuphelper.GetAirlineCodeShare(accountNo, departCode, arrivalCode);

                // Creates or overwrites the output file. With a null encoding, XmlTextWriter
                // writes UTF-8.
                objXmlWriterCb = new XmlTextWriter(xmlPath + "/MasterAirDetails_" + apiType + ".xml", null);
                objXmlWriterCb.Formatting = System.Xml.Formatting.Indented;
                objXmlWriterCb.WriteStartDocument();
                // Root element; each visible itinerary becomes one ItineraryDetails child of it.
                objXmlWriterCb.WriteStartElement("MasterDetails");
                // The loop index i doubles as the parent key. ReadXml numbers nested parent rows
                // 0, 1, 2… in ItineraryDetails_Id, so filtering the child tables by i finds this
                // itinerary's rows.
                for (int i = 0; i <= dsMasterXml.Tables["ItineraryDetails"].Rows.Count - 1; i++)
                {
                    string retBookingCode = null;

                    // Durations are kept as whole hours and minutes. For a one-way search the
                    // return parts stay 0.
                    decimal dDuration = 0, rDuration = 0, dMin = 0, rMin = 0, departTime = 0, returnTime = 0;
                    isFareVisible = true;

                    // CopyToDataTable throws when no rows match, so an itinerary without depart
                    // segments stops the whole run through the outer catch.
                    dtDepartFlight = dsMasterXml.Tables["DepartPaxRow"].AsEnumerable().Where(x => x.Field<int>("ItineraryDetails_Id") == i).CopyToDataTable();
                    dtItineraryDetails = dsMasterXml.Tables["ItineraryDetails"].AsEnumerable().Where(x => x.Field<int>("ItineraryDetails_Id") == i).CopyToDataTable();
                    // The presence of the ReturnPaxRow table marks a round trip. The check is
                    // repeated for each itinerary but gives the same answer every time.
                    if (dsMasterXml.Tables.Contains("ReturnPaxRow") == true)
                    {
                        dtReturnFlight = dsMasterXml.Tables["ReturnPaxRow"].AsEnumerable().Where(x => x.Field<int>("ItineraryDetails_Id") == i).CopyToDataTable();
                        jType = "R";
                        retBookingCode = dtReturnFlight.Rows[0]["BookingCode"].ToString();
                        // Durations are parsed from text such as 5h 30m. The part before the
                        // space, cut at h, gives 5; the part after it, cut at m, gives 30. Text in
                        // another form throws here, outside the inner try, and ends the run.
                        rDuration = decimal.Parse(dtItineraryDetails.Rows[0]["ReturnDuration"].ToString().Split(' ')[0].Split('h')[0]);
                        rMin = decimal.Parse(dtItineraryDetails.Rows[0]["ReturnDuration"].ToString().Split(' ')[1].Split('m')[0]);
                    }
                    // Any exception from the visibility checks, such as a missing
                    // CodeShareDisabled setting or column, is swallowed here, and isFareVisible
                    // keeps whatever value it already has.
                    try
                    {
                        for (int dcount = 0; dcount <= dtDepartFlight.Rows.Count - 1; dcount++)
                        {
                            // Same-airline rule, active only when the setting is 1. The first
                            // depart segment's airline is remembered, and any depart segment with
                            // a different airline hides the fare.
                            if (ConfigurationManager.AppSettings["isSameJourneyAirline"] != null && ConfigurationManager.AppSettings["isSameJourneyAirline"].ToString() == "1")
                            {
                                if (dcount == 0)
                                {
                                    SameJourneyAirline = dtDepartFlight.Rows[0]["DepartAirlineCode"].ToString();
                                }
                                if (SameJourneyAirline != dtDepartFlight.Rows[dcount]["DepartAirlineCode"].ToString())
                                {
                                    isFareVisible = false;
                                }
                            }
                        }
                        // Return segments are compared with the airline of the first depart
                        // segment, so a round trip stays visible only when all of its segments
                        // share one airline.
                        for (int dcount = 0; dcount <= dtReturnFlight.Rows.Count - 1; dcount++)
                        {
                            if (ConfigurationManager.AppSettings["isSameJourneyAirline"] != null && ConfigurationManager.AppSettings["isSameJourneyAirline"].ToString() == "1")
                            {
                                if (SameJourneyAirline != dtReturnFlight.Rows[dcount]["ReturnAirlineCode"].ToString())
                                {
                                    isFareVisible = false;
                                }
                            }
                        }

                        // Code-share filtering applies only to BR results and only when
                        // CodeShareDisabled is 1.
                        if (apiType == "BR")
                        {
                            for (int dcount = 0; dcount <= dtDepartFlight.Rows.Count - 1; dcount++)
                            {
                                if (ConfigurationManager.AppSettings["CodeShareDisabled"].ToString() == "1")
                                {                                    
                                    if (dtAirlineCodeShare != null && dtAirlineCodeShare.Rows.Count > 0)
                                    {
                                        for (int l = 0; l < dtAirlineCodeShare.Rows.Count; l++)
                                        {
                                            // A segment is hidden when its Carrier equals a
                                            // code-share row's airlineCode and that row's
                                            // airlineCode_codeShare text contains the segment's
                                            // TicketCarrier. The break leaves only the code-share
                                            // loop, so later segments are still checked.
                                            if (dtAirlineCodeShare.Rows[l]["airlineCode"].ToString().Equals(dtDepartFlight.Rows[dcount]["Carrier"].ToString()) && dtAirlineCodeShare.Rows[l]["airlineCode_codeShare"].ToString().Contains(dtDepartFlight.Rows[dcount]["TicketCarrier"].ToString()))
                                            {
                                                isFareVisible = false; break;
                                            }
                                        }

                                    }

                                }
                            }
                            for (int dcount = 0; dcount <= dtReturnFlight.Rows.Count - 1; dcount++)
                            {
                                if (ConfigurationManager.AppSettings["CodeShareDisabled"].ToString() == "1")
                                {
                                    if (dtAirlineCodeShare != null && dtAirlineCodeShare.Rows.Count > 0)
                                    {
                                        for (int l = 0; l < dtAirlineCodeShare.Rows.Count; l++)
                                        {
                                            if (dtAirlineCodeShare.Rows[l]["airlineCode"].ToString().Equals(dtReturnFlight.Rows[dcount]["Carrier"].ToString()) && dtAirlineCodeShare.Rows[l]["airlineCode_codeShare"].ToString().Contains(dtReturnFlight.Rows[dcount]["TicketCarrier"].ToString()))
                                            {
                                                isFareVisible = false; break;
                                            }
                                        }

                                    }
                                }
                            }
                            
                        }
                    }
                    catch
                    {
                    }
                    // Hidden itineraries are skipped entirely, so the written indexes can have
                    // gaps, such as VB_0 followed by VB_2.
                    if (isFareVisible == true)
                    {
                        // Misc rows are matched by MiscDetails_Id equal to i, so the misc tables
                        // must list itineraries in the same order as ItineraryDetails.
                        dtDepartMiscDetails = dsMasterXml.Tables["DepartMiscDetails"].AsEnumerable().Where(x => x.Field<int>("MiscDetails_Id") == i).CopyToDataTable();
                        if (jType == "R")
                        {
                            dtReturnMiscDetails = dsMasterXml.Tables["ReturnMiscDetails"].AsEnumerable().Where(x => x.Field<int>("MiscDetails_Id") == i).CopyToDataTable();
                        }
                        string depStopCount, depAirlineCode, depBookingCode;
                        // Stops are counted as segments minus one: three segments give 2, and a
                        // nonstop flight gives 0.
                        depStopCount = (dtDepartFlight.Rows.Count - 1).ToString();
                        depAirlineCode = dtDepartFlight.Rows[0]["DepartAirlineCode"].ToString();
                        depBookingCode = dtDepartFlight.Rows[0]["BookingCode"].ToString();

                        // Parsed with the same hours-then-minutes split as the return duration;
                        // text in another form ends the run through the outer catch.
                        dDuration = decimal.Parse(dtItineraryDetails.Rows[0]["DepartDuration"].ToString().Split(' ')[0].Split('h')[0]);
                        dMin = decimal.Parse(dtItineraryDetails.Rows[0]["DepartDuration"].ToString().Split(' ')[1].Split('m')[0]);
                        retTravelTime = 0;

                        // With ShowOfflineFare true, the offline fare lookup runs for every
                        // itinerary. bool.Parse throws if the setting is absent or not true/false,
                        // which ends the run. When the setting is false, isOnlineFare is never
                        // changed and stays true.
                        if (bool.Parse(ConfigurationManager.AppSettings["ShowOfflineFare"].ToString()) == true)
                        {
                            string returnAirlineCode = "";
                            string retStopCount = "0";
                            if (jType == "R")
                            {
                                returnAirlineCode = dtReturnFlight.Rows[0]["ReturnAirlineCode"].ToString();
                                retStopCount = (dtReturnFlight.Rows.Count - 1).ToString();
                            }
                            CheckOffline_OnlineFare objCheckOnlineOffline = new CheckOffline_OnlineFare();
                            // Returns whether the supplier fare should be shown and fills the
                            // three per-type offline fares by reference. Those fares are used in
                            // the comparison and in the offline output below.
                            isOnlineFare = objCheckOnlineOffline.ConvertOffline_Online(departCode, arrivalCode, departDt, cabinCode, depAirlineCode, int.Parse(depStopCount), ref adtOfflineFare, ref chdOfflineFare, ref infOfflineFare, Adt, Chd, Inf, returnAirlineCode, int.Parse(retStopCount), accountNo, depBookingCode, retBookingCode, returnDt, xmlPath);
                        }

                        // Each type's supplier fare is base plus taxes, e.g. 4000 + 850 = 4850. A
                        // type whose count is "0" (or empty, for child and infant) leaves its
                        // field as it was.
                        if (dtItineraryDetails.Rows[0]["AdtCount"].ToString() != "0")
                        {
                            adtTotFare = decimal.Parse(dtItineraryDetails.Rows[0]["AdtBaseFare"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[0]["AdtTaxFees"].ToString());
                        }
                        if (!string.IsNullOrEmpty(dtItineraryDetails.Rows[0]["ChdCount"].ToString()) && dtItineraryDetails.Rows[0]["ChdCount"].ToString() != "0")
                        {
                            chdTotFare = decimal.Parse(dtItineraryDetails.Rows[0]["ChdBaseFare"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[0]["ChdTaxFees"].ToString());
                        }
                        if (!string.IsNullOrEmpty(dtItineraryDetails.Rows[0]["InfCount"].ToString()) && dtItineraryDetails.Rows[0]["InfCount"].ToString() != "0")
                        {
                            infTotFare = decimal.Parse(dtItineraryDetails.Rows[0]["InfBaseFare"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[0]["InfTaxFees"].ToString());
                        }
                        retTravelTime = 0;
                        // Hours and minutes are packed as hours.minutes, not as a fraction of an
                        // hour. 5h 30m becomes 5.30 and 2h 5m becomes 2.05, because minutes are
                        // padded to two digits. A one-way search gives a return value of 0.00.
                        departTime = Convert.ToDecimal(dDuration.ToString() + "." + dMin.ToString("00"));
                        returnTime = Convert.ToDecimal(rDuration.ToString() + "." + rMin.ToString("00"));
                        // Stop counts passed to the markup rules. With no return segments, the
                        // return value is -1.
                        int OrigDepartSector = dtDepartFlight.Rows.Count - 1;
                        int OrigArrivalSector = dtReturnFlight.Rows.Count - 1;

                        if (apiType == "BR")
                        {
                            // Only BR itineraries carry an AdtPaxType column that is read here.
                            AdtPaxType = dtItineraryDetails.Rows[0]["AdtPaxType"].ToString().ToLower();
                        }
                        // Returns the total markup and fills adtMarkup, chdMarkup and infMarkup by
                        // reference. These feed the comparison below and the per-type MiscFees
                        // elements.
                        totalMarkup = markup_function.getTotalMarkupWithMarkupType(departCode, arrivalCode, depAirlineCode, cabinCode, int.Parse(Adt), int.Parse(Chd), int.Parse(Inf), departDt, returnDt, departTime, returnTime, ref adtMarkup, ref chdMarkup, ref infMarkup, accountNo, "", countryStr, adtTotFare, chdTotFare, infTotFare, OrigDepartSector, OrigArrivalSector, depBookingCode, retBookingCode, null, null, AdtPaxType);



                        decimal offlineFare, markup, totFare;
                        offlineFare = 0;
                        markup = 0;
                        // offlineFare and markup add one amount per passenger type present, not
                        // one per passenger. Offline fares are added only for offline itineraries,
                        // and child and infant amounts only when their counts are not "0".
                        if (isOnlineFare == false)
                        {
                            offlineFare = adtOfflineFare;
                            
                        }
                        markup = adtMarkup;
                        if (Chd != "0")
                        {
                            markup = markup + chdMarkup;
                            if (isOnlineFare == false)
                            {
                                offlineFare = offlineFare + chdOfflineFare;
                            }
                        }
                        if (Inf != "0")
                        {
                            markup = markup + infMarkup;
                            if (isOnlineFare == false)
                            {
                                offlineFare = offlineFare + infOfflineFare;
                            }
                        }
                        // Example: TotAmount 10000 with an adult markup of 200 and a child markup
                        // of 100 gives 10300. Offline fares of 6000 + 5000 = 11000 exceed that, so
                        // the itinerary is switched back to the online fare.
                        totFare = decimal.Parse(dtItineraryDetails.Rows[0]["TotAmount"].ToString()) + markup;
                        // For an online itinerary offlineFare stays 0, so in practice this
                        // comparison only changes offline ones.
                        if (offlineFare > totFare)
                        {
                            isOnlineFare = true;
                        }
                        // The index names the source. Online itineraries get apiType_i, such as
                        // BR_4. Offline ones get db_ followed by i and then 1000, because the
                        // expression is joined as text from left to right: i = 4 gives db_41000.
                        if (isOnlineFare == true)
                        {
                            indexIdStr = apiType + "_" + i;
                        }
                        else
                        {
                            indexIdStr = "db_" + i + 1000;
                        }
                        // Every itinerary element carries the full set of child, infant and youth
                        // fields, written empty when unused, so all itineraries have the same
                        // shape.
                        objXmlWriterCb.WriteStartElement("ItineraryDetails");
                        objXmlWriterCb.WriteAttributeString("index", indexIdStr);
                        // Online branch: the supplier base, raw and tax amounts are copied as they
                        // stand, and each type's markup is written as its MiscFees.
                        if (isOnlineFare == true)
                        {
                            objXmlWriterCb.WriteStartElement("AdtCount");
                            objXmlWriterCb.WriteString(Adt);
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("AdtBaseFare");
                            objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["AdtBaseFare"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("RowAdtBaseFare");
                            objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["RowAdtBaseFare"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("AdtTaxFees");
                            objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["AdtTaxFees"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("AdtMiscFees");
                            objXmlWriterCb.WriteString(adtMarkup.ToString());
                            objXmlWriterCb.WriteEndElement();
                            if (Chd != "0")
                            {
                                objXmlWriterCb.WriteStartElement("ChdCount");
                                objXmlWriterCb.WriteString(Chd);
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("ChdBaseFare");
                                objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["ChdBaseFare"].ToString());
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("RowChdBaseFare");
                                objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["RowChdBaseFare"].ToString());
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("ChdTaxFees");
                                objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["ChdTaxFees"].ToString());
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("ChdMiscFees");
                                objXmlWriterCb.WriteString(chdMarkup.ToString());
                                objXmlWriterCb.WriteEndElement();
                            }
                            else
                            {
                                // Child fields are still emitted, empty, when there are no
                                // children; the raw child fare is omitted in this case.
                                objXmlWriterCb.WriteStartElement("ChdCount");
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("ChdBaseFare");
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("ChdTaxFees");
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("ChdMiscFees");
                                objXmlWriterCb.WriteEndElement();
                            }
                            if (Inf != "0")
                            {
                                objXmlWriterCb.WriteStartElement("InfCount");
                                objXmlWriterCb.WriteString(Inf);
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("InfBaseFare");
                                objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["InfBaseFare"].ToString());
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("RowInfBaseFare");
                                objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["RowInfBaseFare"].ToString());
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("InfTaxFees");
                                objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["InfTaxFees"].ToString());
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("InfMiscFees");
                                objXmlWriterCb.WriteString(infMarkup.ToString());
                                objXmlWriterCb.WriteEndElement();
                            }
                            else
                            {
                                objXmlWriterCb.WriteStartElement("InfCount");
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("InfBaseFare");
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("InfTaxFees");
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("InfMiscFees");
                                objXmlWriterCb.WriteEndElement();
                            }
                            // Youth fields are always written empty.
                            objXmlWriterCb.WriteStartElement("YthCount");
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("YthBaseFare");
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("YthTaxFees");
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("YthMiscFees");
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("TotAmount");
                            // The displayed total is the supplier total plus the total markup,
                            // e.g. 10000 + 300 = 10300. RowTotAmount keeps the supplier figure
                            // unchanged.
                            objXmlWriterCb.WriteString((decimal.Parse(dtItineraryDetails.Rows[0]["TotAmount"].ToString()) + totalMarkup).ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("RowTotAmount");
                            objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["RowTotAmount"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("TotAmountMarkup");
                            objXmlWriterCb.WriteString((decimal.Parse(dtItineraryDetails.Rows[0]["TotAmount"].ToString()) + totalMarkup).ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("markupAmt");
                            objXmlWriterCb.WriteString(totalMarkup.ToString());
                            objXmlWriterCb.WriteEndElement();
                        }
                        else
                        {
                            // Offline branch: each type's offline fare is written as both its base
                            // and its raw fare, with taxes and fees fixed at 0.00. The total is
                            // built from fare times passenger count.
                            objXmlWriterCb.WriteStartElement("AdtCount");
                            objXmlWriterCb.WriteString(Adt);
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("AdtBaseFare");
                            objXmlWriterCb.WriteString(adtOfflineFare.ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("RowAdtBaseFare");
                            objXmlWriterCb.WriteString(adtOfflineFare.ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("AdtTaxFees");
                            objXmlWriterCb.WriteString("0.00");
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("AdtMiscFees");
                            objXmlWriterCb.WriteString("0.00");
                            objXmlWriterCb.WriteEndElement();
                            // Example: an adult fare of 5000 for 2 adults plus a child fare of
                            // 4000 for 1 child gives 14000. Infants add infOfflineFare times Inf
                            // in the same way.
                            decimal totAmount = adtOfflineFare * int.Parse(Adt);
                            if (Chd != "0")
                            {
                                objXmlWriterCb.WriteStartElement("ChdCount");
                                objXmlWriterCb.WriteString(Chd);
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("ChdBaseFare");
                                objXmlWriterCb.WriteString(chdOfflineFare.ToString());
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("RowChdBaseFare");
                                objXmlWriterCb.WriteString(chdOfflineFare.ToString());
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("ChdTaxFees");
                                objXmlWriterCb.WriteString("0.00");
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("ChdMiscFees");
                                objXmlWriterCb.WriteString("0.00");
                                objXmlWriterCb.WriteEndElement();
                                totAmount = totAmount + (chdOfflineFare * int.Parse(Chd));
                            }
                            else
                            {
                                objXmlWriterCb.WriteStartElement("ChdCount");
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("ChdBaseFare");
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("ChdTaxFees");
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("ChdMiscFees");
                                objXmlWriterCb.WriteEndElement();
                            }
                            if (Inf != "0")
                            {
                                objXmlWriterCb.WriteStartElement("InfCount");
                                objXmlWriterCb.WriteString(Inf);
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("InfBaseFare");
                                objXmlWriterCb.WriteString(infOfflineFare.ToString());
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("RowInfBaseFare");
                                objXmlWriterCb.WriteString(infOfflineFare.ToString());
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("InfTaxFees");
                                objXmlWriterCb.WriteString("0.00");
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("InfMiscFees");
                                objXmlWriterCb.WriteString("0.00");
                                objXmlWriterCb.WriteEndElement();
                                totAmount = totAmount + (infOfflineFare * int.Parse(Inf));
                            }
                            else
                            {
                                objXmlWriterCb.WriteStartElement("InfCount");
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("InfBaseFare");
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("InfTaxFees");
                                objXmlWriterCb.WriteEndElement();
                                objXmlWriterCb.WriteStartElement("InfMiscFees");
                                objXmlWriterCb.WriteEndElement();
                            }
                            objXmlWriterCb.WriteStartElement("TotAmount");
                            objXmlWriterCb.WriteString(totAmount.ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("RowTotAmount");
                            objXmlWriterCb.WriteString(totAmount.ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("TotAmountMarkup");
                            objXmlWriterCb.WriteString(totAmount.ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("markupAmt");
                            // The markup is zero for offline itineraries, since a value minus
                            // itself is always 0.
                            objXmlWriterCb.WriteString((totAmount - totAmount).ToString());
                            objXmlWriterCb.WriteEndElement();
                        }
                        objXmlWriterCb.WriteStartElement("AirlineCode");
                        objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["AirlineCode"].ToString());
                        objXmlWriterCb.WriteEndElement();
                        objXmlWriterCb.WriteStartElement("DepartAirlineCode");
                        objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["DepartAirlineCode"].ToString());
                        objXmlWriterCb.WriteEndElement();
                        objXmlWriterCb.WriteStartElement("DepartAirlineName");
                        objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["DepartAirlineName"].ToString());
                        objXmlWriterCb.WriteEndElement();
                        objXmlWriterCb.WriteStartElement("DepartStopCount");
                        // The stop count is derived again from the number of outbound segments,
                        // matching depStopCount.
                        objXmlWriterCb.WriteString((dtDepartFlight.Rows.Count - 1).ToString());
                        objXmlWriterCb.WriteEndElement();
                        objXmlWriterCb.WriteStartElement("DepartDepCityCode");
                        objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["DepartDepCityCode"].ToString());
                        objXmlWriterCb.WriteEndElement();
                        objXmlWriterCb.WriteStartElement("DepartArrCityCode");
                        // Arrival city and date come from the last outbound segment, which is the
                        // final destination of a connecting journey.
                        objXmlWriterCb.WriteString(dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["DepartArrCityCode"].ToString());
                        objXmlWriterCb.WriteEndElement();
                        objXmlWriterCb.WriteStartElement("DepartDepDate");
                        objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["DepartDepDate"].ToString());
                        objXmlWriterCb.WriteEndElement();
                        objXmlWriterCb.WriteStartElement("DepartArrDate");
                        objXmlWriterCb.WriteString(dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["DepartArrDate"].ToString());
                        objXmlWriterCb.WriteEndElement();
                        // Equipment is empty at itinerary level; each segment carries its own
                        // value below.
                        objXmlWriterCb.WriteStartElement("Equipment");
                        objXmlWriterCb.WriteEndElement();
                        objXmlWriterCb.WriteStartElement("DepartBookingCode");
                        objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["DepartBookingCode"].ToString());
                        objXmlWriterCb.WriteEndElement();
                        // One DepartPaxRow is written per outbound segment, with Id numbered from
                        // 0 in file order.
                        for (int a = 0; a < dtDepartFlight.Rows.Count; a++)
                        {
                            objXmlWriterCb.WriteStartElement("DepartPaxRow");
                            objXmlWriterCb.WriteAttributeString("Id", a.ToString());
                            objXmlWriterCb.WriteStartElement("DepartAirlineCode");
                            objXmlWriterCb.WriteString(dtDepartFlight.Rows[a]["DepartAirlineCode"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("DepartAirlineName");
                            objXmlWriterCb.WriteString(dtDepartFlight.Rows[a]["DepartAirlineName"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("DepartDepCityName");
                            objXmlWriterCb.WriteString(dtDepartFlight.Rows[a]["DepartDepCityName"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("DepartDepCityCode");
                            objXmlWriterCb.WriteString(dtDepartFlight.Rows[a]["DepartDepCityCode"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("DepartDepTime");
                            objXmlWriterCb.WriteString(dtDepartFlight.Rows[a]["DepartDepTime"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("DepartDepDate");
                            objXmlWriterCb.WriteString(dtDepartFlight.Rows[a]["DepartDepDate"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("DepartDepFlightno");
                            objXmlWriterCb.WriteString(dtDepartFlight.Rows[a]["DepartDepFlightno"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("DepartArrCityName");
                            objXmlWriterCb.WriteString(dtDepartFlight.Rows[a]["DepartArrCityName"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("DepartArrCityCode");
                            objXmlWriterCb.WriteString(dtDepartFlight.Rows[a]["DepartArrCityCode"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("DepartArrTime");
                            objXmlWriterCb.WriteString(dtDepartFlight.Rows[a]["DepartArrTime"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("DepartArrDate");
                            objXmlWriterCb.WriteString(dtDepartFlight.Rows[a]["DepartArrDate"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("OriginTerminal");
                            objXmlWriterCb.WriteString(dtDepartFlight.Rows[a]["OriginTerminal"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("DestinationTerminal");
                            objXmlWriterCb.WriteString(dtDepartFlight.Rows[a]["DestinationTerminal"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("TravelTime");
                            objXmlWriterCb.WriteString(dtDepartFlight.Rows[a]["TravelTime"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("Equipment");
                            objXmlWriterCb.WriteString(dtDepartFlight.Rows[a]["Equipment"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("BookingCode");
                            objXmlWriterCb.WriteString(dtDepartFlight.Rows[a]["BookingCode"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteEndElement();
                        }
                        objXmlWriterCb.WriteStartElement("DepStopDurationColor");
                        objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["DepStopDurationColor"].ToString());
                        objXmlWriterCb.WriteEndElement();
                        objXmlWriterCb.WriteStartElement("DepartDuration");
                        objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["DepartDuration"].ToString());
                        objXmlWriterCb.WriteEndElement();
                        // Runs zero times when no return segments were loaded, so no ReturnPaxRow
                        // is written.
                        for (int b = 0; b < dtReturnFlight.Rows.Count; b++)
                        {
                            objXmlWriterCb.WriteStartElement("ReturnPaxRow");
                            objXmlWriterCb.WriteAttributeString("Id", b.ToString());
                            objXmlWriterCb.WriteStartElement("ReturnAirlineCode");
                            objXmlWriterCb.WriteString(dtReturnFlight.Rows[b]["ReturnAirlineCode"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("ReturnAirlineName");
                            objXmlWriterCb.WriteString(dtReturnFlight.Rows[b]["ReturnAirlineName"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("ReturnDepCityName");
                            objXmlWriterCb.WriteString(dtReturnFlight.Rows[b]["ReturnDepCityName"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("ReturnDepCityCode");
                            objXmlWriterCb.WriteString(dtReturnFlight.Rows[b]["ReturnDepCityCode"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("ReturnDepTime");
                            objXmlWriterCb.WriteString(dtReturnFlight.Rows[b]["ReturnDepTime"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("ReturnDepDate");
                            objXmlWriterCb.WriteString(dtReturnFlight.Rows[b]["ReturnDepDate"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("ReturnDepFlightno");
                            objXmlWriterCb.WriteString(dtReturnFlight.Rows[b]["ReturnDepFlightno"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("ReturnArrCityName");
                            objXmlWriterCb.WriteString(dtReturnFlight.Rows[b]["ReturnArrCityName"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("ReturnArrCityCode");
                            objXmlWriterCb.WriteString(dtReturnFlight.Rows[b]["ReturnArrCityCode"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("ReturnArrTime");
                            objXmlWriterCb.WriteString(dtReturnFlight.Rows[b]["ReturnArrTime"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("ReturnArrDate");
                            objXmlWriterCb.WriteString(dtReturnFlight.Rows[b]["ReturnArrDate"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("OriginTerminal");
                            objXmlWriterCb.WriteString(dtReturnFlight.Rows[b]["OriginTerminal"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("DestinationTerminal");
                            objXmlWriterCb.WriteString(dtReturnFlight.Rows[b]["DestinationTerminal"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("TravelTime");
                            objXmlWriterCb.WriteString(dtReturnFlight.Rows[b]["TravelTime"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("Equipment");
                            objXmlWriterCb.WriteString(dtReturnFlight.Rows[b]["Equipment"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteStartElement("BookingCode");
                            objXmlWriterCb.WriteString(dtReturnFlight.Rows[b]["BookingCode"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteEndElement();
                        }
                        // The stored return stop colour is used only when there is more than one
                        // return segment. A nonstop return and a one-way search both get 1.
                        if (dtReturnFlight.Rows.Count > 1)
                        {
                            objXmlWriterCb.WriteStartElement("RetStopDurationColor");
                            objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["RetStopDurationColor"].ToString());
                            objXmlWriterCb.WriteEndElement();
                        }
                        else
                        {
                            objXmlWriterCb.WriteStartElement("RetStopDurationColor");
                            objXmlWriterCb.WriteString("1");
                            objXmlWriterCb.WriteEndElement();
                        }
                        if (jType == "R")
                        {
                            objXmlWriterCb.WriteStartElement("ReturnDuration");
                            objXmlWriterCb.WriteString(dtItineraryDetails.Rows[0]["ReturnDuration"].ToString());
                            objXmlWriterCb.WriteEndElement();
                        }
                        objXmlWriterCb.WriteComment("Misc Details");
                        objXmlWriterCb.WriteStartElement("MiscDetails");
                        // Only the first misc row's Key is written, with Id fixed at 0.
                        objXmlWriterCb.WriteStartElement("DepartMiscDetails");
                        objXmlWriterCb.WriteAttributeString("Id", "0");
                        objXmlWriterCb.WriteStartElement("Key");
                        objXmlWriterCb.WriteString(dtDepartMiscDetails.Rows[0]["Key"].ToString());
                        objXmlWriterCb.WriteEndElement();
                        objXmlWriterCb.WriteEndElement();
                        if (jType == "R")
                        {
                            objXmlWriterCb.WriteStartElement("ReturnMiscDetails");
                            objXmlWriterCb.WriteAttributeString("Id", "0");
                            objXmlWriterCb.WriteStartElement("Key");
                            objXmlWriterCb.WriteString(dtReturnMiscDetails.Rows[0]["Key"].ToString());
                            objXmlWriterCb.WriteEndElement();
                            objXmlWriterCb.WriteEndElement();
                        }
                        objXmlWriterCb.WriteStartElement("FareRuleKey");
                        // FareRuleKey is read by row position i rather than filtered by id, so
                        // MiscDetails rows must line up with the itinerary order.
                        objXmlWriterCb.WriteString(dsMasterXml.Tables["MiscDetails"].Rows[i]["FareRuleKey"].ToString());
                        objXmlWriterCb.WriteEndElement();
                        // FareInfoRef, FareType and FareBasis are written empty.
                        objXmlWriterCb.WriteStartElement("FareInfoRef");
                        objXmlWriterCb.WriteEndElement();
                        objXmlWriterCb.WriteStartElement("FareType");
                        objXmlWriterCb.WriteEndElement();
                        objXmlWriterCb.WriteStartElement("FareBasis");
                        objXmlWriterCb.WriteEndElement();
                        // These two calls close MiscDetails and then ItineraryDetails. Dropping
                        // one would nest the next itinerary inside this one.
                        objXmlWriterCb.WriteEndElement();
                        objXmlWriterCb.WriteEndElement();
                    }
                }
                // Closes MasterDetails after the last itinerary. With no visible itineraries the
                // file holds just an empty root element.
                objXmlWriterCb.WriteEndElement();
                objXmlWriterCb.WriteEndDocument();
                objXmlWriterCb.Close();
            }
        }

        catch (Exception ex)
        {
            // Only the stack trace is logged, and the caller receives no exception.
            exception.WriteAPIError(ex.StackTrace);
            if (objXmlWriterCb != null)
            {
                // Closing here releases the output file even when the run stopped part-way.
                objXmlWriterCb.Close();
            }
        }

    }
}
