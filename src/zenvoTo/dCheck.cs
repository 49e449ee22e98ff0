/*
 * Answers a flight search sent as a query string: it parses the search, rejects departures that
 * are too soon, and checks the route against a per-account route list, which also picks the
 * supplier path in apiTypeStr. It then asks that path for results. GetSearchAirFareResponse drives
 * the whole flow. checkRouteListXml must run before the supplier branch because it sets
 * apiTypeStr, and createUserHitFolder must run before userhitinsert and the supplier calls because
 * it sets userHit and xmlPath. Results pass through instance fields: ConcatXmlString merges the
 * supplier strings using MyComparer and rebuilds the master XML files in the search folder, and
 * the entry point wraps the final string in a root element. Exceptions that reach the entry point
 * are logged and returned as a faultError XML string instead of being thrown.
 */
namespace zenvoTo {
    using zenvoTo.function.metaProvider;
    using System;
    using System.Collections;
    using System.Configuration;
    using System.Data;
    using System.Data.OleDb;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.ServiceModel.Activation;
    using System.Text;
    using System.Web;
    using System.Xml;
    using System.Xml.Linq;
    
    
    /// <summary>
    /// Allowed lets the service run with ASP.NET compatibility switched on, which this code relies
    /// on because it reads HttpContext.Current for the session id, the client address and
    /// Server.MapPath.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode=AspNetCompatibilityRequirementsMode.Allowed)]
    public class dCheck : IdCheck {
        
        /// <summary>
        /// Shared by every catch block below, which logs only the stack trace except in
        /// MergeTpMasterXml, where the message is logged too.
        /// </summary>
        private ExceptionHandler exceptionHandler = new ExceptionHandler();
        
        /// <summary>
        /// Read from the dCheckAccountNo app setting at the start of each search; it names the
        /// per-account folders for the route list and for the search output.
        /// </summary>
        private string accountNo;
        
        /// <summary>
        /// R when the query carries retDate, otherwise O; ConcatXmlString adds special journey
        /// fares only when it is O.
        /// </summary>
        private string journeyType;
        
        private string DepartCode;
        
        private string ArrivalCode;
        
        private string DepartDate;
        
        /// <summary>
        /// Passenger counts are kept as the strings read from the query and are parsed with
        /// int.Parse only when they are passed to a supplier call, so a non-numeric count fails
        /// there and ends in the generic server error reply.
        /// </summary>
        private string AdtCount;
        
        private string ChdCount;
        
        private string Infcount;
        
        /// <summary>
        /// Upper-cased Class value from the query, passed unchanged to the supplier, filter,
        /// airline and formatter calls.
        /// </summary>
        private string CabinCode;
        
        private string cabinClass;
        
        /// <summary>
        /// Folder where this search's XML files are written and read, set by createUserHitFolder as
        /// the path setting, then /xmlfiles/, the account and userHit.
        /// </summary>
        private string xmlPath;
        
        /// <summary>
        /// Per-search id made of the session id and an unpadded time stamp; it is both the last
        /// folder name in xmlPath and the key passed to every supplier and logging call.
        /// </summary>
        private string userHit;
        
        /// <summary>
        /// Result strings from the supplier paths; ConcatXmlString merges whichever are non-empty
        /// into flightBookingFinalRes, which the entry point wraps and returns.
        /// </summary>
        private string flightBookingRes = "";
        
        private string offlineFlightBookingRes = "";
        
        private string sabreFlightBookingRes = "";
        
        private string flightBookingFinalRes = "";
        
        private string flightBookingRes2 = "";
        
        private string flightBookingResStr = "";
        
        /// <summary>
        /// Stays empty for one-way searches and is passed as-is to the supplier calls in that case.
        /// </summary>
        private string ReturnDate = "";
        
        private string marketingMedia = "DC";
        
        /// <summary>
        /// Query parameters by name; Hashtable.Add throws on a key that appears twice in one query
        /// string, and the outer catch turns that into the server error reply.
        /// </summary>
        private Hashtable hashSearchDetails = new Hashtable();
        
        /// <summary>
        /// Separate table filled by userhitinsert, so the click record is parsed apart from the
        /// search parameters.
        /// </summary>
        private Hashtable hashExternalDetails = new Hashtable();
        
        private TP_MasterXmlFunction tp_MasterXmlFunction = new TP_MasterXmlFunction();
        
        private ArrayList apiArrayList = new ArrayList();
        
        private MarkupHelper MarkupHelper = new MarkupHelper();
        
        /// <summary>
        /// Supplier path, set per route by checkRouteListXml from the GDS value of the first
        /// matching record; 1P is used when that value cannot be read, and the field keeps its
        /// current value when the route list has no records.
        /// </summary>
        private string apiTypeStr = "1P";
        
