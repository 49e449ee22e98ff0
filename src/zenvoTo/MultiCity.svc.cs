/*
 * Answers a multi-city fare search. The service method rebuilds its arguments into one query
 * string, logs the search, parses the string back into hashSearchDetails, and checks the partner
 * credentials and the route before calling each fare source named in the airApi setting. Each
 * source's result is kept in a string field; ConcatXmlString merges them into
 * flightBookingFinalRes, which is wrapped in one XML root and returned as an XmlElement. All
 * search state lives in instance fields, so the steps must run in the order
 * GetSearchAirFareResponse sets out. A second search on the same instance would hit duplicate keys
 * in hashSearchDetails. Most failures inside the search become faultError XML rather than
 * exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel.Activation;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace zenvoTo
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class MultiCity : IMultiCity
    {
        private ExceptionHandler exceptionHandler = new ExceptionHandler();
        /// <summary>
        /// Result strings for each fare source. ConcatXmlString picks its merge branch by which of
        /// them are non-empty, so empty and null both count as no result.
        /// </summary>
        string xmlPath, cabinClass, flightBookingRes = "", offlineFlightBookingRes = "", sabreFlightBookingRes = "", flightBookingFinalRes = "", pcFlightBookingRes, flightBookingRes2 = "", flightBookingResStr = "";
        /// <summary>
        /// Parsed search values, kept as strings and parsed to int again each time they are passed
        /// on. marketingMedia is fixed at "JR", and ReturnDate stays empty unless the PC branch
        /// sets it.
        /// </summary>
        string accountNo, journeyType, DepartCode, ArrivalCode, DepartDate, AdtCount, ChdCount, Infcount, CabinCode, marketingMedia = "JR", ReturnDate = "", userHit, partner, password, currency, currencyCode;
        string searchStr;
        /// <summary>
        /// hashSearchDetails feeds the search and hashExternalDetails is used only for click
        /// logging, so both can parse the same string without clashing keys.
        /// </summary>
        Hashtable hashSearchDetails = new Hashtable();
        Hashtable hashExternalDetails = new Hashtable();
        /// <summary>
        /// Replaced by a fresh instance before the second 1P call; ConcatXmlString later calls
        /// GetAirlineResponse on whichever instance is current.
        /// </summary>
        TP_MasterXmlFunctionMulti tp_MasterXmlFunction = new TP_MasterXmlFunctionMulti();
        /// <summary>
        /// Legs 2 to 4 are optional, and the latest non-null date decides how many legs go into
        /// searchStr. Null values in an included leg concatenate as empty text. The string is then
        /// split on &amp; and =, so a value containing &amp; produces an extra fragment; if that
        /// fragment has no =, it throws IndexOutOfRangeException, which is caught below as Server
        /// error.
        /// </summary>
        public XmlElement GetSearchAirFareResponse(string from, string to, string date1, string from2, string to2, string date2, string from3, string to3, string date3, string from4, string to4, string date4, string adults, string children, string infants, string cabin, string partner, string password, string locale, string currency)
        {
            // Dates are checked from the last leg down and intermediate legs are not checked. For
            // example, date4 set with date2 null still emits all four legs, with date2 empty.
            if (!Equals(date4, null))
            {
                searchStr = "from=" + from + "&to=" + to + "&date1=" + date1 +
                    "&from2=" + from2 + "&to2=" + to2 + "&date2=" + date2 +
                    "&from3=" + from3 + "&to3=" + to3 + "&date3=" + date3 +
                    "&from4=" + from4 + "&to4=" + to4 + "&date4=" + date4 +
                    "&adults=" + adults + "&children=" + children + "&infants=" + infants +
                "&cabin=" + cabin + "&partner=" + partner + "&password=" + password + "&locale=" + locale +
                "&currency=" + currency;
            }
            else if (!Equals(date3, null))
            {
                searchStr = "from=" + from + "&to=" + to + "&date1=" + date1 +
                    "&from2=" + from2 + "&to2=" + to2 + "&date2=" + date2 +
                    "&from3=" + from3 + "&to3=" + to3 + "&date3=" + date3 +
                    "&adults=" + adults + "&children=" + children + "&infants=" + infants +
                "&cabin=" + cabin + "&partner=" + partner + "&password=" + password + "&locale=" + locale +
                "&currency=" + currency;
            }
            else if (!Equals(date2, null))
            {
                searchStr = "from=" + from + "&to=" + to + "&date1=" + date1 +
                    "&from2=" + from2 + "&to2=" + to2 + "&date2=" + date2 +
                                    "&adults=" + adults + "&children=" + children + "&infants=" + infants +
                                   "&cabin=" + cabin + "&partner=" + partner + "&password=" + password + "&locale=" + locale +
                                   "&currency=" + currency;
            }
            else
            {
                searchStr = "from=" + from + "&to=" + to + "&date1=" + date1 +
                                    "&adults=" + adults + "&children=" + children + "&infants=" + infants +
                                   "&cabin=" + cabin + "&partner=" + partner + "&password=" + password + "&locale=" + locale +
                                   "&currency=" + currency;
            }
            if (ipCheck())
            {
                try
                {

                    // accountNo must be set before createUserHitFolder, which builds the request
                    // folder from it and assigns userHit; userhitinsert needs userHit next.
                    accountNo = System.Configuration.ConfigurationManager.AppSettings["faresAccountNo"].ToString();
                    xmlPath = createUserHitFolder(accountNo);
                    userhitinsert(searchStr, userHit);

                    // Undoes HTML escaping so that an escaped string still splits on plain &.
                    if (searchStr.Contains("&amp;"))
                    {
                        searchStr = searchStr.Replace("&amp;", "&");
                    }
                    string[] parameter = searchStr.Split('&');
                    if (parameter.Length > 0)
                    {
                        for (int i = 0; i < parameter.Length; i++)
                        {
                            string[] splitValue = parameter[i].Split('=');
                            // Hashtable.Add throws on a repeated key, so a parameter given twice
                            // ends in the Server error response.
                            hashSearchDetails.Add(splitValue[0], splitValue[1]);
                        }

                        DepartCode = hashSearchDetails["from"].ToString();
                        ArrivalCode = hashSearchDetails["to"].ToString();
                        // Normalised to yyyy-MM-dd for the 1P source. DateTime.Parse uses the
                        // server culture, so an ambiguous day/month value is read according to
                        // that culture.
                        DepartDate = (DateTime.Parse(hashSearchDetails["date1"].ToString())).ToString("yyyy-MM-dd");
                        AdtCount = hashSearchDetails["adults"].ToString();
                        // Empty children and infants become "0" so the later Int32.Parse calls
                        // succeed. adults has no default, and a non-numeric value throws there.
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

                       
                        // Upper-cased once here, so checkRouteListXml and ConcatXmlString compare
                        // against upper-case codes only.
                        CabinCode = hashSearchDetails["cabin"].ToString().ToUpper();
                        partner = hashSearchDetails["partner"].ToString();
                        password = hashSearchDetails["password"].ToString();
                        currency = hashSearchDetails["currency"].ToString();
                        // Both fields hold the same value: currency goes to GetMaster_tp and
                        // currencyCode to GetAirlineResponse.
                        currencyCode = hashSearchDetails["currency"].ToString();
                        // Compared exactly with the jetRadarPartner and jetRadarPassword settings;
                        // a mismatch skips every fare source and returns the Invalid credentials
                        // fault.
                        if (partner == ConfigurationManager.AppSettings["jetRadarPartner"].ToString() && password == ConfigurationManager.AppSettings["jetRadarPassword"].ToString())
                        {
                            // A route that is not listed, or a failure reading the route list,
                            // yields the Route not exists fault.
                            if (checkRouteListXml())
                            {
                                // Sources run in the order listed in airApi, and codes other than
                                // 1P and PC are ignored. Because journeyType and DepartDate are
                                // shared fields, a PC entry processed last leaves its values for
                                // ConcatXmlString.
                                string[] airline_Api = System.Configuration.ConfigurationManager.AppSettings["airApi"].Split(',');
                                for (int i = 0; i <= airline_Api.Length - 1; i++)
                                {
                                    if (airline_Api[i] == "1P")
                                    {
                                        journeyType = "O";
                                        // The first 1P call passes null as its last argument and
                                        // the second passes true. Only the second result leads to
                                        // MergeTpMasterXml.
                                        flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), Int32.Parse(ChdCount), Int32.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, currency, hashSearchDetails,null);
                                        tp_MasterXmlFunction = new TP_MasterXmlFunctionMulti();
                                        flightBookingRes2 = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), Int32.Parse(ChdCount), Int32.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, currency, hashSearchDetails, true);
                                        // A null second result, or one containing faultError, is
                                        // set to null so ConcatXmlString treats it as absent.
                                        // MergeTpMasterXml can also clear it.
                                        if (!Equals(flightBookingRes2, null))
                                        {
                                            if (!flightBookingRes2.Contains("<faultError>"))
                                            {
                                                MergeTpMasterXml(xmlPath);
                                            }
                                            else
                                                flightBookingRes2 = null;
                                        }
                                        else
                                            flightBookingRes2 = null;
                                    }
                                    else if (airline_Api[i] == "PC")
                                    {
                                        // PC expects dd/MM/yyyy. This overwrites DepartDate for
                                        // the rest of the request, including the
                                        // GetAirlineResponse call in ConcatXmlString.
                                        DepartDate = (DateTime.Parse(hashSearchDetails["date1"].ToString())).ToString("dd/MM/yyyy");
                                        PC_MasterXmlFunctionJetRadar pc_MasterXmlFunction = new PC_MasterXmlFunctionJetRadar();
                                        // Any date2 in searchStr marks a round trip, so a search
                                        // with a second leg is sent to PC as journey type R with
                                        // date2 as the return date.
                                        if (searchStr.Contains("date2"))
                                        {
                                            journeyType = "R";
                                            ReturnDate = (DateTime.Parse(hashSearchDetails["date2"].ToString())).ToString("dd/MM/yyyy");
                                            pcFlightBookingRes = pc_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), Int32.Parse(ChdCount), Int32.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo,true);
                                        }
                                        else
                                        {
                                            journeyType = "O";
                                            pcFlightBookingRes = pc_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), Int32.Parse(ChdCount), Int32.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, true);
                                        }
                                    }
                                }

                                // When no source returned anything and the session holds no
                                // airline data, flightBookingFinalRes stays empty and is wrapped
                                // below as an empty MasterDetails element.
                                ConcatXmlString();
                                // The root is chosen by a case-sensitive substring test: output
                                // containing "flight" gets variants, anything else gets
                                // MasterDetails.
                                if (flightBookingFinalRes.Contains("flight"))
                                {
                                    flightBookingFinalRes = "<variants>" + flightBookingFinalRes + "</variants>";
                                }
                                else
                                    flightBookingFinalRes = "<MasterDetails>" + flightBookingFinalRes + "</MasterDetails>";
                            }
                            else
                                flightBookingFinalRes = "<MasterDetails><faultError>Route not exists!!</faultError></MasterDetails>";
                        }
                        else
                            flightBookingFinalRes = "<MasterDetails><faultError>Invalid credentials!!</faultError></MasterDetails>";
                    }
                }

                catch (Exception ex)
                {
                    // Only the stack trace is logged, not the exception message.
                    exceptionHandler.WriteApplicationError(ex.StackTrace);
                    flightBookingFinalRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
                }
            }
            else
                flightBookingFinalRes = "Access Restricted";
            // flightBookingFinalRes must be well-formed XML with a single root at this point,
            // otherwise LoadXml throws out of the method.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(flightBookingFinalRes);
            return doc.DocumentElement;

        }
        /// <summary>
        /// Builds userHit from the session ID followed by day of year, hour, minute and
        /// millisecond, each unpadded. For example, day 45 at 9:05 with 30 ms gives the suffix
        /// 459530. It needs an ASP.NET session; without one, reading SessionID throws and the
        /// caller reports Server error.
        /// </summary>
        private string createUserHitFolder(string accountNo)
        {
            userHit = "";
            string timeStamp = System.DateTime.Now.DayOfYear.ToString() + System.DateTime.Now.Hour.ToString() + System.DateTime.Now.Minute.ToString() + System.DateTime.Now.Millisecond.ToString();
            userHit = System.Web.HttpContext.Current.Session.SessionID + timeStamp;
            // The folder path is the configured path, then xmlfiles, accountNo and userHit. Both
            // xmlPath and userHit fields are set here for later steps.
            xmlPath = ConfigurationManager.AppSettings["path"].ToString() + "/xmlfiles/" + accountNo + "/" + userHit;

            if (!System.IO.Directory.Exists(ConfigurationManager.AppSettings["path"].ToString() + xmlPath))
            {
                System.IO.Directory.CreateDirectory(xmlPath);
            }
            return xmlPath;
        }
        /// <summary>
        /// Gate checked before any search work; it returns true for every caller.
        /// </summary>
        protected bool ipCheck()
        {
            return true;
        }

        /// <summary>
        /// Maps the one-letter cabin to the name used in RouteListDetails.xml, then looks for a
        /// RouteList entry matching origin and destination case-insensitively whose Cabin equals
        /// that name or is empty. An unmapped cabin code leaves the name empty, so only entries
        /// with an empty Cabin can match. A NewDataSet with no text accepts every route. Any read
        /// or lookup failure, such as a missing Origin element, returns false.
        /// </summary>
        private bool checkRouteListXml()
        {
            bool check = false;
            string cabinClassStr = "";
            try
            {

                if (CabinCode == "C")
                {
                    cabinClassStr = "Business";
                }
                else if (CabinCode == "Y")
                {
                    cabinClassStr = "Economy";
                }
                else if (CabinCode == "F")
                {
                    cabinClassStr = "First";
                }
                else if (CabinCode == "P")
                {
                    cabinClassStr = "PremiumEconomy";
                }
                XDocument xRouteList = XDocument.Load((System.Web.HttpContext.Current.Server.MapPath("~/xmlfiles/MasterDetailsXML/RouteListDetails.xml")));
                if (xRouteList.Element("NewDataSet").Value != "")
                {

                    if (xRouteList.Descendants("RouteList").Where(xItinerary => xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper() && xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper() && (xItinerary.Element("Cabin").Value.ToUpper() == cabinClassStr.ToUpper() || xItinerary.Element("Cabin").Value == "")).Any())
                    {
                        check = true;
                    }
                    else
                        check = false;
                }
                else
                    check = true;
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
                check = false;
            }

            return check;
        }

        /// <summary>
        /// Treats two elements as equal when their text content matches, but hashes by element
        /// name. Union therefore compares only same-named elements, barring hash collisions, and
        /// keeps the first of each equal pair.
        /// </summary>
        private class MyComparer : IEqualityComparer<XElement>
        {
            public bool Equals(XElement x, XElement y)
            {
                if (x.Value == y.Value)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            public int GetHashCode(XElement obj)
            {
                return obj.Name.GetHashCode();
            }

        }
        /// <summary>
        /// Merges the two 1P results and sabreFlightBookingRes according to which of them are
        /// non-empty. Each raw result is a run of sibling elements, so it is wrapped in
        /// FlightResult to parse; the merged children are written back as text without that
        /// wrapper. The PC result is used only when none of the other three is set. If the session
        /// holds an "airine" value, the airline response is appended and PaxInfo.xml may be
        /// written.
        /// </summary>
        private void ConcatXmlString()
        {
            if (!string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string sabreFlightBookingResStr = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                string flightBookingResStr = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                string flightBookingRes2Str = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";
                XDocument xFlightDetails = XDocument.Parse(flightBookingResStr);
                XDocument xSabreFlightDetails = XDocument.Parse(sabreFlightBookingResStr);
                XDocument xFlightDetails2 = XDocument.Parse(flightBookingRes2Str);

                StringBuilder s = new StringBuilder();

                // Union order sets precedence: an element from an earlier source wins over an
                // equal one from a later source, and output follows the same order.
                var allElements = xSabreFlightDetails.Root.Elements().Union(xFlightDetails.Root.Elements(), new MyComparer()).Union(xFlightDetails2.Root.Elements(), new MyComparer());
                foreach (var el in allElements)
                    s.Append(el);

                flightBookingFinalRes = s.ToString();
            }
            else if (!string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string flightBookingResStr = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                string flightBookingRes2Str = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";
                XDocument xFlightDetails = XDocument.Parse(flightBookingResStr);
                XDocument xFlightDetails2 = XDocument.Parse(flightBookingRes2Str);

                StringBuilder s = new StringBuilder();

                // Here the second 1P result comes first, so its elements come first and win over
                // equal ones from the first result.
                var allElements = xFlightDetails2.Root.Elements().Union(xFlightDetails.Root.Elements(), new MyComparer());

                foreach (var el in allElements)
                    s.Append(el);

                flightBookingFinalRes = s.ToString();
            }
            else if (!string.IsNullOrEmpty(flightBookingRes) && string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string sabreFlightBookingResStr = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                string offlineFlightResStr = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                XDocument xFlightDetails = XDocument.Parse(offlineFlightResStr);
                XDocument xSabreFlightDetails = XDocument.Parse(sabreFlightBookingResStr);

                StringBuilder s = new StringBuilder();

                var allElements = xSabreFlightDetails.Root.Elements().Union(xFlightDetails.Root.Elements(), new MyComparer());

                foreach (var el in allElements)
                    s.Append(el);

                flightBookingFinalRes = s.ToString();
            }
            else if (string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string flightBookingResStr = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                string offlineFlightResStr = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";
                XDocument xFlightDetails = XDocument.Parse(flightBookingResStr);
                XDocument xFlightDetails2 = XDocument.Parse(offlineFlightResStr);

                StringBuilder s = new StringBuilder();

                var allElements = xFlightDetails.Root.Elements().Union(xFlightDetails2.Root.Elements(), new MyComparer());

                foreach (var el in allElements)
                    s.Append(el);

                flightBookingFinalRes = s.ToString();
            }
            else if (!string.IsNullOrEmpty(flightBookingRes) && string.IsNullOrEmpty(flightBookingRes2) && string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                // A single source is passed through as text without parsing.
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
            

            // The session value is cast with as and stored back. A value that is not a Hashtable
            // is stored back as null.
            if (!Equals(System.Web.HttpContext.Current.Session["airine"], null))
            {
                Hashtable htTaxMarkup = new Hashtable();
                htTaxMarkup = System.Web.HttpContext.Current.Session["airine"] as Hashtable;
                System.Web.HttpContext.Current.Session["airine"] = htTaxMarkup;
                string tpCabinCode = "";
                // Maps either the long or the one-letter form to the one-letter code; any other
                // cabin code leaves tpCabinCode empty.
                if (CabinCode == "BIZ" || CabinCode == "J")
                {
                    tpCabinCode = "J";
                }
                else if (CabinCode == "ECO" || CabinCode == "Y")
                {
                    tpCabinCode = "Y";
                }
                else if (CabinCode == "FST" || CabinCode == "F")
                {
                    tpCabinCode = "F";
                }
                else if (CabinCode == "FLX" || CabinCode == "P")
                {
                    tpCabinCode = "P";
                }


                StringBuilder s = new StringBuilder();
                s.Append(flightBookingFinalRes);
                var returnDate = "";
                // journeyType is R only if the PC branch found date2, which also means date2 is a
                // key in hashSearchDetails.
                if (journeyType == "R")
                {
                    returnDate = DateTime.Parse(hashSearchDetails["date2"].ToString()).ToString("yyyy-MM-dd");
                }
                var airlineRes = tp_MasterXmlFunction.GetAirlineResponse(DepartCode, ArrivalCode, DepartDate, returnDate, tpCabinCode, int.Parse(AdtCount), Int32.Parse(ChdCount), Int32.Parse(Infcount), marketingMedia, journeyType, userHit, currencyCode);
                // The airline fragment is wrapped so it can be parsed, and its elements are
                // appended after the merged results.
                XDocument xAirline = XDocument.Parse("<FlightResult>" + airlineRes + "</FlightResult>");
                foreach (var el in xAirline.Root.Elements())
                    s.Append(el);

                flightBookingFinalRes = s.ToString();

                // PaxInfo.xml is written only when MasterAirDetails_TP.xml is absent from the
                // request folder. It takes the raw hashtable values, so children or infants of 0
                // are written as empty elements.
                if (!File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
                {
                    XmlTextWriter xmlPaxInfo = new XmlTextWriter(xmlPath + "/PaxInfo.xml", null);
                    xmlPaxInfo.Formatting = Formatting.Indented;
                    xmlPaxInfo.WriteStartDocument();
                    xmlPaxInfo.WriteStartElement("PaxInfo");
                    xmlPaxInfo.WriteStartElement("AdtCount");
                    xmlPaxInfo.WriteString(hashSearchDetails["adults"].ToString());
                    xmlPaxInfo.WriteEndElement();
                    xmlPaxInfo.WriteStartElement("ChdCount");
                    xmlPaxInfo.WriteString((hashSearchDetails["children"].ToString() == "0") ? "" : hashSearchDetails["children"].ToString());
                    xmlPaxInfo.WriteEndElement();
                    xmlPaxInfo.WriteStartElement("InfCount");
                    xmlPaxInfo.WriteString((hashSearchDetails["infants"].ToString() == "0") ? "" : hashSearchDetails["infants"].ToString());
                    xmlPaxInfo.WriteEndElement();
                    xmlPaxInfo.WriteEndElement();
                    xmlPaxInfo.WriteEndDocument();
                    xmlPaxInfo.Close();
                }
            }
        }

        /// <summary>
        /// Appends every ItineraryDetails node from MasterAirDetails_TP_OFF.xml under the root of
        /// MasterAirDetails_TP.xml and saves over the latter. If either file is missing, the second
        /// 1P result is cleared so ConcatXmlString ignores it. If the offline root is not
        /// MasterDetails, the null lookup throws; errors are logged with message and stack trace
        /// and leave flightBookingRes2 unchanged.
        /// </summary>
        private void MergeTpMasterXml(string xmlPath)
        {
            try
            {
                string xmlFilePath = xmlPath + "/MasterAirDetails_TP.xml";
                string xmlFileOffPath = xmlPath + "/MasterAirDetails_TP_OFF.xml";
                if (File.Exists(xmlFilePath) && File.Exists(xmlFileOffPath))
                {
                    XmlDocument xmlOnline = new XmlDocument();
                    xmlOnline.Load(xmlFilePath);
                    XmlDocument xmlOffline = new XmlDocument();
                    xmlOffline.Load(xmlFileOffPath);
                    XmlNodeList ndlstOffline = xmlOffline.SelectSingleNode("/MasterDetails").SelectNodes("/MasterDetails/ItineraryDetails");
                    foreach (XmlNode xNode in ndlstOffline)
                    {
                        // The node is imported with a deep copy because a node owned by one
                        // XmlDocument cannot be appended to another.
                        xmlOnline.DocumentElement.AppendChild(xmlOnline.ImportNode(xNode, true));
                    }
                    xmlOnline.Save(xmlFilePath);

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
        /// Logs the search as an external click. It parses searchStr into hashExternalDetails,
        /// fills an ExternalClick, and inserts it with mode 'I'. When isCacheFare is exactly
        /// "true", it asks the cache for a matching earlier hit and copies that hit's XML into this
        /// userHit's folder. Every exception, including a bad date or count, is swallowed, so
        /// logging never stops the search.
        /// </summary>
        public void userhitinsert(string searchStr, string userHit)
        {
            try
            {
                meta_ExternalClick.ExternalClick externalClick = new meta_ExternalClick.ExternalClick();
                meta_ExternalClick.ExternalClickHelper externalClickHelper = new meta_ExternalClick.ExternalClickHelper();
                if (searchStr.Contains("&amp;"))
                {
                    searchStr = searchStr.Replace("&amp;", "&");
                }
                string[] parameter = searchStr.Split('&');
                if (parameter.Length > 0)
                {
                    for (int i = 0; i < parameter.Length; i++)
                    {
                        string[] splitValue = parameter[i].Split('=');
                        hashExternalDetails.Add(splitValue[0], splitValue[1]);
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
                    // Any date2 marks the click as round trip R with that return date. Otherwise
                    // ReturnDate stays DateTime.MinValue, which ExternalClick_InsertDeleteSelect
                    // sends as NULL.
                    if (searchStr.Contains("date2"))
                    {
                        externalClick.ReturnDate = DateTime.Parse(hashExternalDetails["date2"].ToString());
                        externalClick.jType = "R";
                    }
                    else
                    {
                        externalClick.jType = "O";
                    }
                    externalClick.websiteId = ConfigurationManager.AppSettings["faresAccountNo"].ToString();
                    externalClick.User_IPadress = GetIP();
                    externalClick.userhit = userHit;
                    externalClick.mode = 'I';
                    externalClickHelper.ExternalClick_InsertDeleteSelect(externalClick);

                    //Caching

                    if (ConfigurationManager.AppSettings["isCacheFare"].ToString() == "true")
                    {
                        DataTable checkCache = externalClickHelper.CacheGDS_InsertSelect(externalClick);
                        // Only the first returned row's userHit is used as the copy source.
                        if (!Equals(checkCache, null) && checkCache.Rows.Count > 0)
                        {
                            CommonFunction.CopyXmlToNewUserHit(checkCache.Rows[0]["userHit"].ToString(), externalClick.websiteId, userHit);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns the client address, or an empty string when reading the request throws.
        /// </summary>
        private string GetIP()
        {
            string IP = "";
            try
            {
                IP = System.Web.HttpContext.Current.Request.UserHostAddress;
            }
            catch (Exception)
            {
                IP = "";
            }
            return IP;
        }
    }
}
