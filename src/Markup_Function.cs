/*
 * Computes the markup added to an air fare for adult, child and infant passengers. The rules come
 * from a database helper and are cached in the ASP.NET session, which is kept per user.
 * getTotalMarkupValue does a simple wildcard match, but a single default amount replaces it when
 * the settings table read by CheckIsDefaultMarkupOn has markup switched on.
 * getTotalMarkupWithMarkupType scores the rules by how generic they are, caches them sorted, then
 * scans them in two passes (rows without and with a return booking class) and averages the
 * results. Instance fields carry criteria and totals between calls, and getCountryName looks up a
 * city in an XML file.
 */
using System;
using System.Linq;
using System.Data;
using System.Configuration;

using System.Xml.Linq;

/// <summary>
/// Every calculation writes into the instance fields declared below. One instance therefore keeps
/// its totals, its Markup criteria object and its loaded tables from one call to the next. A new
/// instance starts with all of them at zero or empty, while the session caches it fills outlive it
/// and are seen by any later instance in the same session.
/// </summary>
public class Markup_Function
{
    /// <summary>
    /// totalMarkup is the value both public markup methods return. Because it is a field, a call
    /// that exits before reaching an assignment returns whatever an earlier call on this instance
    /// left in it. totalMarkup1 collects the return-booking-class pass of
    /// getTotalMarkupWithMarkupType. Inside both methods, ref parameters with the same names hide
    /// the adtMarkup, chdMarkup and infMarkup fields, so the methods work on the caller's variables
    /// instead.
    /// </summary>
    decimal totalMarkup = 0, totalMarkup1 = 0, adtMarkup = 0, chdMarkup = 0, infMarkup = 0;
    /// <summary>
    /// These hold the per-type results of the second pass, which uses rows that have a
    /// ReturnBookingClass. They are reset to zero before each scan and merged into the caller's ref
    /// values at the end of getTotalMarkupWithMarkupType.
    /// </summary>
    decimal adtMarkup1 = 0, chdMarkup1 = 0, infMarkup1 = 0;
    /// <summary>
    /// Scratch counter, reset for each row while getTotalMarkupWithMarkupType counts how many of
    /// that rule's criteria are wildcards or empty.
    /// </summary>
    int priorityCount = 0;


    /// <summary>
    /// CheckIsDefaultMarkupOn fills this from the first row of the settings table. It is set
    /// whenever that row exists, even when markup is switched off, but getTotalMarkupValue only
    /// uses it when the flag below is true.
    /// </summary>
    decimal defaultMarkupAmount = 0;
    /// <summary>
    /// Holds the result of the last CheckIsDefaultMarkupOn call. It is false when the settings
    /// table is null or empty, or when its isMarkupOn column does not read as the text True.
    /// </summary>
    Boolean isDefaultMarkupOn = false;


    /// <summary>
    /// This criteria object is passed to both helper calls. Because it is a field, values set in
    /// one call stay on it for the next, including jType, AirlineCode and ReturnTravelDateFrom. The
    /// matching loops in getTotalMarkupWithMarkupType read markup.jType even when the rules came
    /// from the session and this call assigned nothing.
    /// </summary>
    Markup markup = new Markup();
    /// <summary>
    /// Data-access helper. MarkupDetails_InsertDeleteSelect returns the rule rows as a DataSet, and
    /// MarkupManage_SelectUpdate returns the default-markup settings table. In this class each call
    /// is made after markup.Type has been set to S.
    /// </summary>
    MarkupHelper markupHelper = new MarkupHelper();
    /// <summary>
    /// Holds the DataSet returned by the rule query; only its first table is read.
    /// </summary>
    DataSet dsMarkup = new DataSet();
    /// <summary>
    /// The rule table the matching loops scan. Depending on the path, it is replaced by a fresh
    /// query result, the session copy, or a filtered copy made by CopyToDataTable, which leaves the
    /// cached table itself unchanged.
    /// </summary>
    DataTable dtMarkupDetails = new DataTable();
    DataTable dtReturnMarkupDetails = new DataTable();
    /// <summary>
    /// The default-markup settings table, cached in the session under the key dtManageMarkup.
    /// </summary>
    DataTable dtManageMarkup = new DataTable();


    /// <summary>
    /// Price-band flags for the rule being tested. Every branch of each band check assigns both
    /// flags before they are read, so no value carries over from an earlier row or passenger type.
    /// </summary>
    Boolean isMinPrice = true, isMaxPrice = true;


    /// <summary>
    /// Receives the stack trace of any exception that reaches the outer catch of
    /// getTotalMarkupWithMarkupType. The other catches in this class drop their exceptions without
    /// recording them.
    /// </summary>
    ExceptionHandler exception = new ExceptionHandler();