        /// <summary>
        /// Takes an ampersand-separated name=value query (origin, destination, depDate, adults and
        /// Class, optionally children, Infants and retDate) and returns an XML string: flight
        /// results under a root element, a MasterDetails faultError message, or the plain text
        /// Access Restricted.
        /// </summary>
        public string GetSearchAirFareResponse(string searchStr) {
            if (this.ipCheck()) {
                try {
                    this.accountNo = ConfigurationManager.AppSettings["dCheckAccountNo"].ToString();
                    // Encoded separators are turned back into plain ampersands before splitting,
                    // so a=1&amp;b=2 and a=1&b=2 parse the same way.
                    if (searchStr.Contains("&amp;")) {
                        searchStr = searchStr.Replace("&amp;", "&");
                    }
                    string[] searchDetails = searchStr.Split('&');
                    if (searchDetails.Length != 0) {
                        for (int i = 0; i < searchDetails.Length; i++) {
                            // Each pair splits on '='; a part without '=' has no keyValue[1] and
                            // throws, and for a=b=c only b is kept as the value.
                            string[] keyValue = searchDetails[i].Split('=');
                            this.hashSearchDetails.Add(keyValue[0], keyValue[1]);
                        }
                        this.DepartCode = this.hashSearchDetails["origin"].ToString();
                        this.ArrivalCode = this.hashSearchDetails["destination"].ToString();
                        // Normalizing to yyyy-MM-dd drops any time of day, so the comparison below
                        // uses midnight of the departure day.
                        this.DepartDate = DateTime.Parse(this.hashSearchDetails["depDate"].ToString()).ToString("yyyy-MM-dd");
                        // Midnight of the departure day must be later than the current moment plus
                        // two days: a search made at any hour on day 10 rejects day 12 and accepts
                        // day 13 or later.
                        if ((DateTime.Parse(this.DepartDate) > DateTime.Now.AddDays(2))) {
                            this.AdtCount = this.hashSearchDetails["adults"].ToString();
                            // Presence is tested as a substring of the whole query, not as a key,
                            // so a count falls back to 0 only when the word appears nowhere in the
                            // string.
                            if (searchStr.Contains("children")) {
                                this.ChdCount = this.hashSearchDetails["children"].ToString();
                            }
                            else {
                                this.ChdCount = "0";
                            }
                            if (searchStr.Contains("Infants")) {
                                this.Infcount = this.hashSearchDetails["Infants"].ToString();
                            }
                            else {
                                this.Infcount = "0";
                            }
                            this.CabinCode = this.hashSearchDetails["Class"].ToString().ToUpper();
                            // checkRouteListXml decides whether the route is allowed and also sets
                            // apiTypeStr, so it has to run before the branch on apiTypeStr below.
                            if (this.checkRouteListXml()) {
                                // Creates the per-search folder and sets userHit, which the
                                // logging call and every supplier call depend on.
                                this.xmlPath = this.createUserHitFolder(this.accountNo);
                                // userhitinsert swallows its own errors, so a failed click record
                                // never stops the search.
                                this.userhitinsert(searchStr, this.userHit);
                                if ((this.apiTypeStr == "1P")) {
                                    if (searchStr.Contains("retDate")) {
                                        this.journeyType = "R";
                                        this.ReturnDate = DateTime.Parse(this.hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                        // The result is kept in flightBookingRes for
                                        // ConcatXmlString; for a return trip ReturnDate is filled,
                                        // while the one-way branch below passes it empty.
                                        this.flightBookingRes = this.tp_MasterXmlFunction.GetMaster_tp(this.DepartDate, this.ReturnDate, this.DepartCode, this.ArrivalCode, this.CabinCode, int.Parse(this.AdtCount), int.Parse(this.ChdCount), int.Parse(this.Infcount), this.journeyType, this.xmlPath, this.userHit, this.marketingMedia, this.accountNo);
                                        this.tp_MasterXmlFunction = new TP_MasterXmlFunction();
                                        this.flightBookingRes2 = null;
                                        if ((object.Equals(this.flightBookingRes2, null) == false)) {
                                            if ((this.flightBookingRes2.Contains("<faultError>") == false)) {
                                                this.MergeTpMasterXml(this.xmlPath);
                                            }
                                            else {
                                                this.flightBookingRes2 = null;
                                            }
                                        }
                                        else {
                                            this.flightBookingRes2 = null;
                                        }
                                    }
                                    else {
                                        this.journeyType = "O";
                                        this.flightBookingRes = this.tp_MasterXmlFunction.GetMaster_tp(this.DepartDate, this.ReturnDate, this.DepartCode, this.ArrivalCode, this.CabinCode, int.Parse(this.AdtCount), int.Parse(this.ChdCount), int.Parse(this.Infcount), this.journeyType, this.xmlPath, this.userHit, this.marketingMedia, this.accountNo);
                                        this.tp_MasterXmlFunction = new TP_MasterXmlFunction();
                                        this.flightBookingRes2 = null;
                                        if ((object.Equals(this.flightBookingRes2, null) == false)) {
                                            if ((this.flightBookingRes2.Contains("<faultError>") == false)) {
                                                this.MergeTpMasterXml(this.xmlPath);
                                            }
                                            else {
                                                this.flightBookingRes2 = null;
                                            }
                                        }
                                        else {
                                            this.flightBookingRes2 = null;
                                        }
                                    }
                                }
                                else if ((this.apiTypeStr == "VB")) {
                                    // This path uses the same journey rule as the 1P path: O by
                                    // default, and R with a normalized ReturnDate when retDate is
                                    // present.
                                    this.journeyType = "O";
                                    if (searchStr.Contains("retDate")) {
                                        this.journeyType = "R";
                                        this.ReturnDate = DateTime.Parse(this.hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                    }
                                    Vibe_MasterXmlFunction vbMaster = new Vibe_MasterXmlFunction();
                                    // The return value is not kept, so nothing from this call goes
                                    // into the result fields that ConcatXmlString merges.
                                    vbMaster.GetMaster_tp(this.DepartDate, this.ReturnDate, this.DepartCode, this.ArrivalCode, this.CabinCode, int.Parse(this.AdtCount), int.Parse(this.ChdCount), int.Parse(this.Infcount), this.journeyType, this.xmlPath, this.userHit, this.marketingMedia, this.accountNo);
                                    CommonFilter filter = new CommonFilter();
                                    filter.GetCommonFilter(this.DepartCode, this.ArrivalCode, this.DepartDate, this.ReturnDate, this.CabinCode, this.AdtCount, this.ChdCount, this.Infcount, this.apiTypeStr, this.xmlPath, this.userHit, this.accountNo);
                                    CheckOffline_OnlineFare checkOnlineOffline = new CheckOffline_OnlineFare();
                                    System.Collections.Generic.List<string> airlineString = null;
                                    airlineString = checkOnlineOffline.FindListOfAirlines(this.DepartCode, this.ArrivalCode, this.DepartDate, this.CabinCode, this.accountNo);
                                    // Airlines are stored under their list index, 0 to Count-1,
                                    // and the table goes into session under the key airine;
                                    // nothing is stored when the list is null.
                                    Hashtable lstOnlineOfflineAir = new Hashtable();
                                    if ((object.Equals(airlineString, null) == false)) {
                                        for (int i = 0; i < airlineString.Count(); i++) {
                                            lstOnlineOfflineAir.Add(i, airlineString[i]);
                                        }
                                        HttpContext.Current.Session["airine"] = lstOnlineOfflineAir;
                                    }
                                }
                                // Runs for both paths: it merges the non-empty supplier strings
                                // into flightBookingFinalRes and rebuilds the combined master XML
                                // files in xmlPath.
                                this.ConcatXmlString();
                                // For the VB path the merged string is replaced by the provider
                                // formatter's output for the jc format, built with this search's
                                // account, userHit and cabin.
                                if ((this.apiTypeStr == "VB")) {
                                    MetaFormatter apiProvider = new MetaFormatter();
                                    string apiStr = "jc";
                                    this.flightBookingFinalRes = apiProvider.GetProviderFormatString(apiStr, this.accountNo, this.userHit, this.CabinCode);
                                }
                                // The root is chosen by a case-sensitive substring test on the
                                // whole result: any occurrence of flight gives a flights root, and
                                // anything else, including an empty result, goes under
                                // MasterDetails.
                                if (this.flightBookingFinalRes.Contains("flight")) {
                                    this.flightBookingFinalRes = ("<flights>" 
                                                + (this.flightBookingFinalRes + "</flights>"));
                                }
                                else {
                                    this.flightBookingFinalRes = ("<MasterDetails>" 
                                                + (this.flightBookingFinalRes + "</MasterDetails>"));
                                }
                            }
                            else {
                                // Reached both when no record matches the route and when the route
                                // list could not be read, because checkRouteListXml returns false
                                // in both cases.
                                this.flightBookingFinalRes = "<MasterDetails><faultError>Route not exists!!</faultError></MasterDetails>";
                            }
                        }
                        else {
                            this.flightBookingFinalRes = "<MasterDetails><faultError>Server error!! Departure Date Not Allowed</faultError></MasterDetails>";
                        }
                    }
                }
                catch (Exception e) {
                    this.exceptionHandler.WriteApplicationError(e.StackTrace);
                    this.flightBookingFinalRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
                }
            }
            else {
                this.flightBookingFinalRes = "Access Restricted";
            }
            // The reply is also left in flightBookingFinalRes, which ConcatXmlString can carry
            // into a later call on this instance when no source is non-empty.
            return this.flightBookingFinalRes;
        }
        
        /// <summary>
        /// Builds the per-search id and folder. userHit is the session id followed by day of year,
        /// hour, minute and millisecond, each unpadded, so day 45 at 9:05 with 30 ms gives the
        /// suffix 459530. The method sets userHit and xmlPath as side effects and also returns
        /// xmlPath.
        /// </summary>
        private string createUserHitFolder(string accountNo) {
            this.userHit = "";
            string timeStamp = (DateTime.Now.DayOfYear.ToString() + (DateTime.Now.Hour.ToString() + (DateTime.Now.Minute.ToString() + DateTime.Now.Millisecond.ToString())));
            this.userHit = (HttpContext.Current.Session.SessionID + timeStamp);
            this.xmlPath = (("" + (ConfigurationManager.AppSettings["path"].ToString() + "/xmlfiles/")) 
                        + (accountNo + ("/" 
                        + this.userHit)));
            if ((Directory.Exists((ConfigurationManager.AppSettings["path"].ToString() + this.xmlPath)) == false)) {
                Directory.CreateDirectory(this.xmlPath);
            }
            return this.xmlPath;
        }
        
        protected bool ipCheck() {
            return true;
        }
        
        /// <summary>
        /// Reads the first file in the account's route-list folder as a spreadsheet over OLE DB and
        /// applies the same exact-then-country route matching as checkRouteListXml; a missing
        /// folder, an empty folder or an empty table allows every route, and any error returns
        /// false.
        /// </summary>
        private bool checkRouteList() {
            int status = 0;
            bool isAllow = false;
            DataTable dt = new DataTable();
            try {
                string excelUploadPath = "";
                excelUploadPath = ("~/excelRouteList/" 
                            + this.accountNo.ToString());
                string HDR = (((status != 0)
                            ? ("Yes") : ("No")));
                DirectoryInfo objDirInfo = new DirectoryInfo(HttpContext.Current.Server.MapPath(excelUploadPath));
                if (objDirInfo.Exists) {
                    FileInfo[] Files = objDirInfo.GetFiles();
                    if ((Files.Length > 0)) {
                        OleDbConnection conn = new OleDbConnection(("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" 
                                        + (HttpContext.Current.Server.MapPath((excelUploadPath + ("/" + Files[0].Name))) 
                                        + (";Extended Properties=\"Excel 12.0;HDR=" + (HDR + ";IMEX=0\"")))));
                        conn.Open();
                        string tableName = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] {
                                    null,
                                    null,
                                    null,
                                    "TABLE"}).Rows[0]["TABLE_NAME"].ToString();
                        // A first table whose name ends in an underscore is not read; the table
                        // stays empty, which then allows every route.
                        if ((tableName.EndsWith("_") == false)) {
                            OleDbDataAdapter da = new OleDbDataAdapter(("SELECT  * FROM [" 
                                            + (tableName + "]")), conn);
                            dt.Locale = CultureInfo.CurrentCulture;
                            da.Fill(dt);
                        }
                        conn.Close();
                        if (((dt != null) 
                                    && (dt.Rows.Count > 0))) {
                            EnumerableRowCollection<DataRow> query = dt.AsEnumerable().Where<DataRow>(((System.Func<DataRow, bool>)(row => ((row.Field<string>("Origin").ToUpper() == this.DepartCode.ToUpper()) 
                                                && (row.Field<string>("Destination").ToUpper() == this.ArrivalCode.ToUpper())))));
                            if (query.Any<DataRow>()) {
                                isAllow = true;
                                try {
                                    this.apiTypeStr = query.FirstOrDefault<DataRow>().Field<string>("GDS").ToUpper();
                                }
                                catch {
                                    this.apiTypeStr = "1P";
                                }
                            }
                            else {
                                string CountryCodeDep = this.MarkupHelper.GetCountryCode(this.DepartCode);
                                string CountryCodeArr = this.MarkupHelper.GetCountryCode(this.ArrivalCode);
                                if (dt.AsEnumerable().Where<DataRow>(((System.Func<DataRow, bool>)(row => ((row.Field<string>("Origin").ToUpper() == CountryCodeDep.ToUpper()) 
                                                || (row.Field<string>("Origin").ToUpper() == this.DepartCode.ToUpper())) 
                                                && ((row.Field<string>("Destination").ToUpper() == CountryCodeArr.ToUpper()) 
                                                || (row.Field<string>("Destination").ToUpper() == this.ArrivalCode.ToUpper()))))).Any()) {
                                    isAllow = true;
                                    try {
                                        this.apiTypeStr = query.FirstOrDefault<DataRow>().Field<string>("GDS").ToUpper();
                                    }
                                    catch {
                                        this.apiTypeStr = "1P";
                                    }
                                }
                                else {
                                    isAllow = false;
                                }
                            }
                        }
                        else {
                            isAllow = true;
                        }
                    }
                    else {
                        isAllow = true;
                    }
                }
                else {
                    isAllow = true;
                }
            }
            catch (Exception e) {
                this.exceptionHandler.WriteApplicationError(e.StackTrace);
                isAllow = false;
            }
            return isAllow;
        }
        
