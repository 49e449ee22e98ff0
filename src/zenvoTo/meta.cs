/*
 * Answers a flight search passed in as an ampersand-separated query string. The pairs are parsed
 * into fields, and the route is checked against a per-account RouteList.xml that also picks the
 * fare provider. The chosen provider writes its results as XML files into a per-request folder.
 * ConcatXmlString then appends airline and special-fare blocks and merges the provider files into
 * MasterAirDetails_TP.xml and MasterAirDetails.xml, which GetSearchAirFareResponse may return as
 * text, hand to a formatter, or answer with only the folder path. The methods share state through
 * instance fields (accountNo, the route codes, userHit, xmlPath, apiTypeStr), so checkRouteListXml
 * must run before createUserHitFolder, and createUserHitFolder before the provider calls and
 * userhitinsert.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel.Activation;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Xml;
using System.Xml.Linq;


/// <summary>
/// webService for Search
/// </summary>
namespace zenvoTo
{
    /// <summary>
    /// Requests reach the class through WCF. With compatibility mode Allowed, HttpContext.Current
    /// and its Session, which several methods here dereference, exist only when the host turns
    /// ASP.NET compatibility on.
    /// </summary>
    [AspNetCompatibilityRequirementsAttribute(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class meta : zenvoTo.Imeta
    {
        ExceptionHandler exceptionHandler = new ExceptionHandler();
        private string xmlPath;
        private string cabinClass;
        private string flightBookingRes = "";
        private string offlineFlightBookingRes = "";
        private string sabreFlightBookingRes = "";
        /// <summary>
        /// Value that GetSearchAirFareResponse returns. It stays empty when parsing fails before
        /// any assignment, and ConcatXmlString uses its current text as the prefix for the airline
        /// and special-fare blocks.
        /// </summary>
        private string flightBookingFinalRes = "";
        private string flightBookingRes2 = "";
        private string pcFlightBookingRes = "";
        private string flightBookingResStr = "";
        private string ReturnDate = "";
        /// <summary>
        /// Parsed query pairs keyed by name. Hashtable.Add throws on a repeated key, so a query
        /// naming a key twice, or a second parse on the same instance, fails into the caller's
        /// catch.
        /// </summary>
        private Hashtable hashSearchDetails = new Hashtable();
        /// <summary>
        /// Separate table for userhitinsert's own parse of the same query, so its keys do not
        /// collide with those in hashSearchDetails.
        /// </summary>
        private Hashtable hashExternalDetails = new Hashtable();

        /// <summary>
        /// Helper for the 1P path. It is replaced with a fresh instance after each GetMaster_tp
        /// call, and ConcatXmlString calls GetAirlineResponse on whichever instance is current.
        /// </summary>
        private TP_MasterXmlFunctionMeta tp_MasterXmlFunction = new TP_MasterXmlFunctionMeta();
        /// <summary>
        /// Passed unchanged to every provider, airline and special-fare call.
        /// </summary>
        private string marketingMedia = "JC";

        Markup markup = new Markup();
        MarkupHelper MarkupHelper = new MarkupHelper();
        private string Dir;
        private string accountNo;
        private string journeyType;
        private string DepartCode;
        private string ArrivalCode;
        private string DepartDate;
        private string AdtCount;
        private string ChdCount;
        private string Infcount;
        private string CabinCode;
        private string airlinecode;
        /// <summary>
        /// Request key made of the session ID plus a timestamp, set by createUserHitFolder. It is
        /// used as the folder name and as the key of the click record.
        /// </summary>
        private string userHit;
        private string cityCode = "";
        /// <summary>
        /// Provider selector; it starts as 1P and checkRouteListXml overwrites it from the GDS
        /// value of the matched route. GetSearchAirFareResponse has branches for 1P, PC and 1S
        /// only, so any other value runs no provider.
        /// </summary>
        private string apiTypeStr = "1P";
        /// <summary>
        /// Collects APIName values across every WriteSiteConfigXml run on this instance.
        /// </summary>
        ArrayList apiArrayList = new ArrayList();
        /// <summary>
        /// Treats two elements as equal when their text Value matches, but hashes by Name.
        /// Hash-based LINQ operators such as Distinct therefore only compare the Values of elements
        /// that share a name, and elements with equal text but different names usually land in
        /// different buckets and stay apart.
        /// </summary>
        private class MyComparer : IEqualityComparer<XElement>
        {
            /// <summary>
            /// Value is the joined text of all descendant text nodes, so child structure, names and
            /// attributes play no part in the comparison; a null argument throws.
            /// </summary>
            public bool Equals(XElement x, XElement y)
            {
                if (x.Value == y.Value)
                    return true;
                return false;
            }

            public int GetHashCode(XElement obj)
            {
                return obj.Name.GetHashCode();
            }
        }


        //GetSearchAirFareResponse method is used to return space seperated city code as parameters    
        public string GetSearchAirFareResponse(string searchStr)
        {
            // Reads the value of the second pair before any decoding, so the query needs at least
            // two '&'-separated parts and the second must contain '='; otherwise the index throws
            // outside the try block and reaches the caller. For origin=LHR&amp;destination=JFK the
            // second part is amp;destination=JFK, and cityCode still becomes JFK.
            string[] ccodeAccId = searchStr.Split('&')[1].Split('=');
            cityCode = ccodeAccId[1];
            // ipCheck always returns true, so this guard lets every request through.
            if (ipCheck())
            {
                try
                {
                    // Queries that arrive HTML-encoded carry &amp; between pairs; turning these
                    // back into plain ampersands lets the split below see each pair.
                    if (searchStr.Contains("&amp;"))
                    {
                        string replaceStr = "&amp;";
                        searchStr = searchStr.Replace(replaceStr, "&");
                    }
                    string[] strarr = searchStr.Split('&');
                    if (strarr.Length > 0)
                    {
                        for (int i = 0; i < strarr.Length; i++)
                        {
                            // Each part must contain '=', because a part without it makes str[1]
                            // throw. For a value that holds another '=', only the text up to that
                            // second '=' is kept: a=b=c stores b.
                            string[] str = strarr[i].Split('=');
                            hashSearchDetails.Add(str[0], str[1]);
                        }
                        // This test, and those for children, Infants, retDate, sup and format, are
                        // substring matches on the whole query rather than key lookups. When the
                        // text is absent the defaults are the wgAccountNo setting and counts of
                        // "0".
                        if (searchStr.Contains("AccountNo"))
                        {
                            accountNo = hashSearchDetails["AccountNo"].ToString();
                        }
                        else
                        {
                            accountNo = ConfigurationManager.AppSettings["wgAccountNo"].ToString();
                        }
                        DepartCode = hashSearchDetails["origin"].ToString();
                        ArrivalCode = hashSearchDetails["destination"].ToString();
                        // DateTime.Parse uses the current culture. The result is normalised to
                        // yyyy-MM-dd for the 1P and 1S providers, and the PC branch parses it
                        // again into dd/MM/yyyy.
                        DepartDate = DateTime.Parse(hashSearchDetails["depDate"].ToString()).ToString("yyyy-MM-dd");
                        // Convert.ToString gives an empty string rather than throwing when Dir or
                        // airlinecode is absent.
                        Dir = Convert.ToString(hashSearchDetails["Dir"]);
                        airlinecode = Convert.ToString(hashSearchDetails["airlinecode"]);
                        // adults is required: a missing key yields null, and ToString then throws
                        // into the catch.
                        AdtCount = hashSearchDetails["adults"].ToString();
                        if (searchStr.Contains("children"))
                        {
                            ChdCount = hashSearchDetails["children"].ToString();
                        }
                        else
                        {
                            ChdCount = "0";
                        }
                        if (searchStr.Contains("Infants"))
                        {
                            Infcount = hashSearchDetails["Infants"].ToString();
                        }
                        else
                        {
                            Infcount = "0";
                        }
                        // Upper-cased so that ConcatXmlString can map BIZ, ECO, FST and FLX to
                        // booking-class letters.
                        CabinCode = hashSearchDetails["Class"].ToString().ToUpper();
                        // checkRouteListXml both decides whether the route may be searched and
                        // sets apiTypeStr, so it must run before the provider branch. It also
                        // returns true when the list is missing or unreadable.
                        if (checkRouteListXml())
                        {
                            // Sets userHit and xmlPath, which userhitinsert and every provider
                            // call below depend on.
                            xmlPath = createUserHitFolder(accountNo);
                            userhitinsert(searchStr, userHit);
                            string[] AirApi = ConfigurationManager.AppSettings["airApi"].Split(',');

                            if (apiTypeStr == "1P")
                            {
                                // Round trip: a single GetMaster_tp call carrying Dir and
                                // airlinecode. flightBookingRes2 is then set to null, so no second
                                // result is merged on this path.
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                    flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, null, Dir, airlinecode);
                                    // A fresh helper keeps state from the call just made out of
                                    // the next call and out of ConcatXmlString.
                                    tp_MasterXmlFunction = new TP_MasterXmlFunctionMeta();
                                    flightBookingRes2 = null;
                                    if (!Object.Equals(flightBookingRes2, null))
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
                                    // One-way: the first call passes Dir and airlinecode as null,
                                    // and the second passes true in the flag slot. If the second
                                    // call returns text without a <faultError> marker,
                                    // MergeTpMasterXml appends its itineraries from
                                    // MasterAirDetails_TP_OFF.xml into MasterAirDetails_TP.xml.
                                    journeyType = "O";
                                    flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, null, null, null);
                                    tp_MasterXmlFunction = new TP_MasterXmlFunctionMeta();
                                    flightBookingRes2 = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, true, null, null);

                                    if (!Object.Equals(flightBookingRes2, null))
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
                                // The PC helper takes dates as dd/MM/yyyy, so the departure date
                                // is parsed again from the query. For one-way searches ReturnDate
                                // keeps whatever the field already held, which is empty on a new
                                // instance.
                                DepartDate = DateTime.Parse(hashSearchDetails["depDate"].ToString()).ToString("dd/MM/yyyy");
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("dd/MM/yyyy");
                                    PC_MasterXmlFunction pc_MasterXmlFunction = new PC_MasterXmlFunction();
                                    pcFlightBookingRes = pc_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, true);
                                }
                                else
                                {
                                    journeyType = "O";
                                    PC_MasterXmlFunction pc_MasterXmlFunction = new PC_MasterXmlFunction();
                                    pcFlightBookingRes = pc_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, true);
                                }

                            }
                            else if (apiTypeStr == "1S")
                            {
                                // This helper receives the provider code SB and yyyy-MM-dd dates.
                                // journeyType starts as O and becomes R only when retDate appears
                                // in the query.
                                journeyType = "O";
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                }

                                Sabre_MasterXmlFunction sabre_MasterXmlFunction = new Sabre_MasterXmlFunction();
                                sabreFlightBookingRes = sabre_MasterXmlFunction.getSabreMasterXmlFunction(userHit, "SB", DepartCode, ArrivalCode, DepartDate, ReturnDate, AdtCount, ChdCount, Infcount, CabinCode, journeyType, xmlPath, marketingMedia);
                            }
                            // Runs after the provider branch so that the MasterAirDetails files
                            // that branch wrote are in xmlPath before merging.
                            ConcatXmlString();

                            zenvoTo.function.metaProvider.MetaFormatter formatResponse = new zenvoTo.function.metaProvider.MetaFormatter();
                            string sup = string.Empty;
                            if (searchStr.Contains("sup"))/// to format user multiple itineraries
                            {
                                // OpenApi returns, serialised as text, the merged
                                // MasterAirDetails_TP.xml that ConcatXmlString has just rewritten.
                                // Any other sup value is handed to MetaFormatter together with the
                                // account, the request key and the cabin.
                                sup = hashSearchDetails["sup"].ToString();
                                if (sup == "OpenApi")
                                {
                                    XmlDocument doc = new XmlDocument();
                                    doc.Load(xmlPath + "/MasterAirDetails_TP.xml");
                                    StringWriter sw = new StringWriter();
                                    XmlTextWriter xw = new XmlTextWriter(sw);
                                    doc.WriteTo(xw);
                                    flightBookingFinalRes = sw.ToString();
                                }
                                else
                                {
                                    flightBookingFinalRes = formatResponse.GetProviderFormatString(sup, accountNo, userHit, CabinCode);
                                }
                            }
                            // With no sup in the query, or with an empty sup value, the reply is
                            // the folder path rather than fare data.
                            if (string.IsNullOrEmpty(sup))
                            {
                                flightBookingFinalRes = xmlPath;
                            }
                        }
                        else
                        {
                            // The route list refused this route. The reply is a JSON fault string
                            // even when the XML format is chosen below.
                            flightBookingFinalRes = "{\"faultError\":\"Route not exists!!\"}";
                        }
                        // The format defaults to xml. Only json, in any letter case, switches to
                        // JSON; any other value keeps XML, and an empty format= value leaves the
                        // host's default unchanged.
                        string format = "xml";
                        if (searchStr.Contains("format"))
                        {
                            format = hashSearchDetails["format"].ToString();
                        }
                        if (!string.IsNullOrEmpty(format))
                        {
                            if (format.Equals("json", StringComparison.OrdinalIgnoreCase))
                            {
                                SetResponseFormat(System.ServiceModel.Web.WebMessageFormat.Json);
                            }
                            else
                            {
                                SetResponseFormat(System.ServiceModel.Web.WebMessageFormat.Xml);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the stack trace is logged. The method still returns
                    // flightBookingFinalRes, which is empty or partly built depending on where the
                    // failure happened.
                    exceptionHandler.WriteApplicationError(ex.StackTrace);
                }
            }
            return flightBookingFinalRes;
        }

        /// <summary>
        /// Sets the response format. Mono's OutgoingWebResponseContext has no Format: there the choice goes to the host as a message property.
        /// </summary>
        private void SetResponseFormat(System.ServiceModel.Web.WebMessageFormat format)
        {
            // The Format property is looked up by name at run time, so the same code runs whether
            // or not the property exists. The fallback stores the enum under the key
            // WebMessageFormat in the outgoing message properties. Both paths need a current WCF
            // operation context.
            System.Reflection.PropertyInfo formatProperty = typeof(System.ServiceModel.Web.OutgoingWebResponseContext).GetProperty("Format");
            if (formatProperty != null)
            {
                formatProperty.SetValue(System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse, format, null);
            }
            else
            {
                System.ServiceModel.OperationContext.Current.OutgoingMessageProperties["WebMessageFormat"] = format;
            }
        }

        /// <summary>
        /// Builds the per-request folder and, as side effects, sets the userHit and xmlPath fields.
        /// The timestamp joins day of year, hour, minute and millisecond without padding: day 45,
        /// hour 9, minute 5 and millisecond 12 give 459512, which is appended to the session ID. A
        /// session is required, and ArgumentException is thrown when accountNo would place the
        /// folder outside the xmlfiles root.
        /// </summary>
        private string createUserHitFolder(string accountNo)
        {
            userHit = "";
            //Creating Folder from Session ID.
            string timeStamp = DateTime.Now.DayOfYear.ToString() + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + DateTime.Now.Millisecond.ToString();
            userHit = HttpContext.Current.Session.SessionID + timeStamp;
            xmlPath = ConfigurationManager.AppSettings["path"].ToString() + "/xmlfiles/" + accountNo + "/" + userHit;
            // Both sides are resolved to absolute paths, so a dot-dot segment in accountNo is
            // collapsed before the prefix test; the comparison ignores case.
            if (!Path.GetFullPath(xmlPath).StartsWith(Path.GetFullPath(ConfigurationManager.AppSettings["path"].ToString() + "/xmlfiles/"), StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Account number is not a folder name: " + accountNo);
            }
            if (!(System.IO.Directory.Exists(ConfigurationManager.AppSettings["path"].ToString() + xmlPath)))
            {
                // CreateDirectory also creates the account folder when it is missing, and does
                // nothing if the folder already exists.
                System.IO.Directory.CreateDirectory(xmlPath);
            }

            return xmlPath;
        }
        /// <summary>
        /// Always returns true.
        /// </summary>
        protected bool ipCheck()
        {
            return true;
        }
        /// <summary>
        /// Reads the first file in the account's excelRouteList folder as a workbook through the
        /// OLE DB provider named in the connection string, and looks up the route in its first
        /// sheet, with a country-code fallback like the one in checkRouteListXml. Whatever the
        /// lookup picks, the last steps set apiTypeStr to 1P and return true, and errors are only
        /// logged.
        /// </summary>
        private bool checkRouteList()
        {
            int routeChk = 0;
            DataTable dt = new DataTable();
            try
            {
                string path = "";
                path = "~/excelRouteList/" + accountNo;
                // routeChk is always 0 here, so the connection is opened with HDR=No.
                string HDR = routeChk != 0 ? "Yes" : "No";
                DirectoryInfo dir = new DirectoryInfo(HttpContext.Current.Server.MapPath(path));
                if (dir.Exists)
                {
                    FileInfo[] infile = dir.GetFiles();
                    if (infile.Length > 0)
                    {
                        #region
                        OleDbConnection con = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + HttpContext.Current.Server.MapPath(path + "/" + infile[0].Name) + ";Extended Properties=\"Excel 12.0;HDR=" + HDR + ";IMEX=0\"");
                        con.Open();
                        // Takes the table name from the first row of the OLE DB schema listing. A
                        // name ending in _ is skipped, which leaves the table empty.
                        string firstSheet = con.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" }).Rows[0]["TABLE_NAME"].ToString();
                        if (!firstSheet.EndsWith("_"))
                        {
                            OleDbDataAdapter dadapter = new OleDbDataAdapter("SELECT  * FROM [" + firstSheet + "]", con);
                            dt.Locale = CultureInfo.CurrentCulture;
                            dadapter.Fill(dt);
                        }
                        con.Close();
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            var rList = from dt1 in dt.AsEnumerable() where dt1.Field<string>("Origin").ToUpper() == DepartCode.ToUpper() && dt1.Field<string>("Destination").ToUpper() == ArrivalCode.ToUpper() select dt1;
                            if (rList.Any())
                            {
                                try
                                {
                                    apiTypeStr = rList.FirstOrDefault().Field<string>("GDS").ToUpper();
                                }
                                catch
                                {
                                    apiTypeStr = "1P";
                                }
                            }
                            else
                            {
                                string CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
                                string CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);

                                var rListCountry = from dt1 in dt.AsEnumerable() where (dt1.Field<string>("Origin").ToUpper() == CountryCodeDep.ToUpper() || dt1.Field<string>("Origin").ToUpper() == DepartCode.ToUpper()) && (dt1.Field<string>("Destination").ToUpper() == CountryCodeArr.ToUpper() || dt1.Field<string>("Destination").ToUpper() == ArrivalCode.ToUpper()) select dt1;
                                if (rListCountry.Any())
                                {
                                    try
                                    {
                                        apiTypeStr = rList.FirstOrDefault().Field<string>("GDS").ToUpper();
                                    }
                                    catch
                                    {
                                        apiTypeStr = "1P";
                                    }
                                }
                            }


                        }
                        #endregion
                    }
                }
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
            }
            apiTypeStr = "1P";
            return true;
        }

        /// <summary>
        /// Decides whether the requested route may be searched, and which provider serves it, from
        /// ~/excelRouteList/{accountNo}/RouteList.xml. An exact Origin and Destination match wins;
        /// otherwise a record matches when each end equals either the airport code or the country
        /// code that MarkupHelper returns for it. The upper-cased GDS value of the first matching
        /// record becomes apiTypeStr, falling back to 1P when it cannot be read. An empty list, a
        /// missing file or any read error all allow the route.
        /// </summary>
        private bool checkRouteListXml()
        {
            bool isRouteExists = false;

            string path = "~/excelRouteList/" + accountNo + "/RouteList.xml";
            try
            {
                XDocument document = new XDocument();
                // The reader detects the encoding from a byte order mark. A missing file throws
                // and lands in the catch, which allows the route.
                using (StreamReader sr = new StreamReader(HttpContext.Current.Server.MapPath(path), true))
                {
                    document = XDocument.Load(sr);
                }
                // A document whose root is not Records, or a Records root with no children, counts
                // as having no restrictions.
                if (document.Element("Records") != null && document.Element("Records").HasElements)
                {

                    // Descendants finds Record elements at any depth, and ToUpper on both sides
                    // makes the match case-insensitive. A record lacking Origin or Destination
                    // throws during Any, which ends in the catch and allows the route.
                    var rList = from xItinerary in document.Descendants("Record") where xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper() && xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper() select xItinerary;
                    if (rList.Any())
                    {
                        isRouteExists = true;
                        try
                        {
                            // A matching record without a GDS element throws here, and apiTypeStr
                            // falls back to 1P.
                            apiTypeStr = rList.FirstOrDefault().Element("GDS").Value.ToUpper();
                        }
                        catch
                        {
                            apiTypeStr = "1P";
                        }
                    }
                    else
                    {
                        // Example: with no exact record, if GetCountryCode maps the departure to
                        // C, then a record with Origin C and Destination equal to the arrival code
                        // matches. So does a record with Origin equal to the departure code and
                        // Destination equal to the arrival country.
                        string CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
                        string CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);


                        var rListCountry = from xItinerary in document.Descendants("Record") where (xItinerary.Element("Origin").Value.ToUpper() == CountryCodeDep.ToUpper() || xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper()) && (xItinerary.Element("Destination").Value.ToUpper() == CountryCodeArr.ToUpper() || xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper()) select xItinerary;
                        if (rListCountry.Any())
                        {
                            isRouteExists = true;
                            try
                            {
                                // The null-conditional chain gives 1P when there is no record or
                                // the record has no GDS element, instead of throwing.
                                apiTypeStr = rListCountry.FirstOrDefault()?.Element("GDS")?.Value.ToUpper() ?? "1P";
                            }
                            catch
                            {
                                apiTypeStr = "1P";
                            }
                        }
                        else
                        {
                            // This is the only path that refuses a route: the list has records,
                            // but none match by code or by country.
                            isRouteExists = false;
                        }
                    }
                }
                else
                {
                    //if there are no route records in the list
                    isRouteExists = true;
                }
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
                // Any failure, including a null country code, is logged and treated as an allowed
                // route.
                isRouteExists = true;
            }
            return isRouteExists;
        }
        /// <summary>
        /// to add static xml flight block.
        /// </summary>
        private void ConcatXmlString()
        {
            // Runs only when the session holds the airine table. The table is read and stored back
            // under the same key unchanged.
            if (!Object.Equals(HttpContext.Current.Session["airine"], null))
            {
                Hashtable hashAirline = new Hashtable();
                hashAirline = HttpContext.Current.Session["airine"] as Hashtable;
                HttpContext.Current.Session["airine"] = hashAirline;
                string cabinChar = "";
                // Maps the cabin to a booking-class letter: BIZ to J, ECO to Y, FST to F and FLX
                // to P. Any other cabin passes an empty letter to GetAirlineResponse.
                if (CabinCode == "BIZ")
                {
                    cabinChar = "J";
                }
                else if (CabinCode == "ECO")
                {
                    cabinChar = "Y";
                }
                else if (CabinCode == "FST")
                {
                    cabinChar = "F";
                }
                else if (CabinCode == "FLX")
                {
                    cabinChar = "P";
                }

                StringBuilder flightResXML = new StringBuilder();
                
                // Starts from the current reply text. The airline elements are appended after it
                // as raw XML text, with no wrapping root.
                flightResXML.Append(flightBookingFinalRes);

                // This local ReturnDate hides the field and is recomputed as yyyy-MM-dd only for
                // round trips. DepartDate is passed in whatever format the provider branch left
                // it.
                string ReturnDate = "";
                if (journeyType == "R")
                {
                    DateTime retDate = DateTime.Parse(hashSearchDetails["retDate"].ToString());
                    ReturnDate = retDate.ToString("yyyy-MM-dd");
                }
                string airlineResponse = tp_MasterXmlFunction.GetAirlineResponse(DepartCode, ArrivalCode, DepartDate, ReturnDate, cabinChar, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), marketingMedia, journeyType, xmlPath, accountNo);
                if (!(String.IsNullOrEmpty(airlineResponse)))
                {
                    // Each child of the airline response root is appended. A response that is not
                    // well-formed XML throws with no catch in this method, so the failure reaches
                    // the handler in GetSearchAirFareResponse and the merge steps below are
                    // skipped.
                    foreach (XElement element in XDocument.Parse(airlineResponse).Root.Elements())
                    {
                        flightResXML.Append(element);
                    }
                    flightBookingFinalRes = flightResXML.ToString();
                }

                // When no 1P master file exists, a PaxInfo.xml with the passenger counts is
                // written instead. Zero counts for children or infants are written as empty
                // elements: 2 adults and 0 children give AdtCount 2 and an empty ChdCount.
                if (System.IO.File.Exists(xmlPath + "/MasterAirDetails_TP.xml") == false)
                {
                    XmlTextWriter xw1 = new XmlTextWriter(xmlPath + "/PaxInfo.xml", null);
                    xw1.Formatting = Formatting.Indented;
                    xw1.WriteStartDocument();
                    xw1.WriteStartElement("PaxInfo");
                    xw1.WriteStartElement("AdtCount");
                    xw1.WriteString(hashSearchDetails["adults"].ToString());
                    xw1.WriteEndElement();
                    xw1.WriteStartElement("ChdCount");
                    xw1.WriteString(ChdCount == "0" ? "" : ChdCount);
                    xw1.WriteEndElement();
                    xw1.WriteStartElement("InfCount");
                    xw1.WriteString(Infcount == "0" ? "" : Infcount);
                    xw1.WriteEndElement();
                    xw1.WriteEndElement();
                    xw1.WriteEndDocument();
                    xw1.Close();
                }
            }
            // creating a special fare card
            try
            {
                // Special fares are added only for one-way searches. A failure in this block is
                // logged, and the reply keeps what it already had.
                if (journeyType == "O")
                {
                    GetSpecialJourneyFare obj = new GetSpecialJourneyFare();
                    string specialFareStr = obj.GetSpecialJourneyFareDetail(DepartCode, ArrivalCode, DepartDate, CabinCode, AdtCount, ChdCount, Infcount, marketingMedia, journeyType, xmlPath, accountNo, userHit,null);
                    if (!(String.IsNullOrEmpty(specialFareStr)))
                    {
                        StringBuilder specialResXML = new StringBuilder();
                        specialResXML.Append(flightBookingFinalRes);
                        // The fare text may hold several sibling elements, so it is wrapped in a
                        // FlightResult root before parsing, and each child is appended back as
                        // text.
                        foreach (XElement specialFareDeal in XDocument.Parse("<FlightResult>" + specialFareStr + "</FlightResult>").Root.Elements())
                        {
                            specialResXML.Append(specialFareDeal);
                        }
                        flightBookingFinalRes = specialResXML.ToString();
                    }
                }

            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
            }
            string MasterXml = "";
            // Provider files are merged in this order: TP, DB_OFF, SB, TPZ. FirstChild.NextSibling
            // assumes each file starts with an XML declaration followed by the root, and InnerXml
            // takes only the root's children.
            if (System.IO.File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
            {
                XmlDocument xdocResTp = new XmlDocument();
                xdocResTp.Load(xmlPath + "/MasterAirDetails_TP.xml");
                MasterXml = xdocResTp.FirstChild.NextSibling.InnerXml;
            }
            if (System.IO.File.Exists(xmlPath + "/MasterAirDetails_DB_OFF.xml"))
            {
                XmlDocument xdocResTp = new XmlDocument();
                xdocResTp.Load(xmlPath + ("/MasterAirDetails_DB_OFF.xml"));
                MasterXml += xdocResTp.FirstChild.NextSibling.InnerXml;
            }
            if (System.IO.File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
            {
                // The TP file is deleted after it is read because it is rewritten below with the
                // merged content.
                System.IO.File.Delete(xmlPath + "/MasterAirDetails_TP.xml");
            }
            if (System.IO.File.Exists(xmlPath + "/MasterAirDetails_SB.xml"))
            {
                XmlDocument xdocResSb = new XmlDocument();
                xdocResSb.Load(xmlPath + ("/MasterAirDetails_SB.xml"));
                MasterXml += xdocResSb.FirstChild.NextSibling.InnerXml;
            }
            if (System.IO.File.Exists(xmlPath + "/MasterAirDetails_TPZ.xml"))
            {
                XmlDocument xdocResTpZ = new XmlDocument();
                xdocResTpZ.Load(xmlPath + ("/MasterAirDetails_TPZ.xml"));
                MasterXml += xdocResTpZ.FirstChild.NextSibling.InnerXml;
            }
            XmlDocument xdocTpUpdate = new XmlDocument();
            // Wrapping the content in MasterAirDetails gives a single root; when no provider file
            // existed the result is an empty MasterAirDetails element. The same document is saved
            // under both names, and the OpenApi reply reads the _TP copy.
            xdocTpUpdate.LoadXml("<MasterAirDetails>" + MasterXml + "</MasterAirDetails>");
            xdocTpUpdate.Save(xmlPath + "/MasterAirDetails_TP.xml");
            xdocTpUpdate.Save(xmlPath + "/MasterAirDetails.xml");
        }

        /// <summary>
        /// Appends every ItineraryDetails child of the MasterDetails root in
        /// MasterAirDetails_TP_OFF.xml to the root of MasterAirDetails_TP.xml and saves the result.
        /// When either file is missing it clears flightBookingRes2, and it also clears
        /// flightBookingRes when the TP file itself is absent. An off file whose root is not
        /// MasterDetails makes SelectSingleNode return null; the resulting exception is logged with
        /// its message.
        /// </summary>
        private void MergeTpMasterXml(string xmlPath)
        {
            try
            {
                string xmlPath1 = xmlPath + "/MasterAirDetails_TP.xml";
                string xmlPath2 = xmlPath + "/MasterAirDetails_TP_OFF.xml";
                if (File.Exists(xmlPath1) && File.Exists(xmlPath2))
                {
                    XmlDocument doc1 = new XmlDocument();
                    doc1.Load(xmlPath1);

                    XmlDocument doc2 = new XmlDocument();
                    doc2.Load(xmlPath2);

                    // The absolute XPath selects only ItineraryDetails elements that are direct
                    // children of the root, not deeper ones.
                    foreach (XmlNode xn in doc2.SelectSingleNode("/MasterDetails").SelectNodes("/MasterDetails/ItineraryDetails"))
                    {
                        // ImportNode with a deep copy is needed because a node owned by one
                        // XmlDocument cannot be appended to another.
                        doc1.DocumentElement.AppendChild(doc1.ImportNode(xn, true));
                    }
                    doc1.Save(xmlPath1);
                }
                else
                {
                    if (!File.Exists(xmlPath1))
                    {
                        flightBookingRes = null;

                    }
                    flightBookingRes2 = null;

                }

            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.Message + "==================" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Inserts the userhit and search param to send the click report to Markup tool
        /// </summary>

        public void userhitinsert(string searchStr, string userHit)
        {
            // Records the search as a click. It parses the query again and fills an ExternalClick
            // with route, dates, passenger counts, class, journey type, account, client IP and
            // userHit, then inserts it with mode I. When isCacheFare is exactly true and
            // CacheGDS_InsertSelect returns a cached earlier search, that row's userHit folder is
            // copied into the new one. Every failure is swallowed, so the search goes on without a
            // click record.
            try
            {
                zenvoTo.meta_ExternalClick.ExternalClick ExternalClick = new zenvoTo.meta_ExternalClick.ExternalClick();
                zenvoTo.meta_ExternalClick.ExternalClickHelper ExternalClickHelper = new zenvoTo.meta_ExternalClick.ExternalClickHelper();
                if (searchStr.Contains("&amp;"))
                {
                    string replaceStr = "&amp;";
                    searchStr = searchStr.Replace(replaceStr, "&");
                }
                string[] strarr = searchStr.Split('&');
                if (strarr.Length > 0)
                {
                    for (int i = 0; i < strarr.Length; i++)
                    {
                        string[] str = strarr[i].Split('=');
                        hashExternalDetails.Add(str[0], str[1]);
                    }
                    ExternalClick.Origin = hashExternalDetails["origin"].ToString();
                    ExternalClick.Destination = hashExternalDetails["destination"].ToString();
                    ExternalClick.DepartDate = DateTime.Parse(hashExternalDetails["depDate"].ToString());
                    // int.Parse throws on a count that is not a number, which ends the insert
                    // silently.
                    ExternalClick.Adt = int.Parse(hashExternalDetails["adults"].ToString());
                    if (searchStr.Contains("children"))
                    {
                        ExternalClick.Chd = int.Parse(hashExternalDetails["children"].ToString());
                    }
                    else
                    {
                        ExternalClick.Chd = 0;
                    }
                    if (searchStr.Contains("Infants"))
                    {
                        ExternalClick.Inf = int.Parse(hashExternalDetails["Infants"].ToString());
                    }
                    else
                    {
                        ExternalClick.Inf = 0;
                    }

                    ExternalClick.Class = hashExternalDetails["Class"].ToString().ToUpper();

                    if (searchStr.Contains("retDate"))
                    {
                        ExternalClick.ReturnDate = DateTime.Parse(hashExternalDetails["retDate"].ToString());
                        ExternalClick.jType = "R";
                    }
                    else
                    {
                        ExternalClick.jType = "O";
                    }
                    // accountNo comes from the field, so GetSearchAirFareResponse must have set it
                    // before this call.
                    ExternalClick.websiteId = accountNo;
                    ExternalClick.User_IPadress = GetIP();
                    ExternalClick.userhit = userHit;
                    ExternalClick.mode = 'I';

                    ExternalClickHelper.ExternalClick_InsertDeleteSelect(ExternalClick);
                    // The comparison is case-sensitive, so True or TRUE does not turn caching on.
                    // A missing key makes ToString throw into the empty catch.
                    if (ConfigurationManager.AppSettings["isCacheFare"].ToString() == "true")
                    {
                        DataTable dtCache = ExternalClickHelper.CacheGDS_InsertSelect(ExternalClick);
                        if (!Object.Equals(dtCache, null))
                        {
                            if (dtCache.Rows.Count > 0)
                            {
                                // Only the first cached row is used.
                                CommonFunction.CopyXmlToNewUserHit(dtCache.Rows[0]["userHit"].ToString(), ExternalClick.websiteId, userHit);
                            }

                        }
                    }

                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns the request's UserHostAddress, or an empty string if reading it throws.
        /// </summary>
        private string GetIP()
        {
            string clientIPAddress = "";
            try
            {
                clientIPAddress = HttpContext.Current.Request.UserHostAddress;
            }
            catch (Exception ex)
            {
                clientIPAddress = "";
            }
            return clientIPAddress;
        }

        /// <summary>
        /// Queries the permitted-country table for the destination using the wgAccountNo setting;
        /// the local variable hides the accountNo field. isTrue starts as true and is only ever set
        /// to true, so the result is true whatever the query returns.
        /// </summary>
        protected bool countryCheck(string destinationCity)
        {
            bool isTrue = true;
            string accountNo = ConfigurationManager.AppSettings["wgAccountNo"].ToString();
            DataTable dt = MarkupHelper.getPermittedCountry(destinationCity, accountNo);
            if (dt != null)
            {
                if (dt.Rows.Count > 0)
                {
                    isTrue = true;
                }
            }

            return isTrue;
        }


        /// <summary>
        /// Writes ~/SiteConfig/{accountNo}/siteConfig.xml from the site details returned for the
        /// account, but only when the file does not exist yet, so this method never refreshes a
        /// file already written. Site-wide values come from the first row, and each row adds a GDS
        /// block when the APIStatus column is present. Errors go to WriteAPIError.
        /// </summary>
        protected void WriteSiteConfigXml()
        {
            try
            {
                string path = "~/SiteConfig/" + accountNo;
                if (!System.IO.File.Exists(HttpContext.Current.Server.MapPath(path + "/siteConfig.xml")))
                {
                    if (!Directory.Exists(HttpContext.Current.Server.MapPath(path)))
                    {
                        // The account folder must exist before the writer opens a file in it.
                        Directory.CreateDirectory(HttpContext.Current.Server.MapPath(path));
                    }
                    if (System.IO.File.Exists(HttpContext.Current.Server.MapPath(path + "/siteConfig.xml")))
                    {
                        System.IO.File.Delete(HttpContext.Current.Server.MapPath(path + "/siteConfig.xml"));
                    }
                    DataTable sitedt = new DataTable();
                    markup.Sa_AccountNo = accountNo;
                    sitedt = MarkupHelper.GetSiteDetails(markup);
                    if (!Object.Equals(sitedt, null))
                    {
                        if (sitedt.Rows.Count > 0)
                        {

                            XmlTextWriter xw1 = new XmlTextWriter(HttpContext.Current.Server.MapPath(path + "/siteConfig.xml"), null);
                            xw1.Formatting = Formatting.Indented;
                            xw1.WriteStartDocument();
                            xw1.WriteStartElement("websiteConfig");
                            xw1.WriteStartElement("SiteId");
                            xw1.WriteString(sitedt.Rows[0]["SiteId"].ToString());
                            xw1.WriteEndElement();
                            xw1.WriteStartElement("SiteUrl");
                            xw1.WriteString("http://" + sitedt.Rows[0]["SiteUrl"].ToString() + "/");
                            xw1.WriteEndElement();
                            xw1.WriteStartElement("CompanyName");
                            xw1.WriteString(sitedt.Rows[0]["CompanyName"].ToString());
                            xw1.WriteEndElement();
                            xw1.WriteStartElement("SeAppDomain");
                            xw1.WriteString(sitedt.Rows[0]["SeAppDomain"].ToString() + "/");
                            xw1.WriteEndElement();
                            xw1.WriteStartElement("Admin_EmailId");
                            xw1.WriteString(sitedt.Rows[0]["Admin_EmailId"].ToString());
                            xw1.WriteEndElement();
                            xw1.WriteStartElement("ContactNo");
                            xw1.WriteString(sitedt.Rows[0]["ContactNo"].ToString());
                            xw1.WriteEndElement();
                            xw1.WriteStartElement("SaAccountNo");
                            xw1.WriteString(sitedt.Rows[0]["SaAccountNo"].ToString());
                            xw1.WriteEndElement();
                            if (sitedt.Columns.Contains("APIStatus"))
                            {
                                // One GDS element is written per row: two API rows give two GDS
                                // blocks, and each row's APIName is also added to apiArrayList.
                                for (int i = 0; i < sitedt.Rows.Count; i++)
                                {
                                    xw1.WriteStartElement("GDS");
                                    xw1.WriteStartElement("status");
                                    xw1.WriteString(sitedt.Rows[i]["APIStatus"].ToString());
                                    xw1.WriteEndElement();

                                    string apiType = sitedt.Rows[i]["APIType"].ToString();

                                    apiArrayList.Add(sitedt.Rows[i]["APIName"].ToString());
                                    xw1.WriteStartElement("Type");
                                    xw1.WriteString(sitedt.Rows[i]["APIType"].ToString());
                                    xw1.WriteEndElement();
                                    xw1.WriteStartElement("API");
                                    xw1.WriteString(sitedt.Rows[i]["APIName"].ToString());
                                    xw1.WriteEndElement();

                                    // For payment rows, XML comments label which gateway setting
                                    // the following userId, partnerId and password elements hold.
                                    if (apiType == "payment")
                                    {
                                        xw1.WriteComment("shaInPassPhrase");
                                    }
                                    xw1.WriteStartElement("userId");
                                    xw1.WriteString(sitedt.Rows[i]["APIUserID"].ToString());
                                    xw1.WriteEndElement();
                                    xw1.WriteComment("target branch");
                                    xw1.WriteStartElement("pcc");
                                    xw1.WriteString(sitedt.Rows[i]["OriginalIpcc"].ToString());
                                    xw1.WriteEndElement();
                                    if (apiType == "payment")
                                    {
                                        xw1.WriteComment("PSPID");
                                    }
                                    xw1.WriteStartElement("partnerId");
                                    xw1.WriteString(sitedt.Rows[i]["APIUserName"].ToString());
                                    xw1.WriteEndElement();
                                    if (apiType == "payment")
                                    {
                                        xw1.WriteComment("shaOutPassPhrase");
                                    }
                                    xw1.WriteStartElement("password");
                                    xw1.WriteString(sitedt.Rows[i]["APIPass"].ToString());
                                    xw1.WriteEndElement();
                                    xw1.WriteStartElement("URl");
                                    xw1.WriteString(sitedt.Rows[i]["APIUrl"].ToString());
                                    xw1.WriteEndElement();
                                    string testMode = "";
                                    // TestMode is false only when APIStatus is exactly Live. Any
                                    // other status, including Live in a different letter case,
                                    // gives true.
                                    if (sitedt.Rows[i]["APIStatus"].ToString() == "Live")
                                    {
                                        testMode = "false";
                                    }
                                    else
                                    {
                                        testMode = "true";
                                    }
                                    xw1.WriteStartElement("TestMode");
                                    xw1.WriteString(testMode);
                                    xw1.WriteEndElement();
                                    xw1.WriteStartElement("APICode");
                                    xw1.WriteString(sitedt.Rows[i]["APICode"].ToString());
                                    xw1.WriteEndElement();
                                    xw1.WriteEndElement();
                                }
                            }
                            xw1.WriteStartElement("sePaymentHandlerGateway");
                            xw1.WriteString(sitedt.Rows[0]["sePaymentHandlerGateway"].ToString() + "/");
                            xw1.WriteEndElement();
                            // PaymentGateway is always written as an empty element.
                            xw1.WriteStartElement("PaymentGateway");

                            xw1.WriteEndElement();
                            xw1.WriteStartElement("gdsUrl");
                            xw1.WriteString(sitedt.Rows[0]["gdsUrl"].ToString().Trim());
                            xw1.WriteEndElement();
                            xw1.WriteStartElement("termUrl");
                            xw1.WriteString(sitedt.Rows[0]["termUrl"].ToString());
                            xw1.WriteEndElement();
                            xw1.WriteStartElement("currencyCode");
                            // currencyCode and currencySymbol elements are always written, and
                            // they are left empty when the column is missing from the result.
                            if (sitedt.Columns.Contains("currencyCode"))
                            {
                                xw1.WriteString(sitedt.Rows[0]["currencyCode"].ToString().Trim());

                            }
                            xw1.WriteEndElement();
                            xw1.WriteStartElement("currencySymbol");
                            if (sitedt.Columns.Contains("currencySymbol"))
                            {
                                xw1.WriteString(sitedt.Rows[0]["currencySymbol"].ToString());
                            }
                            xw1.WriteEndElement();
                            // Closes the websiteConfig root; Close then flushes and releases the
                            // file.
                            xw1.WriteEndElement();
                            xw1.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteAPIError(ex.StackTrace);
            }
        }
    }
}
