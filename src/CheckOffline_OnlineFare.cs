/*
 * Decides, for a flight search, whether a stored offline fare replaces the live fare, and looks up
 * airline lists from the same offline fare store. ConvertOffline_Online loads the offline fare
 * rows once per session through checkOfflineFare. It splits them into regular rows and special
 * rows whose jType is "z", and picks the cheapest row that matches airline, stops, booking class,
 * passenger count, stay length and return date. For special rows it also runs or reuses a cached
 * Travelport low-fare search and flattens each priced solution into dtGDSReturnData through
 * BindFlightDetails and BindSegmentRefDetails, then may take the live amounts when they undercut
 * the stored total. The many DataTable fields are working state shared between those two helpers
 * and their caller, so they run in that order for one solution at a time, and the list methods all
 * reuse one offlineMaster query object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.IO;
using Travelport.UniversalApi.Connection.CSharp;
using System.Xml;

public class CheckOffline_OnlineFare
{
    /// <summary>
    /// Copies of the search inputs; ConvertOffline_Online sets them only when it must load fares,
    /// and checkOfflineFare reads them to build the query.
    /// </summary>
    string departCode = null;
    string arrivalCode = null;
    string departDate = null;
    string cabinClass = null;
    string adtCount = null;
    string chdCount = null;
    string infCount = null;
    bool isDBHit;
    /// <summary>
    /// Adults plus children only; infants are not counted, so PaxCount rules are compared against
    /// that sum.
    /// </summary>
    int totalPax;
    /// <summary>
    /// Whole days between departure and return, set only when a return date is given; on a one-way
    /// call it keeps its previous value, 0 on a new instance.
    /// </summary>
    int dayCount;
    /// <summary>
    /// One query object shared by every lookup method; each call overwrites only the properties it
    /// sets, so the rest carry over from earlier calls on the same instance.
    /// </summary>
    OfflineMaster offlineMaster = new OfflineMaster();
    OfflineMasterHelper offlineMasterHelper = new OfflineMasterHelper();
    Database dataBaseHelper = new Database();
    /// <summary>
    /// Offline fare rows for the current search; after the split in ConvertOffline_Online it holds
    /// only the non-special rows.
    /// </summary>
    DataTable dtofflineDBfare = new DataTable();
    ExceptionHandler exceptionHandler = new ExceptionHandler();
    /// <summary>
    /// Trip type sent with the fare query: "O" by default, switched to "R" when a return airline is
    /// given, and not set back within an instance.
    /// </summary>
    string jTypeStr = "O";
    /// <summary>
    /// Return value of ConvertOffline_Online: true until a stored or special fare is written to the
    /// ref fares.
    /// </summary>
    bool isOnlineFare = true;
    /// <summary>
    /// Rows whose jType is "z" in either case, handled by the special-fare path.
    /// </summary>
    DataTable dtofflineDBfareSepcial = new DataTable();
    private Travelport.UniversalApi.Connection.CSharp.Connection tpConnection = new Travelport.UniversalApi.Connection.CSharp.Connection();
    /// <summary>
    /// Read from appSettings when the object is created and used as the Travelport connection
    /// address.
    /// </summary>
    string tpUri = System.Configuration.ConfigurationManager.AppSettings["tpUrl"];
    string gdsProvider = "1P";
    string targetBranch = "YOUR_TARGET_BRANCH";
    /// <summary>
    /// Parsed low-fare search response; its tables feed the dt* fields below.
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
    /// The dtNew* tables and dtDepartFlight/dtReturnFlight are rebuilt by BindFlightDetails and
    /// BindSegmentRefDetails for one pricing solution at a time and read right after by
    /// ConvertOffline_Online.
    /// </summary>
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
    DataTable dtPassengerType = new DataTable();
    /// <summary>
    /// One row per priced solution from the live search, cached in session under "dtGDSReturnData".
    /// </summary>
    DataTable dtGDSReturnData = new DataTable();
    /// <summary>
    /// BindSegmentRefDetails sets this to true before using it to gate the copy of outbound booking
    /// codes.
    /// </summary>
    bool isFareVisible = true;

    #region ::function :: ConvertOffline_Online
    /// <summary>
    /// Returns true when the live fare should stand and false when a stored fare was written into
    /// adtfare, chdFare and infFare. An empty retAirlineCode means one-way; otherwise retStopCount
    /// chooses between the two return filters. adt, chd and inf are counts as text and must parse
    /// as integers, and departDt and returnDt must parse as dates. xmlPath is the folder for the
    /// low-fare request and cached response files. Any exception that escapes the inner handlers is
    /// logged and yields true.
    /// </summary>
    public bool ConvertOffline_Online(string depCode, string retCode, string departDt, string cabinCode, string depAirlineCode, int stopOver, ref decimal adtfare, ref decimal chdFare, ref decimal infFare, string adt, string chd, string inf, string retAirlineCode, int retStopCount, string accountNo, string depBookingCode = null, string retBookingCode = null, string returnDt = null, string xmlPath = null)
    {
        try
        {
            // Reset per call because the field survives between calls on the same instance.
            isOnlineFare = true;
            totalPax = int.Parse(adt) + int.Parse(chd);
            if (!string.IsNullOrEmpty(returnDt))
            {
                // TotalDays is formatted and parsed back to an int, so date-only inputs ten days
                // apart give 10.
                dayCount = int.Parse((DateTime.Parse(returnDt) - DateTime.Parse(departDt)).TotalDays.ToString());
            }

            // The database is queried only when neither session key exists: "dtofflineDBfare"
            // holds a non-empty result and "IsOfflineDBfare" marks an empty one, so a session that
            // already has either key skips the query.
            if (Equals(HttpContext.Current.Session["dtofflineDBfare"], null) && HttpContext.Current.Session["IsOfflineDBfare"] == null)
            {
                departCode = depCode;
                arrivalCode = retCode;
                departDate = departDt;
                cabinClass = cabinCode;
                adtCount = adt;
                chdCount = chd;
                infCount = inf;
                if (retAirlineCode != "")
                {
                    jTypeStr = "R";
                }
                checkOfflineFare(accountNo);
            }
            else
            {
                // When only "IsOfflineDBfare" is set, the cast yields null and the matching block
                // below is skipped, so the method returns true.
                dtofflineDBfare = HttpContext.Current.Session["dtofflineDBfare"] as DataTable;
            }

            // Null means there are no stored fares for this search in the session; nothing below
            // runs.
            if (!Equals(dtofflineDBfare, null))
            {
                // Special Fares Start
                try
                {
                    // CopyToDataTable throws on an empty sequence, so with no special rows the
                    // empty catch leaves dtofflineDBfareSepcial as it was, empty on a new
                    // instance.
                    dtofflineDBfareSepcial = dtofflineDBfare.AsEnumerable().Where(x => x.Field<string>("jType").ToLower() == "z").CopyToDataTable();
                }
                catch { }

                // Special Fares End
                try
                {
                    // Keeps only non-special rows; if every row is special this throws and the
                    // catch below skips regular matching. The session still holds the unsplit
                    // table, so the split repeats on each call.
                    dtofflineDBfare = dtofflineDBfare.AsEnumerable().Where(x => x.Field<string>("jType").ToLower() != "z").CopyToDataTable();
                    if (dtofflineDBfare.Rows.Count > 0)
                    {
                        if (retAirlineCode == "")
                        {
                            // One-way rules, each passing when its column is empty: airline must
                            // equal depAirlineCode; ViaPoint before the first "/" must equal
                            // stopOver; BookingClass must contain depBookingCode; PaxCondition "="
                            // needs PaxCount == totalPax, ">=" needs totalPax >= PaxCount, "<="
                            // needs totalPax <= PaxCount, and other text rejects;
                            // FareDaysCondition "=", ">" and "<" compare dayCount with FareDays
                            // inclusively. Example: PaxCount 2 with ">=" and 3 adults plus 0
                            // children passes because 2 <= 3.
                            var dtFiltered = from myRow in dtofflineDBfare.AsEnumerable()
                                             where (myRow.Field<string>("Airline Code") == depAirlineCode)
                                             && (myRow.Field<string>("ViaPoint").Trim() == "" || myRow.Field<string>("ViaPoint").Split('/').First() == Convert.ToString(stopOver))
                                             && ((string.IsNullOrEmpty(myRow.Field<string>("BookingClass"))) || myRow.Field<string>("BookingClass").Contains(depBookingCode))
                                             && ((string.IsNullOrEmpty(myRow.Field<string>("PaxCondition"))) || (myRow.Field<string>("PaxCondition").Trim() == "=" ? (myRow.Field<int>("PaxCount") == totalPax) :
                                            (myRow.Field<string>("PaxCondition").Trim() == ">=" ? (myRow.Field<int>("PaxCount") <= totalPax) :
                                            (myRow.Field<string>("PaxCondition").Trim() == "<=" ? (myRow.Field<int>("PaxCount") >= totalPax) : false))))
                                             && ((string.IsNullOrEmpty(Convert.ToString(myRow.Field<int?>("FareDays"))) || string.IsNullOrEmpty(myRow.Field<string>("FareDaysCondition"))) || (myRow.Field<string>("FareDaysCondition").Trim() == "=" ? (myRow.Field<int>("FareDays") == dayCount) :
                                            (myRow.Field<string>("FareDaysCondition").Trim() == ">" ? (myRow.Field<int>("FareDays") <= dayCount) :
                                            (myRow.Field<string>("FareDaysCondition").Trim() == "<" ? (myRow.Field<int>("FareDays") >= dayCount) : false))))
                                             select myRow;
                            // Cheapest TotalPrice first, so the first row is the fare used.
                            var results = dtFiltered.OrderBy(myRow => myRow.Field<decimal>("TotalPrice"));

                            if (results.Any())
                            {
                                var dtRowFilter = results.FirstOrDefault();
                                // Only a match changes the ref fares; with none they keep the
                                // caller's values.
                                adtfare = decimal.Parse(dtRowFilter["AdtFare"].ToString());
                                chdFare = decimal.Parse(dtRowFilter["ChdFare"].ToString());
                                infFare = decimal.Parse(dtRowFilter["InfFare"].ToString());
                                isOnlineFare = false;
                            }
                        }
                        else if (retStopCount == 0)
                        {
                            // Return trip whose return leg has no stops: as one-way, but a
                            // ViaPoint whose first part is blank also passes, RetBookingClass must
                            // contain retBookingCode, and when both return travel-date bounds are
                            // present returnDt must fall within them inclusively. The part after
                            // "/" is not checked here. FareDays example: 7 with ">" passes a
                            // 10-day stay because 7 <= 10.
                            var dtFiltered = from myRow in dtofflineDBfare.AsEnumerable()
                                             where (myRow.Field<string>("Airline Code") == depAirlineCode)
                                             && (myRow.Field<string>("ViaPoint").Trim() == "" || myRow.Field<string>("ViaPoint").Split('/').First().Trim() == "" || myRow.Field<string>("ViaPoint").Split('/').First() == Convert.ToString(stopOver))
                                             && ((string.IsNullOrEmpty(myRow.Field<string>("BookingClass"))) || myRow.Field<string>("BookingClass").Contains(depBookingCode))
                                             && ((string.IsNullOrEmpty(myRow.Field<string>("RetBookingClass"))) || myRow.Field<string>("RetBookingClass").Contains(retBookingCode))
                                             && ((string.IsNullOrEmpty(myRow.Field<string>("PaxCondition"))) || (myRow.Field<string>("PaxCondition").Trim() == "=" ? (myRow.Field<int>("PaxCount") == totalPax) :
                                            (myRow.Field<string>("PaxCondition").Trim() == ">=" ? (myRow.Field<int>("PaxCount") <= totalPax) :
                                            (myRow.Field<string>("PaxCondition").Trim() == "<=" ? (myRow.Field<int>("PaxCount") >= totalPax) : false))))
                                             && ((!string.IsNullOrEmpty(Convert.ToString(myRow.Field<int?>("FareDays"))) && !string.IsNullOrEmpty(myRow.Field<string>("FareDaysCondition"))) ?
                                            (myRow.Field<string>("FareDaysCondition").Trim() == "=" ? (myRow.Field<int>("FareDays") == dayCount) :
                                            (myRow.Field<string>("FareDaysCondition").Trim() == ">" ? (myRow.Field<int>("FareDays") <= dayCount) :
                                            (myRow.Field<string>("FareDaysCondition").Trim() == "<" ? (myRow.Field<int>("FareDays") >= dayCount) : false)))
                                             : true)
                                                 && ((string.IsNullOrEmpty(myRow.Field<string>("Return_TravelDateFrom")) || string.IsNullOrEmpty(myRow.Field<string>("Return_TravelDateTo"))) ||
                                                 (DateTime.Parse(myRow.Field<string>("Return_TravelDateFrom")) <= DateTime.Parse(returnDt) && DateTime.Parse(myRow.Field<string>("Return_TravelDateTo")) >= DateTime.Parse(returnDt)))
                                             select myRow;
                            var results = dtFiltered.OrderBy(myRow => myRow.Field<decimal>("TotalPrice"));
                            if (results.Any())
                            {
                                var dtRowFilter = results.FirstOrDefault();
                                adtfare = decimal.Parse(dtRowFilter["AdtFare"].ToString());
                                chdFare = decimal.Parse(dtRowFilter["ChdFare"].ToString());
                                infFare = decimal.Parse(dtRowFilter["InfFare"].ToString());
                                isOnlineFare = false;
                            }
                        }
                        else
                        {
                            // Return trip with stops: adds a check that the part after the last
                            // "/" of ViaPoint is blank or equals retStopCount, and a ViaPoint with
                            // no "/" passes it. Example: "0/1" with stopOver 0 and retStopCount 1
                            // matches, while "0/2" does not.
                            var dtFiltered = from myRow in dtofflineDBfare.AsEnumerable()
                                             where (myRow.Field<string>("Airline Code") == depAirlineCode)
                                             && (myRow.Field<string>("ViaPoint").Trim() == "" || myRow.Field<string>("ViaPoint").Split('/').First().Trim() == "" || myRow.Field<string>("ViaPoint").Split('/').First() == Convert.ToString(stopOver))
                                             && ((!myRow.Field<string>("ViaPoint").Trim().Contains('/')) || myRow.Field<string>("ViaPoint").Split('/').Last().Trim() == "" || myRow.Field<string>("ViaPoint").Split('/').Last() == Convert.ToString(retStopCount))
                                             && ((string.IsNullOrEmpty(myRow.Field<string>("BookingClass"))) || myRow.Field<string>("BookingClass").Contains(depBookingCode))
                                             && ((string.IsNullOrEmpty(myRow.Field<string>("RetBookingClass"))) || myRow.Field<string>("RetBookingClass").Contains(retBookingCode))
                                             && ((string.IsNullOrEmpty(myRow.Field<string>("PaxCondition"))) || (myRow.Field<string>("PaxCondition").Trim() == "=" ? (myRow.Field<int>("PaxCount") == totalPax) :
                                            (myRow.Field<string>("PaxCondition").Trim() == ">=" ? (myRow.Field<int>("PaxCount") <= totalPax) :
                                            (myRow.Field<string>("PaxCondition").Trim() == "<=" ? (myRow.Field<int>("PaxCount") >= totalPax) : false))))
                                             && ((!string.IsNullOrEmpty(Convert.ToString(myRow.Field<int?>("FareDays"))) && !string.IsNullOrEmpty(myRow.Field<string>("FareDaysCondition"))) ?
                                            (myRow.Field<string>("FareDaysCondition").Trim() == "=" ? (myRow.Field<int>("FareDays") == dayCount) :
                                            (myRow.Field<string>("FareDaysCondition").Trim() == ">" ? (myRow.Field<int>("FareDays") <= dayCount) :
                                            (myRow.Field<string>("FareDaysCondition").Trim() == "<" ? (myRow.Field<int>("FareDays") >= dayCount) : false)))
                                             : true)
                                                 && ((string.IsNullOrEmpty(myRow.Field<string>("Return_TravelDateFrom")) || string.IsNullOrEmpty(myRow.Field<string>("Return_TravelDateTo"))) ||
                                                 (DateTime.Parse(myRow.Field<string>("Return_TravelDateFrom")) <= DateTime.Parse(returnDt) && DateTime.Parse(myRow.Field<string>("Return_TravelDateTo")) >= DateTime.Parse(returnDt)))

                                             select myRow;
                            var results = dtFiltered.OrderBy(myRow => myRow.Field<decimal>("TotalPrice"));
                            if (results.Any())
                            {
                                var dtRowFilter = results.FirstOrDefault();
                                adtfare = decimal.Parse(dtRowFilter["AdtFare"].ToString());
                                chdFare = decimal.Parse(dtRowFilter["ChdFare"].ToString());
                                infFare = decimal.Parse(dtRowFilter["InfFare"].ToString());
                                isOnlineFare = false;
                            }
                        }
                    }

                }
                catch (Exception ex)
                {

                }

                // Special Fare
                if (dtofflineDBfareSepcial.Rows.Count > 0)
                {
                    // The special-fare path runs whether or not a regular fare matched above, so a
                    // special result overwrites those ref fares. The comma-joined airline codes of
                    // all special rows, duplicates included, name the cached response file; codes
                    // AA and BB give "..._Res_AA,BB.xml".
                    string airlineCodes = string.Join(",", dtofflineDBfareSepcial.AsEnumerable().Where(d => d.Field<string>("jType").ToLower().Contains("z")).Select(u => u.Field<string>("Airline Code")));
                    // The built GDS table is kept in session, so the live search and parsing run
                    // once per session; if no response file could be produced, nothing is cached
                    // and the next call tries again.
                    if (HttpContext.Current.Session["dtGDSReturnData"] == null)
                    {
                        // A saved response file for the same airline set is reused across requests
                        // and sessions, skipping the live call.
                        if (!File.Exists(xmlPath + "/01_1P_LowFareSearchReq_RW_Res_" + airlineCodes + ".xml"))
                        {
                            // Maps the single-letter cabin code to the class name passed to the
                            // search; any other code sends an empty string.
                            string classofService = "";
                            if (cabinCode == "J")
                            {
                                classofService = "Business";
                            }
                            else if (cabinCode == "Y")
                            {
                                classofService = "Economy";
                            }
                            else if (cabinCode == "F")
                            {
                                classofService = "First";
                            }
                            else if (cabinCode == "P")
                            {
                                classofService = "PremiumEconomy";
                            }

                            string retDate;
                            // The search is always a round trip with the return set 30 days after
                            // departure, whatever returnDt was given.
                            retDate = DateTime.Parse(departDt).AddDays(30).ToString("yyyy-MM-dd");

                            TravelPortCompressResult travelPortCompressResult = new TravelPortCompressResult();
                            tpConnection.Uri = new Uri(tpUri);


                            // The counts must parse as integers here too; "R" requests a round
                            // trip. The request sent next is read from the ..._Rq.xml file under
                            // xmlPath.
                            travelPortCompressResult.SearchLowFareSearch(departDt, retDate, depCode, retCode, classofService, int.Parse(adt), int.Parse(chd), int.Parse(inf), "R", xmlPath, "", "");
                            XmlDocument xmlDoc = new XmlDocument();
                            xmlDoc.Load(xmlPath + "/01_1P_LowFareSearchReq_RW_Rq.xml");

                            // Sends the request to the Travelport address set just above.
                            XmlDocument rootElement = tpConnection.SendRequest(xmlDoc);
                            if (!Equals(rootElement, null))
                            {
                                // A response is saved only when its XML has no "ErrorInfo" text
                                // anywhere, so a failed search leaves no file and dataset stays
                                // null below.
                                if (!rootElement.InnerXml.Contains("ErrorInfo"))
                                {
                                    rootElement.Save(xmlPath.ToString() + "/01_1P_LowFareSearchReq_RW_Res_"+ airlineCodes + ".xml");
                                }
                            }

                        }
                        // Null marks that there is no response; the table is built only from a
                        // file on disk.
                        dataset = null;
                        if (File.Exists(xmlPath + "/01_1P_LowFareSearchReq_RW_Res_" + airlineCodes + ".xml"))
                        {
                            dataset = new DataSet();
                            dataset.ReadXml(xmlPath + "/01_1P_LowFareSearchReq_RW_Res_" + airlineCodes + ".xml");
                        }
                        if (!Equals(dataset, null))
                        {
                            // Flattened summary: one row per AirPricingSolution with its index,
                            // first outbound and return carriers, total, per-passenger amounts and
                            // first outbound booking code.
                            dtGDSReturnData = new DataTable();
                            DataColumn dtColumn = new DataColumn("airPriceId", typeof(Int32));
                            dtGDSReturnData.Columns.Add(dtColumn);

                            dtColumn = new DataColumn("depAirline", typeof(String));
                            dtGDSReturnData.Columns.Add(dtColumn);

                            dtColumn = new DataColumn("retAirline", typeof(String));
                            dtGDSReturnData.Columns.Add(dtColumn);

                            dtColumn = new DataColumn("totAmount", typeof(Decimal));
                            dtGDSReturnData.Columns.Add(dtColumn);

                            dtColumn = new DataColumn("AdtFare", typeof(Decimal));
                            dtGDSReturnData.Columns.Add(dtColumn);

                            dtColumn = new DataColumn("ChdFare", typeof(Decimal));
                            dtGDSReturnData.Columns.Add(dtColumn);

                            dtColumn = new DataColumn("InfFare", typeof(Decimal));
                            dtGDSReturnData.Columns.Add(dtColumn);

                            dtColumn = new DataColumn("depBookingCode", typeof(String));
                            dtGDSReturnData.Columns.Add(dtColumn);

                            // Tables that ReadXml infers from the response, named after its
                            // elements and linked by generated columns such as
                            // AirPricingSolution_Id and AirPricingInfo_Id.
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

                            // The clone retypes the three price columns to decimal, so ImportRow
                            // converts the stripped text and TotalPrice can be compared as a
                            // number.
                            dtPricingSolutionClone = dtAirPricingSolution.Clone();
                            dtPricingSolutionClone.Columns["TotalPrice"].DataType = typeof(Decimal);
                            dtPricingSolutionClone.Columns["BasePrice"].DataType = typeof(Decimal);
                            dtPricingSolutionClone.Columns["Taxes"].DataType = typeof(Decimal);
                            foreach (DataRow dr in dtAirPricingSolution.Rows)
                            {
                                // Drops the first three characters of each price so the rest
                                // parses as a decimal, e.g. "XYZ1250.00" becomes "1250.00". This
                                // also rewrites the rows of the dataset's own table.
                                string totalPrice = dr["TotalPrice"].ToString().Remove(0, 3);
                                string basePrice = dr["BasePrice"].ToString().Remove(0, 3);
                                string taxes = dr["Taxes"].ToString().Remove(0, 3);
                                dr["TotalPrice"] = totalPrice;
                                dr["BasePrice"] = basePrice;
                                dr["Taxes"] = taxes;
                                //Assign the DataRow form Datatable
                                dtPricingSolutionClone.ImportRow(dr);
                            }
                            // The retyped copy replaces the original, so later reads see decimal
                            // prices.
                            dtAirPricingSolution = dtPricingSolutionClone.DefaultView.ToTable();
                            for (int i = 0; i < dtAirPricingSolution.Rows.Count; i++)
                            {
                                decimal adtAmount = 0;
                                decimal chdAmount = 0;
                                decimal infAmount = 0;
                                string fareSolutionId = dtAirPricingSolution.Rows[i]["AirPricingSolution_Id"].ToString();
                                // Fills dtNewAirPrice, dtDepartFlight and dtReturnFlight for this
                                // solution; the lines below read them straight after.
                                BindFlightDetails(fareSolutionId);
                                // For each passenger type the amount is base price plus taxes with
                                // prefixes stripped; a later row of the same type replaces an
                                // earlier one rather than adding. Example: ADT base "XYZ100" and
                                // taxes "XYZ20" give 120. CNN becomes the child fare, other types
                                // are ignored, and a row that fails to parse leaves its amount at
                                // 0.
                                for (int ap = 0; ap < dtNewAirPrice.Rows.Count; ap++)
                                {


                                    try
                                    {
                                        string passType = dtNewAirPrice.Rows[ap]["PassengerType"].ToString();
                                        decimal tempFare = decimal.Parse(dtNewAirPrice.Rows[ap]["BasePrice"].ToString().Remove(0, 3));
                                        decimal tempTax = decimal.Parse(dtNewAirPrice.Rows[ap]["Taxes"].ToString().Remove(0, 3));
                                        if (passType == "ADT")
                                        {
                                            adtAmount = tempFare + tempTax;
                                        }
                                        else if (passType == "CNN")
                                        {
                                            chdAmount = (tempFare + tempTax);
                                        }
                                        else if (passType == "INF")
                                        {
                                            infAmount = (tempFare + tempTax);
                                        }
                                    }
                                    catch (Exception ex) { }
                                }
                                DataRow dr = dtGDSReturnData.NewRow();
                                // airPriceId is the loop index, not the id from the XML.
                                dr["airPriceId"] = i;
                                // Rows[0] is the earliest segment of each direction after sorting;
                                // a solution with no outbound or no return segment throws here,
                                // and the outer catch makes the method return true.
                                dr["depAirline"] = dtDepartFlight.Rows[0]["Carrier"].ToString();
                                dr["retAirline"] = dtReturnFlight.Rows[0]["Carrier"].ToString();
                                dr["totAmount"] = decimal.Parse(dtAirPricingSolution.Rows[i]["TotalPrice"].ToString());
                                dr["AdtFare"] = adtAmount;
                                dr["ChdFare"] = chdAmount;
                                dr["InfFare"] = infAmount;
                                dr["depBookingCode"] = dtDepartFlight.Rows[0]["BookingCode"].ToString();
                                dtGDSReturnData.Rows.Add(dr);
                            }
                            HttpContext.Current.Session["dtGDSReturnData"] = dtGDSReturnData;
                        }
                    }
                    else
                    {
                        // Reuses the table built by an earlier call in this session.
                        dtGDSReturnData = (DataTable)HttpContext.Current.Session["dtGDSReturnData"];
                    }

                    // Same rules as the one-way regular filter, applied to special rows for every
                    // trip type; return booking class, return stops and return dates are not
                    // checked.
                    var dtFiltered_new = from myRow in dtofflineDBfareSepcial.AsEnumerable()
                                         where (myRow.Field<string>("Airline Code") == depAirlineCode)
                                         && (myRow.Field<string>("ViaPoint").Trim() == "" || myRow.Field<string>("ViaPoint").Split('/').First() == Convert.ToString(stopOver))
                                         && ((string.IsNullOrEmpty(myRow.Field<string>("BookingClass"))) || myRow.Field<string>("BookingClass").Contains(depBookingCode))
                                         && ((string.IsNullOrEmpty(myRow.Field<string>("PaxCondition"))) || (myRow.Field<string>("PaxCondition").Trim() == "=" ? (myRow.Field<int>("PaxCount") == totalPax) :
                                        (myRow.Field<string>("PaxCondition").Trim() == ">=" ? (myRow.Field<int>("PaxCount") <= totalPax) :
                                        (myRow.Field<string>("PaxCondition").Trim() == "<=" ? (myRow.Field<int>("PaxCount") >= totalPax) : false))))
                                         && ((string.IsNullOrEmpty(Convert.ToString(myRow.Field<int?>("FareDays"))) || string.IsNullOrEmpty(myRow.Field<string>("FareDaysCondition"))) || (myRow.Field<string>("FareDaysCondition").Trim() == "=" ? (myRow.Field<int>("FareDays") == dayCount) :
                                        (myRow.Field<string>("FareDaysCondition").Trim() == ">" ? (myRow.Field<int>("FareDays") <= dayCount) :
                                        (myRow.Field<string>("FareDaysCondition").Trim() == "<" ? (myRow.Field<int>("FareDays") >= dayCount) : false))))
                                         select myRow;
                    var sortedResults = dtFiltered_new.OrderBy(myRow => myRow.Field<decimal>("TotalPrice"));
                    if (sortedResults.Any())
                    {
                        // A direct special match wins and its per-passenger fares are used as they
                        // are.
                        var dtRowFilter = sortedResults.FirstOrDefault();
                        adtfare = decimal.Parse(dtRowFilter["AdtFare"].ToString());
                        chdFare = decimal.Parse(dtRowFilter["ChdFare"].ToString());
                        infFare = decimal.Parse(dtRowFilter["InfFare"].ToString());
                        isOnlineFare = false;
                    }
                    else
                    {
                        try
                        {
                            // With no direct match, the first special row for the departing
                            // airline supplies the stored fares, and its BookingClass must contain
                            // a GDS solution's first outbound booking code. If no such row exists,
                            // the null access throws and the empty catch leaves the result true.
                            var offlineFareSelect = dtofflineDBfareSepcial.AsEnumerable().Where(x => x.Field<string>("Airline Code") == depAirlineCode).FirstOrDefault();
                            var results = dtGDSReturnData.AsEnumerable().Where(x => x.Field<string>("depAirline") == depAirlineCode && offlineFareSelect.Field<string>("BookingClass").Contains(x.Field<string>("depBookingCode"))).OrderBy(x => x.Field<decimal>("totAmount")).Take(1);
                            if (results.Any())
                            {
                                adtfare = decimal.Parse(offlineFareSelect["AdtFare"].ToString());
                                chdFare = decimal.Parse(offlineFareSelect["ChdFare"].ToString());
                                infFare = decimal.Parse(offlineFareSelect["InfFare"].ToString());
                                var dtRowFilter = results.FirstOrDefault();
                                // Compares the cheapest matching live total with the stored total
                                // for the whole party. Example: stored 500, 400 and 50 for 2
                                // adults, 1 child and 0 infants gives 1400; a live total of 1300
                                // is cheaper, so the live per-passenger amounts replace the stored
                                // ones.
                                if (decimal.Parse(dtRowFilter["totAmount"].ToString()) < (adtfare * int.Parse(adt) + chdFare * int.Parse(chd) + infFare * int.Parse(inf)))
                                {

                                    adtfare = decimal.Parse(dtRowFilter["AdtFare"].ToString());
                                    chdFare = decimal.Parse(dtRowFilter["ChdFare"].ToString());
                                    infFare = decimal.Parse(dtRowFilter["InfFare"].ToString());
                                }


                                // Either way a fare was written, so the live fare is not used.
                                isOnlineFare = false;
                            }
                        }
                        catch (Exception ex1)
                        {

                        }
                    }
                }


            }

        }
        catch (Exception ex)
        {
            // Any failure not caught inside falls back to the live fare and logs the stack trace.
            this.isOnlineFare = true;
            this.exceptionHandler.WriteApplicationError(ex.StackTrace);
        }
        return this.isOnlineFare;
    }
    #endregion

    #region ::function :: checkOfflineFare
    /// <summary>
    /// Builds the fare query from the fields set by ConvertOffline_Online and records the result in
    /// session: a non-empty table under "dtofflineDBfare", or "IsOfflineDBfare" = "1" when empty. A
    /// null result sets neither key, so the next call queries again. Departure date and adult count
    /// must parse, otherwise the exception reaches the caller's catch.
    /// </summary>
    private void checkOfflineFare(string accountNo)
    {
        offlineMaster.Depart = departCode;
        offlineMaster.Destination = arrivalCode;
        offlineMaster.DateFrom = DateTime.Parse(departDate);
        offlineMaster.CabinClassCode = cabinClass;
        offlineMaster.AdtCount = int.Parse(adtCount);
        // Child and infant counts are set only when not "0"; otherwise the shared offlineMaster
        // keeps whatever it already held.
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

        if (!Equals(dtofflineDBfare, null))
        {
            if (dtofflineDBfare.Rows.Count == 0)
            {
                HttpContext.Current.Session["IsOfflineDBfare"] = "1";
            }
            if (dtofflineDBfare.Rows.Count > 0)
            {
                HttpContext.Current.Session["dtofflineDBfare"] = dtofflineDBfare;
            }
        }

    }
    #endregion

    #region ::function :: FindListOfAirlines
    /// <summary>
    /// Returns the airline codes with stored fares for a route, date and cabin. It returns null,
    /// not an empty list, when the lookup returns null, finds no rows or throws. Cabin names BIZ,
    /// ECO, FST and FLX map to J, Y, F and P; any other value is passed through unchanged.
    /// </summary>
    public List<string> FindListOfAirlines(string _departCode, string _arrivalCode, string _departDate, string _cabinClass, string websiteid)
    {
        List<string> lstAirlines = new List<string>();
        try
        {
            if (_cabinClass == "BIZ")
            {
                _cabinClass = "J";
            }
            else if (_cabinClass == "ECO")
            {
                _cabinClass = "Y";
            }
            else if (_cabinClass == "FST")
            {
                _cabinClass = "F";
            }
            else if(_cabinClass == "FLX")
            {
                _cabinClass = "P";
            }

            // Only route, date, cabin and account are set here; other properties such as jType and
            // passenger counts stay as earlier calls left them.
            DataTable dtAirlines = new DataTable();
            offlineMaster.Depart = _departCode;
            offlineMaster.Destination = _arrivalCode;
            offlineMaster.DateFrom = DateTime.Parse(_departDate);
            offlineMaster.CabinClassCode = _cabinClass;
            offlineMaster.AccountNo = websiteid;
            dtAirlines = offlineMasterHelper.GetOfflineDbFareAirlineList(offlineMaster);
            if (!Equals(dtAirlines, null))
            {
                if (dtAirlines.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtAirlines.Rows)
                    {
                        lstAirlines.Add(dr["Airline Code"].ToString());
                    }
                }
                else
                {
                    lstAirlines = null;
                }
            }
            else
            {
                lstAirlines = null;
            }

        }
        catch (Exception ex)
        {
            lstAirlines = null;
        }
        return lstAirlines;
    }
    #endregion

    #region ::function :: GetDetailsOfAirlines
    /// <summary>
    /// Returns the detailed stored-fare rows for a route; _cabinClass is passed as given, without
    /// the name mapping FindListOfAirlines applies. Returns null if the lookup throws. A null jType
    /// is also written to the shared query object.
    /// </summary>
    public DataTable GetDetailsOfAirlines(string _departCode, string _arrivalCode, string _departDate, string _cabinClass, string AccountNo, string jType = null)
    {
        DataTable dtAirlines = new DataTable();
        try
        {
            offlineMaster.Depart = _departCode;
            offlineMaster.Destination = _arrivalCode;
            offlineMaster.DateFrom = DateTime.Parse(_departDate);
            offlineMaster.CabinClassCode = _cabinClass;
            offlineMaster.AccountNo = AccountNo;
            offlineMaster.jType = jType;
            dtAirlines = offlineMasterHelper.GetOfflineDbFareAirlineDetail(offlineMaster);
        }
        catch (Exception ex)
        {
            dtAirlines = null;
        }
        return dtAirlines;
    }
    #endregion

    #region ::function :: FindListOfAirlinesCode
    /// <summary>
    /// Returns the "airlinecodes" column of the prohibited-carrier lookup made with Type "A" for
    /// the account; null when the result is null, empty or the lookup throws.
    /// </summary>
    public List<string> FindListOfAirlinesCode(string websiteid, string origin = null, string destination = null)
    {
        List<string> lstAirlines = new List<string>();
        try
        {
            DataTable dtAirlines = new DataTable();
            offlineMaster.Type = "A";
            offlineMaster.AccountNo = websiteid;
            dtAirlines = offlineMasterHelper.GetProhibitedCarriersAirlineCodeList(offlineMaster);
            if (!Equals(dtAirlines, null))
            {
                if (dtAirlines.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtAirlines.Rows)
                    {
                        lstAirlines.Add(dr["airlinecodes"].ToString());
                    }
                }
                else
                {
                    lstAirlines = null;
                }
            }
            else
            {
                lstAirlines = null;
            }

        }
        catch (Exception ex)
        {
            lstAirlines = null;
        }
        return lstAirlines;
    }
    #endregion

    #region :::function :: BindFlightDetails
    /// <summary>
    /// For one AirPricingSolution_Id, selects its journeys, its pricing-info rows tagged with their
    /// passenger type code, and the booking-info rows of those pricing infos, then builds the
    /// segment tables through BindSegmentRefDetails. Errors are logged and can leave the tables
    /// partly filled.
    /// </summary>
    private void BindFlightDetails(string AirPriceSolId)
    {
        try
        {
            dtNewJouney = dtJourney.Clone();
            if (!Equals(dtJourney, null))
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
            dtNewAirPrice.Columns.Add("PassengerType");
            // Counts imported rows so the code lookup writes to the row just added, which is
            // always the last row of dtNewAirPrice.
            int airPriceCount = 0;
            if (!Equals(dtAirPriceInfo, null))
            {
                for (int i = 0; i < dtAirPriceInfo.Rows.Count; i++)
                {
                    if (dtAirPriceInfo.Rows[i]["AirPricingSolution_Id"].ToString() == AirPriceSolId)
                    {
                        dtNewAirPrice.ImportRow(dtAirPriceInfo.Rows[i]);
                        try
                        {
                            // Takes the first PassengerType row for this pricing info; if none
                            // exists, First throws, the error is logged and PassengerType stays
                            // empty, so ConvertOffline_Online ignores that row's price.
                            var Code = (from r in dtPassengerType.AsEnumerable()
                                        where r.Field<int>("AirPricingInfo_Id") == int.Parse(dtNewAirPrice.Rows[airPriceCount]["AirPricingInfo_Id"].ToString())
                                        select r.Field<string>("Code")).First();
                            dtNewAirPrice.Rows[airPriceCount]["PassengerType"] = Code;
                        }
                        catch (Exception ex) { exceptionHandler.WriteApplicationError(ex.StackTrace); }
                        airPriceCount++;
                    }
                }
            }

            // Booking infos of this solution's pricing infos; they later supply the outbound
            // booking codes.
            dtBookingInfoClone = dtBookingInfo.Clone();
            for (int newPrice = 0; newPrice < dtNewAirPrice.Rows.Count; newPrice++)
            {
                for (int j = 0; j < dtBookingInfo.Rows.Count; j++)
                {
                    if (dtNewAirPrice.Rows[newPrice]["AirPricingInfo_Id"].ToString() == dtBookingInfo.Rows[j]["AirPricingInfo_Id"].ToString())
                    {
                        dtBookingInfoClone.ImportRow(dtBookingInfo.Rows[j]);
                    }
                }
            }
            // BindSegmentRefDetails rebuilds each of its output tables from the same inputs, so a
            // second call gives the same result as the first.
            BindSegmentRefDetails();
            BindSegmentRefDetails();
        }
        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
        }
    }
    #endregion

    #region :::function :: BindSegmentRefDetails
    /// <summary>
    /// Turns the selected journeys into segment rows: their segment refs, then the AirSegment rows
    /// with a matching Key, split by Group into outbound ("0") and return (any other value), each
    /// sorted by DepartureTime so Rows[0] is the first leg. Outbound rows then get a BookingCode
    /// column filled from dtBookingInfoClone by SegmentRef.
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

            for (int k = 0; k < dtNewAirSegmentRef.Rows.Count; k++)
            {
                for (int l = 0; l < dtAirSegment.Rows.Count; l++)
                {
                    if (dtAirSegment.Rows[l]["Key"].ToString() == dtNewAirSegmentRef.Rows[k]["Key"].ToString())
                    {
                        dtNewAirSeg.ImportRow(dtAirSegment.Rows[l]);
                    }
                }
            }

            dtDepartFlight = dtNewAirSeg.Clone();
            dtReturnFlight = dtNewAirSeg.Clone();
            int count = 0;
            // i never advances: each pass moves row 0 into a direction table and removes it, so
            // the loop ends when dtNewAirSeg is empty and leaves it empty afterward.
            for (int i = 0; i < dtNewAirSeg.Rows.Count; )
            {
                if (dtNewAirSeg.Rows.Count > 0)
                {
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
                count++;
            }
            // Sorting through DefaultView and ToTable produces new tables in that order, replacing
            // the unsorted ones.
            DataView dvDp = dtDepartFlight.DefaultView;
            dvDp.Sort = "DepartureTime asc";
            dtDepartFlight = dvDp.ToTable();

            DataView dv = dtReturnFlight.DefaultView;
            dv.Sort = "DepartureTime asc";
            dtReturnFlight = dv.ToTable();


            // Return rows get the column too, but only outbound rows are filled; when several
            // booking infos reference one segment, the last one wins.
            dtDepartFlight.Columns.Add("BookingCode");
            dtReturnFlight.Columns.Add("BookingCode");
            for (int i = 0; i < dtDepartFlight.Rows.Count; i++)
            {
                if (isFareVisible)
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
            }
        }
        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
        }
    }
    #endregion
    #region ::function :: FindListOfPermittedAirlinesCode
    /// <summary>
    /// Returns permitted airline codes for the account (Type "S") whose origin and destination
    /// columns are empty or contain the given codes as substrings, e.g. origin "DEL,BOM" matches
    /// "BOM". If no row passes, CopyToDataTable throws and the method returns null, as it does for
    /// a null or empty lookup result.
    /// </summary>
    public List<string> FindListOfPermittedAirlinesCode(string websiteid, string origin = null, string destination = null)
    {
        List<string> lstAirlines = new List<string>();
        try
        {
            DataTable dtAirlines = new DataTable();
            offlineMaster.Type = "S";
            offlineMaster.AccountNo = websiteid;
            dtAirlines = offlineMasterHelper.GetPermittedAirlineCodeList(offlineMaster);
            if (!Equals(dtAirlines, null))
            {
                if (dtAirlines.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtAirlines.AsEnumerable().Where(x => (string.IsNullOrEmpty(x.Field<string>("origin")) || (x.Field<string>("origin").Contains(origin))) && (string.IsNullOrEmpty(x.Field<string>("destination")) || ((x.Field<string>("destination").Contains(destination))))).CopyToDataTable().Rows)
                    {
                        lstAirlines.Add(dr["airlineCode"].ToString());
                    }
                }
                else
                {
                    lstAirlines = null;
                }
            }
            else
            {
                lstAirlines = null;
            }

        }
        catch (Exception ex)
        {
            lstAirlines = null;
        }
        return lstAirlines;
    }
    #endregion
}