        /// <summary>
        /// Loads ~/excelRouteList/{account}/RouteList.xml and returns whether the searched route is
        /// allowed, setting apiTypeStr from the GDS element of the first matching Record. A missing
        /// file or any read or parse error logs the error and returns false.
        /// </summary>
        private bool checkRouteListXml() {
            bool isAllow = false;
            string routeListFilePath = ("~/excelRouteList/" 
                        + (this.accountNo.ToString() + "/RouteList.xml"));
            try {
                XDocument routeListdoc = new XDocument();
                using (StreamReader sr = new StreamReader(HttpContext.Current.Server.MapPath(routeListFilePath), true)) {
                    routeListdoc = XDocument.Load(sr);
                }
                // A file with no Records root, or with an empty one, means no restriction: every
                // route is allowed and apiTypeStr keeps its current value.
                if (((routeListdoc.Element("Records") != null) 
                            && routeListdoc.Element("Records").HasElements)) {
                    // Exact airport match comes first, with both sides upper-cased; the query is
                    // lazy, so a Record without Origin or Destination throws when Any runs, and
                    // the outer catch returns false.
                    var result = from xItinerary in routeListdoc.Descendants("Record")
                        where ((xItinerary.Element("Origin").Value.ToUpper() == this.DepartCode.ToUpper()) 
                                    && (xItinerary.Element("Destination").Value.ToUpper() == this.ArrivalCode.ToUpper()))
                        select xItinerary;
                    if (result.Any()) {
                        isAllow = true;
                        try {
                            // Only the first matching record sets the supplier path; a missing GDS
                            // element throws inside this try and falls back to 1P.
                            this.apiTypeStr = result.FirstOrDefault().Element("GDS").Value.ToUpper();
                        }
                        catch {
                            this.apiTypeStr = "1P";
                        }
                    }
                    else {
                        // Country-level fallback: each end may match either its airport code or
                        // the country code MarkupHelper returns for it, so a Record from the
                        // departure's country code to the exact arrival airport also allows the
                        // route.
                        string CountryCodeDep = this.MarkupHelper.GetCountryCode(this.DepartCode);
                        string CountryCodeArr = this.MarkupHelper.GetCountryCode(this.ArrivalCode);
                        System.Collections.Generic.IEnumerable<XElement> resultCountry = routeListdoc.Descendants("Record").Where<XElement>(((System.Func<XElement, bool>)(xItinerary => ((xItinerary.Element("Origin").Value.ToUpper() == CountryCodeDep.ToUpper()) 
                                        || (xItinerary.Element("Origin").Value.ToUpper() == this.DepartCode.ToUpper())) 
                                        && ((xItinerary.Element("Destination").Value.ToUpper() == CountryCodeArr.ToUpper()) 
                                        || (xItinerary.Element("Destination").Value.ToUpper() == this.ArrivalCode.ToUpper())))));
                        if (resultCountry.Any()) {
                            isAllow = true;
                            try {
                                this.apiTypeStr = ((resultCountry.FirstOrDefault() == null) ? "1P" : resultCountry.FirstOrDefault().Element("GDS").Value.ToUpper());
                            }
                            catch {
                                this.apiTypeStr = "1P";
                            }
                        }
                        else {
                            // No record matches at airport or country level, so the route is
                            // refused.
                            isAllow = false;
                        }
                    }
                }
                else {
                    isAllow = true;
                }
            }
            catch (Exception e) {
                this.exceptionHandler.WriteApplicationError(e.StackTrace);
                isAllow = false;
            }
            return isAllow;
        }
        
