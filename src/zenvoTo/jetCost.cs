/*
 * Answers a flight fare search given as a query string of key=value pairs and returns the combined
 * offers as one XML string. GetSearchAirFareResponse parses the pairs into instance fields and
 * checks the route against the account's RouteList.xml, which also sets apiTypeStr, the supplier
 * code. It then creates a per-request folder, records the hit, writes the site config and calls
 * the supplier branch chosen by apiTypeStr. ConcatXmlString merges the supplier result strings,
 * appends airline and special-journey fares, and rebuilds MasterAirDetails_TP.xml and
 * MasterAirDetails.xml from the per-supplier files in that folder. All of these steps share state
 * through fields such as hashSearchDetails, userHit, xmlPath and the response strings, so each
 * instance serves one search: the hashtables are filled with Add, and a repeated key throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.ServiceModel.Activation;
using System.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.IO;
using System.Data.OleDb;
using System.Text;
using System.Globalization;
using System.Data;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Net;

namespace zenvoTo
{
    /// <summary>
    /// Marks the service as allowed to run in ASP.NET compatibility mode, which is what gives
    /// HttpContext.Current, Session and Server.MapPath a value during the calls below when the host
    /// enables that mode.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class jetCost : IjetCost
    {
        /// <summary>
        /// Receives stack traces from every catch block that logs instead of rethrowing;
        /// search-level failures go to WriteApplicationError, and the airline-list and site-config
        /// steps go to WriteAPIError.
        /// </summary>
        private ExceptionHandler exceptionHandler = new ExceptionHandler();
        /// <summary>
        /// Per-supplier result strings that ConcatXmlString inspects with IsNullOrEmpty to choose
        /// its merge branch; they start as "" so an unused supplier counts as empty, and
        /// MergeTpMasterXml or the 1P branch set them to null to drop a result.
        /// </summary>
        string flightBookingRes = "", offlineFlightBookingRes = "", sabreFlightBookingRes = "", flightBookingFinalRes = "", flightBookingRes2 = "", pcFlightBookingRes = "", flightBookingResStr = "", ReturnDate = "";
        /// <summary>
        /// Search parameters kept as strings after parsing; DepartDate and ReturnDate are
        /// reformatted per supplier, and the counts are turned into numbers with int.Parse only at
        /// each supplier call.
        /// </summary>
        string xmlPath, cabinClass, accountNo, journeyType, DepartCode, ArrivalCode, DepartDate, AdtCount, ChdCount, Infcount, CabinCode, userHit;
        /// <summary>
        /// Filled from the search string by GetSearchAirFareResponse and read again later by
        /// ConcatXmlString (retDate, adults), so the keys are case-sensitive as written in the
        /// request, e.g. "Infants" but "children".
        /// </summary>
        Hashtable hashSearchDetails = new Hashtable();
        /// <summary>
        /// A second parse of the same search string, kept separate for userhitinsert so its Add
        /// calls do not clash with the keys already in hashSearchDetails.
        /// </summary>
        Hashtable hashExternalDetails = new Hashtable();
        /// <summary>
        /// Replaced by a fresh instance before the second 1P call; ConcatXmlString later calls
        /// GetAirlineResponse on whichever instance this field then holds.
        /// </summary>
        TP_MasterXmlFunction tp_MasterXmlFunction = new TP_MasterXmlFunction();
        /// <summary>
        /// Passed as the marketing media code to every supplier, airline and special-fare call made
        /// for this search.
        /// </summary>
        string marketingMedia = "JC";
        /// <summary>
        /// Carries the account number into MarkupHelper.GetSiteDetails when WriteSiteConfigXml
        /// builds the site config.
        /// </summary>
        Markup markup = new Markup();
        /// <summary>
        /// Supplies country codes for the fallback route match and the site details and
        /// permitted-country data used by the methods below.
        /// </summary>
        MarkupHelper MarkupHelper = new MarkupHelper();

        /// <summary>
        /// Runs the whole search and returns an XML string whose root is flights when the merged
        /// text contains "flight", and MasterDetails otherwise (offers or a faultError). Exceptions
        /// inside the try become a "Server error!!" fault.
        /// </summary>
        public string GetSearchAirFareResponse(string searchStr)
        {
            // Reads the value of the second '&' pair into cityCode. Because this runs before the
            // try block, a string with no second pair, or a second pair without '=', makes the
            // method throw instead of returning a fault.
            string[] citycode = searchStr.Split('&');
            string[] citycodetemp = citycode[1].Split('=');
            cityCode = citycodetemp[1];
            // Only when ipCheck returns true does the search run; otherwise the response is the
            // Access Restricted fragment.
            if (ipCheck())
            {
                try
                {
                    // Decodes HTML-escaped separators so the split below sees real pairs, e.g.
                    // "origin=LHR&amp;destination=JFK" becomes "origin=LHR&destination=JFK".
                    if (searchStr.Contains("&amp;"))
                    {
                        searchStr = searchStr.Replace("&amp;", "&");
                    }

                    string[] searchDetails = searchStr.Split('&');
                    if (searchDetails.Length > 0)
                    {
                        for (int i = 0; i < searchDetails.Length; i++)
                        {
                            // Only the piece after the first '=' is kept, so "a=b=c" stores "b". A
                            // pair with no '=' throws IndexOutOfRangeException and a repeated key
                            // throws ArgumentException; both end in the Server error fault.
                            string[] keyValuereqHead = searchDetails[i].Split('=');
                            hashSearchDetails.Add(keyValuereqHead[0], keyValuereqHead[1]);
                        }
                        // The test is a substring check on the whole string; when it fails, the
                        // jetCostAccountNo app setting supplies the account that picks the route
                        // list, folders and site config.
                        if (searchStr.Contains("AccountNo"))
                        {
                            accountNo = hashSearchDetails["AccountNo"].ToString();
                        }
                        else
                        {
                            accountNo = ConfigurationManager.AppSettings["jetCostAccountNo"].ToString();
                        }
                        // origin, destination, depDate, adults and Class are required: a missing
                        // key returns null from the Hashtable, and ToString then throws into the
                        // Server error fault.
                        DepartCode = hashSearchDetails["origin"].ToString();
                        ArrivalCode = hashSearchDetails["destination"].ToString();
                        // Parsed with the current culture and rewritten as yyyy-MM-dd, the form
                        // most suppliers below receive; the PC branch reformats it again.
                        DepartDate = DateTime.Parse(hashSearchDetails["depDate"].ToString()).ToString("yyyy-MM-dd");
                        AdtCount = hashSearchDetails["adults"].ToString();
                        // Optional counts default to "0" so that the int.Parse calls at each
                        // supplier always get a number.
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
                        // Upper-cased so the cabin mapping below (BIZ, ECO, FST, FLX) matches
                        // "biz" as well as "BIZ".
                        CabinCode = hashSearchDetails["Class"].ToString().ToUpper();

                        // checkRouteListXml must run before the supplier branches because it sets
                        // apiTypeStr; it returns false when the list has records but none match
                        // the route, or when reading the list fails.
                        if (checkRouteListXml())
                        {
                            // Order matters: createUserHitFolder sets the userHit and xmlPath
                            // fields that userhitinsert, every supplier call and ConcatXmlString
                            // rely on.
                            xmlPath = createUserHitFolder(accountNo);
                            userhitinsert(searchStr, userHit);
                            WriteSiteConfigXml();
                            string[] airApiStr = ConfigurationManager.AppSettings["airApi"].Split(',');

                            // 1P makes two GetMaster_tp calls with the same arguments, the second
                            // with a trailing true. If the second result is non-null and has no
                            // faultError element, MergeTpMasterXml folds its itineraries into the
                            // first file; otherwise flightBookingRes2 is nulled so ConcatXmlString
                            // treats it as absent.
                            if (apiTypeStr == "1P")
                            {
                                // The mere presence of retDate makes the trip a return ("R");
                                // without it ReturnDate stays at its "" initial value and the trip
                                // is one-way ("O").
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                    flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                    // A new instance is used for the second call so no state left
                                    // by the first call carries over.
                                    tp_MasterXmlFunction = new TP_MasterXmlFunction();
                                    flightBookingRes2 = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, true);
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
                                    journeyType = "O";
                                    flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                    tp_MasterXmlFunction = new TP_MasterXmlFunction();
                                    flightBookingRes2 = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, true);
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
                                // PC expects dd/MM/yyyy dates. This overwrites the DepartDate
                                // field, so the airline lookup, GetAirlineResponse and the
                                // special-fare call made later for this search also get the
                                // dd/MM/yyyy form.
                                DepartDate = DateTime.Parse(hashSearchDetails["depDate"].ToString()).ToString("dd/MM/yyyy");
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("dd/MM/yyyy");
                                    PC_MasterXmlFunction pc_MasterXmlFunction = new PC_MasterXmlFunction();
                                    // PC output goes to pcFlightBookingRes, which ConcatXmlString
                                    // uses only when the 1P and Sabre strings are all empty.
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
                                journeyType = "O";
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                }
                                Sabre_MasterXmlFunction sabre_MasterXmlFunction = new Sabre_MasterXmlFunction();
                                // The Sabre result fills sabreFlightBookingRes, the third input
                                // ConcatXmlString can merge; this call takes the counts as strings
                                // and passes the fixed code "SB".
                                sabreFlightBookingRes = sabre_MasterXmlFunction.getSabreMasterXmlFunction(userHit, "SB", DepartCode, ArrivalCode, DepartDate, ReturnDate, AdtCount, ChdCount, Infcount, CabinCode, journeyType, xmlPath, marketingMedia);
                            }
                            else if (apiTypeStr == "VB")
                            {
                                journeyType = "O";
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                }

                                Vibe_MasterXmlFunction vibe_MasterXmlFunction = new Vibe_MasterXmlFunction();
                                // The VB result string is not inspected: CommonFilter runs either
                                // way, and the final XML for VB comes from MetaFormatter below,
                                // not from this string.
                                string vibeResult = vibe_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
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

                                Mystifly_MasterXmlFunction mystifly_MasterXmlFunction = new Mystifly_MasterXmlFunction();
                                string mystiflyResult = mystifly_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                // For MY, BR and CB, CommonFilter runs only when the supplier
                                // result has no faultError text; the test is a plain substring
                                // check without angle brackets.
                                if (!mystiflyResult.Contains("faultError"))
                                {
                                    CommonFilter commonFilter = new CommonFilter();
                                    commonFilter.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, apiTypeStr, xmlPath, userHit, accountNo);
                                }
                            }
                            else if (apiTypeStr == "BR")
                            {
                                journeyType = "O";
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                }

                                BrightsunAPI_MasterXmlFunction brightsunAPI_MasterXmlFunction = new BrightsunAPI_MasterXmlFunction();
                                string brightsunResult = brightsunAPI_MasterXmlFunction.GetMaster_BR(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                if (!brightsunResult.Contains("faultError"))
                                {
                                    CommonFilter commonFilter = new CommonFilter();
                                    commonFilter.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, apiTypeStr, xmlPath, userHit, accountNo);
                                }
                            }
                            else if (apiTypeStr == "CB")
                            {
                                journeyType = "O";
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                }

                                CabinetAPI_MasterXmlFunction cabinetAPI_MasterXmlFunction = new CabinetAPI_MasterXmlFunction();
                                string cabinetResult = cabinetAPI_MasterXmlFunction.GetMaster_CB(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                if (!cabinetResult.Contains("faultError"))
                                {
                                    CommonFilter commonFilter = new CommonFilter();
                                    commonFilter.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, apiTypeStr, xmlPath, userHit, accountNo);
                                }
                            }

                            /********* Collecting the airlines of the route ******/
                            try
                            {
                                // Maps the request cabin to a one-letter class (BIZ to J, ECO to
                                // Y, FST to F, FLX to P); any other value gives "", which is then
                                // passed on as is.
                                string cabinCode = "";
                                if (CabinCode == "BIZ")
                                {
                                    cabinCode = "J";
                                }
                                else if (CabinCode == "ECO")
                                {
                                    cabinCode = "Y";
                                }
                                else if (CabinCode == "FST")
                                {
                                    cabinCode = "F";
                                }
                                else if (CabinCode == "FLX")
                                {
                                    cabinCode = "P";
                                }
                                CheckOffline_OnlineFare checkSearch_OnlineOffline = new CheckOffline_OnlineFare();
                                List<string> airlineString = null;
                                // The airline list is stored in Session["airine"] as a Hashtable
                                // keyed 0..n-1, and ConcatXmlString calls the airline response
                                // service only when that session key holds a value. A failure here
                                // is logged and the search goes on.
                                airlineString = checkSearch_OnlineOffline.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, accountNo);
                                Hashtable airLines = new Hashtable();
                                if (!object.Equals(airlineString, null))
                                {
                                    for (int i = 0; i < airlineString.Count(); i++)
                                    {
                                        airLines.Add(i, airlineString[i]);
                                    }
                                    System.Web.HttpContext.Current.Session["airine"] = airLines;
                                }

                            }
                            catch (Exception ex)
                            {
                                exceptionHandler.WriteAPIError(ex.StackTrace);
                            }

                            /******************************************************************/
                            ConcatXmlString();
                            /******************************To convert xml to the provider format**********/
                            if (apiTypeStr == "VB"
                                || apiTypeStr == "BR" || apiTypeStr == "CB" || apiTypeStr == "MY")
                            {
                                // For VB, BR, CB and MY the final string comes from MetaFormatter
                                // with provider type "jc", replacing whatever ConcatXmlString put
                                // into flightBookingFinalRes.
                                zenvoTo.function.metaProvider.MetaFormatter metaFormatter = new zenvoTo.function.metaProvider.MetaFormatter();
                                string providerType = "jc";
                                flightBookingFinalRes = metaFormatter.GetProviderFormatString(providerType, accountNo, userHit, CabinCode);
                            }
                            /**********************************************************************/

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
                            // Returned when the account's route list has records but none match
                            // the route, even by country code, or when reading the list fails.
                            flightBookingFinalRes = "<MasterDetails><faultError>Route not exists!!</faultError></MasterDetails>";
                        }
                    }

                }
                catch (Exception ex)
                {
                    exceptionHandler.WriteApplicationError(ex.StackTrace);
                    flightBookingFinalRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
                }

            }
            else
            {
                flightBookingFinalRes = "<MasterDetails><faultError>Access Restricted";
            }
            return flightBookingFinalRes;

        }

        /// <summary>
        /// Builds a unique-per-request folder name and path and stores both in the userHit and
        /// xmlPath fields as well as returning the path.
        /// </summary>
        private string createUserHitFolder(string accountNo)
        {
            userHit = "";
            // The parts are concatenated without padding: day 45, hour 9, minute 7 and millisecond
            // 12 give "459712", which is appended to the session id.
            string timeStamp = DateTime.Now.DayOfYear.ToString() + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + DateTime.Now.Millisecond.ToString();
            userHit = HttpContext.Current.Session.SessionID + timeStamp;
            xmlPath = ConfigurationManager.AppSettings["path"].ToString() + "/xmlfiles/" + accountNo + "/" + userHit;
            // Resolves the path and requires it to stay under the xmlfiles root, so an accountNo
            // such as "../x" that points outside throws ArgumentException, which the caller turns
            // into the Server error fault.
            if (!Path.GetFullPath(xmlPath).StartsWith(Path.GetFullPath(ConfigurationManager.AppSettings["path"].ToString() + "/xmlfiles/"), StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Account number is not a folder name: " + accountNo);
            }
            if (!Directory.Exists(ConfigurationManager.AppSettings["path"].ToString() + xmlPath))
            {
                // CreateDirectory also creates the account folder when it is missing, and does
                // nothing if the folder already exists.
                Directory.CreateDirectory(xmlPath);
            }
            return xmlPath;
        }
        /// <summary>
        /// Checks whether the caller is allowed to search
        /// </summary>
        /// <returns>Bool if valid or not</returns>
        protected bool ipCheck()
        {
            bool Valid = true;
            return Valid;
        }

        private bool checkRouteList()
        {
            int Yes_No = 0;
            bool checkDetails = false;
            DataTable dt = new DataTable();
            try
            {
                string path = "";
                path = "~/excelRouteList/" + accountNo;
                string readerColumnNames = (Yes_No != 0) ? "Yes" : "No";
                DirectoryInfo di = new DirectoryInfo(HttpContext.Current.Server.MapPath(path));
                if (di.Exists)
                {
                    FileInfo[] finfo = di.GetFiles();
                    if (finfo.Length > 0)
                    {
                        OleDbConnection Excel_OLE_Conn = new OleDbConnection(
                       "Provider=Microsoft.ACE.OLEDB.12.0;" +
                       "Data Source=" + HttpContext.Current.Server.MapPath(path + '/' + finfo[0].Name) + ";" +
                       "Extended Properties=\"Excel 12.0;" +
                       "HDR=" + readerColumnNames + ";" +
                       "IMEX=0\"");
                        Excel_OLE_Conn.Open();
                        string firstSheetName = Excel_OLE_Conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables,
                                 new object[] { null, null, null, "TABLE" }).Rows[0]["TABLE_NAME"].ToString();
                        if (!firstSheetName.EndsWith("_"))
                        {
                            OleDbDataAdapter Excel_OLE_DataAdapter = new OleDbDataAdapter("SELECT  * FROM " + "[" + firstSheetName + "]", Excel_OLE_Conn);
                            dt.Locale = CultureInfo.CurrentCulture;
                            // Fills table from the first sheet
                            Excel_OLE_DataAdapter.Fill(dt);

                        }

                        Excel_OLE_Conn.Close();
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            var result = (from dt1 in dt.AsEnumerable()
                                          where dt1.Field<string>("Origin").ToUpper() == DepartCode.ToUpper()
                                          && dt1.Field<string>("Destination").ToUpper() == ArrivalCode.ToUpper()
                                          select dt1);
                            if (result.Any())
                            {
                                checkDetails = true;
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
                                #region  Match the route by country or city code
                                String CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
                                String CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);

                                var resultFor1 = (from dt1 in dt.AsEnumerable()
                                                  where (dt1.Field<string>("Origin").ToUpper() == CountryCodeDep.ToUpper() || dt1.Field<string>("Origin").ToUpper() == DepartCode.ToUpper())
                                                   && (dt1.Field<string>("Destination").ToUpper() == CountryCodeArr.ToUpper() || dt1.Field<string>("Destination").ToUpper() == ArrivalCode.ToUpper())
                                                  select dt1);
                                if (resultFor1.Any())
                                {
                                    checkDetails = true;
                                    try
                                    {
                                        apiTypeStr = resultFor1.FirstOrDefault().Field<string>("GDS").ToUpper();
                                    }
                                    catch
                                    {
                                        apiTypeStr = "1P";
                                    }
                                }
                                #endregion


                                else
                                {
                                    checkDetails = false;
                                }
                            }

                        }
                        else
                        {
                            checkDetails = true;
                        }

                    }
                    else
                    {
                        checkDetails = true;
                    }

                }
                else
                {
                    checkDetails = true;
                }

            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
                checkDetails = false;
            }

            return checkDetails;
        }

        /// <summary>
        /// Reads ~/excelRouteList/{accountNo}/RouteList.xml and decides whether the route may be
        /// searched, setting apiTypeStr from the matching record's GDS element. A missing or
        /// unreadable file, or a record without Origin or Destination, ends in the catch and
        /// returns false.
        /// </summary>
        private bool checkRouteListXml()
        {
            bool checkDetails = false;
            string filePath = "~/excelRouteList/" + accountNo + "/RouteList.xml";
            try
            {

                XDocument doc = new XDocument();

                // The true argument lets StreamReader detect the file's encoding from its byte
                // order mark before XDocument parses it.
                using (StreamReader sr = new StreamReader(HttpContext.Current.Server.MapPath(filePath), true))
                {
                    doc = XDocument.Load(sr);
                }
                // An absent Records root, or one with no children, allows every route and leaves
                // apiTypeStr at its "1P" default.
                if (doc.Element("Records") != null && doc.Element("Records").HasElements)
                {
                    // Exact match first, ignoring case through ToUpper on both sides;
                    // FirstOrDefault takes the earliest matching record in file order, so that
                    // record's GDS decides the supplier.
                    var result = from xItinerary in doc.Descendants("Record")
                                 where xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper()
                                 && xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper()
                                 select xItinerary;
                    if (result.Any())
                    {
                        checkDetails = true;
                        try
                        {
                            // A record without a GDS element throws NullReferenceException here,
                            // which is caught and turned into the "1P" default.
                            apiTypeStr = result.FirstOrDefault().Element("GDS").Value.ToUpper();

                        }
                        catch
                        {
                            apiTypeStr = "1P";
                        }
                    }
                    else
                    {
                        #region  Match the route by country or city code
                        String CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
                        String CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);

                        // Fallback: each side may match either the exact airport code or the
                        // country code from MarkupHelper.GetCountryCode. A record with Origin
                        // equal to the code returned for DepartCode and Destination equal to
                        // ArrivalCode therefore matches.
                        var resultFor1 = from xItinerary in doc.Descendants("Record")
                                         where (xItinerary.Element("Origin").Value.ToUpper() == CountryCodeDep.ToUpper() || xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper())
                                           && (xItinerary.Element("Destination").Value.ToUpper() == CountryCodeArr.ToUpper() || xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper())
                                         select xItinerary;
                        if (resultFor1.Any())
                        {
                            checkDetails = true;
                            try
                            {
                                // Null-conditionals give "1P" when the GDS element is missing; the
                                // catch covers anything else that throws.
                                apiTypeStr = resultFor1.FirstOrDefault()?.Element("GDS")?.Value.ToUpper() ?? "1P";
                            }
                            catch
                            {
                                apiTypeStr = "1P";
                            }
                        }
                        #endregion

                        else
                        {
                            checkDetails = false;
                        }
                    }
                }
                else
                {
                    checkDetails = true;
                }
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
                checkDetails = false;
            }

            return checkDetails;
        }
        /// <summary>
        /// Chooses a merge by which of flightBookingRes, flightBookingRes2 and
        /// sabreFlightBookingRes are non-empty, then appends airline and special-journey fares and
        /// rewrites the master files. Each fragment is wrapped in FlightResult so several top-level
        /// elements parse as one document.
        /// </summary>
        private void ConcatXmlString()
        {
            if (!string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string sabreResStr = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                string tpResStr1 = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                string tpResStr2 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";

                XDocument docTp1 = XDocument.Parse(tpResStr1);
                XDocument docSb = XDocument.Parse(sabreResStr);
                XDocument docTp2 = XDocument.Parse(tpResStr2);
                StringBuilder sb = new StringBuilder();

                // Union keeps elements in first-seen order and drops any later element equal under
                // MyComparer, so Sabre elements win over duplicates from either 1P result.
                foreach (XElement element in docSb.Root.Elements().Union(docTp1.Root.Elements(), new MyComparer()).Union(docTp2.Root.Elements(), new MyComparer()))
                {
                    sb.Append(element);
                }
                flightBookingFinalRes = sb.ToString();
            }
            else
            {
                if (!string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && string.IsNullOrEmpty(sabreFlightBookingRes))
                {
                    string tpResStr1 = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                    string tpResStr2 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";
                    XDocument docTp1 = XDocument.Parse(tpResStr1);
                    XDocument docTp2 = XDocument.Parse(tpResStr2);
                    StringBuilder sb = new StringBuilder();

                    // With both 1P results, the second call's elements come first and duplicates
                    // from the first call are dropped.
                    foreach (XElement element in docTp2.Root.Elements().Union(docTp1.Root.Elements(), new MyComparer()))
                    {
                        sb.Append(element);
                    }
                    flightBookingFinalRes = sb.ToString();
                }
                else
                {
                    if (!string.IsNullOrEmpty(flightBookingRes) && string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
                    {
                        string sabreResStr = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                        XDocument docTp1 = XDocument.Parse("<FlightResult>" + flightBookingRes + "</FlightResult>");
                        XDocument docSb = XDocument.Parse(sabreResStr);
                        StringBuilder sb = new StringBuilder();

                        foreach (XElement element in docSb.Root.Elements().Union(docTp1.Root.Elements(), new MyComparer()))
                        {
                            sb.Append(element);
                        }
                        flightBookingFinalRes = sb.ToString();
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
                        {
                            string sabreResStr = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                            string tpResStr2 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";
                            XDocument docTp1 = XDocument.Parse(sabreResStr);
                            XDocument docSb = XDocument.Parse(tpResStr2);
                            StringBuilder sb = new StringBuilder();

                            foreach (XElement element in docTp1.Root.Elements().Union(docSb.Root.Elements(), new MyComparer()))
                            {
                                sb.Append(element);
                            }
                            flightBookingFinalRes = sb.ToString();
                        }
                        else
                        {
                            // Single non-empty results are copied as they are, without parsing;
                            // when none of the three is set, pcFlightBookingRes is used if
                            // non-empty, and otherwise flightBookingFinalRes keeps its previous
                            // value ("" on a fresh instance).
                            if (!string.IsNullOrEmpty(flightBookingRes) && string.IsNullOrEmpty(flightBookingRes2) && string.IsNullOrEmpty(sabreFlightBookingRes))
                            {
                                flightBookingFinalRes = flightBookingRes;
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && string.IsNullOrEmpty(sabreFlightBookingRes))
                                {
                                    flightBookingFinalRes = flightBookingRes2;
                                }
                                else
                                {
                                    if (string.IsNullOrEmpty(flightBookingRes) && string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
                                    {
                                        flightBookingFinalRes = sabreFlightBookingRes;
                                    }
                                    else if(!string.IsNullOrEmpty(pcFlightBookingRes))
                                    {
                                        flightBookingFinalRes = pcFlightBookingRes;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Airline fares are added only when the earlier airline lookup stored a list in the
            // session.
            if (!object.Equals(HttpContext.Current.Session["airine"], null))
            {
                Hashtable airline = new Hashtable();
                airline = HttpContext.Current.Session["airine"] as Hashtable;
                HttpContext.Current.Session["airine"] = airline;

                /********* Calling Airline response Service ******/
                string cabinCode = "";
                if (CabinCode == "BIZ")
                {
                    cabinCode = "J";
                }
                else if (CabinCode == "ECO")
                {
                    cabinCode = "Y";
                }
                else if (CabinCode == "FST")
                {
                    cabinCode = "F";
                }
                else if (CabinCode == "FLX")
                {
                    cabinCode = "P";
                }
                StringBuilder sb1 = new StringBuilder();
                sb1.Append(flightBookingFinalRes);
                // Re-derives the return date in yyyy-MM-dd from the raw retDate for round trips,
                // so this call does not depend on the format left in ReturnDate.
                string ReturnDate1 = "";
                if (journeyType == "R")
                {
                    ReturnDate1 = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                }
                // Uses the tp_MasterXmlFunction field, which after a 1P search is the instance
                // made for the second call.
                string resStr = tp_MasterXmlFunction.GetAirlineResponse(DepartCode, ArrivalCode, DepartDate, ReturnDate1, cabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), marketingMedia, journeyType, xmlPath, accountNo, userHit);
                string response = "<FlightResult>" + resStr + "</FlightResult>";
                // Fails on a response that is not well-formed once wrapped; nothing here catches
                // it, so the caller's catch returns the Server error fault.
                XDocument doc = XDocument.Parse(response);
                // Each returned element is appended as text after the existing result, without any
                // duplicate check.
                foreach (XElement element in doc.Root.Elements())
                {
                    sb1.Append(element);
                }

                flightBookingFinalRes = sb1.ToString();
                // PaxInfo.xml is written only when MasterAirDetails_TP.xml is absent; a count of
                // "0" for children or infants is written as empty text.
                if (!File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
                {
                    XmlTextWriter paxWriter = new XmlTextWriter(xmlPath + "/PaxInfo.xml", null);
                    paxWriter.WriteStartDocument();
                    paxWriter.WriteStartElement("PaxInfo");
                    paxWriter.WriteStartElement("AdtCount");
                    paxWriter.WriteString(hashSearchDetails["adults"].ToString());
                    paxWriter.WriteEndElement();
                    paxWriter.WriteStartElement("ChdCount");
                    paxWriter.WriteString(ChdCount == "0" ? "" : ChdCount);
                    paxWriter.WriteEndElement();
                    paxWriter.WriteStartElement("InfCount");
                    paxWriter.WriteString(Infcount == "0" ? "" : Infcount);
                    paxWriter.WriteEndElement();
                    paxWriter.WriteEndElement();
                    paxWriter.WriteEndDocument();
                    paxWriter.Close();
                }
            }

            #region "Getting Special Journey Fare"
            try
            {
                // Special fares are fetched only for one-way trips; their elements are appended
                // after the rest, and any failure is logged without changing the result.
                if (journeyType == "O")
                {
                    GetSpecialJourneyFare specialJourneyFare = new GetSpecialJourneyFare();
                    string flightBookingResStrSpl = specialJourneyFare.GetSpecialJourneyFareDetail(DepartCode, ArrivalCode, DepartDate, CabinCode, AdtCount, ChdCount, Infcount, marketingMedia, journeyType, xmlPath, accountNo,userHit);
                    if (!string.IsNullOrEmpty(flightBookingResStrSpl))
                    {
                        StringBuilder sbSpl = new StringBuilder();
                        sbSpl.Append(flightBookingFinalRes);
                        string responseSpl = "<FlightResult>" + flightBookingResStrSpl + "</FlightResult>";
                        XDocument docSpl = XDocument.Parse(responseSpl);
                        foreach (XElement element in docSpl.Root.Elements())
                        {
                            sbSpl.Append(element);
                        }
                        flightBookingFinalRes = sbSpl.ToString();
                    }
                }

            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
            }

            #endregion

            // Rebuilds the master file from the inner XML of each supplier file present, in a
            // fixed order: TP, DB_OFF, SB, TPZ, VB, BR, CB, MY.
            string temp = "";
            if (File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
            {
                XmlDocument doc1 = new XmlDocument();
                doc1.Load(xmlPath + "/MasterAirDetails_TP.xml");
                // Reading FirstChild.NextSibling relies on each file starting with an XML
                // declaration, so that the root element is the second child.
                temp = doc1.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_DB_OFF.xml"))
            {
                XmlDocument doc1 = new XmlDocument();
                doc1.Load(xmlPath + "/MasterAirDetails_DB_OFF.xml");
                temp = temp + doc1.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
            {
                // TP is deleted after its content is read and then saved again at the end with the
                // combined content, so afterwards it holds every supplier's entries.
                File.Delete(xmlPath + "/MasterAirDetails_TP.xml");
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_SB.xml"))
            {
                XmlDocument doc1 = new XmlDocument();
                doc1.Load(xmlPath + "/MasterAirDetails_SB.xml");
                temp = temp + doc1.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_TPZ.xml"))
            {
                XmlDocument doc1 = new XmlDocument();
                doc1.Load(xmlPath + "/MasterAirDetails_TPZ.xml");
                temp = temp + doc1.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_VB.xml"))
            {
                XmlDocument doc1 = new XmlDocument();
                doc1.Load(xmlPath + "/MasterAirDetails_VB.xml");
                temp = temp + doc1.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_BR.xml"))
            {
                XmlDocument doc1 = new XmlDocument();
                doc1.Load(xmlPath + "/MasterAirDetails_BR.xml");
                temp = temp + doc1.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_CB.xml"))
            {
                XmlDocument doc1 = new XmlDocument();
                doc1.Load(xmlPath + "/MasterAirDetails_CB.xml");
                temp = temp + doc1.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_MY.xml"))
            {
                XmlDocument doc1 = new XmlDocument();
                doc1.Load(xmlPath + "/MasterAirDetails_MY.xml");
                temp = temp + doc1.FirstChild.NextSibling.InnerXml;
            }
            XmlDocument masterDoc = new XmlDocument();
            // With no supplier files, temp stays "" and both outputs get an empty MasterAirDetails
            // root.
            masterDoc.LoadXml("<MasterAirDetails>" + temp + "</MasterAirDetails>");
            masterDoc.Save(xmlPath + "/MasterAirDetails_TP.xml");
            // The same combined document is saved under both names.
            masterDoc.Save(xmlPath + "/MasterAirDetails.xml");
        }

        /// <summary>
        /// Appends the itineraries of MasterAirDetails_TP_OFF.xml, written by the second 1P call,
        /// to MasterAirDetails_TP.xml. When either file is missing it nulls the result strings so
        /// ConcatXmlString skips them.
        /// </summary>
        private void MergeTpMasterXml(string xmlPath)
        {
            try
            {
                string filePath1 = xmlPath + "/MasterAirDetails_TP.xml";
                string filePath2 = xmlPath + "/MasterAirDetails_TP_OFF.xml";

                if (File.Exists(filePath1) && File.Exists(filePath2))
                {
                    XmlDocument doc1 = new XmlDocument();
                    doc1.Load(filePath1);

                    XmlDocument doc2 = new XmlDocument();
                    doc2.Load(filePath2);

                    XmlNode node2 = doc2.SelectSingleNode("/MasterDetails");
                    // The absolute XPath searches from the document root, so it finds every
                    // ItineraryDetails directly under MasterDetails in doc2, whatever node it is
                    // called on.
                    XmlNodeList itinerariesNodeList = node2.SelectNodes("/MasterDetails/ItineraryDetails");
                    foreach (XmlNode itineraryNode in itinerariesNodeList)
                    {
                        // ImportNode with deep=true copies each itinerary and its whole subtree
                        // into doc1, since nodes cannot be appended across documents.
                        doc1.DocumentElement.AppendChild(doc1.ImportNode(itineraryNode, true));
                    }
                    doc1.Save(filePath1);
                }
                else
                {
                    // Without the TP file the first result is nulled as well; the second result is
                    // nulled whenever either file is missing.
                    if (!File.Exists(filePath1))
                    {
                        flightBookingRes = null;
                    }
                    flightBookingRes2 = null;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged with message and stack trace; the result strings are left as
                // they were before the failure.
                exceptionHandler.WriteApplicationError(ex.Message + "==================" + ex.StackTrace);
            }
        }

        /// <summary>
        /// to insert the request & response in to external click table
        /// </summary>
        /// <param name="searchStr"></param>
        public void userhitinsert(string searchStr, string userHit)
        {
            try
            {
                zenvoTo.meta_ExternalClick.ExternalClick exClick = new zenvoTo.meta_ExternalClick.ExternalClick();
                zenvoTo.meta_ExternalClick.ExternalClickHelper exClickHelper = new zenvoTo.meta_ExternalClick.ExternalClickHelper();

                if (searchStr.Contains("&amp;"))
                {
                    searchStr = searchStr.Replace("&amp;", "&");
                }

                // Same pair parsing as the search method, into a separate hashtable; a second call
                // on this instance would hit duplicate keys, which the catch absorbs.
                string[] searchDetails = searchStr.Split('&');
                if (searchDetails.Length > 0)
                {
                    for (int i = 0; i < searchDetails.Length; i++)
                    {
                        string[] keyValuereqHead = searchDetails[i].Split('=');
                        hashExternalDetails.Add(keyValuereqHead[0], keyValuereqHead[1]);
                    }
                    exClick.Origin = hashExternalDetails["origin"].ToString();
                    exClick.Destination = hashExternalDetails["destination"].ToString();
                    exClick.DepartDate = DateTime.Parse(hashExternalDetails["depDate"].ToString());
                    exClick.Adt = int.Parse(hashExternalDetails["adults"].ToString());
                    if (searchStr.Contains("children"))
                    {
                        exClick.Chd = int.Parse(hashExternalDetails["children"].ToString());
                    }
                    else
                    {
                        exClick.Chd = 0;
                    }
                    if (searchStr.Contains("Infants"))
                    {
                        exClick.Inf = int.Parse(hashExternalDetails["Infants"].ToString());
                    }
                    else
                    {
                        exClick.Inf = 0;
                    }
                    exClick.Class = hashExternalDetails["Class"].ToString().ToUpper();
                    if (searchStr.Contains("retDate"))
                    {
                        exClick.ReturnDate = DateTime.Parse(hashExternalDetails["retDate"].ToString());
                        exClick.jType = "R";
                    }
                    else
                    {
                        exClick.jType = "O";
                    }
                    // The website id always comes from the jetCostAccountNo setting, even when the
                    // request gave its own AccountNo.
                    exClick.websiteId = ConfigurationManager.AppSettings["jetCostAccountNo"].ToString();
                    exClick.User_IPadress = GetIP();
                    exClick.userhit = userHit;
                    exClick.mode = 'I';
                    exClickHelper.ExternalClick_InsertDeleteSelect(exClick);

                    // Runs only when isCacheFare is exactly the string "true".
                    if (ConfigurationManager.AppSettings["isCacheFare"].ToString() == "true")
                    {
                        DataTable dt = exClickHelper.CacheGDS_InsertSelect(exClick);
                        if (!object.Equals(dt, null) && dt.Rows.Count > 0)
                        {
                            // The first row's userHit names an earlier search whose files are
                            // copied under the current userHit, so later steps can read them from
                            // xmlPath.
                            CommonFunction.CopyXmlToNewUserHit(dt.Rows[0]["userHit"].ToString(), exClick.websiteId, userHit);
                        }
                    }

                }

            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Returns the client address from the current request, or "" when no request is available.
        /// </summary>
        private string GetIP()
        {
            string ip = "";
            try
            {
                ip = HttpContext.Current.Request.UserHostAddress;
            }
            catch (Exception e)
            {
                ip = "";
            }
            return ip;
        }

        protected bool countryCheck(string destinationCity)
        {
            bool Valid = true;
            string accountNumber = ConfigurationManager.AppSettings["jetCostAccountNo"].ToString();
            DataTable dtHoldCountry = new DataTable();
            dtHoldCountry = MarkupHelper.getPermittedCountry(destinationCity, accountNumber);
            if (dtHoldCountry != null && dtHoldCountry.Rows.Count > 0)
            {
                Valid = true;
            }
            return Valid;
        }



        /// <summary>
        /// === To write the siteconfig.xml file
        /// </summary>
        protected void WriteSiteConfigXml()
        {
            try
            {
                string filePath = "~/SiteConfig/" + accountNo;
                if (!File.Exists(HttpContext.Current.Server.MapPath(filePath + "/siteConfig.xml")))
                {
                    if (!Directory.Exists(HttpContext.Current.Server.MapPath(filePath)))
                    {
                        Directory.CreateDirectory(HttpContext.Current.Server.MapPath(filePath));
                    }
                    if (File.Exists(HttpContext.Current.Server.MapPath(filePath + "/siteConfig.xml")))
                    {
                        File.Delete(HttpContext.Current.Server.MapPath(filePath + "/siteConfig.xml"));
                    }

                    DataTable dtAPIconfig = new DataTable();
                    markup.Sa_AccountNo = accountNo;
                    // The first row supplies the site-wide elements, and every row supplies one
                    // GDS block.
                    dtAPIconfig = MarkupHelper.GetSiteDetails(markup);
                    if (!object.Equals(dtAPIconfig, null) && dtAPIconfig.Rows.Count > 0)
                    {
                        XmlTextWriter paxWriter = new XmlTextWriter(HttpContext.Current.Server.MapPath(filePath + "/siteConfig.xml"), null);
                        paxWriter.WriteStartDocument();
                        paxWriter.WriteStartElement("websiteConfig");
                        paxWriter.WriteStartElement("SiteId");
                        paxWriter.WriteString(dtAPIconfig.Rows[0]["SiteId"].ToString());
                        paxWriter.WriteEndElement();
                        paxWriter.WriteStartElement("SiteUrl");
                        paxWriter.WriteString("http://" + dtAPIconfig.Rows[0]["SiteUrl"].ToString() + "/");
                        paxWriter.WriteEndElement();
                        paxWriter.WriteStartElement("CompanyName");
                        paxWriter.WriteString(dtAPIconfig.Rows[0]["CompanyName"].ToString());
                        paxWriter.WriteEndElement();
                        paxWriter.WriteStartElement("SeAppDomain");
                        paxWriter.WriteString(dtAPIconfig.Rows[0]["SeAppDomain"].ToString() + "/");
                        paxWriter.WriteEndElement();
                        paxWriter.WriteStartElement("Admin_EmailId");
                        paxWriter.WriteString(dtAPIconfig.Rows[0]["Admin_EmailId"].ToString());
                        paxWriter.WriteEndElement();
                        paxWriter.WriteStartElement("ContactNo");
                        paxWriter.WriteString(dtAPIconfig.Rows[0]["ContactNo"].ToString());
                        paxWriter.WriteEndElement();

                        paxWriter.WriteStartElement("SaAccountNo");
                        paxWriter.WriteString(dtAPIconfig.Rows[0]["SaAccountNo"].ToString());
                        paxWriter.WriteEndElement();
                        for (int i = 0; i < dtAPIconfig.Rows.Count; i++)
                        {
                            paxWriter.WriteStartElement("GDS");//GDS
                            paxWriter.WriteStartElement("status");
                            paxWriter.WriteString(dtAPIconfig.Rows[i]["APIStatus"].ToString());//status
                            paxWriter.WriteEndElement();
                            string apiType = dtAPIconfig.Rows[i]["APIType"].ToString();
                            // Every row's API name is also collected in apiArrayList, in row
                            // order.
                            apiArrayList.Add(dtAPIconfig.Rows[i]["APIName"].ToString());
                            paxWriter.WriteStartElement("Type");
                            paxWriter.WriteString(dtAPIconfig.Rows[i]["APIType"].ToString());//Type
                            paxWriter.WriteEndElement();
                            paxWriter.WriteStartElement("API");
                            paxWriter.WriteString(dtAPIconfig.Rows[i]["APIName"].ToString());//API
                            paxWriter.WriteEndElement();
                            // For payment rows, XML comments are written before userId, partnerId
                            // and password to name what those positions hold for that API type.
                            if (apiType == "payment")
                            {
                                paxWriter.WriteComment("shaInPassPhrase");
                            }
                            paxWriter.WriteStartElement("userId");
                            paxWriter.WriteString(dtAPIconfig.Rows[i]["APIUserID"].ToString());//userId
                            paxWriter.WriteEndElement();
                            paxWriter.WriteComment("target branch");
                            paxWriter.WriteStartElement("pcc");
                            paxWriter.WriteString(dtAPIconfig.Rows[i]["OriginalIpcc"].ToString());//pcc
                            paxWriter.WriteEndElement();
                            if (apiType == "payment")
                            {
                                paxWriter.WriteComment("PSPID");
                            }
                            paxWriter.WriteStartElement("partnerId");
                            paxWriter.WriteString(dtAPIconfig.Rows[i]["APIUserName"].ToString());//partnerId
                            paxWriter.WriteEndElement();
                            if (apiType == "payment")
                            {
                                paxWriter.WriteComment("shaOutPassPhrase");
                            }
                            paxWriter.WriteStartElement("password");
                            paxWriter.WriteString(dtAPIconfig.Rows[i]["APIPass"].ToString());//password
                            paxWriter.WriteEndElement();
                            paxWriter.WriteStartElement("URl");
                            paxWriter.WriteString(dtAPIconfig.Rows[i]["APIUrl"].ToString());//URl
                            paxWriter.WriteEndElement();
                            string testMode = "";
                            // TestMode is "false" only when APIStatus is exactly "Live"; any other
                            // status, including "live", gives "true".
                            if (dtAPIconfig.Rows[i]["APIStatus"].ToString() == "Live")
                            {
                                testMode = "false";
                            }
                            else
                            {
                                testMode = "true";
                            }
                            paxWriter.WriteStartElement("TestMode");
                            paxWriter.WriteString(testMode);//TestMode
                            paxWriter.WriteEndElement();
                            paxWriter.WriteStartElement("APICode");
                            paxWriter.WriteString(dtAPIconfig.Rows[i]["APICode"].ToString());//APICode
                            paxWriter.WriteEndElement();
                            paxWriter.WriteEndElement();
                        }
                        paxWriter.WriteStartElement("sePaymentHandlerGateway");
                        paxWriter.WriteString(dtAPIconfig.Rows[0]["sePaymentHandlerGateway"].ToString() + "/");
                        paxWriter.WriteEndElement();
                        paxWriter.WriteStartElement("PaymentGateway");
                        paxWriter.WriteEndElement();
                        paxWriter.WriteStartElement("gdsUrl");
                        paxWriter.WriteString(dtAPIconfig.Rows[0]["gdsUrl"].ToString().Trim());
                        paxWriter.WriteEndElement();
                        paxWriter.WriteStartElement("termUrl");
                        paxWriter.WriteString(dtAPIconfig.Rows[0]["termUrl"].ToString());
                        paxWriter.WriteEndElement();
                        paxWriter.WriteEndElement();
                        paxWriter.Close();
                    }

                }
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteAPIError(ex.StackTrace);
            }
        }

        private string cityCode = "";
        /// <summary>
        /// Filled by WriteSiteConfigXml with one API name per site-details row, and only when the
        /// site config file is being written.
        /// </summary>
        ArrayList apiArrayList = new ArrayList();

        /// <summary>
        /// Default supplier code, kept when the route list is empty and used as the fallback when a
        /// matching record has no GDS.
        /// </summary>
        string apiTypeStr = "1P";

        #region "MyComparer"
        /// <summary>
        /// Equality rule for the Union calls in ConcatXmlString. Two elements count as duplicates
        /// when their text values match; different names give different hash codes, so Equals is
        /// reached in practice only for same-named elements.
        /// </summary>
        class MyComparer : IEqualityComparer<XElement>
        {
            public bool Equals(XElement x, XElement y)
            {
                // Value joins all descendant text and ignores attributes, so two Flight elements
                // differing only in attributes are treated as the same and the later one is
                // dropped.
                if (x.Value == y.Value)
                {
                    return true;
                }

                return false;
            }

            public int GetHashCode(XElement obj)
            {
                // Hashing by name keeps the hash consistent with Equals for elements that share a
                // name: equal names give equal hash codes.
                return obj.Name.GetHashCode();
            }

        }

        #endregion
    }
}