    /// <summary>
    /// Returns the sum of the adult, child and infant markups for one fare and writes each part to
    /// the ref arguments. When default markup is on, the adult part is the default amount and the
    /// other two are 0. Otherwise every rule row whose route, airline, country, cabin and booking
    /// code fit the search (0 meaning any) sets the part for its passenger type. A later matching
    /// row overwrites an earlier one. Markups are always treated as fixed amounts here; the
    /// markupType column is not read.
    /// </summary>
    public decimal getTotalMarkupValue(string departCode, string arrivalCode, string airlineCode, string cabinClass, int adtCount, int chdCount, int infCount, string departDt, ref decimal adtMarkup, ref decimal chdMarkup, ref decimal infMarkup, string websiteId, string fareType, string country,string bookingCode, string retAirlineCode, string retBookingCode, string jType)
    {
     
        // The default-markup check runs first. It also loads or refreshes defaultMarkupAmount,
        // which the else branch further down relies on, so the order matters.
        if (!CheckIsDefaultMarkupOn())
        {
            // When the session holds no rule table, the rules are fetched for this search. The
            // fetched table serves this call only; this method does not store it in the session,
            // so it is queried again on the next call unless getTotalMarkupWithMarkupType has
            // cached it in the meantime.
            if (Object.Equals(System.Web.HttpContext.Current.Session["dtmarkupdetails"], null))
            {
                dtMarkupDetails = new DataTable();


                markup.DepartCode = departCode;
                markup.ArrivalCode = arrivalCode;
                markup.CabinClass = cabinClass;
                // DateTime.Parse uses the current culture. A departDt that does not parse throws,
                // and because this method has no catch the exception goes straight to the caller.
                markup.TravelDateFrom = DateTime.Parse(departDt);
                markup.Sa_AccountNo = websiteId;
                markup.DestinationCountry = country;
                // Only these criteria are set on this path. jType, AirlineCode and
                // ReturnTravelDateFrom stay as an earlier call on this instance left them on the
                // shared object, and the query receives them as they are.
                markup.Type = "S";

                // If the helper returns null, dtMarkupDetails stays the empty table created above,
                // and no rule applies.
                dsMarkup = markupHelper.MarkupDetails_InsertDeleteSelect(markup);

                if (!Object.Equals(dsMarkup, null))
                {
                    dtMarkupDetails = dsMarkup.Tables[0];
                    if (dtMarkupDetails.Rows.Count > 0)
                    {
                    }
                }
            }
            else
            {
                dtMarkupDetails = new DataTable();
                // A session value that is not a DataTable becomes null through the as cast. The
                // null check below then skips all matching.
                dtMarkupDetails = System.Web.HttpContext.Current.Session["dtMarkupDetails"] as DataTable;
            }


            // When the table is null or empty, the ref arguments are not touched. The returned
            // total is then simply the sum of whatever values the caller passed in.
            if (!Object.Equals(dtMarkupDetails, null))
            {
                if (dtMarkupDetails.Rows.Count > 0)
                {
                    // The parts are zeroed before the fare-type test. As a result, a
                    // published-fares search with published markup switched off returns 0 for all
                    // three parts and 0 in total.
                    adtMarkup = 0;
                    chdMarkup = 0;
                    infMarkup = 0;

                    Boolean isApplyMarkup = true;

                    // The config setting is read only when fareType contains PublicFaresOnly,
                    // because && stops at the first false operand. In that case the setting must
                    // exist, since calling ToString on a missing key throws. A null fareType
                    // throws on Contains.
                    if (fareType.Contains("PublicFaresOnly") && ConfigurationManager.AppSettings["isPublishedMarkOn"].ToString() == "0")
                    {
                        isApplyMarkup = false;
                    }

                    if (isApplyMarkup)
                    {
                        // Rows are scanned in table order, and each match overwrites the part for
                        // its passenger type, so the last matching row wins. The table cached by
                        // getTotalMarkupWithMarkupType is sorted with the most generic rules
                        // first, so when that copy is used, the most specific matching rule
                        // decides the value.
                        for (int z = 0; z < dtMarkupDetails.Rows.Count; z++)
                        {
                            // markupStr is a comma list read by position: depart 0, arrival 1,
                            // cabin 2, airline 3, country 4. A value with fewer than five entries
                            // throws IndexOutOfRangeException. For example, DEL,0,Y,0,0 matches
                            // departures from DEL in cabin Y for any arrival, airline and country.
                            // The string is split again for each field, but every split gives the
                            // same parts.
                            string arrivalPattern = dtMarkupDetails.Rows[z]["markupStr"].ToString().Trim().Split(',')[1].Trim();
                            string airlinePattern = dtMarkupDetails.Rows[z]["markupStr"].ToString().Trim().Split(',')[3].Trim();
                            string countryPattern = dtMarkupDetails.Rows[z]["markupStr"].ToString().Trim().Split(',')[4].Trim();
                            string cabinPattern = dtMarkupDetails.Rows[z]["markupStr"].ToString().Trim().Split(',')[2].Trim();
                            string departPattern = dtMarkupDetails.Rows[z]["markupStr"].ToString().Trim().Split(',')[0].Trim();
                            // The booking-code column holds a plain string of allowed codes. It is
                            // tested with Contains rather than being split on a separator.
                            string BookingPattern = dtMarkupDetails.Rows[z]["bookingCode"].ToString().Trim();

                            // Every criterion accepts an exact match or the wildcard 0. The
                            // airline criterion also treats an empty pattern as any airline. For
                            // the other criteria an empty pattern is compared as it stands, so it
                            // matches only an empty search value.
                            if (airlinePattern == airlineCode || airlinePattern == "0" || airlinePattern == "")
                            {
                                if (countryPattern == country || countryPattern == "0")
                                {
                                    if (arrivalPattern == arrivalCode || arrivalPattern == "0")
                                    {
                                        if (cabinPattern == cabinClass || cabinPattern == "0")
                                        {
                                            if (departPattern == departCode || departPattern == "0")
                                            {
                                                // Contains tests for a substring. Pattern YBM
                                                // matches bookingCode B, and also BM. An empty
                                                // bookingCode matches every pattern, while a null
                                                // bookingCode throws ArgumentNullException.
                                                if (BookingPattern.Contains(bookingCode) || BookingPattern == "")
                                                {


                                                    // The adult part is set for any row typed adt or 0,
                                                    // without checking adtCount. A row typed 0 can
                                                    // therefore also set the child and infant parts in
                                                    // the same iteration when those passengers are
                                                    // present.
                                                    if (dtMarkupDetails.Rows[z]["PaxType"].ToString().Trim().ToLower() == "adt" || dtMarkupDetails.Rows[z]["PaxType"].ToString().Trim() == "0")
                                                    {
                                                        // decimal.Parse follows the current culture, so the
                                                        // stored Markup text must use that culture's decimal
                                                        // separator. An amount that does not parse throws to
                                                        // the caller.
                                                        adtMarkup = decimal.Parse((dtMarkupDetails.Rows[z]["Markup"].ToString()));
                                                        string id = dtMarkupDetails.Rows[z]["Id"].ToString();

                                                    }
                                                    // Child and infant parts are assigned only when that
                                                    // passenger type is in the booking. With a count of
                                                    // 0 they stay at the 0 set before the loop, whatever
                                                    // the rows say.
                                                    if (chdCount != 0)
                                                    {
                                                        if (dtMarkupDetails.Rows[z]["PaxType"].ToString().Trim().ToLower() == "chd" || dtMarkupDetails.Rows[z]["PaxType"].ToString().Trim() == "0")
                                                        {
                                                            chdMarkup = decimal.Parse((dtMarkupDetails.Rows[z]["Markup"].ToString()));
                                                            string id = dtMarkupDetails.Rows[z]["Id"].ToString();
                                                        }
                                                    }

                                                    if (infCount != 0)
                                                    {

                                                        // A wildcard row typed 0 sets the infant part too,
                                                        // so one generic rule can give all three types the
                                                        // same amount.
                                                        if (dtMarkupDetails.Rows[z]["PaxType"].ToString().Trim().ToLower() == "inf" || dtMarkupDetails.Rows[z]["PaxType"].ToString().Trim() == "0")
                                                        {
                                                            infMarkup = decimal.Parse(dtMarkupDetails.Rows[z]["Markup"].ToString());
                                                            string id = dtMarkupDetails.Rows[z]["Id"].ToString();
                                                        }
                                                    }

                                                }
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        else
        {
            // In default mode the whole default amount goes on the adult part and nothing on child
            // or infant. The total therefore equals defaultMarkupAmount whatever the passenger
            // counts are.
            adtMarkup = defaultMarkupAmount;
            chdMarkup = 0;
            infMarkup = 0;
        }

        // The parts are added once per type, not multiplied by passenger counts. Adult 150, child
        // 100 and no infant give 250 for any number of adults or children.
        totalMarkup = adtMarkup + chdMarkup + infMarkup;

        return totalMarkup;

    }






    /// <summary>
    /// Reports whether a flat default markup replaces rule matching. The settings table is fetched
    /// once and cached in the session under dtManageMarkup, and later calls reuse it. A null query
    /// result is stored as null, so the next call queries again.
    /// </summary>
    private Boolean CheckIsDefaultMarkupOn()
    {
        if (Object.Equals(System.Web.HttpContext.Current.Session["dtManageMarkup"], null))
        {
            // Only Type is set before this query. Route, date and journey values already on the
            // shared markup object from an earlier call are sent along unchanged.
            markup.Type = "S";

            dtManageMarkup = markupHelper.MarkupManage_SelectUpdate(markup);
            System.Web.HttpContext.Current.Session["dtManageMarkup"] = dtManageMarkup;

        }
        else
        {
            dtManageMarkup = System.Web.HttpContext.Current.Session["dtManageMarkup"] as DataTable;
        }


        if (!Object.Equals(dtManageMarkup, null))
        {

            if (dtManageMarkup.Rows.Count > 0)
            {
                // markupAmount is parsed before the on/off test, so a row whose amount does not
                // parse throws even when markup is off. A boolean column reads as True or False
                // through ToString, so the text comparison below works as a flag test; any other
                // text counts as off.
                defaultMarkupAmount = decimal.Parse(dtManageMarkup.Rows[0]["markupAmount"].ToString());
                if (dtManageMarkup.Rows[0]["isMarkupOn"].ToString() == "True")
                {
                    isDefaultMarkupOn = true;
                }
                else
                {
                    isDefaultMarkupOn = false;
                }
            }
            else
            {
                isDefaultMarkupOn = false;
            }
        }
        else
        {
            isDefaultMarkupOn = false;
        }
        // Returns the flag. defaultMarkupAmount has been refreshed as a side effect, and
        // getTotalMarkupValue reads it right after this call.
        return isDefaultMarkupOn;
    }

    /// <summary>
    /// Returns the DestinationStr text of the first Destination element in DestinationStr.xml whose
    /// code equals cityCode. It returns an empty string when nothing matches or when anything
    /// fails.
    /// </summary>
    public string getCountryName(string cityCode)
    {

        string countryname = "";
        string country = "";
        try
        {
            // The file is loaded on every call from the folder named by the path app setting;
            // nothing is cached. XElement.Load runs when the query is built, but the where clause
            // is deferred and runs once for Any and again for First. A Destination element without
            // a code or DestinationStr child causes a NullReferenceException, which the catch
            // turns into an empty result.
            var countryname1 = from el in XElement.Load(ConfigurationManager.AppSettings["path"].ToString() + "xmlfiles/MasterDetailsXML/DestinationStr.xml").Elements("Destination")
                               where el.Element("code").Value == cityCode
                               select el.Element("DestinationStr").Value;

            // The comparison is ordinal and case-sensitive, so a cityCode written in lower case
            // does not match an element stored in upper case.
            if (countryname1.Any())
            {
                country = countryname1.First();
            }
            else
            {
                country = countryname;
            }
            return country;
        }
        catch (Exception ex)
        {
            // Any exception, such as a missing file, a missing setting or malformed XML, yields an
            // empty string and is not logged.
            return countryname = "";
        }
    }




    /// <summary>
    /// Computes per-type markups for one itinerary from fixed or percentage rules and returns their
    /// total. Rules are loaded once per session, scored by their number of wildcards and sorted
    /// with the most generic first, so in each pass the last matching row, the most specific, sets
    /// a type's markup. The first pass uses rows without ReturnBookingClass and matches on
    /// bookingCode. The second uses rows with one and matches on retBookingCode. Where both passes
    /// give a nonzero value, the two are averaged. Fares and counts are given per passenger type.
    /// </summary>
    public decimal getTotalMarkupWithMarkupType(string departCode, string arrivalCode, string airlineCode, string cabinClass, int adtCount, int chdCount, int infCount, string departDt, string returnDt, decimal totalDepartDuration, decimal totalReturnDuration, ref decimal adtMarkup, ref decimal chdMarkup, ref decimal infMarkup, string websiteId, string fareType, string country, decimal adtFare, decimal chdFare, decimal infFare, int departStopOverCount, int returnStopOverCount, string bookingCode, string retBookingCode = null, string specialJourneyMarkup = null, string jTypeStr = null, string AdtPaxType = null)
    {
        // An exception outside the inner matching try is logged here, and the method returns the
        // current totalMarkup field. Examples are an unparsable departDt or returnDt, or a failing
        // query.
        try
        {
            // The pax type the child blocks of the first pass accept besides the wildcard 0. It
            // stays empty when the booking has no children.
            string AdtPaxType1;

            // The database is queried only while neither session key is set. IsDBMarkupNull is set
            // when a query returns no rows. Later calls in that session then skip the query, find
            // no cached table and compute nothing.
            if (Object.Equals(System.Web.HttpContext.Current.Session["dtMarkupDetails"], null) && System.Web.HttpContext.Current.Session["IsDBMarkupNull"] == null)
            {

                // Cabin names are mapped to one-letter codes only on the query path. Other values
                // pass through unchanged, and on the cached path the mapping never runs. The
                // caller's variable is not affected, because the string is passed by value.
                if (cabinClass == "BIZ")
                    cabinClass = "J";
                else if (cabinClass == "ECO")
                    cabinClass = "Y";
                else if (cabinClass == "FST")
                    cabinClass = "F";
                else if (cabinClass == "FLX")
                    cabinClass = "P";

                dtMarkupDetails = new DataTable();

                markup.DepartCode = departCode;
                markup.ArrivalCode = arrivalCode;
                markup.CabinClass = cabinClass;
                markup.TravelDateFrom = DateTime.Parse(departDt);
                // Journey type is chosen in this order: specialJourneyMarkup, then jTypeStr, then
                // O or R derived from returnDt. Whatever value lands here is later compared with R
                // to decide whether the return duration and return stopover conditions apply.
                if (!String.IsNullOrEmpty(specialJourneyMarkup))
                {
                    markup.jType = specialJourneyMarkup;
                }
                else if (!String.IsNullOrEmpty(jTypeStr))
                {
                    markup.jType = jTypeStr;
                }
                else
                {
                    // returnDt must be an empty string for a one-way trip. Any other value,
                    // including null, selects R and is parsed as the return date; if that parse
                    // fails, the outer catch takes the exception.
                    markup.jType = "O";
                    if (returnDt != "")
                    {
                        markup.jType = "R";
                        markup.ReturnTravelDateFrom = DateTime.Parse(returnDt);
                    }
                }

                markup.Sa_AccountNo = websiteId;
                markup.DestinationCountry = country;
                markup.AirlineCode = airlineCode;
                markup.Type = "S";

                // If the helper returns null, dtMarkupDetails stays the empty table created above
                // and neither cache key is set, so the next call queries again.
                dsMarkup = markupHelper.MarkupDetails_InsertDeleteSelect(markup);
                if (!Object.Equals(dsMarkup, null))
                {
                    dtMarkupDetails = dsMarkup.Tables[0];
                    if (dtMarkupDetails.Rows.Count == 0)
                    {
                        // Marks the session as having no rules. The empty table itself is not
                        // stored, so later calls read null for dtMarkupDetails and return without
                        // matching.
                        System.Web.HttpContext.Current.Session["IsDBMarkupNull"] = "1";
                    }

                    if (dtMarkupDetails.Rows.Count > 0)
                    {
                        if (dtMarkupDetails.Rows.Count > 0)
                        {
                            // The Priority column is added only to a freshly queried table. The
                            // cached copy already carries it, and nothing here adds it a second
                            // time.
                            dtMarkupDetails.Columns.Add("Priority", typeof(int));

                            for (int rowCount = 0; rowCount < dtMarkupDetails.Rows.Count; rowCount++)
                            {
                                // Priority counts the wildcard or empty criteria in the row.
                                // Example: PaxType adt, both durations 0, no return dates, both
                                // stopover counts empty, an empty bookingCode and markupStr
                                // DEL,0,Y,0,0. The fixed fields give 7 and the three zeros in
                                // markupStr give 3, for a priority of 10.
                                priorityCount = 0;

                                if (dtMarkupDetails.Rows[rowCount]["PaxType"].ToString().Trim() == "0")
                                {
                                    priorityCount++;
                                }
                                if (dtMarkupDetails.Rows[rowCount]["DepartDurationInHours"].ToString().Trim() == "0" || dtMarkupDetails.Rows[rowCount]["DepartDurationInHours"].ToString().Trim() == "")
                                {
                                    priorityCount++;
                                }
                                if (dtMarkupDetails.Rows[rowCount]["ReturnDurationInHours"].ToString().Trim() == "0" || dtMarkupDetails.Rows[rowCount]["ReturnDurationInHours"].ToString().Trim() == "")
                                {
                                    priorityCount++;
                                }
                                if (dtMarkupDetails.Rows[rowCount]["ReturnTravelDateFrom"].ToString().Trim() == "")
                                {
                                    priorityCount++;
                                }
                                if (dtMarkupDetails.Rows[rowCount]["ReturnTravelDateTo"].ToString().Trim() == "")
                                {
                                    priorityCount++;
                                }
                                if (dtMarkupDetails.Rows[rowCount]["DepartStopOverCount"].ToString().Trim() == "0" || dtMarkupDetails.Rows[rowCount]["DepartStopOverCount"].ToString().Trim() == "")
                                {
                                    priorityCount++;
                                }
                                if (dtMarkupDetails.Rows[rowCount]["ReturnStopOverCount"].ToString().Trim() == "0" || dtMarkupDetails.Rows[rowCount]["ReturnStopOverCount"].ToString().Trim() == "")
                                {
                                    priorityCount++;
                                }

                                if (dtMarkupDetails.Rows[rowCount]["bookingCode"].ToString().Trim() == "0" || dtMarkupDetails.Rows[rowCount]["bookingCode"].ToString().Trim() == "")
                                {
                                    priorityCount++;
                                }

                                // markupStr is split without trimming, but each part is trimmed
                                // before the test, so a 0 surrounded by spaces still counts. Each
                                // zero part adds one, however many parts the string has.
                                string[] markupStr = dtMarkupDetails.Rows[rowCount]["markupStr"].ToString().Split(',');
                                foreach (string markupvalue in markupStr)
                                {

                                    if (markupvalue.ToString().Trim() == "0")
                                    {
                                        priorityCount++;
                                    }
                                }

                                dtMarkupDetails.Rows[rowCount]["Priority"] = priorityCount;

                            }

                            // Sorting on Priority descending puts the most generic rules first and
                            // the most specific last. Every scan below keeps the last matching
                            // row, so a specific rule overrides a generic one for the same
                            // passenger type. The session keeps the sorted copy made by ToTable.
                            System.Data.DataView dataView = new System.Data.DataView(dtMarkupDetails);
                            dataView.Sort = "Priority Desc";


                            dtMarkupDetails = dataView.ToTable();
                            System.Web.HttpContext.Current.Session["dtMarkupDetails"] = dtMarkupDetails;
                        }

                    }

                }
            }
            else
            {
                dtMarkupDetails = new DataTable();
                // The table read back from the session already has its Priority column and sort
                // order. The criteria of this call, such as route and dates, do not filter it,
                // because they were only sent with the first query.
                dtMarkupDetails = System.Web.HttpContext.Current.Session["dtMarkupDetails"] as DataTable;
            }
            // AdtPaxType1 is cleared before matching, so a search without children leaves it empty
            // and the child blocks never run.
            AdtPaxType1 = String.Empty;
            // When the table is null or empty, neither the ref arguments nor totalMarkup are
            // reset. The caller's parts stay as passed, and the return is the field value from an
            // earlier call on this instance, or 0 on a fresh one.
            if (!Object.Equals(dtMarkupDetails, null))
            {
                if (dtMarkupDetails.Rows.Count > 0)
                {
                    // All six parts and totalMarkup1 start at 0 here. totalMarkup itself is not
                    // reset; it is only reassigned once the first pass finishes its loop and again
                    // in the merge.
                    adtMarkup = 0;
                    chdMarkup = 0;
                    infMarkup = 0;

                    adtMarkup1 = 0;
                    chdMarkup1 = 0;
                    infMarkup1 = 0;

                    totalMarkup1 = 0;


                    Boolean isApplyMarkup = true;

                    try
                    {
                        // As in getTotalMarkupValue, published-fares searches get no rule markup
                        // when isPublishedMarkOn is 0. The parts stay at 0 and the return is
                        // whatever totalMarkup already held. Any exception from this block is
                        // dropped by the empty catch that closes it.
                        if (fareType.Contains("PublicFaresOnly") && ConfigurationManager.AppSettings["isPublishedMarkOn"].ToString() == "0")
                        {
                            isApplyMarkup = false;
                        }

                        if (isApplyMarkup)
                        {
                            // Keeps a reference to the full sorted table before dtMarkupDetails is
                            // narrowed below. The second pass filters this reference for rows that
                            // name a ReturnBookingClass, so this line must come before the filter.
                            DataTable dtMarkupDetailsTemp = dtMarkupDetails;
                            try
                            {
                                if (airlineCode == "EY")
                                {
                                    airlineCode = airlineCode;

                                }

                                // When children are present, the child blocks of the first pass
                                // accept rows typed chd, or the caller's AdtPaxType when one is
                                // given. The check compares this value with the lowercased
                                // PaxType, so it matches only if the value is itself lowercase.
                                if (chdCount != 0)
                                {
                                    if (string.IsNullOrEmpty(AdtPaxType))
                                    {
                                        AdtPaxType1 = "chd";
                                    }
                                    else
                                    {
                                        AdtPaxType1 = AdtPaxType;
                                    }

                                }

                                // The adult blocks of the first pass match the caller's
                                // AdtPaxType, or adt by default. Both sides are lowercased, so the
                                // comparison ignores case.
                                if (string.IsNullOrEmpty(AdtPaxType)){
                                    AdtPaxType = "adt";
                                }else
                                {
                                    AdtPaxType = AdtPaxType;
                                }
                                // The first pass keeps only rows with an empty ReturnBookingClass,
                                // in their sorted order. If no row qualifies, CopyToDataTable
                                // throws InvalidOperationException, the empty catch after this
                                // loop takes it, and totalMarkup keeps its earlier value.
                                dtMarkupDetails = dtMarkupDetails.AsEnumerable().Where(r => string.IsNullOrEmpty(r["ReturnBookingClass"].ToString()) || r["ReturnBookingClass"].ToString().Trim() == "").CopyToDataTable();

                                for (int z = 0; z < dtMarkupDetails.Rows.Count; z++)
                                {


                                    // markupType F uses the Markup column as a fixed amount; P
                                    // uses it as a percentage of that passenger type's fare. With
                                    // any other value the row passes every test but leaves the
                                    // part unchanged.
                                    string markupType = dtMarkupDetails.Rows[z]["markupType"].ToString().Trim();


                                    // Positions in markupStr are depart, arrival, cabin, airline,
                                    // country. This pass decides a match on arrival and airline
                                    // from markupStr, on bookingCode, and on the conditions tested
                                    // further down.
                                    string arrivalPattern = dtMarkupDetails.Rows[z]["markupStr"].ToString().Trim().Split(',')[1].Trim();
                                    string airlinePattern = dtMarkupDetails.Rows[z]["markupStr"].ToString().Trim().Split(',')[3].Trim();
                                    string countryPattern = dtMarkupDetails.Rows[z]["markupStr"].ToString().Trim().Split(',')[4].Trim();
                                    string bookingPattern = dtMarkupDetails.Rows[z]["bookingCode"].ToString().Trim();
                                    string cabinPattern = dtMarkupDetails.Rows[z]["markupStr"].ToString().Trim().Split(',')[2].Trim();
                                    string departPattern = dtMarkupDetails.Rows[z]["markupStr"].ToString().Trim().Split(',')[0].Trim();

                                    if (airlinePattern == airlineCode || airlinePattern == "0" || airlinePattern == "")
                                    {
                                        if (arrivalPattern == arrivalCode || arrivalPattern == "0")
                                        {
                                            // bookingCode must not be null here; otherwise
                                            // Contains throws and the empty catch ends the pass.
                                            // An empty bookingCode matches every pattern.
                                            if (bookingPattern.Contains(bookingCode) || bookingPattern == "")
                                            {
                                                // A row typed 0 can set both the adult and the child
                                                // part in the same iteration. The infant part in
                                                // this pass needs a row typed inf.
                                                if (AdtPaxType.ToLower() == dtMarkupDetails.Rows[z]["PaxType"].ToString().Trim().ToLower() || dtMarkupDetails.Rows[z]["PaxType"].ToString().Trim() == "0")
                                                {
                                                    // Price band. An empty StartingPrice, or the exact
                                                    // text 0.00, means there is no lower limit;
                                                    // otherwise adtFare must reach it. Example:
                                                    // StartingPrice 100.00 and EndingPrice 500.00 accept
                                                    // an adtFare of 250 and refuse 600. A limit written
                                                    // as 0 rather than 0.00 is parsed and compared as
                                                    // zero.
                                                    if (String.IsNullOrEmpty(dtMarkupDetails.Rows[z]["StartingPrice"].ToString()) || dtMarkupDetails.Rows[z]["StartingPrice"].ToString() == "0.00")
                                                    {
                                                        isMinPrice = true;

                                                    }
                                                    else if (!String.IsNullOrEmpty(dtMarkupDetails.Rows[z]["StartingPrice"].ToString()) && adtFare >= decimal.Parse(dtMarkupDetails.Rows[z]["StartingPrice"].ToString()))
                                                    {
                                                        isMinPrice = true;
                                                    }
                                                    else
                                                    {
                                                        isMinPrice = false;
                                                    }

                                                    // EndingPrice works the same way as the upper limit.
                                                    // Both limits are inclusive, so a fare exactly equal
                                                    // to either one passes.
                                                    if (string.IsNullOrEmpty(dtMarkupDetails.Rows[z]["EndingPrice"].ToString()) || dtMarkupDetails.Rows[z]["EndingPrice"].ToString() == "0.00")
                                                    {
                                                        isMaxPrice = true;
                                                    }
                                                    else if (!String.IsNullOrEmpty(dtMarkupDetails.Rows[z]["EndingPrice"].ToString()) && adtFare <= decimal.Parse(dtMarkupDetails.Rows[z]["EndingPrice"].ToString()))
                                                    {
                                                        isMaxPrice = true;
                                                    }
                                                    else
                                                    {
                                                        isMaxPrice = false;
                                                    }

                                                    if (isMinPrice && isMaxPrice)
                                                    {
                                                        Boolean isDurationMeet = false;

                                                        // Duration. A depart condition of >= or <= is
                                                        // compared with DepartDurationInHours; any other
                                                        // text, including empty, passes without a duration
                                                        // test. The return condition is tested only inside a
                                                        // passing depart test and only when markup.jType is
                                                        // R, so a row with no depart condition never has its
                                                        // return duration checked.
                                                        if (dtMarkupDetails.Rows[z]["DepartDurationCondition"].ToString().Trim() == ">=")
                                                        {
                                                            // Example: DepartDurationCondition >= 5 accepts a
                                                            // totalDepartDuration of 6.5. If
                                                            // ReturnDurationCondition is <= 10 on an R journey,
                                                            // a totalReturnDuration of 12 still fails the row. A
                                                            // condition that is set but has empty hours throws
                                                            // FormatException, which ends the whole pass.
                                                            if (totalDepartDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[z]["DepartDurationInHours"].ToString().Trim()))
                                                            {
                                                                if (dtMarkupDetails.Rows[z]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                                {
                                                                    if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                }
                                                                else if (dtMarkupDetails.Rows[z]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                                {
                                                                    if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    isDurationMeet = true;
                                                                }
                                                            }
                                                        }
                                                        else if (dtMarkupDetails.Rows[z]["DepartDurationCondition"].ToString().Trim() == "<=")
                                                        {
                                                            if (totalDepartDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[z]["DepartDurationInHours"].ToString().Trim()))
                                                            {

                                                                if (dtMarkupDetails.Rows[z]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                                {
                                                                    if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                }
                                                                else if (dtMarkupDetails.Rows[z]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                                {
                                                                    if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    isDurationMeet = true;
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            isDurationMeet = true;
                                                        }

                                                        if (isDurationMeet)
                                                        {
                                                            // From here on, isDurationMeet holds the combined
                                                            // duration and stopover result. A depart stopover
                                                            // condition of >= or <= can change it; any other
                                                            // condition text leaves it as it is.
                                                            if (dtMarkupDetails.Rows[z]["DepartStopOverCondition"].ToString().Trim() == ">=")
                                                            {
                                                                if (departStopOverCount >= Convert.ToDecimal(dtMarkupDetails.Rows[z]["DepartStopOverCount"].ToString().Trim()))
                                                                {
                                                                    isDurationMeet = true;
                                                                }
                                                                else
                                                                {
                                                                    isDurationMeet = false;
                                                                }
                                                            }
                                                            else if (dtMarkupDetails.Rows[z]["DepartStopOverCondition"].ToString().Trim() == "<=")
                                                            {
                                                                if (departStopOverCount <= Convert.ToDecimal(dtMarkupDetails.Rows[z]["DepartStopOverCount"].ToString().Trim()))
                                                                {
                                                                    isDurationMeet = true;
                                                                }
                                                                else
                                                                {
                                                                    isDurationMeet = false;
                                                                }
                                                            }
                                                        }

                                                        // Return stopovers are tested only when the caller
                                                        // passes a count above -1 and markup.jType is R.
                                                        // Example: ReturnStopOverCondition <= with count 1
                                                        // refuses a return leg with 2 stops.
                                                        if (returnStopOverCount > -1)
                                                        {
                                                            if (isDurationMeet)
                                                            {
                                                                if (dtMarkupDetails.Rows[z]["ReturnStopOverCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                                {
                                                                    if (returnStopOverCount >= Convert.ToDecimal(dtMarkupDetails.Rows[z]["ReturnStopOverCount"].ToString().Trim()))
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        isDurationMeet = false;
                                                                    }
                                                                }
                                                                else if (dtMarkupDetails.Rows[z]["ReturnStopOverCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                                {
                                                                    if (returnStopOverCount <= Convert.ToDecimal(dtMarkupDetails.Rows[z]["ReturnStopOverCount"].ToString().Trim()))
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        isDurationMeet = false;
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        if (isDurationMeet)
                                                        {
                                                            Boolean ispaxCount = true;

                                                            // Pax count. The adult count must fit only when both
                                                            // PaxCount and PaxCondition are non-empty. =
                                                            // compares the texts, so 02 does not equal 2. >=
                                                            // means adtCount is at least PaxCount, and <= means
                                                            // at most. Example: >= with 2 accepts 3 adults and
                                                            // refuses 1. Any other condition refuses the row.
                                                            if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[z]["PaxCount"].ToString()) && !string.IsNullOrEmpty(dtMarkupDetails.Rows[z]["PaxCondition"].ToString()))
                                                            {
                                                                ispaxCount = false;
                                                                if (dtMarkupDetails.Rows[z]["PaxCondition"].ToString() == "=" && dtMarkupDetails.Rows[z]["PaxCount"].ToString() == adtCount.ToString())
                                                                {
                                                                    ispaxCount = true;
                                                                }
                                                                else if (dtMarkupDetails.Rows[z]["PaxCondition"].ToString() == ">=" && int.Parse(dtMarkupDetails.Rows[z]["PaxCount"].ToString()) <= adtCount)
                                                                {
                                                                    ispaxCount = true;
                                                                }
                                                                else if (dtMarkupDetails.Rows[z]["PaxCondition"].ToString() == "<=" && int.Parse(dtMarkupDetails.Rows[z]["PaxCount"].ToString()) >= adtCount)
                                                                {
                                                                    ispaxCount = true;
                                                                }
                                                                else
                                                                {
                                                                    ispaxCount = false;
                                                                }
                                                            }

                                                            if (ispaxCount)
                                                            {
                                                                // A fixed rule copies Markup into the adult part as
                                                                // it stands, whatever the fare.
                                                                if (markupType == "F")
                                                                {
                                                                    adtMarkup = decimal.Parse(dtMarkupDetails.Rows[z]["Markup"].ToString());

                                                                }
                                                                else if (markupType == "P")
                                                                {

                                                                    decimal percentMarkup;
                                                                    percentMarkup = decimal.Parse(dtMarkupDetails.Rows[z]["Markup"].ToString());
                                                                    // Example: adtFare 12345.67 at 2.5 percent is
                                                                    // 308.64175, rounded to 308.64. Math.Round without a
                                                                    // mode rounds midpoints to the even digit, so 0.125
                                                                    // becomes 0.12.
                                                                    adtMarkup = Math.Round((adtFare * percentMarkup) / 100, 2);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                                // The child block runs the same sequence of price
                                                // band, duration, stopover and count tests as the
                                                // adult block. It uses chdFare and chdCount, and
                                                // runs only when the booking has children.
                                                if (chdCount != 0)
                                                {
                                                    // Rows typed AdtPaxType1 or 0 qualify. AdtPaxType1
                                                    // is chd unless the caller gave an AdtPaxType; in
                                                    // that case the same value selects both adult and
                                                    // child rows.
                                                    if (dtMarkupDetails.Rows[z]["PaxType"].ToString().Trim().ToLower() == AdtPaxType1 || dtMarkupDetails.Rows[z]["PaxType"].ToString().Trim() == "0")
                                                    {
                                                        // The band limits apply to chdFare here. With
                                                        // StartingPrice 50.00, a child fare of 40 fails, and
                                                        // the row leaves chdMarkup unchanged.
                                                        if (String.IsNullOrEmpty(dtMarkupDetails.Rows[z]["StartingPrice"].ToString()) || dtMarkupDetails.Rows[z]["StartingPrice"].ToString() == "0.00")
                                                        {
                                                            isMinPrice = true;
                                                        }
                                                        else if (!String.IsNullOrEmpty(dtMarkupDetails.Rows[z]["StartingPrice"].ToString()) && chdFare >= decimal.Parse(dtMarkupDetails.Rows[z]["StartingPrice"].ToString()))
                                                        {
                                                            isMinPrice = true;
                                                        }
                                                        else
                                                        {
                                                            isMinPrice = false;
                                                        }

                                                        if (string.IsNullOrEmpty(dtMarkupDetails.Rows[z]["EndingPrice"].ToString()) || dtMarkupDetails.Rows[z]["EndingPrice"].ToString() == "0.00")
                                                        {
                                                            isMaxPrice = true;
                                                        }
                                                        else if (!String.IsNullOrEmpty(dtMarkupDetails.Rows[z]["EndingPrice"].ToString()) && chdFare <= decimal.Parse(dtMarkupDetails.Rows[z]["EndingPrice"].ToString()))
                                                        {
                                                            isMaxPrice = true;
                                                        }
                                                        else
                                                        {
                                                            isMaxPrice = false;
                                                        }


                                                        if (isMinPrice && isMaxPrice)
                                                        {
                                                            Boolean isDurationMeet = false;

                                                            // Duration tests depend only on the journey, not on
                                                            // the passenger type. A row therefore passes or
                                                            // fails them the same way here as in the adult
                                                            // block.
                                                            if (dtMarkupDetails.Rows[z]["DepartDurationCondition"].ToString().Trim() == ">=")
                                                            {
                                                                if (totalDepartDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[z]["DepartDurationInHours"].ToString().Trim()))
                                                                {
                                                                    if (dtMarkupDetails.Rows[z]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                                    {
                                                                        if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                    }
                                                                    else if (dtMarkupDetails.Rows[z]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                                    {
                                                                        if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                }
                                                            }
                                                            else if (dtMarkupDetails.Rows[z]["DepartDurationCondition"].ToString().Trim() == "<=")
                                                            {
                                                                if (totalDepartDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[z]["DepartDurationInHours"].ToString().Trim()))
                                                                {

                                                                    if (dtMarkupDetails.Rows[z]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                                    {
                                                                        if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                    }
                                                                    else if (dtMarkupDetails.Rows[z]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                                    {
                                                                        if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                isDurationMeet = true;
                                                            }

                                                            if (isDurationMeet)
                                                            {
                                                                // Example: DepartStopOverCondition >= with count 1
                                                                // accepts a one-stop outbound leg and refuses a
                                                                // nonstop one.
                                                                if (dtMarkupDetails.Rows[z]["DepartStopOverCondition"].ToString().Trim() == ">=")
                                                                {
                                                                    if (departStopOverCount >= Convert.ToDecimal(dtMarkupDetails.Rows[z]["DepartStopOverCount"].ToString().Trim()))
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        isDurationMeet = false;
                                                                    }
                                                                }
                                                                else if (dtMarkupDetails.Rows[z]["DepartStopOverCondition"].ToString().Trim() == "<=")
                                                                {
                                                                    if (departStopOverCount <= Convert.ToDecimal(dtMarkupDetails.Rows[z]["DepartStopOverCount"].ToString().Trim()))
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        isDurationMeet = false;
                                                                    }
                                                                }


                                                            }



                                                            // If the caller passes -1, this test is skipped and
                                                            // the result of the depart checks stands.
                                                            if (returnStopOverCount > -1)
                                                            {
                                                                if (isDurationMeet)
                                                                {
                                                                    if (dtMarkupDetails.Rows[z]["ReturnStopOverCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                                    {
                                                                        if (returnStopOverCount >= Convert.ToDecimal(dtMarkupDetails.Rows[z]["ReturnStopOverCount"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                        else
                                                                        {
                                                                            isDurationMeet = false;
                                                                        }
                                                                    }
                                                                    else if (dtMarkupDetails.Rows[z]["ReturnStopOverCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                                    {
                                                                        if (returnStopOverCount <= Convert.ToDecimal(dtMarkupDetails.Rows[z]["ReturnStopOverCount"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                        else
                                                                        {
                                                                            isDurationMeet = false;
                                                                        }
                                                                    }
                                                                }
                                                            }

                                                            if (isDurationMeet)
                                                            {
                                                                Boolean ispaxCount = true;

                                                                // The pax-count test here uses chdCount. Example:
                                                                // PaxCondition <= with PaxCount 2 accepts 1 or 2
                                                                // children and refuses 3.
                                                                if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[z]["PaxCount"].ToString()) && !string.IsNullOrEmpty(dtMarkupDetails.Rows[z]["PaxCondition"].ToString()))
                                                                {
                                                                    ispaxCount = false;
                                                                    if (dtMarkupDetails.Rows[z]["PaxCondition"].ToString() == "=" && dtMarkupDetails.Rows[z]["PaxCount"].ToString() == chdCount.ToString())
                                                                    {
                                                                        ispaxCount = true;
                                                                    }
                                                                    else if (dtMarkupDetails.Rows[z]["PaxCondition"].ToString() == ">=" && int.Parse(dtMarkupDetails.Rows[z]["PaxCount"].ToString()) <= chdCount)
                                                                    {
                                                                        ispaxCount = true;
                                                                    }
                                                                    else if (dtMarkupDetails.Rows[z]["PaxCondition"].ToString() == "<=" && int.Parse(dtMarkupDetails.Rows[z]["PaxCount"].ToString()) >= chdCount)
                                                                    {
                                                                        ispaxCount = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        ispaxCount = false;
                                                                    }
                                                                }

                                                                if (ispaxCount)
                                                                {
                                                                    if (markupType == "F")
                                                                    {
                                                                        chdMarkup = decimal.Parse(dtMarkupDetails.Rows[z]["Markup"].ToString());

                                                                    }
                                                                    else if (markupType == "P")
                                                                    {
                                                                        decimal percentMarkup;
                                                                        percentMarkup = decimal.Parse(dtMarkupDetails.Rows[z]["Markup"].ToString());
                                                                        // Percentage rules use the child fare: a chdFare of
                                                                        // 900 at 10 percent gives 90.00.
                                                                        chdMarkup = Math.Round((chdFare * percentMarkup) / 100, 2);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }

                                                }

                                                // In the infant block only rows typed inf qualify. A
                                                // wildcard 0 row never sets the infant part in this
                                                // pass. infFare and infCount drive the tests.
                                                if (infCount != 0)
                                                {

                                                    if (dtMarkupDetails.Rows[z]["PaxType"].ToString().Trim().ToLower() == "inf")
                                                    {
                                                        // Infant band example: EndingPrice 200.00 accepts an
                                                        // infFare of 150 and refuses 250.
                                                        if (String.IsNullOrEmpty(dtMarkupDetails.Rows[z]["StartingPrice"].ToString()) || dtMarkupDetails.Rows[z]["StartingPrice"].ToString() == "0.00")
                                                        {
                                                            isMinPrice = true;
                                                        }
                                                        else if (!String.IsNullOrEmpty(dtMarkupDetails.Rows[z]["StartingPrice"].ToString()) && infFare >= decimal.Parse(dtMarkupDetails.Rows[z]["StartingPrice"].ToString()))
                                                        {
                                                            isMinPrice = true;
                                                        }
                                                        else
                                                        {
                                                            isMinPrice = false;
                                                        }

                                                        if (string.IsNullOrEmpty(dtMarkupDetails.Rows[z]["EndingPrice"].ToString()) || dtMarkupDetails.Rows[z]["EndingPrice"].ToString() == "0.00")
                                                        {
                                                            isMaxPrice = true;
                                                        }
                                                        else if (!String.IsNullOrEmpty(dtMarkupDetails.Rows[z]["EndingPrice"].ToString()) && infFare <= decimal.Parse(dtMarkupDetails.Rows[z]["EndingPrice"].ToString()))
                                                        {
                                                            isMaxPrice = true;
                                                        }
                                                        else
                                                        {
                                                            isMaxPrice = false;
                                                        }

                                                        if (isMinPrice && isMaxPrice)
                                                        {
                                                            Boolean isDurationMeet = false;

                                                            if (dtMarkupDetails.Rows[z]["DepartDurationCondition"].ToString().Trim() == ">=")
                                                            {
                                                                if (totalDepartDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[z]["DepartDurationInHours"].ToString().Trim()))
                                                                {
                                                                    if (dtMarkupDetails.Rows[z]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                                    {
                                                                        if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                    }
                                                                    else if (dtMarkupDetails.Rows[z]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                                    {
                                                                        if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                }
                                                            }
                                                            else if (dtMarkupDetails.Rows[z]["DepartDurationCondition"].ToString().Trim() == "<=")
                                                            {
                                                                if (totalDepartDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[z]["DepartDurationInHours"].ToString().Trim()))
                                                                {

                                                                    if (dtMarkupDetails.Rows[z]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                                    {
                                                                        if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                    }
                                                                    else if (dtMarkupDetails.Rows[z]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                                    {
                                                                        if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                isDurationMeet = true;
                                                            }

                                                            if (isDurationMeet)
                                                            {
                                                                if (dtMarkupDetails.Rows[z]["DepartStopOverCondition"].ToString().Trim() == ">=")
                                                                {
                                                                    if (departStopOverCount >= Convert.ToDecimal(dtMarkupDetails.Rows[z]["DepartStopOverCount"].ToString().Trim()))
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        isDurationMeet = false;
                                                                    }
                                                                }
                                                                else if (dtMarkupDetails.Rows[z]["DepartStopOverCondition"].ToString().Trim() == "<=")
                                                                {
                                                                    if (departStopOverCount <= Convert.ToDecimal(dtMarkupDetails.Rows[z]["DepartStopOverCount"].ToString().Trim()))
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        isDurationMeet = false;
                                                                    }
                                                                }
                                                            }

                                                            // When markup.jType is R, the
                                                            // ReturnStopOverCondition here is compared with
                                                            // returnStopOverCount as passed in.
                                                            if (isDurationMeet)
                                                            {
                                                                if (dtMarkupDetails.Rows[z]["ReturnStopOverCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                                {
                                                                    if (returnStopOverCount >= Convert.ToDecimal(dtMarkupDetails.Rows[z]["ReturnStopOverCount"].ToString().Trim()))
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        isDurationMeet = false;
                                                                    }
                                                                }
                                                                else if (dtMarkupDetails.Rows[z]["ReturnStopOverCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                                {
                                                                    if (returnStopOverCount <= Convert.ToDecimal(dtMarkupDetails.Rows[z]["ReturnStopOverCount"].ToString().Trim()))
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        isDurationMeet = false;
                                                                    }
                                                                }
                                                            }

                                                            if (isDurationMeet)
                                                            {
                                                                Boolean ispaxCount = true;

                                                                // The count is compared with infCount. Example:
                                                                // PaxCondition = with PaxCount 1 accepts exactly one
                                                                // infant.
                                                                if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[z]["PaxCount"].ToString()) && !string.IsNullOrEmpty(dtMarkupDetails.Rows[z]["PaxCondition"].ToString()))
                                                                {
                                                                    ispaxCount = false;
                                                                    if (dtMarkupDetails.Rows[z]["PaxCondition"].ToString() == "=" && dtMarkupDetails.Rows[z]["PaxCount"].ToString() == infCount.ToString())
                                                                    {
                                                                        ispaxCount = true;
                                                                    }
                                                                    else if (dtMarkupDetails.Rows[z]["PaxCondition"].ToString() == ">=" && int.Parse(dtMarkupDetails.Rows[z]["PaxCount"].ToString()) <= infCount)
                                                                    {
                                                                        ispaxCount = true;
                                                                    }
                                                                    else if (dtMarkupDetails.Rows[z]["PaxCondition"].ToString() == "<=" && int.Parse(dtMarkupDetails.Rows[z]["PaxCount"].ToString()) >= infCount)
                                                                    {
                                                                        ispaxCount = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        ispaxCount = false;
                                                                    }
                                                                }

                                                                if (ispaxCount)
                                                                {
                                                                    if (markupType == "F")
                                                                    {
                                                                        infMarkup = decimal.Parse(dtMarkupDetails.Rows[z]["Markup"].ToString());

                                                                    }
                                                                    else if (markupType == "P")
                                                                    {

                                                                        decimal percentMarkup;
                                                                        percentMarkup = decimal.Parse(dtMarkupDetails.Rows[z]["Markup"].ToString());
                                                                        // Example: an infFare of 80 at 12.5 percent gives
                                                                        // 10.00.
                                                                        infMarkup = Math.Round((infFare * percentMarkup) / 100, 2);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                            }

                                        }
                                    }

                                }


                                // First-pass total, one amount per passenger type, not multiplied
                                // by the counts. If a row throws partway through the loop, the
                                // parts already set remain but this line is skipped, so
                                // totalMarkup keeps its earlier value.
                                totalMarkup = adtMarkup + chdMarkup + infMarkup;
                            }
                            catch (Exception ex)
                            {

                            }



                            try
                            {

                                // Second pass: rows that name a ReturnBookingClass, taken from the
                                // full sorted table saved earlier. If there are none,
                                // CopyToDataTable throws, the empty catch ends the pass, and
                                // totalMarkup1 and the three second-pass parts stay 0.
                                dtMarkupDetailsTemp = dtMarkupDetailsTemp.AsEnumerable().Where(r => !string.IsNullOrEmpty(r["ReturnBookingClass"].ToString()) && r["ReturnBookingClass"].ToString().Trim() != "").CopyToDataTable();


                                if (!Object.Equals(dtMarkupDetailsTemp, null) && dtMarkupDetailsTemp.Rows.Count > 0)
                                {
                                    for (int z = 0; z < dtMarkupDetailsTemp.Rows.Count; z++)
                                    {

                                        string markupType = dtMarkupDetailsTemp.Rows[z]["markupType"].ToString().Trim();


                                        // This pass matches on arrival and airline from markupStr,
                                        // and on ReturnBookingClass against retBookingCode.
                                        // bookingCode plays no part here.
                                        string arrivalPattern = dtMarkupDetailsTemp.Rows[z]["markupStr"].ToString().Trim().Split(',')[1].Trim();
                                        string airlinePattern = dtMarkupDetailsTemp.Rows[z]["markupStr"].ToString().Trim().Split(',')[3].Trim();

                                        string BookingClass = "";
                                        try
                                        {
                                            BookingClass = dtMarkupDetailsTemp.Rows[z]["ReturnBookingClass"].ToString().Trim();
                                        }
                                        catch
                                        {
                                        }

                                        // A null retBookingCode becomes empty. Contains with an
                                        // empty string is always true, so every return class then
                                        // matches.
                                        if (retBookingCode == null)
                                        {
                                            retBookingCode = "";
                                        }

                                        if (airlinePattern == airlineCode || airlinePattern == "0" || airlinePattern == "")
                                        {
                                            if (arrivalPattern == arrivalCode || arrivalPattern == "0")
                                            {
                                                // Example: ReturnBookingClass QV with retBookingCode
                                                // V matches. With retBookingCode K, the row is
                                                // skipped for all passenger types.
                                                if (BookingClass.Contains(retBookingCode) || BookingClass == "")
                                                {
                                                    // In this pass, adult rows are those typed adt or 0;
                                                    // the caller's AdtPaxType is not consulted.
                                                    if (dtMarkupDetailsTemp.Rows[z]["PaxType"].ToString().Trim().ToLower() == "adt" || dtMarkupDetailsTemp.Rows[z]["PaxType"].ToString().Trim() == "0")
                                                    {
                                                        // The band tests use the same adtFare as the first
                                                        // pass, so one adult fare is checked against both
                                                        // the outbound and the return-class rules.
                                                        if (String.IsNullOrEmpty(dtMarkupDetailsTemp.Rows[z]["StartingPrice"].ToString()) || dtMarkupDetailsTemp.Rows[z]["StartingPrice"].ToString() == "0.00")
                                                        {
                                                            isMinPrice = true;
                                                        }
                                                        else if (!String.IsNullOrEmpty(dtMarkupDetailsTemp.Rows[z]["StartingPrice"].ToString()) && adtFare >= decimal.Parse(dtMarkupDetailsTemp.Rows[z]["StartingPrice"].ToString()))
                                                        {
                                                            isMinPrice = true;
                                                        }
                                                        else
                                                        {
                                                            isMinPrice = false;
                                                        }

                                                        if (string.IsNullOrEmpty(dtMarkupDetailsTemp.Rows[z]["EndingPrice"].ToString()) || dtMarkupDetailsTemp.Rows[z]["EndingPrice"].ToString() == "0.00")
                                                        {
                                                            isMaxPrice = true;
                                                        }
                                                        else if (!String.IsNullOrEmpty(dtMarkupDetailsTemp.Rows[z]["EndingPrice"].ToString()) && adtFare <= decimal.Parse(dtMarkupDetailsTemp.Rows[z]["EndingPrice"].ToString()))
                                                        {
                                                            isMaxPrice = true;
                                                        }
                                                        else
                                                        {
                                                            isMaxPrice = false;
                                                        }




                                                        if (isMinPrice && isMaxPrice)
                                                        {
                                                            Boolean isDurationMeet = false;

                                                            // Duration tests run as in the first pass, and
                                                            // markup.jType again decides whether the return
                                                            // limits apply.
                                                            if (dtMarkupDetailsTemp.Rows[z]["DepartDurationCondition"].ToString().Trim() == ">=")
                                                            {
                                                                if (totalDepartDuration >= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["DepartDurationInHours"].ToString().Trim()))
                                                                {
                                                                    if (dtMarkupDetailsTemp.Rows[z]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                                    {
                                                                        if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                    }
                                                                    else if (dtMarkupDetailsTemp.Rows[z]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                                    {
                                                                        if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                }
                                                            }
                                                            else if (dtMarkupDetailsTemp.Rows[z]["DepartDurationCondition"].ToString().Trim() == "<=")
                                                            {
                                                                if (totalDepartDuration <= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["DepartDurationInHours"].ToString().Trim()))
                                                                {

                                                                    if (dtMarkupDetailsTemp.Rows[z]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                                    {
                                                                        if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                    }
                                                                    else if (dtMarkupDetailsTemp.Rows[z]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                                    {
                                                                        if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                isDurationMeet = true;
                                                            }

                                                            if (isDurationMeet)
                                                            {
                                                                if (dtMarkupDetailsTemp.Rows[z]["DepartStopOverCondition"].ToString().Trim() == ">=")
                                                                {
                                                                    if (departStopOverCount >= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["DepartStopOverCount"].ToString().Trim()))
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        isDurationMeet = false;
                                                                    }
                                                                }
                                                                else if (dtMarkupDetailsTemp.Rows[z]["DepartStopOverCondition"].ToString().Trim() == "<=")
                                                                {
                                                                    if (departStopOverCount <= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["DepartStopOverCount"].ToString().Trim()))
                                                                    {
                                                                        isDurationMeet = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        isDurationMeet = false;
                                                                    }
                                                                }


                                                            }



                                                            // Example: ReturnStopOverCondition >= with count 1
                                                            // on an R journey accepts a return leg with 1 stop
                                                            // and refuses a nonstop one.
                                                            if (returnStopOverCount > -1)
                                                            {
                                                                if (isDurationMeet)
                                                                {
                                                                    if (dtMarkupDetailsTemp.Rows[z]["ReturnStopOverCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                                    {
                                                                        if (returnStopOverCount >= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["ReturnStopOverCount"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                        else
                                                                        {
                                                                            isDurationMeet = false;
                                                                        }
                                                                    }
                                                                    else if (dtMarkupDetailsTemp.Rows[z]["ReturnStopOverCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                                    {
                                                                        if (returnStopOverCount <= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["ReturnStopOverCount"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                        else
                                                                        {
                                                                            isDurationMeet = false;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            if (isDurationMeet)
                                                            {
                                                                Boolean ispaxCount = true;

                                                                // Example: PaxCondition = with PaxCount 4 accepts
                                                                // only a booking of exactly 4 adults.
                                                                if (!string.IsNullOrEmpty(dtMarkupDetailsTemp.Rows[z]["PaxCount"].ToString()) && !string.IsNullOrEmpty(dtMarkupDetailsTemp.Rows[z]["PaxCondition"].ToString()))
                                                                {
                                                                    ispaxCount = false;
                                                                    if (dtMarkupDetailsTemp.Rows[z]["PaxCondition"].ToString() == "=" && dtMarkupDetailsTemp.Rows[z]["PaxCount"].ToString() == adtCount.ToString())
                                                                    {
                                                                        ispaxCount = true;
                                                                    }
                                                                    else if (dtMarkupDetailsTemp.Rows[z]["PaxCondition"].ToString() == ">=" && int.Parse(dtMarkupDetailsTemp.Rows[z]["PaxCount"].ToString()) <= adtCount)
                                                                    {
                                                                        ispaxCount = true;
                                                                    }
                                                                    else if (dtMarkupDetailsTemp.Rows[z]["PaxCondition"].ToString() == "<=" && int.Parse(dtMarkupDetailsTemp.Rows[z]["PaxCount"].ToString()) >= adtCount)
                                                                    {
                                                                        ispaxCount = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        ispaxCount = false;
                                                                    }
                                                                }

                                                                if (ispaxCount)
                                                                {
                                                                    if (markupType == "F")
                                                                    {
                                                                        // The result goes to adtMarkup1, kept apart from
                                                                        // adtMarkup until the two passes are merged after
                                                                        // both loops.
                                                                        adtMarkup1 = decimal.Parse(dtMarkupDetailsTemp.Rows[z]["Markup"].ToString());

                                                                    }
                                                                    else if (markupType == "P")
                                                                    {

                                                                        decimal percentMarkup;
                                                                        percentMarkup = decimal.Parse(dtMarkupDetailsTemp.Rows[z]["Markup"].ToString());
                                                                        // Example: an adtFare of 400 at 3 percent gives
                                                                        // 12.00 in adtMarkup1.
                                                                        adtMarkup1 = Math.Round((adtFare * percentMarkup) / 100, 2);
                                                                    }
                                                                }
                                                            }
                                                        }

                                                    }

                                                    if (chdCount != 0)
                                                    {
                                                        // Child rows in this pass are those typed chd or 0,
                                                        // whatever AdtPaxType was passed.
                                                        if (dtMarkupDetailsTemp.Rows[z]["PaxType"].ToString().Trim().ToLower() == "chd" || dtMarkupDetailsTemp.Rows[z]["PaxType"].ToString().Trim() == "0")
                                                        {
                                                            // The band limits apply to chdFare, just as in the
                                                            // first-pass child block.
                                                            if (String.IsNullOrEmpty(dtMarkupDetailsTemp.Rows[z]["StartingPrice"].ToString()) || dtMarkupDetailsTemp.Rows[z]["StartingPrice"].ToString() == "0.00")
                                                            {
                                                                isMinPrice = true;
                                                            }
                                                            else if (!String.IsNullOrEmpty(dtMarkupDetailsTemp.Rows[z]["StartingPrice"].ToString()) && chdFare >= decimal.Parse(dtMarkupDetailsTemp.Rows[z]["StartingPrice"].ToString()))
                                                            {
                                                                isMinPrice = true;
                                                            }
                                                            else
                                                            {
                                                                isMinPrice = false;
                                                            }

                                                            if (string.IsNullOrEmpty(dtMarkupDetailsTemp.Rows[z]["EndingPrice"].ToString()) || dtMarkupDetailsTemp.Rows[z]["EndingPrice"].ToString() == "0.00")
                                                            {
                                                                isMaxPrice = true;
                                                            }
                                                            else if (!String.IsNullOrEmpty(dtMarkupDetailsTemp.Rows[z]["EndingPrice"].ToString()) && chdFare <= decimal.Parse(dtMarkupDetailsTemp.Rows[z]["EndingPrice"].ToString()))
                                                            {
                                                                isMaxPrice = true;
                                                            }
                                                            else
                                                            {
                                                                isMaxPrice = false;
                                                            }



                                                            if (isMinPrice && isMaxPrice)
                                                            {
                                                                Boolean isDurationMeet = false;

                                                                if (dtMarkupDetailsTemp.Rows[z]["DepartDurationCondition"].ToString().Trim() == ">=")
                                                                {
                                                                    if (totalDepartDuration >= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["DepartDurationInHours"].ToString().Trim()))
                                                                    {
                                                                        if (dtMarkupDetailsTemp.Rows[z]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                                        {
                                                                            if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                            {
                                                                                isDurationMeet = true;
                                                                            }
                                                                        }
                                                                        else if (dtMarkupDetailsTemp.Rows[z]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                                        {
                                                                            if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                            {
                                                                                isDurationMeet = true;
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                    }
                                                                }
                                                                else if (dtMarkupDetailsTemp.Rows[z]["DepartDurationCondition"].ToString().Trim() == "<=")
                                                                {
                                                                    if (totalDepartDuration <= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["DepartDurationInHours"].ToString().Trim()))
                                                                    {

                                                                        if (dtMarkupDetailsTemp.Rows[z]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                                        {
                                                                            if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                            {
                                                                                isDurationMeet = true;
                                                                            }
                                                                        }
                                                                        else if (dtMarkupDetailsTemp.Rows[z]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                                        {
                                                                            if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                            {
                                                                                isDurationMeet = true;
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    isDurationMeet = true;
                                                                }

                                                                if (isDurationMeet)
                                                                {
                                                                    if (dtMarkupDetailsTemp.Rows[z]["DepartStopOverCondition"].ToString().Trim() == ">=")
                                                                    {
                                                                        if (departStopOverCount >= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["DepartStopOverCount"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                        else
                                                                        {
                                                                            isDurationMeet = false;
                                                                        }
                                                                    }
                                                                    else if (dtMarkupDetailsTemp.Rows[z]["DepartStopOverCondition"].ToString().Trim() == "<=")
                                                                    {
                                                                        if (departStopOverCount <= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["DepartStopOverCount"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                        else
                                                                        {
                                                                            isDurationMeet = false;
                                                                        }
                                                                    }


                                                                }



                                                                if (returnStopOverCount > -1)
                                                                {
                                                                    if (isDurationMeet)
                                                                    {
                                                                        if (dtMarkupDetailsTemp.Rows[z]["ReturnStopOverCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                                        {
                                                                            if (returnStopOverCount >= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["ReturnStopOverCount"].ToString().Trim()))
                                                                            {
                                                                                isDurationMeet = true;
                                                                            }
                                                                            else
                                                                            {
                                                                                isDurationMeet = false;
                                                                            }
                                                                        }
                                                                        else if (dtMarkupDetailsTemp.Rows[z]["ReturnStopOverCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                                        {
                                                                            if (returnStopOverCount <= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["ReturnStopOverCount"].ToString().Trim()))
                                                                            {
                                                                                isDurationMeet = true;
                                                                            }
                                                                            else
                                                                            {
                                                                                isDurationMeet = false;
                                                                            }
                                                                        }
                                                                    }
                                                                }

                                                                if (isDurationMeet)
                                                                {
                                                                    Boolean ispaxCount = true;

                                                                    // Example: PaxCondition >= with PaxCount 2 accepts 2
                                                                    // or more children and refuses 1.
                                                                    if (!string.IsNullOrEmpty(dtMarkupDetailsTemp.Rows[z]["PaxCount"].ToString()) && !string.IsNullOrEmpty(dtMarkupDetailsTemp.Rows[z]["PaxCondition"].ToString()))
                                                                    {
                                                                        ispaxCount = false;
                                                                        if (dtMarkupDetailsTemp.Rows[z]["PaxCondition"].ToString() == "=" && dtMarkupDetailsTemp.Rows[z]["PaxCount"].ToString() == chdCount.ToString())
                                                                        {
                                                                            ispaxCount = true;
                                                                        }
                                                                        else if (dtMarkupDetailsTemp.Rows[z]["PaxCondition"].ToString() == ">=" && int.Parse(dtMarkupDetailsTemp.Rows[z]["PaxCount"].ToString()) <= chdCount)
                                                                        {
                                                                            ispaxCount = true;
                                                                        }
                                                                        else if (dtMarkupDetailsTemp.Rows[z]["PaxCondition"].ToString() == "<=" && int.Parse(dtMarkupDetailsTemp.Rows[z]["PaxCount"].ToString()) >= chdCount)
                                                                        {
                                                                            ispaxCount = true;
                                                                        }
                                                                        else
                                                                        {
                                                                            ispaxCount = false;
                                                                        }
                                                                    }

                                                                    if (ispaxCount)
                                                                    {
                                                                        if (markupType == "F")
                                                                        {
                                                                            chdMarkup1 = decimal.Parse(dtMarkupDetailsTemp.Rows[z]["Markup"].ToString());

                                                                        }
                                                                        else if (markupType == "P")
                                                                        {
                                                                            decimal percentMarkup;
                                                                            percentMarkup = decimal.Parse(dtMarkupDetailsTemp.Rows[z]["Markup"].ToString());
                                                                            // Example: a chdFare of 600 at 5 percent gives 30.00
                                                                            // in chdMarkup1.
                                                                            chdMarkup1 = Math.Round((chdFare * percentMarkup) / 100, 2);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                    }

                                                    if (infCount != 0)
                                                    {

                                                        // Only rows typed inf set infMarkup1, so a wildcard
                                                        // row leaves the infant part of this pass at 0.
                                                        if (dtMarkupDetailsTemp.Rows[z]["PaxType"].ToString().Trim().ToLower() == "inf")
                                                        {
                                                            if (String.IsNullOrEmpty(dtMarkupDetailsTemp.Rows[z]["StartingPrice"].ToString()) || dtMarkupDetailsTemp.Rows[z]["StartingPrice"].ToString() == "0.00")
                                                            {
                                                                isMinPrice = true;
                                                            }
                                                            else if (!String.IsNullOrEmpty(dtMarkupDetailsTemp.Rows[z]["StartingPrice"].ToString()) && infFare >= decimal.Parse(dtMarkupDetailsTemp.Rows[z]["StartingPrice"].ToString()))
                                                            {
                                                                isMinPrice = true;
                                                            }
                                                            else
                                                            {
                                                                isMinPrice = false;
                                                            }

                                                            if (string.IsNullOrEmpty(dtMarkupDetailsTemp.Rows[z]["EndingPrice"].ToString()) || dtMarkupDetailsTemp.Rows[z]["EndingPrice"].ToString() == "0.00")
                                                            {
                                                                isMaxPrice = true;
                                                            }
                                                            else if (!String.IsNullOrEmpty(dtMarkupDetailsTemp.Rows[z]["EndingPrice"].ToString()) && infFare <= decimal.Parse(dtMarkupDetailsTemp.Rows[z]["EndingPrice"].ToString()))
                                                            {
                                                                isMaxPrice = true;
                                                            }
                                                            else
                                                            {
                                                                isMaxPrice = false;
                                                            }

                                                            if (isMinPrice && isMaxPrice)
                                                            {
                                                                Boolean isDurationMeet = false;

                                                                if (dtMarkupDetailsTemp.Rows[z]["DepartDurationCondition"].ToString().Trim() == ">=")
                                                                {
                                                                    if (totalDepartDuration >= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["DepartDurationInHours"].ToString().Trim()))
                                                                    {
                                                                        if (dtMarkupDetailsTemp.Rows[z]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                                        {
                                                                            if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                            {
                                                                                isDurationMeet = true;
                                                                            }
                                                                        }
                                                                        else if (dtMarkupDetailsTemp.Rows[z]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                                        {
                                                                            if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                            {
                                                                                isDurationMeet = true;
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                    }
                                                                }
                                                                else if (dtMarkupDetailsTemp.Rows[z]["DepartDurationCondition"].ToString().Trim() == "<=")
                                                                {
                                                                    if (totalDepartDuration <= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["DepartDurationInHours"].ToString().Trim()))
                                                                    {

                                                                        if (dtMarkupDetailsTemp.Rows[z]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                                        {
                                                                            if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                            {
                                                                                isDurationMeet = true;
                                                                            }
                                                                        }
                                                                        else if (dtMarkupDetailsTemp.Rows[z]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                                        {
                                                                            if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["ReturnDurationInHours"].ToString().Trim()))
                                                                            {
                                                                                isDurationMeet = true;
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    isDurationMeet = true;
                                                                }

                                                                if (isDurationMeet)
                                                                {
                                                                    if (dtMarkupDetailsTemp.Rows[z]["DepartStopOverCondition"].ToString().Trim() == ">=")
                                                                    {
                                                                        if (departStopOverCount >= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["DepartStopOverCount"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                        else
                                                                        {
                                                                            isDurationMeet = false;
                                                                        }
                                                                    }
                                                                    else if (dtMarkupDetailsTemp.Rows[z]["DepartStopOverCondition"].ToString().Trim() == "<=")
                                                                    {
                                                                        if (departStopOverCount <= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["DepartStopOverCount"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                        else
                                                                        {
                                                                            isDurationMeet = false;
                                                                        }
                                                                    }
                                                                }

                                                                if (isDurationMeet)
                                                                {
                                                                    // When markup.jType is R, the return stopover
                                                                    // condition is compared with returnStopOverCount as
                                                                    // passed in.
                                                                    if (dtMarkupDetailsTemp.Rows[z]["ReturnStopOverCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                                    {
                                                                        if (returnStopOverCount >= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["ReturnStopOverCount"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                        else
                                                                        {
                                                                            isDurationMeet = false;
                                                                        }
                                                                    }
                                                                    else if (dtMarkupDetailsTemp.Rows[z]["ReturnStopOverCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                                    {
                                                                        if (returnStopOverCount <= Convert.ToDecimal(dtMarkupDetailsTemp.Rows[z]["ReturnStopOverCount"].ToString().Trim()))
                                                                        {
                                                                            isDurationMeet = true;
                                                                        }
                                                                        else
                                                                        {
                                                                            isDurationMeet = false;
                                                                        }
                                                                    }
                                                                }

                                                                if (isDurationMeet)
                                                                {
                                                                    Boolean ispaxCount = true;

                                                                    if (!string.IsNullOrEmpty(dtMarkupDetailsTemp.Rows[z]["PaxCount"].ToString()) && !string.IsNullOrEmpty(dtMarkupDetailsTemp.Rows[z]["PaxCondition"].ToString()))
                                                                    {
                                                                        ispaxCount = false;
                                                                        if (dtMarkupDetailsTemp.Rows[z]["PaxCondition"].ToString() == "=" && dtMarkupDetailsTemp.Rows[z]["PaxCount"].ToString() == infCount.ToString())
                                                                        {
                                                                            ispaxCount = true;
                                                                        }
                                                                        else if (dtMarkupDetailsTemp.Rows[z]["PaxCondition"].ToString() == ">=" && int.Parse(dtMarkupDetailsTemp.Rows[z]["PaxCount"].ToString()) <= infCount)
                                                                        {
                                                                            ispaxCount = true;
                                                                        }
                                                                        else if (dtMarkupDetailsTemp.Rows[z]["PaxCondition"].ToString() == "<=" && int.Parse(dtMarkupDetailsTemp.Rows[z]["PaxCount"].ToString()) >= infCount)
                                                                        {
                                                                            ispaxCount = true;
                                                                        }
                                                                        else
                                                                        {
                                                                            ispaxCount = false;
                                                                        }
                                                                    }

                                                                    if (ispaxCount)
                                                                    {
                                                                        if (markupType == "F")
                                                                        {
                                                                            infMarkup1 = decimal.Parse(dtMarkupDetailsTemp.Rows[z]["Markup"].ToString());

                                                                        }
                                                                        else if (markupType == "P")
                                                                        {

                                                                            decimal percentMarkup;
                                                                            percentMarkup = decimal.Parse(dtMarkupDetailsTemp.Rows[z]["Markup"].ToString());
                                                                            // Example: an infFare of 120 at 2.5 percent gives
                                                                            // 3.00 in infMarkup1.
                                                                            infMarkup1 = Math.Round((infFare * percentMarkup) / 100, 2);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }

                                                }

                                            }

                                        }

                                    }


                                    // Second-pass total, used only in the merge below. If a row
                                    // throws partway through the loop, the parts already set
                                    // remain but this line is skipped. The total merge then
                                    // ignores them, while the per-type merge still uses them.
                                    totalMarkup1 = adtMarkup1 + chdMarkup1 + infMarkup1;
                                }

                            }
                            catch (Exception ex)
                            {

                            }

                            // Merge rule. When both totals are nonzero, the result is their mean;
                            // when only the second is nonzero, it is taken alone; otherwise
                            // totalMarkup stays as it is. Example: 200 and 300 give 250, 0 and 300
                            // give 300, and 200 and 0 give 200.
                            if (totalMarkup1 != 0 && totalMarkup != 0)
                            {
                                totalMarkup = (totalMarkup + totalMarkup1) / 2;
                            }
                            else if (totalMarkup1 != 0 && totalMarkup == 0)
                            {
                                totalMarkup = totalMarkup1;
                            }


                            // The ref parts are merged by the same rule, but each on its own, so
                            // their sum can differ from the returned total. Example: adult 100 and
                            // 0, child 0 and 50 give parts 100 and 50, which sum to 150, while the
                            // totals 100 and 50 average to 75.
                            if (adtMarkup == 0 && adtMarkup1 != 0)
                            {
                                adtMarkup = adtMarkup1;
                            }
                            else if (adtMarkup != 0 && adtMarkup1 != 0)
                            {
                                adtMarkup = (adtMarkup1 + adtMarkup) / 2;
                            }

                            // Child and infant parts are merged only for passenger types present
                            // in the booking. A type with a count of 0 keeps the 0 set before
                            // matching.
                            if (chdCount != 0)
                            {
                                if (chdMarkup == 0 && chdMarkup1 != 0)
                                {
                                    chdMarkup = chdMarkup1;
                                }
                                else if (chdMarkup != 0 && chdMarkup1 != 0)
                                {
                                    chdMarkup = (chdMarkup + chdMarkup1) / 2;
                                }
                            }

                            if (infCount != 0)
                            {
                                if (infMarkup == 0 && infMarkup1 != 0)
                                {
                                    infMarkup = infMarkup1;
                                }
                                else if (infMarkup != 0 && infMarkup1 != 0)
                                {
                                    infMarkup = (infMarkup + infMarkup1) / 2;
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {

                    }

                }
            }

        }
        catch (Exception ex)
        {
            // Only this outer catch records errors, and it passes the stack trace without the
            // exception message. Exceptions caught inside the matching blocks never get here.
            exception.WriteAPIError(ex.StackTrace);
        }
        // Returns the totalMarkup field. After a full run it holds the merged total; on the early
        // paths it holds whatever value was last assigned.
        return totalMarkup;

    }
}