        /// <summary>
        /// Merges the non-empty supplier strings into flightBookingFinalRes, adds special fares for
        /// one-way searches, then combines the per-supplier master files in xmlPath. Each result
        /// string is a run of sibling elements with no single root, so it is wrapped in
        /// FlightResult before parsing.
        /// </summary>
        private void ConcatXmlString() {
            if (((string.IsNullOrEmpty(this.flightBookingRes) == false) 
                        && ((string.IsNullOrEmpty(this.flightBookingRes2) == false) 
                        && (string.IsNullOrEmpty(this.sabreFlightBookingRes) == false)))) {
                string sbrXml = ("<FlightResult>" + (this.sabreFlightBookingRes + "</FlightResult>"));
                string tpXml = ("<FlightResult>" + (this.flightBookingRes + "</FlightResult>"));
                string tpCorpXml = ("<FlightResult>" + (this.flightBookingRes2 + "</FlightResult>"));
                XDocument doc2 = XDocument.Parse(tpXml);
                XDocument doc1 = XDocument.Parse(sbrXml);
                XDocument doc3 = XDocument.Parse(tpCorpXml);
                StringBuilder output = new StringBuilder();
                // Union keeps the first of any duplicates it meets, judged by MyComparer; in the
                // order used here sabreFlightBookingRes beats flightBookingRes, which beats
                // flightBookingRes2.
                foreach (XElement xe in doc1.Root.Elements().Union(doc2.Root.Elements(), new MyComparer()).Union(doc3.Root.Elements(), new MyComparer())) {
                    output.Append(xe);
                }
                this.flightBookingFinalRes = output.ToString();
            }
            else if (((string.IsNullOrEmpty(this.flightBookingRes) == false) 
                        && ((string.IsNullOrEmpty(this.flightBookingRes2) == false) 
                        && string.IsNullOrEmpty(this.sabreFlightBookingRes)))) {
                string tpXml = ("<FlightResult>" + (this.flightBookingRes + "</FlightResult>"));
                string tpCorpXml = ("<FlightResult>" + (this.flightBookingRes2 + "</FlightResult>"));
                XDocument doc2 = XDocument.Parse(tpXml);
                XDocument doc3 = XDocument.Parse(tpCorpXml);
                StringBuilder output = new StringBuilder();
                // Here flightBookingRes2 is enumerated first, so its element wins over an equal
                // one from flightBookingRes.
                foreach (XElement xe in doc3.Root.Elements().Union(doc2.Root.Elements(), new MyComparer())) {
                    output.Append(xe);
                }
                this.flightBookingFinalRes = output.ToString();
            }
            else if (((string.IsNullOrEmpty(this.flightBookingRes) == false) 
                        && (string.IsNullOrEmpty(this.flightBookingRes2) && (string.IsNullOrEmpty(this.sabreFlightBookingRes) == false)))) {
                string sbrXml = ("<FlightResult>" + (this.sabreFlightBookingRes + "</FlightResult>"));
                string tpXml = ("<FlightResult>" + (this.flightBookingRes + "</FlightResult>"));
                XDocument doc2 = XDocument.Parse(tpXml);
                XDocument doc1 = XDocument.Parse(sbrXml);
                StringBuilder output = new StringBuilder();
                foreach (XElement xe in doc1.Root.Elements().Union(doc2.Root.Elements(), new MyComparer())) {
                    output.Append(xe);
                }
                this.flightBookingFinalRes = output.ToString();
            }
            else if ((string.IsNullOrEmpty(this.flightBookingRes) && ((string.IsNullOrEmpty(this.flightBookingRes2) == false) 
                        && (string.IsNullOrEmpty(this.sabreFlightBookingRes) == false)))) {
                string sbrXml = ("<FlightResult>" + (this.sabreFlightBookingRes + "</FlightResult>"));
                string tpXml = ("<FlightResult>" + (this.flightBookingRes2 + "</FlightResult>"));
                XDocument doc1 = XDocument.Parse(sbrXml);
                XDocument doc2 = XDocument.Parse(tpXml);
                StringBuilder output = new StringBuilder();
                foreach (XElement xe in doc1.Root.Elements().Union(doc2.Root.Elements(), new MyComparer())) {
                    output.Append(xe);
                }
                this.flightBookingFinalRes = output.ToString();
            }
            else if (((string.IsNullOrEmpty(this.flightBookingRes) == false) 
                        && (string.IsNullOrEmpty(this.flightBookingRes2) && string.IsNullOrEmpty(this.sabreFlightBookingRes)))) {
                // With a single non-empty source the string is used as-is, without parsing, so
                // duplicates inside it are kept.
                this.flightBookingFinalRes = this.flightBookingRes;
            }
            else if ((string.IsNullOrEmpty(this.flightBookingRes) && ((string.IsNullOrEmpty(this.flightBookingRes2) == false) 
                        && string.IsNullOrEmpty(this.sabreFlightBookingRes)))) {
                this.flightBookingFinalRes = this.flightBookingRes2;
            }
            else if ((string.IsNullOrEmpty(this.flightBookingRes) && (string.IsNullOrEmpty(this.flightBookingRes2) && (string.IsNullOrEmpty(this.sabreFlightBookingRes) == false)))) {
                this.flightBookingFinalRes = this.sabreFlightBookingRes;
            }
            // When all three sources are empty, no branch above runs and flightBookingFinalRes
            // keeps whatever it held before this call.
            try {
                // Special fares are appended after the merged results with no duplicate check; a
                // failure is logged and leaves the merged string unchanged, because the assignment
                // happens only after parsing succeeds.
                if ((this.journeyType == "O")) {
                    GetSpecialJourneyFare gSpecialFare = new GetSpecialJourneyFare();
                    string spXml = gSpecialFare.GetSpecialJourneyFareDetail(this.DepartCode, this.ArrivalCode, this.DepartDate, this.CabinCode, this.AdtCount, this.ChdCount, this.Infcount, this.marketingMedia, this.journeyType, this.xmlPath, this.accountNo, this.userHit);
                    if ((string.IsNullOrEmpty(spXml) == false)) {
                        StringBuilder output = new StringBuilder();
                        output.Append(this.flightBookingFinalRes);
                        XDocument docSp = XDocument.Parse(("<FlightResult>" 
                                        + (spXml + "</FlightResult>")));
                        foreach (XElement xe in docSp.Root.Elements()) {
                            output.Append(xe);
                        }
                        this.flightBookingFinalRes = output.ToString();
                    }
                }
            }
            catch (Exception e) {
                this.exceptionHandler.WriteApplicationError(e.StackTrace);
            }
            // Master files for this search are gathered in a fixed order, TP, DB_OFF, SB, TPZ, VB.
            // Each one contributes the inner XML of the node after its first child, which is the
            // root element when the file starts with an XML declaration.
            string MasterXml = "";
            if (File.Exists((this.xmlPath + "/MasterAirDetails_TP.xml"))) {
                XmlDocument tpMasterResponse = new XmlDocument();
                tpMasterResponse.Load((this.xmlPath + "/MasterAirDetails_TP.xml"));
                MasterXml = tpMasterResponse.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists((this.xmlPath + "/MasterAirDetails_DB_OFF.xml"))) {
                XmlDocument offlineResponse = new XmlDocument();
                offlineResponse.Load((this.xmlPath + "/MasterAirDetails_DB_OFF.xml"));
                MasterXml = (MasterXml + offlineResponse.FirstChild.NextSibling.InnerXml);
            }
            // TP is deleted once its content is in MasterXml, because it is written again below
            // with the combined content.
            if (File.Exists((this.xmlPath + "/MasterAirDetails_TP.xml"))) {
                File.Delete((this.xmlPath + "/MasterAirDetails_TP.xml"));
            }
            if (File.Exists((this.xmlPath + "/MasterAirDetails_SB.xml"))) {
                XmlDocument sabreMasterResponse = new XmlDocument();
                sabreMasterResponse.Load((this.xmlPath + "/MasterAirDetails_SB.xml"));
                MasterXml = (MasterXml + sabreMasterResponse.FirstChild.NextSibling.InnerXml);
            }
            if (File.Exists((this.xmlPath + "/MasterAirDetails_TPZ.xml"))) {
                XmlDocument tpZMasterResponse = new XmlDocument();
                tpZMasterResponse.Load((this.xmlPath + "/MasterAirDetails_TPZ.xml"));
                MasterXml = (MasterXml + tpZMasterResponse.FirstChild.NextSibling.InnerXml);
            }
            if (File.Exists((this.xmlPath + "/MasterAirDetails_VB.xml"))) {
                XmlDocument vibeMasterResponse = new XmlDocument();
                vibeMasterResponse.Load((this.xmlPath + "/MasterAirDetails_VB.xml"));
                MasterXml = (MasterXml + vibeMasterResponse.FirstChild.NextSibling.InnerXml);
            }
            // With no master files this produces an empty MasterAirDetails element; the same
            // document is saved as both MasterAirDetails_TP.xml and MasterAirDetails.xml, and
            // errors here are not caught locally but reach the entry point's catch.
            XmlDocument tpMasterResponseResult = new XmlDocument();
            tpMasterResponseResult.LoadXml(("<MasterAirDetails>" 
                            + (MasterXml + "</MasterAirDetails>")));
            tpMasterResponseResult.Save((this.xmlPath + "/MasterAirDetails_TP.xml"));
            tpMasterResponseResult.Save((this.xmlPath + "/MasterAirDetails.xml"));
        }
        
