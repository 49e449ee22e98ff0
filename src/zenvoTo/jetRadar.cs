/*
 * Answers a one-way or return fare search for the "JR" partner feed and returns the result as an
 * XmlElement. The request parameters are joined into a query string, which is then split back into
 * key/value pairs, and the pairs fill the instance fields for the search. The partner credentials
 * are checked against app settings. checkRouteListXml then decides whether the route is allowed
 * and sets apiTypeStr, which selects the channel called next. Each channel writes its results into
 * a per-request folder named by userHit. ConcatXmlString merges the returned strings, appends
 * airline and special fares, and rebuilds the master XML files. The fields set early in
 * GetSearchAirFareResponse are read by the later private methods, so their call order matters.
 * Requests with a second leg (from2) are handed to MultiCity unchanged.
 */
using zenvoTo.meta_ExternalClick;
using zenvoTo.function.metaProvider;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Configuration;
using System.Globalization;
using System.Net;
using System.ServiceModel;
using Newtonsoft.Json;
using System.Web;
using System.ServiceModel.Activation;
using System.Web.UI;
using Control = System.Web.UI.Control;
using System.Data.SqlClient;
using System.Text;
using System.Diagnostics.Eventing.Reader;

namespace zenvoTo
{
    /// <summary>
    /// Allowed compatibility mode lets HttpContext.Current and its Session exist when the host
    /// enables ASP.NET compatibility. The folder naming, the session airline list, the route list
    /// path and GetIP all read from that context.
    /// </summary>
    [AspNetCompatibilityRequirementsAttribute(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class jetRadar : IJetRadar
    {
        /// <summary>
        /// Folder for this request's XML files, set by createUserHitFolder. Every MasterAirDetails
        /// file that ConcatXmlString reads and writes lives under it.
        /// </summary>
        string xmlPath = "";
        /// <summary>
        /// pcFlightBookingRes holds the "PC" channel result. ConcatXmlString uses it only when the
        /// other three result strings are all empty.
        /// </summary>
        string cabinClass, pcFlightBookingRes = "", accountNo;
        ExceptionHandler exceptionHandler = new ExceptionHandler();
        /// <summary>
        /// Each result string starts as "" rather than null, so the string.IsNullOrEmpty checks in
        /// ConcatXmlString and the Contains call on flightBookingFinalRes work before anything is
        /// assigned.
        /// </summary>
        string flightBookingRes = "";
        string offlineFlightBookingRes = "";
        string sabreFlightBookingRes = "";
        /// <summary>
        /// Reply body, built up across GetSearchAirFareResponse and ConcatXmlString. It is wrapped
        /// in a single root element just before it is loaded as XML.
        /// </summary>
        string flightBookingFinalRes = "";
        string flightBookingRes2 = "";
        string flightBookingResStr = "";
        /// <summary>
        /// Search fields filled from hashSearchDetails. ReturnDate stays "" on one-way searches and
        /// is passed to the channels as an empty string. userHit is set by createUserHitFolder.
        /// </summary>
        string journeyType = "", DepartCode = "", ArrivalCode = "", ReturnDate = "", DepartDate = "", AdtCount = "", ChdCount = "", Infcount = "", CabinCode = "", userHit = "";
        string partner, password, currency, currencyCode, searchStr;
        /// <summary>
        /// Keys are the query-string names (from, to, date1, date2, adults, children, infants,
        /// cabin, partner, password, locale, currency). Hashtable.Add throws on a repeated key.
        /// </summary>
        Hashtable hashSearchDetails = new Hashtable();
        Hashtable hashExternalDetails = new Hashtable();

        /// <summary>
        /// Used first for GetMaster_tp and later, after being replaced with a fresh instance, for
        /// GetAirlineResponse in ConcatXmlString.
        /// </summary>
        TP_MasterXmlFunctionJetRadar tp_MasterXmlFunction = new TP_MasterXmlFunctionJetRadar();
        /// <summary>
        /// Marketing media code passed to every channel call, to the airline response and to the
        /// special-fare lookup.
        /// </summary>
        string marketingMedia = "JR";
        /// <summary>
        /// Channel selector. It defaults to "1P" and is overwritten from the route list's GDS
        /// value. Only "1P", "PC", "VB" and "MY" have branches; any other value skips the channel
        /// calls but still runs the merge.
        /// </summary>
        string apiTypeStr = "1P";
        public XmlElement GetSearchAirFareResponse(string from, string to, string date1, string from2, string to2, string date2, string from3, string to3, string date3, string from4, string to4, string date4, string adults, string children, string infants, string cabin, string partner, string password, string locale, string currency)
        {
            // An empty from2 means a single origin/destination pair, either one-way or return.
            // Anything else goes to the MultiCity path at the bottom.
            if (string.IsNullOrEmpty(from2))
            {
                // Return trips are marked by a non-null date2. An empty but non-null date2 still
                // adds "date2=" to searchStr, so the round-trip branch later tries to parse an
                // empty date. That throws and produces the server-error reply.
                if (!object.Equals(date2, null))
                {
                    // Values are concatenated without URL encoding. A value containing '&' or '='
                    // would therefore change how the split below pairs keys and values.
                    searchStr = "from=" + from + "&to=" + to + "&date1=" + date1 + "&date2=" + date2 + "&adults=" + adults + "&children=" + children + "&infants=" + infants + "&cabin=" + cabin + "&partner=" + partner + "&password=" + password + "&locale=" + locale + "&currency=" + currency;
                }
                else
                {
                    searchStr = "from=" + from + "&to=" + to + "&date1=" + date1 + "&adults=" + adults + "&children=" + children + "&infants=" + infants + "&cabin=" + cabin + "&partner=" + partner + "&password=" + password + "&locale=" + locale + "&currency=" + currency;
                }

                // ipCheck returns true unconditionally, so this branch always runs.
                if (ipCheck())
                {
                    try
                    {
                        // The account number names the route list folder and the xmlfiles
                        // subfolder, and it is passed to every channel. A missing app setting
                        // makes ToString throw into the server-error reply.
                        accountNo = ConfigurationManager.AppSettings["jetRadarAccountNo"].ToString();

                        // HTML-encoded separators are turned back into '&' so the split below
                        // yields one entry per pair.
                        if (searchStr.Contains("&amp;"))
                        {
                            searchStr = searchStr.Replace("&amp;", "&");
                        }
                        // Example: "from=AAA&to=BBB&adults=1" gives the entries "from=AAA",
                        // "to=BBB" and "adults=1". Each entry becomes one hashtable key with its
                        // value.
                        string[] searchArr = searchStr.Split('&');

                        if (searchArr.Length > 0)
                        {
                            for (int incr = 0; incr < searchArr.Length; incr++)
                            {
                                var splitArr = searchArr[incr].Split('=');

                                // An entry without '=' makes splitArr[1] out of range, and a
                                // repeated key makes Add throw. Both are caught below and answered
                                // with the server-error fault.
                                hashSearchDetails.Add(splitArr[0], splitArr[1]);
                            }

                            DepartCode = hashSearchDetails["from"].ToString();
                            ArrivalCode = hashSearchDetails["to"].ToString();
                            // The date is parsed with the current culture and normalised to
                            // yyyy-MM-dd for the "1P", "VB" and "MY" channels.
                            DepartDate = DateTime.Parse(hashSearchDetails["date1"].ToString()).ToString("yyyy-MM-dd");

                            AdtCount = hashSearchDetails["adults"].ToString();
                            // Convert.ToString turns a missing key (null) into "", so an absent or
                            // empty children value falls back to "0". The same applies to infants
                            // below.
                            if (!string.IsNullOrEmpty(Convert.ToString(hashSearchDetails["children"])))
                            {
                                ChdCount = hashSearchDetails["children"].ToString();
                            }
                            else
                            {
                                ChdCount = "0";
                            }
                            if (!string.IsNullOrEmpty(Convert.ToString(hashSearchDetails["infants"])))
                            {
                                Infcount = hashSearchDetails["infants"].ToString();
                            }
                            else
                            {
                                Infcount = "0";
                            }
                            // The upper-cased cabin is what ConcatXmlString maps to J/Y/F/P for
                            // the airline response.
                            CabinCode = hashSearchDetails["cabin"].ToString().ToUpper();
                            partner = hashSearchDetails["partner"].ToString();
                            password = hashSearchDetails["password"].ToString();
                            currency = hashSearchDetails["currency"].ToString();
                            // The same value is kept twice. currency goes to GetMaster_tp, and
                            // currencyCode goes to GetAirlineResponse in ConcatXmlString.
                            currencyCode = hashSearchDetails["currency"].ToString();

                            // Both values must equal the configured partner and password exactly,
                            // with case sensitivity. Otherwise the reply is the
                            // invalid-credentials fault.
                            if (partner == ConfigurationManager.AppSettings["jetRadarPartner"].ToString() && password == ConfigurationManager.AppSettings["jetRadarPassword"].ToString())
                            {
                                // This must follow the assignment of DepartCode and ArrivalCode,
                                // because checkRouteListXml matches on them. It also sets
                                // apiTypeStr, which the branches below read.
                                if (checkRouteListXml())
                                {
                                    // createUserHitFolder sets the userHit field as a side effect,
                                    // so it has to run before userhitinsert, which receives
                                    // userHit.
                                    xmlPath = createUserHitFolder(accountNo);

                                    userhitinsert(searchStr, userHit);

                                    // Round trips are recognised by the substring "date2" in
                                    // searchStr rather than by the date2 parameter itself.
                                    if (apiTypeStr == "1P")
                                    {
                                        if (searchStr.Contains("date2"))
                                        {
                                            journeyType = "R";
                                            ReturnDate = DateTime.Parse(hashSearchDetails["date2"].ToString()).ToString("yyyy-MM-dd");

                                            // The returned string is kept in flightBookingRes for
                                            // ConcatXmlString. Files written under xmlPath are
                                            // read back there as well.
                                            flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia,accountNo,currency);
                                            // A fresh instance is what ConcatXmlString later uses
                                            // for GetAirlineResponse.
                                            tp_MasterXmlFunction = new TP_MasterXmlFunctionJetRadar();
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
                                        }
                                        else
                                        {
                                            // One-way: ReturnDate is still "" and is passed as is.
                                            journeyType = "O";

                                            flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, currency);
                                            tp_MasterXmlFunction = new TP_MasterXmlFunctionJetRadar();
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
                                        }
                                    }
                                    else if (apiTypeStr == "PC")
                                    {
                                        // This channel takes dd/MM/yyyy. DepartDate keeps that
                                        // format for the airline lookup and ConcatXmlString that
                                        // follow.
                                        DepartDate = DateTime.Parse(hashSearchDetails["date1"].ToString()).ToString("dd/MM/yyyy");
                                        PC_MasterXmlFunctionJetRadar pc_MasterXmlFunction = new PC_MasterXmlFunctionJetRadar();

                                        if (searchStr.Contains("date2"))
                                        {
                                            journeyType = "R";
                                            ReturnDate = DateTime.Parse(hashSearchDetails["date2"].ToString()).ToString("dd/MM/yyyy");

                                            // The result lands in pcFlightBookingRes.
                                            // ConcatXmlString only returns it when
                                            // flightBookingRes, flightBookingRes2 and
                                            // sabreFlightBookingRes are all empty.
                                            pcFlightBookingRes = pc_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, true);

                                        }
                                        else
                                        {
                                            journeyType = "O";
                                            pcFlightBookingRes = pc_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, true);

                                        }

                                    }
                                    else if (apiTypeStr == "VB")
                                    {
                                        // retDate is checked before date2. A request carrying both
                                        // takes its return date from retDate.
                                        journeyType = "O";

                                        if (searchStr.Contains("retDate"))
                                        {
                                            journeyType = "R";
                                            ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                        }
                                        else if (searchStr.Contains("date2"))
                                        {
                                            journeyType = "R";
                                            ReturnDate = DateTime.Parse(hashSearchDetails["date2"].ToString()).ToString("yyyy-MM-dd");
                                        }

                                        Vibe_MasterXmlFunction vibeMaster = new Vibe_MasterXmlFunction();
                                        // The return value is not kept. For this channel the reply
                                        // text comes from MetaFormatter further down.
                                        vibeMaster.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);

                                        CommonFilter commonFilter = new CommonFilter();
                                        commonFilter.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, apiTypeStr, xmlPath, userHit, accountNo);

                                    }
                                    else if (apiTypeStr == "MY")
                                    {
                                        journeyType = "O";

                                        if (searchStr.Contains("retDate"))
                                        {
                                            journeyType = "R";
                                            ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                        }
                                        else if (searchStr.Contains("date2"))
                                        {
                                            journeyType = "R";
                                            ReturnDate = DateTime.Parse(hashSearchDetails["date2"].ToString()).ToString("yyyy-MM-dd");
                                        }

                                        Mystifly_MasterXmlFunction mistiflyMaster = new Mystifly_MasterXmlFunction();

                                        // The common filter runs only when the channel's result
                                        // does not contain "faultError".
                                        if (!mistiflyMaster.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo).Contains("faultError"))
                                        {
                                            CommonFilter commonFilter = new CommonFilter();
                                            commonFilter.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, apiTypeStr, xmlPath, userHit, accountNo);
                                        }
                                    }

                                    try
                                    {
                                        // Failures here are only logged, so the search reply is
                                        // still produced without the airline list.
                                        CheckOffline_OnlineFare checkOnline = new CheckOffline_OnlineFare();
                                        List<string> list = null;

                                        list = checkOnline.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, CabinCode, accountNo);
                                        Hashtable ht = new Hashtable();

                                        if (!object.Equals(list, null))
                                        {

                                            for (int i = 0; i < list.Count(); i++)
                                            {
                                                // Keys are the integers 0 to n-1 in list order.
                                                // ConcatXmlString checks for this session entry to
                                                // decide whether to append the airline response.
                                                ht.Add(i, list[i]);

                                            }
                                            HttpContext.Current.Session["airine"] = ht;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        exceptionHandler.WriteAPIError(ex.StackTrace);
                                    }

                                    // This must run after the channel calls, because it merges
                                    // their result strings and the files they left under xmlPath.
                                    ConcatXmlString();



                                    // For the "VB" and "MY" channels, the text merged by
                                    // ConcatXmlString is replaced by the formatter's output for
                                    // this account, userHit and cabin.
                                    if (apiTypeStr == "VB" || apiTypeStr == "MY")
                                    {
                                         MetaFormatter metaFormatter = new MetaFormatter();
                                        string provider = "jr";
                                        flightBookingFinalRes = metaFormatter.GetProviderFormatString(provider, accountNo, userHit, CabinCode);
                                    }

                                    // The test is a case-sensitive substring search for "flight"
                                    // anywhere in the text. An empty result becomes
                                    // "<MasterDetails></MasterDetails>".
                                    if (flightBookingFinalRes.Contains("flight"))
                                    {
                                        flightBookingFinalRes = "<variants>" + flightBookingFinalRes + "</variants>";
                                    }
                                    else
                                    {
                                        flightBookingFinalRes = "<MasterDetails>" + flightBookingFinalRes + "</MasterDetails>";
                                    }



                                }
                                else
                                {
                                    // checkRouteListXml returned false: either no matching record
                                    // exists or the route list could not be read.
                                    flightBookingFinalRes = "<MasterDetails><faultError>Route not exists!!</faultError></MasterDetails>";
                                }
                            }
                            else
                            {
                                flightBookingFinalRes = "<MasterDetails><faultError>Invalid credentials!!</faultError></MasterDetails>";
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any exception in the search path is logged by stack trace, and a fault
                        // element is returned instead.
                        exceptionHandler.WriteApplicationError(ex.StackTrace);
                        flightBookingFinalRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
                    }
                }
                else
                {
                    flightBookingFinalRes = "Access Restricted";
                }
                // LoadXml needs a single root element, which is why each path above wraps its text
                // in one.
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(flightBookingFinalRes);

                return xmlDocument.DocumentElement;
            }
            else
            {
                // All raw parameters, including partner and password, are passed on unchanged. No
                // credential or route check is done in this class for that path.
                MultiCity multiCity = new MultiCity();
                return multiCity.GetSearchAirFareResponse(from, to, date1, from2, to2, date2, from3, to3, date3, from4, to4, date4, adults, children, infants, cabin, partner, password, locale, currency);
            }
        }

        /// <summary>
        /// Builds userHit as the session ID plus day-of-year, hour, minute and millisecond, without
        /// zero padding. For example, day 5, hour 12, minute 3 and millisecond 40 append "512340".
        /// The method sets both the userHit and xmlPath fields.
        /// </summary>
        private string createUserHitFolder(string accountNo)
        {
            userHit = "";
            string timeStamp = System.DateTime.Now.DayOfYear.ToString() + System.DateTime.Now.Hour.ToString() + System.DateTime.Now.Minute.ToString() + System.DateTime.Now.Millisecond.ToString();
            userHit = System.Web.HttpContext.Current.Session.SessionID + timeStamp;

            // Layout is {path setting}/xmlfiles/{accountNo}/{userHit}.
            xmlPath = ConfigurationManager.AppSettings["path"].ToString() + "/xmlfiles/" + accountNo + "/" + userHit;

            if (!Directory.Exists(ConfigurationManager.AppSettings["path"].ToString() + xmlPath))
            {
                // Directory.CreateDirectory does nothing if the folder already exists, so a
                // repeated userHit reuses the folder.
                Directory.CreateDirectory(xmlPath);
            }
            return xmlPath;
        }

        /// <summary>
        /// Always reports the caller as allowed.
        /// </summary>
        protected bool ipCheck()
        {

            return true;
        }

        /// <summary>
        /// Reads a route list from the first spreadsheet file in ~/excelRouteList/{accountNo} and
        /// applies the same matching rules as checkRouteListXml: exact airports first, then country
        /// codes. It also sets apiTypeStr from the GDS column.
        /// </summary>
        private bool checkRouteList()
        {
            int isProduction = 0;
            bool checkStatus = false;
            DataTable excelDT = new DataTable();

            try
            {
                string path = "";

                path = "~/excelRouteList/" + accountNo;
                // With isProduction at 0, hdr is "No".
                string hdr = isProduction != 0 ? "Yes" : "No";

                DirectoryInfo dicInfo = new DirectoryInfo(HttpContext.Current.Server.MapPath(path));

                if (dicInfo.Exists)
                {

                    FileInfo[] fileInfo = dicInfo.GetFiles();
                    if (fileInfo.Length > 0)
                    {
                        // The first file returned by GetFiles is opened, so only one workbook per
                        // account folder is consulted.
                        OleDbConnection cn = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + HttpContext.Current.Server.MapPath(path + "/" + fileInfo[0].Name) + ";Extended Properties=\"Excel 12.0;HDR=" + hdr + ";IMEX=0\"");
                        cn.Open();
                        // The first table name comes from the OLE DB schema. A name ending in "_"
                        // is not read, which leaves excelDT empty, and the method then returns
                        // true.
                        string firstSheetName = cn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" }).Rows[0]["TABLE_NAME"].ToString();
                        if (!firstSheetName.EndsWith("_"))
                        {
                            OleDbDataAdapter ad = new OleDbDataAdapter("SELECT  * FROM [" + firstSheetName + "]", cn);
                            excelDT.Locale = CultureInfo.CurrentCulture;
                            ad.Fill(excelDT);
                        }
                        cn.Close();

                        if (excelDT != null && excelDT.Rows.Count > 0)
                        {
                            var result = excelDT.AsEnumerable().Where(dt => dt.Field<string>("Origin").ToUpper() == DepartCode.ToUpper() && dt.Field<string>("Destination").ToUpper() == ArrivalCode.ToUpper());
                            if (result.Any())
                            {
                                checkStatus = true;
                                try
                                {
                                    // A missing or null GDS cell throws, and apiTypeStr falls back
                                    // to "1P".
                                    apiTypeStr = result.FirstOrDefault().Field<string>("GDS").ToUpper();
                                }
                                catch
                                {
                                    apiTypeStr = "1P";
                                }
                            }
                            else
                            {

                                // Second pass: each side may match either its airport code or the
                                // country code returned by GetCountryCode. This allows
                                // country-to-country, country-to-airport and airport-to-country
                                // rows.
                                string CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
                                string CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);

                                result = excelDT.AsEnumerable().Where(dt => (dt.Field<string>("Origin").ToUpper() == CountryCodeDep.ToUpper() || dt.Field<string>("Origin").ToUpper() == DepartCode.ToUpper()) && (dt.Field<string>("Destination").ToUpper() == CountryCodeArr.ToUpper() || dt.Field<string>("Destination").ToUpper() == ArrivalCode.ToUpper()));
                                if (result.Any())
                                {
                                    checkStatus = true;
                                    try
                                    {
                                        apiTypeStr = result.FirstOrDefault().Field<string>("GDS").ToUpper();
                                    }
                                    catch
                                    {
                                        apiTypeStr = "1P";
                                    }
                                }
                                else
                                {
                                    checkStatus = false;
                                }
                            }

                        }
                        else
                        {
                            // An empty sheet, an empty folder or a missing folder all allow the
                            // route, with apiTypeStr left unchanged.
                            checkStatus = true;
                        }
                    }
                    else
                    {
                        checkStatus = true;
                    }
                }
                else
                {
                    checkStatus = true;
                }
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
                // A read failure blocks the route, and the caller then replies "Route not
                // exists!!".
                checkStatus = false;
            }
            // The selected API type is written to the error log on every call.
            exceptionHandler.WriteApplicationError("API->" + apiTypeStr);
            return checkStatus;
        }



        /// <summary>
        /// Reads ~/excelRouteList/{accountNo}/RouteList.xml, expecting
        /// &lt;Records&gt;&lt;Record&gt; entries with Origin, Destination and GDS children. It
        /// returns whether the route is allowed and sets apiTypeStr from the first matching record.
        /// </summary>
        private bool checkRouteListXml()
        {
            bool checkStatus = false;
            string path = "~/excelRouteList/" + accountNo + "/RouteList.xml";
            try
            {
                XDocument xmlFile = new XDocument();
                // The second StreamReader argument enables byte-order-mark detection when reading
                // the file. A missing file throws, which is caught below and blocks the route.
                using (var reader = new StreamReader(HttpContext.Current.Server.MapPath(path), true))
                {
                    xmlFile = XDocument.Load(reader);
                }

                // A file whose Records root is missing or empty allows every route, and apiTypeStr
                // stays at "1P".
                if (xmlFile.Element("Records") != null && xmlFile.Element("Records").HasElements)
                {
                    // Comparison is case-insensitive. A Record without an Origin or Destination
                    // element makes .Value throw on a null element, which ends in the catch below
                    // with false.
                    var xData = xmlFile.Descendants("Record").Where(xItinerary => xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper() && xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper());
                    if (xData.Any())
                    {
                        checkStatus = true;
                        try
                        {
                            // Only the first matching record counts. A missing GDS element throws
                            // and falls back to "1P".
                            apiTypeStr = xData.FirstOrDefault().Element("GDS").Value.ToUpper();
                        }
                        catch
                        {
                            apiTypeStr = "1P";
                        }
                    }
                    else
                    {

                        // Fallback: a record whose Origin or Destination equals the country code
                        // of that airport also matches. For example, a record with Origin set to
                        // the departure airport's country code matches every departure airport
                        // mapped to that code.
                        string CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
                        string CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);

                        var xCountryData = xmlFile.Descendants("Record").Where(xItinerary => (xItinerary.Element("Origin").Value.ToUpper() == CountryCodeDep.ToUpper() || xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper()) && (xItinerary.Element("Destination").Value.ToUpper() == CountryCodeArr.ToUpper() || xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper()));
                        if (xCountryData.Any())
                        {
                            checkStatus = true;
                            try
                            {
                                // The null-conditional chain plus ?? gives "1P" when GDS is
                                // absent. The catch covers GetCountryCode returning null, because
                                // ToUpper is called on it inside the lambda.
                                apiTypeStr = xCountryData?.FirstOrDefault()?.Element("GDS")?.Value.ToUpper() ?? "1P";
                            }
                            catch
                            {
                                apiTypeStr = "1P";
                            }
                        }
                        else
                        {
                            checkStatus = false;
                        }
                    }

                }
                else
                {
                    checkStatus = true;
                }
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
                // Any failure, such as a missing file or malformed XML, blocks the route.
                checkStatus = false;
            }
            return checkStatus;
        }

        /// <summary>
        /// Combines the result strings into flightBookingFinalRes. It then appends the airline
        /// response when the session holds an airline list, and special fares on one-way trips.
        /// Finally it rebuilds MasterAirDetails.xml and MasterAirDetails_TP.xml from every master
        /// file present in xmlPath.
        /// </summary>
        private void ConcatXmlString()
        {
            if (!string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                // Each result is a fragment that may have several top-level elements. Wrapping it
                // in <FlightResult> makes it parseable as one document.
                string sabreResStr = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>", tpResStr1 = "<FlightResult>" + flightBookingRes + "</FlightResult>", tpResStr2 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";

                var docTp1 = XDocument.Parse(tpResStr1);
                var docSb = XDocument.Parse(sabreResStr);
                var docTp2 = XDocument.Parse(tpResStr2);
                var sb = new System.Text.StringBuilder();

                // Union keeps the first of any elements that MyComparer treats as equal. Results
                // from sabreFlightBookingRes win over flightBookingRes, which in turn wins over
                // flightBookingRes2.
                foreach (var element in docSb.Root.Elements().Union(docTp1.Root.Elements(), new MyComparer()).Union(docTp2.Root.Elements(), new MyComparer()))
                {
                    sb.Append(element);
                }

                flightBookingFinalRes = sb.ToString();
            }
            else if (!string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string tpResStr1 = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                string tpResStr2 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";

                var docTp1 = System.Xml.Linq.XDocument.Parse(tpResStr1);
                var docTp2 = System.Xml.Linq.XDocument.Parse(tpResStr2);

                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                // In this pairing flightBookingRes2 is enumerated first, so its elements win over
                // duplicates from flightBookingRes.
                foreach (var element in docTp2.Root.Elements().Union(docTp1.Root.Elements(), new MyComparer()))
                {
                    sb.Append(element);
                }
                flightBookingFinalRes = sb.ToString();
            }
            else if (!string.IsNullOrEmpty(flightBookingRes) && string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string sabreResStr = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";

                var docTp1 = System.Xml.Linq.XDocument.Parse("<FlightResult>" + flightBookingRes + "</FlightResult>");
                var docSb = System.Xml.Linq.XDocument.Parse(sabreResStr);

                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                foreach (var element in docSb.Root.Elements().Union(docTp1.Root.Elements(), new MyComparer()))
                {
                    sb.Append(element);
                }
                flightBookingFinalRes = sb.ToString();
            }
            else if (string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string sabreResStr = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>", tpResStr2 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";

                var docSb = System.Xml.Linq.XDocument.Parse(sabreResStr);

                var docTp2 = System.Xml.Linq.XDocument.Parse(tpResStr2);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (var element in docSb.Root.Elements().Union(docTp2.Root.Elements(), new MyComparer()))
                {
                    sb.Append(element);
                }
                flightBookingFinalRes = sb.ToString();
            }
            else if (!string.IsNullOrEmpty(flightBookingRes) && string.IsNullOrEmpty(flightBookingRes2) && string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                // A single non-empty source is passed through as text, without parsing or
                // de-duplication.
                flightBookingFinalRes = flightBookingRes;

            }
            else if (string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                flightBookingFinalRes = flightBookingRes2;
            }
            else if (string.IsNullOrEmpty(flightBookingRes) && string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                flightBookingFinalRes = sabreFlightBookingRes;

            }
            else if (!string.IsNullOrEmpty(pcFlightBookingRes))
            {
                flightBookingFinalRes = pcFlightBookingRes;
            }



            if (!object.Equals(HttpContext.Current.Session["airine"], null))
            {
                Hashtable ht2 = new Hashtable();
                ht2 = HttpContext.Current.Session["airine"] as Hashtable;
                HttpContext.Current.Session["airine"] = ht2;


                string cabin = "";
                // Maps the search cabin to a one-letter class for GetAirlineResponse. Any other
                // value, such as "C", leaves cabin as "".
                if (CabinCode == "BIZ" || CabinCode == "J")
                {
                    cabin = "J";
                }
                else if (CabinCode == "ECO" || CabinCode == "Y")
                {
                    cabin = "Y";
                }
                else if (CabinCode == "FST" || CabinCode == "F")
                {
                    cabin = "F";
                }
                else if (CabinCode == "FLX" || CabinCode == "P")
                {
                    cabin = "P";
                }
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                stringBuilder.Append(flightBookingFinalRes);


                string returnDate = "";
                // On return trips the date is re-read from date2 rather than taken from
                // ReturnDate.
                if (journeyType == "R")
                {
                    returnDate = (DateTime.Parse(hashSearchDetails["date2"].ToString()).ToString("yyyy-MM-dd"));
                }



                // The airline response fragment is wrapped and parsed, and each top-level element
                // is appended after the merged results without de-duplication.
                string res = tp_MasterXmlFunction.GetAirlineResponse(DepartCode, ArrivalCode, DepartDate, returnDate, cabin, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), marketingMedia, journeyType, userHit, currencyCode);

                XDocument sbAirlineResponse = System.Xml.Linq.XDocument.Parse("<FlightResult>" + res + "</FlightResult>");

                foreach (var itin in sbAirlineResponse.Root.Elements())

                {
                    stringBuilder.Append(itin);
                }

                flightBookingFinalRes = stringBuilder.ToString();
                // PaxInfo.xml is written only when MasterAirDetails_TP.xml is absent. Zero
                // children or infants are written as empty elements.
                if (!File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
                {
                    XmlTextWriter writer = new XmlTextWriter(xmlPath + "/PaxInfo.xml", null);
                    writer.Formatting = System.Xml.Formatting.Indented;

                    writer.WriteStartDocument();
                    writer.WriteStartElement("PaxInfo");

                    writer.WriteStartElement("AdtCount");
                    writer.WriteString((hashSearchDetails["adults"].ToString()));
                    writer.WriteEndElement();

                    writer.WriteStartElement("ChdCount");
                    writer.WriteString((hashSearchDetails["children"].ToString() == "0" ? "" : hashSearchDetails["children"].ToString()));
                    writer.WriteEndElement();

                    writer.WriteStartElement("InfCount");
                    writer.WriteString((hashSearchDetails["infants"].ToString() == "0" ? "" : hashSearchDetails["infants"].ToString()));
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Close();
                }
            }




            try
            {
                // Special fares apply only to one-way searches. The session flag IsDBMarkupNull is
                // cleared first.
                if (journeyType == "O")
                {
                    HttpContext.Current.Session["IsDBMarkupNull"] = null;
                    GetSpecialJourneyFare getSpecialJourneyFareObj = new GetSpecialJourneyFare();
                    // This changes the CabinCode field itself, so code that runs after this point
                    // sees "J" for a "C" search.
                    if (CabinCode == "C")
                    {
                        CabinCode = "J";
                    }
                    string res = getSpecialJourneyFareObj.GetSpecialJourneyFareDetail(DepartCode, ArrivalCode, DepartDate, CabinCode, AdtCount, ChdCount, Infcount, marketingMedia, journeyType, xmlPath, accountNo, userHit, "JR");


                    if (!string.IsNullOrEmpty(res))
                    {
                        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                        stringBuilder.Append(flightBookingFinalRes);

                        // Failures while fetching or parsing special fares are logged and
                        // otherwise ignored, leaving the reply as it was.
                        XDocument sb = System.Xml.Linq.XDocument.Parse("<FlightResult>" + res + "</FlightResult>");

                        foreach (var itin in sb.Root.Elements())

                        {
                            stringBuilder.Append(itin);
                        }

                        flightBookingFinalRes = stringBuilder.ToString();

                    }
                }
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
            }
            string MasterXml = "";
            // Root contents are collected in a fixed order: TP, DB_OFF, SB, TPZ, VB, MY.
            // FirstChild.NextSibling assumes each file starts with an XML declaration followed by
            // the root element.
            if (File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
            {
                XmlDocument docTp = new XmlDocument();
                docTp.Load(xmlPath + "/MasterAirDetails_TP.xml");
                MasterXml = docTp.FirstChild.NextSibling.InnerXml;
            }


            if (File.Exists(xmlPath + "/MasterAirDetails_DB_OFF.xml"))
            {
                XmlDocument docDbAir = new XmlDocument();
                docDbAir.Load(xmlPath + "/MasterAirDetails_DB_OFF.xml");
                MasterXml += docDbAir.FirstChild.NextSibling.InnerXml;
            }

            // The old TP file is deleted after being read, and the merged document is saved under
            // this name again below.
            if (File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
            {
                File.Delete(xmlPath + "/MasterAirDetails_TP.xml");
            }

            if (File.Exists(xmlPath + "/MasterAirDetails_SB.xml"))
            {
                XmlDocument docTp = new XmlDocument();
                docTp.Load(xmlPath + "/MasterAirDetails_SB.xml");
                MasterXml += docTp.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_TPZ.xml"))
            {
                XmlDocument docTpz = new XmlDocument();
                docTpz.Load(xmlPath + "/MasterAirDetails_TPZ.xml");
                MasterXml += docTpz.FirstChild.NextSibling.InnerXml;
            }

            if (File.Exists(xmlPath + "/MasterAirDetails_VB.xml"))
            {
                XmlDocument docVb = new XmlDocument();
                docVb.Load(xmlPath + "/MasterAirDetails_VB.xml");
                MasterXml += docVb.FirstChild.NextSibling.InnerXml;
            }

            if (File.Exists(xmlPath + "/MasterAirDetails_MY.xml"))
            {
                XmlDocument docMy = new XmlDocument();
                docMy.Load(xmlPath + "/MasterAirDetails_MY.xml");
                MasterXml += docMy.FirstChild.NextSibling.InnerXml;
            }

            XmlDocument docFinal = new XmlDocument();
            // If no master file exists, both outputs are an empty <MasterAirDetails/> document.
            docFinal.LoadXml("<MasterAirDetails>" + MasterXml + "</MasterAirDetails>");
            docFinal.Save(xmlPath + "/MasterAirDetails_TP.xml");
            // Both saved files hold the same content.
            docFinal.Save(xmlPath + "/MasterAirDetails.xml");
        }

        /// <summary>
        /// Appends every /MasterDetails/ItineraryDetails node from MasterAirDetails_TP_OFF.xml into
        /// the root of MasterAirDetails_TP.xml and saves it. When either file is missing nothing is
        /// merged and flightBookingRes2 is set to null. Errors are logged and swallowed.
        /// </summary>
        private void MergeTpMasterXml(string xmlPath)
        {
            try
            {
                string path1 = xmlPath + "/MasterAirDetails_TP.xml", path2 = xmlPath + "/MasterAirDetails_TP_OFF.xml";
                if (File.Exists(path1) && File.Exists(path2))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(path1);

                    XmlDocument xmlDoc2 = new XmlDocument();
                    xmlDoc2.Load(path2);

                    XmlNode root = xmlDoc.DocumentElement;

                    // The absolute XPath in SelectNodes is evaluated from the document root,
                    // regardless of the node it is called on.
                    foreach (XmlNode xmlNode in xmlDoc2.SelectSingleNode("/MasterDetails").SelectNodes("/MasterDetails/ItineraryDetails"))
                    {
                        // ImportNode with deep set to true copies each node with its children into
                        // xmlDoc, since a node from another document cannot be appended directly.
                        root.AppendChild(xmlDoc.ImportNode(xmlNode, true));
                    }
                    xmlDoc.Save(path1);
                }
                else
                {
                    flightBookingRes2 = null;
                }
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.Message + "==================" + ex.StackTrace);
            }
        }
        /// <summary>
        /// Records the search as an external click. It re-parses searchStr into the separate
        /// hashExternalDetails table, fills an ExternalClick and inserts it with mode 'I'. With
        /// isCacheFare set to "true" and a cached row found, it copies that earlier userHit's XML
        /// into the current one.
        /// </summary>
        public void userhitinsert(string searchStr, string userHit)
        {
            try
            {
                ExternalClick externalClick = new ExternalClick();
                ExternalClickHelper externalClickHelper = new ExternalClickHelper();
                if (searchStr.Contains("&amp;"))
                {
                    searchStr = searchStr.Replace("&amp;", "&");
                }

                string[] ExternalArr = searchStr.Split('&');
                if (ExternalArr.Length > 0)
                {
                    for (int incr = 0; incr < ExternalArr.Length; incr++)
                    {
                        // The same parsing rules as the main search apply: an entry without '=' or
                        // a repeated key throws. Here the exception is swallowed, so the search
                        // carries on without the click record.
                        var keyValue = ExternalArr[incr].Split('=');

                        hashExternalDetails.Add(keyValue[0], keyValue[1]);
                    }


                    externalClick.Origin = hashExternalDetails["from"].ToString();
                    externalClick.Destination = hashExternalDetails["to"].ToString();
                    externalClick.DepartDate = DateTime.Parse(hashExternalDetails["date1"].ToString());
                    externalClick.Adt = int.Parse(hashExternalDetails["adults"].ToString());
                    if (!string.IsNullOrEmpty(Convert.ToString(hashExternalDetails["children"])))
                    {
                        externalClick.Chd = int.Parse(hashExternalDetails["children"].ToString());
                    }
                    else
                    {
                        externalClick.Chd = 0;
                    }
                    if (!string.IsNullOrEmpty(Convert.ToString(hashExternalDetails["infants"])))
                    {
                        externalClick.Inf = int.Parse(hashExternalDetails["infants"].ToString());
                    }
                    else
                    {
                        externalClick.Inf = 0;
                    }

                    externalClick.Class = hashExternalDetails["cabin"].ToString().ToUpper();

                    if (searchStr.Contains("date2"))
                    {
                        externalClick.ReturnDate = DateTime.Parse(hashExternalDetails["date2"].ToString());
                        externalClick.jType = "R";
                    }
                    else
                    {
                        externalClick.jType = "O";
                    }

                    // websiteId comes from the same app setting as accountNo.
                    externalClick.websiteId = ConfigurationManager.AppSettings["jetRadarAccountNo"].ToString();
                    externalClick.User_IPadress = GetIP();
                    externalClick.userhit = userHit;

                    externalClick.mode = 'I';
                    externalClickHelper.ExternalClick_InsertDeleteSelect(externalClick);

                    // The comparison is case-sensitive, so only the exact text "true" enables the
                    // cache lookup.
                    if (ConfigurationManager.AppSettings["isCacheFare"].ToString() == "true")
                    {
                        DataTable dtCache = externalClickHelper.CacheGDS_InsertSelect(externalClick);
                        if (!object.Equals(dtCache, null) && dtCache.Rows.Count > 0)
                        {
                            // Copies the cached search's files from the userHit stored in the
                            // first row into the current userHit.
                            CommonFunction.CopyXmlToNewUserHit(dtCache.Rows[0]["userHit"].ToString(), externalClick.websiteId, userHit);
                        }
                    }

                }
            }
            catch (Exception ex)
            { };
        }

        /// <summary>
        /// Returns the client address from the current request, or "" when the request cannot be
        /// read.
        /// </summary>
        private string GetIP()
        {
            string VisitorsIPAddr = "";

            try
            {

                VisitorsIPAddr = HttpContext.Current.Request.UserHostAddress;
            }
            catch (Exception ex)
            {
                VisitorsIPAddr = "";
            }

            return VisitorsIPAddr;

        }
        /// <summary>
        /// Used by Union in ConcatXmlString. Two elements count as duplicates when they share a
        /// name, which drives the hash, and their Value, which is the concatenated text of all
        /// descendants. Attributes are ignored, so two itineraries with identical text but
        /// different attributes collapse into one.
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
        /// <summary>
        /// The field has the same name as its type. Calls written as MarkupHelper.GetCountryCode
        /// bind to this field or to the type, depending on whether GetCountryCode is an instance or
        /// a static method.
        /// </summary>
        MarkupHelper MarkupHelper = new MarkupHelper();
    }
}
