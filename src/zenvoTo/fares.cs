/*
 * Answers an airfare search given as an ampersand-separated key=value query. It parses the pairs,
 * refuses departures within two days, and checks the route against a per-account RouteList.xml,
 * which also picks the fare source. It then creates a per-search folder named from the session ID
 * and a timestamp, calls the chosen source's builder, and merges in-memory replies and
 * MasterAirDetails_*.xml files through ConcatXmlString. State travels through instance fields, so
 * the order is fixed: route check, folder, search record, provider call, merge. The reply is XML
 * wrapped in flights or MasterDetails, or a faultError message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using System.ServiceModel.Web;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Xml;


namespace zenvoTo
{
    /// <summary>
    /// WCF service implementation of Ifares. HttpContext.Current and its Session, used throughout,
    /// are only available when the host runs the service in ASP.NET compatibility mode, which this
    /// attribute allows.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class fares : Ifares
    {
        /// <summary>
        /// Most failures in this class are logged here as stack traces and turned into a default
        /// value or fault reply rather than rethrown.
        /// </summary>
        private ExceptionHandler exceptionHandler = new ExceptionHandler();
        /// <summary>
        /// Search parameters parsed from the query. Dates stay strings in yyyy-MM-dd, except on the
        /// PC path where DepartDate becomes dd/MM/yyyy. Passenger counts stay strings and are
        /// parsed to int again at each provider call.
        /// </summary>
        string xmlPath, cabinClass, accountNo, journeyType, DepartCode, ArrivalCode, DepartDate, AdtCount, ChdCount, Infcount, CabinCode;
        /// <summary>
        /// ConcatXmlString chooses how to merge by which of flightBookingRes, flightBookingRes2 and
        /// sabreFlightBookingRes are non-empty, falls back to pcFlightBookingRes, and writes the
        /// result to flightBookingFinalRes, which the search returns.
        /// </summary>
        string flightBookingRes = "";
        string offlineFlightBookingRes = "";
        string sabreFlightBookingRes = "";
        string flightBookingFinalRes = "";
        string flightBookingRes2 = "";
        string pcFlightBookingRes = "";
        string flightBookingResStr = "";
        /// <summary>
        /// Folder name for this search: session ID plus a timestamp. It is set by
        /// createUserHitFolder and passed to every provider call and to the search record.
        /// </summary>
        string userHit;
        string ReturnDate = "";

        /// <summary>
        /// Filled with Add from the query pairs, so it must start empty. A repeated key in the
        /// query throws, and the search ends with the Server error reply.
        /// </summary>
        private Hashtable hashSearchDetails = new Hashtable();
        /// <summary>
        /// Separate table for userhitinsert, which parses the same query again; reusing
        /// hashSearchDetails would throw on the keys already added.
        /// </summary>
        private Hashtable hashExternalDetails = new Hashtable();
        /// <summary>
        /// ConcatXmlString calls GetAirlineResponse on this field. Each TP search call is followed
        /// by replacing it with a fresh instance.
        /// </summary>
        TP_MasterXmlFunction tp_MasterXmlFunction = new TP_MasterXmlFunction();
        /// <summary>
        /// Passed as the marketing media argument to every provider builder and fare helper.
        /// </summary>
        private string marketingMedia = "JC";
        private MarkupHelper MarkupHelper = new MarkupHelper();
        string cityCode = "";
        /// <summary>
        /// Fare source code. It starts as 1P and is overwritten by checkRouteListXml from the
        /// matching record's GDS value, which selects the branch taken in GetSearchAirFareResponse.
        /// </summary>
        string apiTypeStr = "1P";
        /// <summary>
        /// Entry point for a search. Keys are case-sensitive (origin, destination, depDate, adults,
        /// children, Infants, Class, retDate), and every pair must contain '=', or the split index
        /// below throws.
        /// </summary>
        public string GetSearchAirFareResponse(string searchStr)
        {
            // Runs before the try: cityCode is the value of the second pair, e.g.
            // origin=AAA&destination=BBB gives BBB. A query with no '&' throws here, so no
            // faultError reply is built.
            string[] searchCity = searchStr.Split('&')[1].Split('=');
            cityCode = searchCity[1];
            if (ipCheck())  // check the ip address 
            {
                try
                {
                    // The account number names both the route list folder and the xmlfiles
                    // subfolder. A missing key gives null, whose ToString throws into the catch
                    // below.
                    accountNo = ConfigurationManager.AppSettings["faresAccountNo"].ToString();
                    // HTML-encoded separators are decoded first; otherwise "a=1&amp;b=2" would
                    // split into "a=1" and "amp;b=2", giving a key amp;b.
                    if (searchStr.Contains("&amp;"))
                    {
                        searchStr = searchStr.Replace("&amp;", "&");
                    }
                    string[] searchDetails = searchStr.Split('&');
                    if (searchDetails.Length != 0)
                    {
                        // keyValue[1] is taken from each pair, so "k=a=b" stores only "a" for k.
                        for (int i = 0; i < searchDetails.Length; i++) //adding the search details to hashtable
                        {
                            string[] keyValue = searchDetails[i].Split('=');
                            hashSearchDetails.Add(keyValue[0], keyValue[1]);
                        }
                        DepartCode = hashSearchDetails["origin"].ToString();
                        ArrivalCode = hashSearchDetails["destination"].ToString();
                        // Normalises the departure date to yyyy-MM-dd. An unparsable value throws
                        // into the catch and returns the Server error reply.
                        DepartDate = DateTime.Parse(hashSearchDetails["depDate"].ToString()).ToString("yyyy-MM-dd");
                        // The parsed date is midnight, so departures must fall more than two days
                        // ahead. At 09:00 on day 10, a departure on day 12 (00:00, earlier than
                        // day 12 09:00) is refused, and one on day 13 is accepted.
                        if (DateTime.Parse(DepartDate) > DateTime.Now.AddDays(2))
                        {
                            AdtCount = hashSearchDetails["adults"].ToString();
                            // These test for the words anywhere in the query and are
                            // case-sensitive, so Children=1 counts as zero children. Absent counts
                            // become "0" so the later int.Parse calls succeed.
                            if (searchStr.Contains("children")) { ChdCount = hashSearchDetails["children"].ToString(); } else { ChdCount = "0"; }
                            if (searchStr.Contains("Infants")) { Infcount = hashSearchDetails["Infants"].ToString(); } else { Infcount = "0"; }
                            // Upper-cased because ConcatXmlString maps exactly BIZ, ECO, FST and
                            // FLX to class letters.
                            CabinCode = hashSearchDetails["Class"].ToString().ToUpper();

                            // Besides allowing or refusing the route, this call sets apiTypeStr,
                            // so it must run before the source branches below.
                            if (checkRouteListXml())
                            {
                                // Sets the userHit and xmlPath fields as side effects; every later
                                // step reads and writes files under this folder.
                                xmlPath = createUserHitFolder(accountNo);//create folder for the airfare request
                                // Records the search and may seed the new folder from a cached
                                // earlier search. Its failures are swallowed, so the search
                                // continues either way.
                                userhitinsert(searchStr, userHit);//insert the search details to the external click

                                // fare source is 1p
                                if (apiTypeStr == "1P")
                                {
                                    // A round trip is detected by the text retDate appearing
                                    // anywhere in the query.
                                    if (searchStr.Contains("retDate"))//search request is round trip
                                    {
                                        journeyType = "R";
                                        ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");

                                        #region Flight (Online) BOOKING

                                        // The round-trip TP reply string is kept in
                                        // flightBookingRes for ConcatXmlString.
                                        flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                        // A fresh builder replaces the used one, so the
                                        // GetAirlineResponse call in ConcatXmlString runs on a new
                                        // instance.
                                        tp_MasterXmlFunction = new TP_MasterXmlFunction();
                                        #endregion
                                        #region TP Master Offline

                                        flightBookingRes2 = null;

                                        if (!object.Equals(flightBookingRes2, null))
                                        {
                                            if (!flightBookingRes2.Contains("<faultError>"))
                                            {
                                                MergeTpMasterXml(xmlPath);
                                            }
                                            else
                                            {
                                                flightBookingRes2 = null;
                                            }
                                        }
                                        else
                                        {
                                            flightBookingRes2 = null;
                                        }

                                        #endregion
                                    }
                                    else//search request is one trip
                                    {
                                        journeyType = "O";
                                        #region Flight (Online) BOOKING

                                        // One-way TP call; ReturnDate is still its empty initial
                                        // value here.
                                        flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                        tp_MasterXmlFunction = new TP_MasterXmlFunction();
                                        #endregion

                                        #region TP Master Offline

                                        flightBookingRes2 = null;

                                        if (!object.Equals(flightBookingRes2, null))
                                        {
                                            if (!flightBookingRes2.Contains("<faultError>"))
                                            {
                                                MergeTpMasterXml(xmlPath);
                                            }
                                            else
                                            {
                                                flightBookingRes2 = null;
                                            }
                                        }
                                        else
                                        {
                                            flightBookingRes2 = null;
                                        }

                                        #endregion

                                    }
                                }

                                else if (apiTypeStr == "PC")
                                {
                                    // The PC builder takes dd/MM/yyyy dates. DepartDate keeps this
                                    // format afterwards, so FindListOfAirlines, the special fare
                                    // lookup and GetAirlineResponse also receive it on this path.
                                    DepartDate = DateTime.Parse(hashSearchDetails["depDate"].ToString()).ToString("dd/MM/yyyy");

                                    if (searchStr.Contains("retDate"))//search request is round trip
                                    {

                                        journeyType = "R";
                                        ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("dd/MM/yyyy");
                                        PC_MasterXmlFunction pc_MasterXmlFunction = new PC_MasterXmlFunction();
                                        // The result goes to pcFlightBookingRes, which
                                        // ConcatXmlString uses only when the other three buffers
                                        // are empty.
                                        pcFlightBookingRes = pc_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, true);

                                    }
                                    else
                                    {
                                        journeyType = "O";
                                        PC_MasterXmlFunction pc_MasterXmlFunction = new PC_MasterXmlFunction();
                                        pcFlightBookingRes = pc_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, true);


                                    }
                                }
                                else if (apiTypeStr == "VB")
                                {
                                    // VB, BR, CB and MY share one shape: default to one-way,
                                    // switch to R with a yyyy-MM-dd return date, call that
                                    // source's builder, then run CommonFilter with the same search
                                    // values and folder.
                                    journeyType = "O";
                                    if (searchStr.Contains("retDate"))//search request is round trip
                                    {
                                        journeyType = "R";
                                        ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                    }

                                    Vibe_MasterXmlFunction vibe_MasterXmlFunction = new Vibe_MasterXmlFunction();
                                    string vibeResult = vibe_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);

                                    // For VB the filter runs whatever the builder returned; the
                                    // BR, CB and MY branches skip it when their reply contains
                                    // faultError.
                                    CommonFilter commonFilter = new CommonFilter();
                                    commonFilter.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, apiTypeStr, xmlPath, userHit, accountNo);
                                }
                                else if (apiTypeStr == "BR")
                                {
                                    journeyType = "O";
                                    if (searchStr.Contains("retDate"))//search request is round trip
                                    {
                                        journeyType = "R";
                                        ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                    }

                                    BrightsunAPI_MasterXmlFunction brightsunAPI_MasterXmlFunction = new BrightsunAPI_MasterXmlFunction();
                                    string brightsunResult = brightsunAPI_MasterXmlFunction.GetMaster_BR(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                    // A reply mentioning faultError anywhere skips the common
                                    // filter, but the search still continues to the merge step.
                                    if (!brightsunResult.Contains("faultError"))
                                    {
                                        CommonFilter commonFilter = new CommonFilter();
                                        commonFilter.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, apiTypeStr, xmlPath, userHit, accountNo);
                                    }
                                }
                                else if (apiTypeStr == "CB")
                                {
                                    journeyType = "O";
                                    if (searchStr.Contains("retDate"))//search request is round trip
                                    {
                                        journeyType = "R";
                                        ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                    }

                                    CabinetAPI_MasterXmlFunction cabinetAPI_MasterXmlFunction = new CabinetAPI_MasterXmlFunction();
                                    string cabinetResult = cabinetAPI_MasterXmlFunction.GetMaster_CB(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                    // Same rule as for BR: a faultError reply skips the filter
                                    // only.
                                    if (!cabinetResult.Contains("faultError"))
                                    {
                                        CommonFilter commonFilter = new CommonFilter();
                                        commonFilter.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, apiTypeStr, xmlPath, userHit, accountNo);
                                    }
                                }
                                else if (apiTypeStr == "MY")
                                {
                                    journeyType = "O";
                                    if (searchStr.Contains("retDate"))//search request is round trip
                                    {
                                        journeyType = "R";
                                        ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                    }

                                    Mystifly_MasterXmlFunction mystifly_MasterXmlFunction = new Mystifly_MasterXmlFunction();
                                    string mystiflyResult = mystifly_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);

                                    // Same rule as for BR and CB.
                                    if (!mystiflyResult.Contains("faultError"))
                                    {
                                        CommonFilter commonFilter = new CommonFilter();
                                        commonFilter.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, apiTypeStr, xmlPath, userHit, accountNo);
                                    }
                                }


                                // Airline list for the route. Failures here are only logged. A
                                // null list leaves any earlier session value in place.
                                try
                                {
                                    CheckOffline_OnlineFare offline_OnlineFare = new CheckOffline_OnlineFare();
                                    List<string> apiResponse = null;
                                    apiResponse = offline_OnlineFare.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, CabinCode, accountNo);

                                    Hashtable hashtable = new Hashtable();
                                    if (!object.Equals(apiResponse, null))
                                    {
                                        for (int i = 0; i < apiResponse.Count(); i++)
                                        {
                                            // Keys are the list positions 0 to n-1, so the session
                                            // table keeps the order FindListOfAirlines returned.
                                            hashtable.Add(i, apiResponse[i]);

                                        }
                                        // ConcatXmlString checks this session entry to decide
                                        // whether to append airline-page results.
                                        HttpContext.Current.Session["airine"] = hashtable;
                                    }
                                }
                                catch (Exception ex) { exceptionHandler.WriteAPIError(ex.StackTrace); }

                                // Must follow the provider calls: it merges their reply strings
                                // and reads whichever MasterAirDetails_*.xml files exist in
                                // xmlPath.
                                ConcatXmlString();

                                #region Vibe BookingTemp Xml
                                // For these sources the merged string is discarded. The reply is
                                // rebuilt by MetaFormatter from source jc, accountNo, userHit and
                                // CabinCode.
                                if (apiTypeStr == "VB" || apiTypeStr == "BR" || apiTypeStr == "CB" || apiTypeStr == "MY")
                                {
                                    function.metaProvider.MetaFormatter metaFormatter = new function.metaProvider.MetaFormatter();
                                    string source = "jc";
                                    flightBookingFinalRes = metaFormatter.GetProviderFormatString(source, accountNo, userHit, CabinCode);
                                }
                                #endregion
                                // The wrapper depends on whether the text contains flight
                                // anywhere. A reply with flight elements becomes
                                // <flights>…</flights>, while an empty result becomes
                                // <MasterDetails></MasterDetails>.
                                if (flightBookingFinalRes.Contains("flight"))
                                {
                                    flightBookingFinalRes = "<flights>" + flightBookingFinalRes + "</flights>";
                                }
                                else
                                {
                                    flightBookingFinalRes = "<MasterDetails>" + flightBookingFinalRes + "</MasterDetails>";
                                }
                            }
                            else
                            {
                                // Reached when no record matches the route or the route list could
                                // not be read.
                                flightBookingFinalRes = "<MasterDetails><faultError>Route not exists!!</faultError></MasterDetails>";
                            }
                        }
                        else
                        {
                            // Departures too close to today end here, before any folder is created
                            // or provider called.
                            flightBookingFinalRes = "<MasterDetails><faultError>Server error!! Departure Date Not Allowed</faultError></MasterDetails>";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from parsing, provider calls or merging becomes this generic
                    // fault reply; only the stack trace is logged.
                    exceptionHandler.WriteApplicationError(ex.StackTrace);
                    flightBookingFinalRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
                }
            }
            else
            {
                flightBookingFinalRes = "Access Restricted";
            }
            return flightBookingFinalRes;
        }
        /// <summary>
        /// folder creation for air fare search
        /// </summary>
        /// <param name="accountNo">airline account no</param>
        /// <returns></returns>
        private string createUserHitFolder(string accountNo)
        {
            // userHit is the session ID plus the unpadded day of year, hour, minute and
            // millisecond. For example, day 45 at 9:07 and 31 ms gives the suffix
            // "45"+"9"+"7"+"31" = "459731".
            userHit = "";
            string timeStamp = DateTime.Now.DayOfYear.ToString() + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + DateTime.Now.Millisecond.ToString();
            userHit = HttpContext.Current.Session.SessionID + timeStamp;
            // The folder is {path}/xmlfiles/{accountNo}/{userHit}; the providers and
            // ConcatXmlString read and write files here.
            xmlPath = ConfigurationManager.AppSettings["path"].ToString() + "/xmlfiles/" + accountNo + "/" + userHit;
            if (!Directory.Exists(ConfigurationManager.AppSettings["path"].ToString() + xmlPath))
            {
                // CreateDirectory also creates missing parent folders and does nothing if the
                // folder already exists.
                Directory.CreateDirectory(xmlPath);
            }
            return xmlPath;
        }


        /// <summary>
        /// check the ip address
        /// </summary>
        /// <returns></returns>
        protected bool ipCheck()
        {
            bool isValidip = true;
            return isValidip;
        }

        /// <summary>
        /// check the route from excel sheet
        /// </summary>
        /// <returns>checkRoute</returns>
        private bool checkRouteList()
        {
            // Spreadsheet route check with the same matching rules as checkRouteListXml. Here, a
            // missing folder, an empty folder or an empty sheet allows the route.
            int RouteExist = 0;
            bool checkRoute = false;
            DataTable airSearchValidation = new DataTable();
            try
            {
                string directoryPath = "";
                directoryPath = "~/excelRouteList/" + accountNo;
                string HDR = RouteExist != 0 ? "Yes" : "No";
                DirectoryInfo diFolder = new DirectoryInfo(HttpContext.Current.Server.MapPath(directoryPath));
                if (diFolder.Exists)
                {
                    // Only the first file in the folder is opened, and only the first table its
                    // schema lists is read.
                    FileInfo[] fileInfo = diFolder.GetFiles();
                    if (fileInfo.Length != 0)
                    {
                        OleDbConnection excelconnection = new OleDbConnection(@"Provider=Microsoft.ACE.OLEDB.12.0;Data Source="
                               + HttpContext.Current.Server.MapPath(directoryPath + "/" + fileInfo[0].Name) +
                               ";Extended Properties=\"Excel 12.0;HDR=" + HDR + ";IMEX=0\"");
                        excelconnection.Open();
                        string tableName = excelconnection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" }).Rows[0]["TABLE_NAME"].ToString();
                        // A first table whose name ends in an underscore is not read. The data
                        // table stays empty, and the route is then allowed.
                        if (!tableName.EndsWith("_"))
                        {
                            OleDbDataAdapter oleDbAdapter = new OleDbDataAdapter("SELECT  * FROM [" + tableName + "]", excelconnection);
                            airSearchValidation.Locale = System.Globalization.CultureInfo.CurrentCulture;
                            oleDbAdapter.Fill(airSearchValidation);
                        }
                        excelconnection.Close();
                        if (airSearchValidation != null && airSearchValidation.Rows.Count > 0)
                        {
                            // Exact airport match on Origin and Destination, ignoring case. The
                            // first matching row's GDS cell sets apiTypeStr; a null cell throws on
                            // ToUpper and falls back to 1P.
                            var rows = airSearchValidation.AsEnumerable().Where(dt => dt.Field<string>("Origin").ToUpper() == DepartCode.ToUpper() && dt.Field<string>("Destination").ToUpper() == ArrivalCode.ToUpper());
                            if (rows.Any())
                            {
                                checkRoute = true;
                                try
                                {
                                    apiTypeStr = rows.FirstOrDefault().Field<string>("GDS").ToUpper();
                                }
                                catch
                                {
                                    apiTypeStr = "1P";
                                }

                            }
                            else
                            {
                                // With no exact row, each side may match either its airport code
                                // or its country code, so a row XX→BBB covers every airport in
                                // country XX flying to BBB.
                                string CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
                                string CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);
                                var rows1 = airSearchValidation.AsEnumerable().Where(dt => (dt.Field<string>("Origin").ToUpper() == CountryCodeDep.ToUpper() || dt.Field<string>("Origin").ToUpper() == DepartCode.ToUpper()) && (dt.Field<string>("Destination").ToUpper() == CountryCodeArr.ToUpper() || dt.Field<string>("Destination").ToUpper() == ArrivalCode.ToUpper()));

                                if (rows1.Any())
                                {
                                    checkRoute = true;
                                    try
                                    {
                                        apiTypeStr = rows1.FirstOrDefault().Field<string>("GDS").ToUpper();
                                    }
                                    catch
                                    {
                                        apiTypeStr = "1P";
                                    }

                                }
                                else
                                {
                                    checkRoute = false;
                                }
                            }
                        }
                        else
                        {
                            checkRoute = true;
                        }
                    }
                    else
                    {
                        checkRoute = true;
                    }
                }
                else
                {
                    checkRoute = true;
                }
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
                // Any failure opening or reading the sheet refuses the route.
                checkRoute = false;
            }
            return checkRoute;
        }


        /// <summary>
        /// Reads ~/excelRouteList/{accountNo}/RouteList.xml, a Records root holding Record elements
        /// with Origin, Destination and GDS children. It decides whether the route may be searched
        /// and sets apiTypeStr from the first matching record.
        /// </summary>
        private bool checkRouteListXml()
        {
            bool checkRoute = false;
            string filePath = "~/excelRouteList/" + accountNo + "/RouteList.xml";
            try
            {

                XDocument xdocData = new XDocument();
                // A missing or malformed file throws, and the catch refuses the route. The reader
                // detects the encoding from a byte order mark when one is present.
                using (StreamReader stream = new StreamReader(HttpContext.Current.Server.MapPath(filePath), true))
                {
                    xdocData = XDocument.Load(stream);
                }


                // A root that is not Records, or a Records element with no children, allows every
                // route and leaves apiTypeStr at its current value.
                if ((xdocData.Element("Records") != null) && xdocData.Element("Records").HasElements)
                {
                    // First pass: exact, case-insensitive match of both airport codes. A Record
                    // lacking Origin or Destination throws during the search, and the route is
                    // refused.
                    var rows = xdocData.Descendants("Record").Where(xItinerary => xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper() && xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper());

                    if (rows.Any())
                    {
                        checkRoute = true;
                        try
                        {
                            // The first match wins. A record without a GDS element throws here,
                            // and the catch picks 1P.
                            apiTypeStr = rows.FirstOrDefault().Element("GDS").Value.ToUpper();
                        }
                        catch
                        {
                            apiTypeStr = "1P";
                        }
                    }
                    else
                    {
                        // Country codes for the fallback pass, where each side may match either
                        // the airport code or its country code. For example, a record Origin XX,
                        // Destination BBB matches a search from any airport whose country code is
                        // XX to BBB.
                        string CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
                        string CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);
                        var rows1 = xdocData.Descendants("Record").Where(xItinerary => (xItinerary.Element("Origin").Value.ToUpper() == CountryCodeDep.ToUpper() || xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper()) && (xItinerary.Element("Destination").Value.ToUpper() == CountryCodeArr.ToUpper() || xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper()));

                        if (rows1.Any())
                        {
                            checkRoute = true;
                            try
                            {
                                // Same default reached through null checks: a matching record
                                // without GDS gives 1P.
                                apiTypeStr = rows1.FirstOrDefault()?.Element("GDS")?.Value.ToUpper() ?? "1P";
                            }
                            catch
                            {
                                apiTypeStr = "1P";
                            }
                        }
                        else
                        {
                            checkRoute = false;
                        }
                    }
                }
                else
                {
                    checkRoute = true;
                }
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
                checkRoute = false;
            }
            return checkRoute;
        }



        /// <summary>
        /// Builds the reply text from the in-memory buffers, then appends airline-page and special
        /// one-way fares. It finally concatenates every MasterAirDetails_*.xml in xmlPath into
        /// MasterAirDetails_TP.xml and MasterAirDetails.xml. Parse or load errors outside the
        /// special fare step propagate to the caller's catch.
        /// </summary>
        private void ConcatXmlString()
        {

            #region Calling Sabre Asynchronously 15042016

            // The branch is chosen by which of the three buffers are non-empty. Each reply is
            // wrapped in a FlightResult root so that a fragment with several top-level elements
            // parses.
            if (!String.IsNullOrEmpty(flightBookingRes) && !String.IsNullOrEmpty(flightBookingRes2) && !String.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string sabreResStr = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                string tpResStr1 = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                string tpResStr2 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";

                XDocument docTp1 = XDocument.Parse(tpResStr1);
                XDocument docSb = XDocument.Parse(sabreResStr);
                XDocument docTp2 = XDocument.Parse(tpResStr2);
                StringBuilder sw = new StringBuilder();

                // Union keeps source order (sabreFlightBookingRes, then flightBookingRes, then
                // flightBookingRes2) and drops any element MyComparer counts as equal to one
                // already yielded, so the earlier source wins on duplicates.
                foreach (var element in docSb.Root.Elements().Union(docTp1.Root.Elements(), new MyComparer()).Union(docTp2.Root.Elements(), new MyComparer()))
                {
                    sw.Append(element);
                }
                flightBookingFinalRes = sw.ToString();
            }
            else if (!String.IsNullOrEmpty(flightBookingRes) && !String.IsNullOrEmpty(flightBookingRes2) && String.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string tpResStr1 = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                string tpResStr2 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";

                XDocument docTp1 = XDocument.Parse(tpResStr1);
                XDocument docTp2 = XDocument.Parse(tpResStr2);
                StringBuilder sw = new StringBuilder();

                // Here the flightBookingRes2 elements come first, so they win over equal ones from
                // flightBookingRes.
                foreach (var element in docTp2.Root.Elements().Union(docTp1.Root.Elements(), new MyComparer()))
                {
                    sw.Append(element);
                }
                flightBookingFinalRes = sw.ToString();
            }
            else if (!String.IsNullOrEmpty(flightBookingRes) && String.IsNullOrEmpty(flightBookingRes2) && !String.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string sabreResStr = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";

                XDocument docTp1 = XDocument.Parse("<FlightResult>" + flightBookingRes + "</FlightResult>");
                XDocument docSb = XDocument.Parse(sabreResStr);
                StringBuilder sw = new StringBuilder();

                foreach (var element in docSb.Root.Elements().Union(docTp1.Root.Elements(), new MyComparer()))
                {
                    sw.Append(element);
                }

                flightBookingFinalRes = sw.ToString();
            }
            else if (String.IsNullOrEmpty(flightBookingRes) && !String.IsNullOrEmpty(flightBookingRes2) && !String.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string s = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                string dm = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";

                XDocument DA = XDocument.Parse(s);
                XDocument doc2 = XDocument.Parse(dm);
                StringBuilder sw = new StringBuilder();

                foreach (var element in DA.Root.Elements().Union(doc2.Root.Elements(), new MyComparer()))
                {
                    sw.Append(element);
                }
                flightBookingFinalRes = sw.ToString();
            }
            else if (!String.IsNullOrEmpty(flightBookingRes) && String.IsNullOrEmpty(flightBookingRes2) && String.IsNullOrEmpty(sabreFlightBookingRes))
            {
                // A single non-empty buffer is used as it stands, without parsing or removing
                // duplicates.
                flightBookingFinalRes = flightBookingRes;
            }
            else if (String.IsNullOrEmpty(flightBookingRes) && !String.IsNullOrEmpty(flightBookingRes2) && String.IsNullOrEmpty(sabreFlightBookingRes))
            {
                flightBookingFinalRes = flightBookingRes2;
            }
            else if (String.IsNullOrEmpty(flightBookingRes) && String.IsNullOrEmpty(flightBookingRes2) && !String.IsNullOrEmpty(sabreFlightBookingRes))
            {
                flightBookingFinalRes = sabreFlightBookingRes;
            }

            else if (!String.IsNullOrEmpty(pcFlightBookingRes))
            {
                // Used only when the other three buffers are all empty. With nothing set,
                // flightBookingFinalRes keeps its previous value, initially empty.
                flightBookingFinalRes = pcFlightBookingRes;
            }
            #endregion

            #region New Airline Page 26102015
            // Airline-page results are added only when the search stored an airline list in
            // session.
            if (!Equals(HttpContext.Current.Session["airine"], null))
            {

                Hashtable searchdetails = new Hashtable();
                searchdetails = HttpContext.Current.Session["airine"] as Hashtable;
                HttpContext.Current.Session["airine"] = searchdetails;
                string class_Name = "";
                // Cabin to class letter: BIZ→J, ECO→Y, FST→F, FLX→P; any other cabin sends an
                // empty class.
                if (CabinCode == "BIZ")
                {
                    class_Name = "J";
                }
                else if (CabinCode == "ECO")
                {
                    class_Name = "Y";
                }
                else if (CabinCode == "FST")
                {
                    class_Name = "F";
                }
                else if (CabinCode == "FLX")
                {
                    class_Name = "P";
                }

                StringBuilder sw = new StringBuilder();
                sw.Append(flightBookingFinalRes);
                // This local shadows the ReturnDate field and is rebuilt in yyyy-MM-dd from the
                // query, so on the PC path this call gets a yyyy-MM-dd return date beside a
                // dd/MM/yyyy departure.
                string ReturnDate = "";
                if (journeyType == "R")
                {
                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                }
                string airlineresponse = tp_MasterXmlFunction.GetAirlineResponse(DepartCode, ArrivalCode, DepartDate, ReturnDate, class_Name, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), marketingMedia, journeyType, xmlPath, accountNo, userHit);

                // Airline reply elements are appended after the existing text without removing
                // duplicates.
                XDocument responseDoc = XDocument.Parse("<FlightResult>" + airlineresponse + "</FlightResult>");
                foreach (var element in responseDoc.Root.Elements())
                {
                    sw.Append(element);
                }

                flightBookingFinalRes = sw.ToString();


                //######### start store pax details ##########
                if (!File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
                {
                    // PaxInfo.xml is written only when MasterAirDetails_TP.xml does not exist yet.
                    // A zero child or infant count is written as an empty element, e.g. children 0
                    // gives an empty ChdCount.
                    XmlTextWriter writer = new XmlTextWriter(xmlPath + @"/PaxInfo.xml", null);
                    writer.Formatting = Formatting.Indented;
                    writer.WriteStartDocument();

                    writer.WriteStartElement("PaxInfo");

                    writer.WriteStartElement("AdtCount");
                    writer.WriteString(hashSearchDetails["adults"].ToString());
                    writer.WriteEndElement();

                    writer.WriteStartElement("ChdCount");
                    writer.WriteString((ChdCount == "0" ? "" : ChdCount));
                    writer.WriteEndElement();

                    writer.WriteStartElement("InfCount");
                    writer.WriteString((Infcount == "0" ? "" : Infcount));
                    writer.WriteEndElement();

                    writer.WriteEndElement();

                    writer.WriteEndDocument();
                    writer.Close();
                }
                //######### end store pax details ##########
            }
            #endregion



            // Special fares apply to one-way searches only. Any failure is logged and the reply
            // stays as it was.
            try
            {
                if (journeyType == "O")
                {
                    GetSpecialJourneyFare getSpecialJourneyFare = new GetSpecialJourneyFare();
                    string SpecialJourneyFare = getSpecialJourneyFare.GetSpecialJourneyFareDetail(DepartCode, ArrivalCode, DepartDate, CabinCode, AdtCount, ChdCount, Infcount, marketingMedia, journeyType, xmlPath, accountNo, userHit, null);
                    if (!String.IsNullOrEmpty(SpecialJourneyFare))
                    {
                        StringBuilder sw = new StringBuilder();
                        sw.Append(flightBookingFinalRes);
                        // Special fare elements are appended after everything merged so far, again
                        // without removing duplicates.
                        XDocument responseDoc = XDocument.Parse("<FlightResult>" + SpecialJourneyFare + "</FlightResult>");
                        foreach (var element in responseDoc.Root.Elements())
                        {
                            sw.Append(element);
                        }
                        flightBookingFinalRes = sw.ToString();
                    }
                }
            }
            catch (Exception ex) { exceptionHandler.WriteApplicationError(ex.StackTrace); }

            #region Concat And Create MasterAirDetails_TP Xml

            // Rebuilds the master file from every provider file present, in the order TP, DB_OFF,
            // SB, TPZ, VB, BR, CB, MY. Each contributes the inner XML of the node after its first
            // child, which is the root element when the file begins with an XML declaration.
            string MasterXml = "";

            if (System.IO.File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
            {
                XmlDocument xdocResTp = new XmlDocument();
                xdocResTp.Load(xmlPath + "/MasterAirDetails_TP.xml");
                MasterXml = xdocResTp.FirstChild.NextSibling.InnerXml;
            }

            if (System.IO.File.Exists(xmlPath + "/MasterAirDetails_DB_OFF.xml"))
            {
                XmlDocument xdocResTp = new XmlDocument();
                xdocResTp.Load(xmlPath + "/MasterAirDetails_DB_OFF.xml");
                MasterXml += xdocResTp.FirstChild.NextSibling.InnerXml;
            }

            // TP is deleted after being read so it can be rewritten below with the combined
            // content. An exception before the save leaves the folder without it.
            if (System.IO.File.Exists(xmlPath + "/MasterAirDetails_TP.xml")) { System.IO.File.Delete(xmlPath + "/MasterAirDetails_TP.xml"); }

            if (System.IO.File.Exists(xmlPath + "/MasterAirDetails_SB.xml"))
            {
                XmlDocument xdocResSb = new XmlDocument();
                xdocResSb.Load(xmlPath + "/MasterAirDetails_SB.xml");
                MasterXml += xdocResSb.FirstChild.NextSibling.InnerXml;
            }
            if (System.IO.File.Exists(xmlPath + "/MasterAirDetails_TPZ.xml"))
            {
                XmlDocument xdocResTpZ = new XmlDocument();
                xdocResTpZ.Load(xmlPath + "/MasterAirDetails_TPZ.xml");
                MasterXml += xdocResTpZ.FirstChild.NextSibling.InnerXml;
            }
            if (System.IO.File.Exists(xmlPath + "/MasterAirDetails_VB.xml"))
            {
                XmlDocument xdocResVb = new XmlDocument();
                xdocResVb.Load(xmlPath + "/MasterAirDetails_VB.xml");
                MasterXml += xdocResVb.FirstChild.NextSibling.InnerXml;
            }
            if (System.IO.File.Exists(xmlPath + "/MasterAirDetails_BR.xml"))
            {
                XmlDocument xdocResBr = new XmlDocument();
                xdocResBr.Load(xmlPath + "/MasterAirDetails_BR.xml");
                MasterXml += xdocResBr.FirstChild.NextSibling.InnerXml;
            }
            if (System.IO.File.Exists(xmlPath + "/MasterAirDetails_CB.xml"))
            {
                XmlDocument xdocResCb = new XmlDocument();
                xdocResCb.Load(xmlPath + "/MasterAirDetails_CB.xml");
                MasterXml += xdocResCb.FirstChild.NextSibling.InnerXml;
            }

            if (System.IO.File.Exists(xmlPath + "/MasterAirDetails_MY.xml"))
            {
                XmlDocument xdocResMy = new XmlDocument();
                xdocResMy.Load(xmlPath + "/MasterAirDetails_MY.xml");
                MasterXml += xdocResMy.FirstChild.NextSibling.InnerXml;
            }

            // The same combined document is saved under two names. With no provider files present,
            // both hold an empty MasterAirDetails element.
            XmlDocument xdocTpUpdate = new XmlDocument();
            xdocTpUpdate.LoadXml("<MasterAirDetails>" + MasterXml + "</MasterAirDetails>");
            xdocTpUpdate.Save(xmlPath + "/MasterAirDetails_TP.xml");
            xdocTpUpdate.Save(xmlPath + "/MasterAirDetails.xml");

            #endregion
        }

        /// <summary>
        /// Appends every ItineraryDetails under the MasterDetails root of
        /// MasterAirDetails_TP_OFF.xml to the root of MasterAirDetails_TP.xml and saves it. If
        /// either file is missing, flightBookingRes2 is cleared, and flightBookingRes too when the
        /// TP file is the one missing, so ConcatXmlString skips them. Errors are logged with
        /// message and stack trace.
        /// </summary>
        private void MergeTpMasterXml(string xmlPath)
        {
            try
            {

                string masterAirDetails_TP = xmlPath + "/MasterAirDetails_TP.xml";
                string masterAirDetails_TP_OFF = xmlPath + "/MasterAirDetails_TP_OFF.xml";
                if (System.IO.File.Exists(masterAirDetails_TP) && System.IO.File.Exists(masterAirDetails_TP_OFF))
                {
                    XmlDocument doc_TP_MasterAirDetails = new XmlDocument();
                    doc_TP_MasterAirDetails.Load(masterAirDetails_TP);

                    XmlDocument doc_TP_OFF_MasterAirDetails = new XmlDocument();
                    doc_TP_OFF_MasterAirDetails.Load(masterAirDetails_TP_OFF);
                    foreach (XmlNode node in doc_TP_OFF_MasterAirDetails.SelectSingleNode("/MasterDetails").SelectNodes("/MasterDetails/ItineraryDetails"))
                    {
                        // ImportNode with a deep copy is needed because a node cannot be appended
                        // to a different XmlDocument than the one that owns it.
                        doc_TP_MasterAirDetails.DocumentElement.AppendChild(doc_TP_MasterAirDetails.ImportNode(node, true));
                    }
                    doc_TP_MasterAirDetails.Save(masterAirDetails_TP);
                }
                else
                {
                    if (!System.IO.File.Exists(masterAirDetails_TP))
                    {
                        flightBookingRes = null;
                    }
                    flightBookingRes2 = null;
                }
            }
            catch (Exception exp)
            {
                exceptionHandler.WriteApplicationError(exp.Message + "==================" + exp.StackTrace);
            }
        }


        /// <summary>
        /// Insert the search details to the external GDS table was made from external click dll
        /// for booking ref purpose and also cache ExternalCallBack testing purpose
        /// </summary>
        /// <param name="searchStr">search query</param>
        /// <param name="userHit">userhit folder name</param>
        public void userhitinsert(string searchStr, string userHit)
        {
            try
            {
                // Builds an ExternalClick from the query with mode 'I' and passes it to
                // ExternalClick_InsertDeleteSelect. Every exception is swallowed, so a bad query
                // or failed insert never stops the search.
                meta_ExternalClick.ExternalClick externalClick = new meta_ExternalClick.ExternalClick();
                meta_ExternalClick.ExternalClickHelper externalClickHelper = new meta_ExternalClick.ExternalClickHelper();
                if (searchStr.Contains("&amp;"))
                {
                    searchStr = searchStr.Replace("&amp;", "&");
                }
                string[] searchDetails = searchStr.Split('&');
                if (searchDetails.Length != 0)
                {
                    for (int i = 0; i < searchDetails.Length; i++)
                    {
                        string[] keyValue = searchDetails[i].Split('=');

                        // Add on an instance field means a second call on the same instance throws
                        // on the first key and records nothing.
                        hashExternalDetails.Add(keyValue[0], keyValue[1]);
                    }

                    externalClick.Origin = hashExternalDetails["origin"].ToString();
                    externalClick.Destination = hashExternalDetails["destination"].ToString();
                    // Dates and counts are parsed to DateTime and int here, unlike the string
                    // fields used by the search.
                    externalClick.DepartDate = DateTime.Parse(hashExternalDetails["depDate"].ToString());
                    externalClick.Adt = int.Parse(hashExternalDetails["adults"].ToString());
                    if (searchStr.Contains("children")) { externalClick.Chd = int.Parse(hashExternalDetails["children"].ToString()); } else { externalClick.Chd = 0; }
                    if (searchStr.Contains("Infants")) { externalClick.Inf = int.Parse(hashExternalDetails["Infants"].ToString()); } else { externalClick.Inf = 0; }
                    externalClick.Class = hashExternalDetails["Class"].ToString().ToUpper();
                    if (searchStr.Contains("retDate"))
                    {
                        externalClick.ReturnDate = DateTime.Parse(hashExternalDetails["retDate"].ToString());
                        externalClick.jType = "R";
                    }
                    else { externalClick.jType = "O"; }
                    externalClick.websiteId = ConfigurationManager.AppSettings["faresAccountNo"].ToString();
                    externalClick.User_IPadress = GetIP();
                    externalClick.userhit = userHit;
                    externalClick.mode = 'I';
                    externalClickHelper.ExternalClick_InsertDeleteSelect(externalClick);
                    // The cache lookup runs only when isCacheFare is exactly "true". A returned
                    // row's userHit names an earlier search, which is handed to
                    // CopyXmlToNewUserHit with the website ID and the new userHit.
                    if (ConfigurationManager.AppSettings["isCacheFare"].ToString() == "true")
                    {
                        DataTable dtt = externalClickHelper.CacheGDS_InsertSelect(externalClick);
                        if (!Equals(dtt, null) && dtt.Rows.Count > 0)
                        {
                            CommonFunction.CopyXmlToNewUserHit(dtt.Rows[0]["userHit"].ToString(), externalClick.websiteId, userHit);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

        }


        /// <summary>
        /// get the ip address
        /// </summary>
        /// <returns>ip address</returns>
        private string GetIP()
        {
            string ip = "";
            try
            {
                // The address of the current request; an empty string when reading it throws, e.g.
                // with no request context.
                ip = HttpContext.Current.Request.UserHostAddress;
            }
            catch (Exception ex)
            {
                ip = "";
            }
            return ip;
        }



        /// <summary>
        /// this will check permitted country is available for the search 
        /// </summary>
        /// <param name="destinationCity">destination city name</param>
        /// <returns>checkRoute</returns>
        protected bool countryCheck(string destinationCity)
        {
            bool checkRoute = true;
            string accountNo = ConfigurationManager.AppSettings["faresAccountNo"].ToString();
            DataTable dtPermittedCountry = MarkupHelper.getPermittedCountry(destinationCity, accountNo);
            if (dtPermittedCountry != null && dtPermittedCountry.Rows.Count > 0)
            {
                checkRoute = true;
            }
            return checkRoute;
        }

        /// <summary>
        /// Equality for the Union calls in ConcatXmlString: Equals compares only the elements'
        /// concatenated text, ignoring names and attributes. The hash is the element name, so Union
        /// only compares elements with the same name. A duplicate therefore needs the same name and
        /// the same text.
        /// </summary>
        private class MyComparer : IEqualityComparer<XElement>
        {
            public bool Equals(XElement x, XElement y)
            {
                if (x.Value == y.Value)
                {
                    return true;
                }
                return false;
            }

            public int GetHashCode(XElement obj)
            {
                return obj.Name.GetHashCode();
            }
        }
    }
}