        /// <summary>
        /// When both MasterAirDetails_TP.xml and MasterAirDetails_TP_OFF.xml exist, rewrites the TP
        /// file with the children of both roots under one MasterDetails root, TP content first.
        /// Otherwise it clears flightBookingRes2 so ConcatXmlString treats that source as absent.
        /// Errors are logged with message and stack trace and not rethrown.
        /// </summary>
        private void MergeTpMasterXml(string xmlPath) {
            try {
                string tpMasterFPath = (xmlPath + "/MasterAirDetails_TP.xml");
                string tpCorpMasterFPath = (xmlPath + "/MasterAirDetails_TP_OFF.xml");
                if ((File.Exists(tpMasterFPath) && File.Exists(tpCorpMasterFPath))) {
                    XmlDocument tpMasterResponse = new XmlDocument();
                    tpMasterResponse.Load(tpMasterFPath);
                    XmlDocument tpCorpMasterRes = new XmlDocument();
                    tpCorpMasterRes.Load(tpCorpMasterFPath);
                    XDocument mcResponseDoc = XDocument.Parse(("<MasterDetails>" 
                                    + (tpMasterResponse.DocumentElement.InnerXml 
                                    + (tpCorpMasterRes.DocumentElement.InnerXml + "</MasterDetails>"))));
                    mcResponseDoc.Save(tpMasterFPath);
                }
                else {
                    this.flightBookingRes2 = null;
                }
            }
            catch (Exception e) {
                this.exceptionHandler.WriteApplicationError(((e.Message + "==================") 
                                + e.StackTrace));
            }
        }
        
        /// <summary>
        /// Records the search as a click row built from the same query string, together with the
        /// client address, userHit and mode I, through the click helper. It parses into
        /// hashExternalDetails, so it does not touch the search table, and the empty catch means
        /// any failure, including a repeated key, is silently ignored.
        /// </summary>
        public void userhitinsert(string searchStr, string userHit) {
            try {
                zenvoTo.meta_ExternalClick.ExternalClick externalClick = new zenvoTo.meta_ExternalClick.ExternalClick();
                zenvoTo.meta_ExternalClick.ExternalClickHelper externalClickHelper = new zenvoTo.meta_ExternalClick.ExternalClickHelper();
                if (searchStr.Contains("&amp;")) {
                    searchStr = searchStr.Replace("&amp;", "&");
                }
                string[] parts = searchStr.Split('&');
                if (parts.Length != 0) {
                    for (int i = 0; i < parts.Length; i++) {
                        string[] keyValue = parts[i].Split('=');
                        this.hashExternalDetails.Add(keyValue[0], keyValue[1]);
                    }
                    externalClick.Origin = this.hashExternalDetails["origin"].ToString();
                    externalClick.Destination = this.hashExternalDetails["destination"].ToString();
                    externalClick.DepartDate = DateTime.Parse(this.hashExternalDetails["depDate"].ToString());
                    externalClick.Adt = int.Parse(this.hashExternalDetails["adults"].ToString());
                    if (searchStr.Contains("children")) {
                        externalClick.Chd = int.Parse(this.hashExternalDetails["children"].ToString());
                    }
                    else {
                        externalClick.Chd = 0;
                    }
                    if (searchStr.Contains("Infants")) {
                        externalClick.Inf = int.Parse(this.hashExternalDetails["Infants"].ToString());
                    }
                    else {
                        externalClick.Inf = 0;
                    }
                    externalClick.Class = this.hashExternalDetails["Class"].ToString().ToUpper();
                    // Same journey rule as the search: a retDate anywhere in the query makes the
                    // click R with a return date, otherwise O.
                    if (searchStr.Contains("retDate")) {
                        externalClick.ReturnDate = DateTime.Parse(this.hashExternalDetails["retDate"].ToString());
                        externalClick.jType = "R";
                    }
                    else {
                        externalClick.jType = "O";
                    }
                    // The website id comes from a different app setting than accountNo.
                    externalClick.websiteId = ConfigurationManager.AppSettings["jetCostAccountNo"].ToString();
                    externalClick.User_IPadress = this.GetIP();
                    externalClick.userhit = userHit;
                    externalClick.mode = 'I';
                    externalClickHelper.ExternalClick_InsertDeleteSelect(externalClick);
                }
            }
            catch (Exception) {
            }
        }
        
        /// <summary>
        /// Returns the caller's address from the current request, or an empty string when it cannot
        /// be read, for example when there is no current HTTP context.
        /// </summary>
        private string GetIP() {
            string strIP = "";
            try {
                strIP = HttpContext.Current.Request.UserHostAddress;
            }
            catch (Exception) {
                strIP = "";
            }
            return strIP;
        }
        
        /// <summary>
        /// Equality used by Union in ConcatXmlString. Two elements are duplicates when their Value
        /// strings match; Value joins the text of all descendants, so attributes and markup do not
        /// count in Equals.
        /// </summary>
        private class MyComparer : System.Collections.Generic.IEqualityComparer<XElement> {
            
            public bool Equals(XElement x, XElement y) {
                if ((x.Value == y.Value)) {
                    return true;
                }
                return false;
            }
            
            /// <summary>
            /// The hash uses only the element name, so elements with different names normally never
            /// get compared, while same-named elements with identical text collapse to the first
            /// one seen.
            /// </summary>
            public int GetHashCode(XElement obj) {
                return obj.Name.GetHashCode();
            }
        }
    }
}
