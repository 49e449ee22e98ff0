/*
 * Builds JSON requests for a flight-booking web service, sends them over HTTP and returns each
 * reply converted to XML. The instance methods follow a trip's flow: low-fare search, then fare
 * rules or fare verification, then booking creation from a stored price reply plus an ERP booking
 * XML, then retrieval by locator. Each method serializes its model with Json.NET, writes the
 * request JSON into the caller's xmlPath folder, and calls GetResponseSelf, which posts to the
 * configured base URL plus an action name. A reply counts as good only when its XML contains
 * "<success>true"; otherwise callers get null. GetTypeList supplies the geo-object type for search
 * endpoints from per-letter XML lookup files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;

public class CabinetAPI
{
    string SessionId = "";
    
    /// <summary>
    /// Returns the reply XML, or null when the call failed or the reply lacks a success flag. A
    /// jType of "R" adds a return leg; any other value sends a single outbound segment.
    /// </summary>
    public string SearchLowFareSearch(string DepartCode, string Arrival, string AirlineCode, string DepDt, string RetDt, string CabinClass,  int Adt, int Chd, int Inf, int yth, string xmlPath, string jType, bool IsFlaxiDate, bool IsDirectFlight, string accountNo)
    {
        Cabinetmodel objModel = new Cabinetmodel();
        objModel.segmentList = new List<segmentList>();
        segmentList segmentList = new segmentList();
        segmentList.departure = new departure();
        segmentList.departure.iata = DepartCode;
        // GetTypeList picks its lookup file by the code's first letter, so an empty code throws
        // there before any request is built.
        segmentList.departure.geoObjectType = GetTypeList(DepartCode).ToUpper();
        segmentList.destination = new destination();
        segmentList.destination.iata = Arrival;
        segmentList.destination.geoObjectType = GetTypeList(Arrival).ToUpper();
        segmentList.departureDate = new departureDate();
        // The date string must parse as a DateTimeOffset or this throws. Day, month and year are
        // then pulled out by formatting and re-parsing: the "dd" format of the 5th gives "05",
        // which Int32.Parse turns into 5.
        DateTimeOffset depdate = DateTimeOffset.Parse(DepDt);
        segmentList.departureDate.day  = Int32.Parse(depdate.ToString("dd"));
        segmentList.departureDate.month = Int32.Parse(depdate.ToString("MM"));
        segmentList.departureDate.year = Int32.Parse(depdate.ToString("yyyy"));
        objModel.segmentList.Add(segmentList);
        // The return leg swaps the ends, departing from Arrival and landing at DepartCode. RetDt
        // is parsed only in this branch, so it may be empty for one-way searches.
        if (jType == "R")
        {
            segmentList segmentListRet = new segmentList();
            segmentListRet.departure = new departure();
            segmentListRet.departure.iata = Arrival;
            segmentListRet.departure.geoObjectType = GetTypeList(Arrival).ToUpper();
            segmentListRet.destination = new destination();
            segmentListRet.destination.iata = DepartCode;
            segmentListRet.destination.geoObjectType = GetTypeList(DepartCode).ToUpper();
            segmentListRet.departureDate = new departureDate();
            DateTimeOffset redate = DateTimeOffset.Parse(RetDt);
            segmentListRet.departureDate.day = Int32.Parse(redate.ToString("dd"));
            segmentListRet.departureDate.month = Int32.Parse(redate.ToString("MM"));
            segmentListRet.departureDate.year = Int32.Parse(redate.ToString("yyyy"));
            objModel.segmentList.Add(segmentListRet);
        }        
        // Only non-zero counts are listed. With Adt 2, Chd 0, Inf 1 and yth 0, the list holds ADT
        // with count 2 and INF with count 1.
        objModel.requestPassengerTypeList = new List<requestPassengerTypeList>();
        if (Adt > 0)
        {
            objModel.requestPassengerTypeList.Add(new requestPassengerTypeList {passengerTypeCode ="ADT" , count = Adt});
        }
        if (Chd > 0)
        {
            objModel.requestPassengerTypeList.Add(new requestPassengerTypeList { passengerTypeCode = "CHD", count = Chd});
        }
        if (Inf > 0)
        {
            objModel.requestPassengerTypeList.Add(new requestPassengerTypeList { passengerTypeCode = "INF", count = Inf });
        }
        if (yth > 0)
        {
            objModel.requestPassengerTypeList.Add(new requestPassengerTypeList { passengerTypeCode = "YTH", count = yth });
        }
        objModel.searchOptions = new searchOptions();
        objModel.searchOptions.cabinClassList = new List<string>();
        // One cabin class is sent per search, uppercased.
        objModel.searchOptions.cabinClassList.Add(CabinClass.ToUpper());
        objModel.searchOptions.maxFares = 350;
        objModel.searchOptions.needBaggage = false;
        // Direct-only searches allow zero stops; all other searches allow up to two.
        objModel.searchOptions.maxNumberOfStops = IsDirectFlight ? 0 : 2;
        var closedUserGroupTypeList = new List<ClosedUserGroupTypeList>();
        ClosedUserGroupTypeList _ClosedUserGroupTypeList = new ClosedUserGroupTypeList();
        _ClosedUserGroupTypeList.code = "ALL";
        _ClosedUserGroupTypeList.name = "ALL";        
        closedUserGroupTypeList.Add(_ClosedUserGroupTypeList);
        objModel.searchOptions.closedUserGroupTypeList = closedUserGroupTypeList;        
        // All four fare sources go into a single search, so one reply can mix fares from each.
        var fareSourceList = new List<FareSourceList>();
        FareSourceList _FareSourceList = new FareSourceList();
        _FareSourceList.id = "FSC_IATA";
        fareSourceList.Add(_FareSourceList);
        FareSourceList _FareSourceList1 = new FareSourceList();
        _FareSourceList1.id = "FSC_Nego";
        fareSourceList.Add(_FareSourceList1);       
        FareSourceList _FareSourceList2 = new FareSourceList();
        _FareSourceList2.id = "FSC_Conso";
        fareSourceList.Add(_FareSourceList2);
        FareSourceList _FareSourceList3 = new FareSourceList();
        _FareSourceList3.id = "FSC_Web";
        fareSourceList.Add(_FareSourceList3);
        objModel.searchOptions.fareSourceList = fareSourceList;
        var Data = JsonConvert.SerializeObject(objModel);
        // The request is logged before the call, so the file exists even if the call fails. jType
        // is part of the name, so "R" gives 01_CB_LowFareSearchReq_RW_Req.json, and a later search
        // of the same type overwrites it.
        System.IO.File.WriteAllText(xmlPath + "/01_CB_LowFareSearchReq_" + jType + "W_Req.json", Data);
        string response = GetResponseSelf(Data, "search");
        // GetResponseSelf returns an empty string after failures, which fails this check. Callers
        // therefore see null both for a transport failure and for an unsuccessful reply.
        if (!object.Equals(response, null) && response.Contains("<success>true"))
        {
            return response;
        }
        return null;
    }

    /// <summary>
    /// A type of "fare" asks for fare rules with the fare id alone. Any other value verifies the
    /// fare with the fare id and the itinerary ids. Both branches log the request and return the
    /// reply XML or null.
    /// </summary>
    public string GetAirPrice(string fareId, List<string> ItineraryId, string xmlPath, string type)
    {
        if (type == "fare")
        {
            FlightFareModel objFare = new FlightFareModel();
            objFare.fareId = fareId;
            var Data = JsonConvert.SerializeObject(objFare);
            System.IO.File.WriteAllText(xmlPath + "/01_CB_AirFare_Req.json", Data);
            string response = GetResponseSelf(Data, "fare-rules");
            if (!object.Equals(response, null) && response.Contains("<success>true"))
            {
                return response;
            }
        }
        else
        {
            FlightValidateModel objValidate = new FlightValidateModel();
            objValidate.fareId = fareId;
            objValidate.itineraryIdList = ItineraryId;
            var Data = JsonConvert.SerializeObject(objValidate);
            System.IO.File.WriteAllText(xmlPath + "/01_CB_AirPrice_Req.json", Data);
            string response = GetResponseSelf(Data, "verify-fare");
            if (!object.Equals(response, null) && response.Contains("<success>true"))
            {
                return response;
            }
        }
        return null;
    }

    /// <summary>
    /// Combines two XML sources into a booking request: 01_CB_AirPrice_Res.xml in xmlPath, read as
    /// a DataSet with a "fare" table, and the ERP booking XML at ErpXmlPath with the
    /// Imp_BookingTripPassenger and Imp_Booking tables. ReadXml throws if either file is missing.
    /// </summary>
    public string GetBookPrice(string ErpXmlPath, string xmlPath, string Index)
    {
        DataSet dsAirPrice = new DataSet();
        dsAirPrice.ReadXml(xmlPath + "/01_CB_AirPrice_Res.xml");
        if (!object.Equals(dsAirPrice, null))
        {
            DataSet dsBooking = new DataSet();
            dsBooking.ReadXml(ErpXmlPath);

            var application = new Application();
            // Only the first row of the fare table is used, for both the fare id and the
            // instant-purchase flag.
            application.fareId = dsAirPrice.Tables["fare"].Rows[0]["fareId"].ToString();
            var bookingOptions = new BookingOptions();
            // Only the exact text "true" turns instant ticketing on; "True" or an empty value
            // gives false.
            bookingOptions.instantTicketOrder = dsAirPrice.Tables["fare"].Rows[0]["instantPurchaseRequired"].ToString() == "true" ? true : false;
            application.bookingOptions = bookingOptions;
            var passengerList = new List<PassengerList>();
            // One passenger entry is built per row of Imp_BookingTripPassenger, in row order.
            for (int i = 0; i < dsBooking.Tables["Imp_BookingTripPassenger"].Rows.Count; i++)
            {
                PassengerList _PassengerList = new PassengerList();
                // PassengerType is compared case-insensitively. Adults keep their own uppercased
                // title, and children get a fixed tag. Any other type, unknown values included, is
                // treated as an infant here and again in the type code below.
                if (dsBooking.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerType"].ToString().ToLower() == "adult")
                {
                    _PassengerList.title = dsBooking.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerTitle"].ToString().ToUpper();
                }
                else if (dsBooking.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerType"].ToString().ToLower() == "child")
                {
                    _PassengerList.title = "CHD";
                }
                else
                {
                    _PassengerList.title = "INF";
                }
                _PassengerList.firstName = dsBooking.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerFirstName"].ToString();
                _PassengerList.lastName = dsBooking.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerLastName"].ToString();
                if (dsBooking.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerType"].ToString().ToLower() == "adult")
                {
                    _PassengerList.passengerTypeCode = "ADT";
                }
                else if (dsBooking.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerType"].ToString().ToLower() == "child")
                {
                    _PassengerList.passengerTypeCode = "CHD";
                }
                else
                {
                    _PassengerList.passengerTypeCode = "INF";
                }
                string passengerTitle = dsBooking.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerTitle"].ToString().ToUpper();
                // Gender comes from the title alone: only MR or MSTR give MALE, and every other
                // title, empty included, gives FEMALE.
                _PassengerList.gender = passengerTitle == "MR" || passengerTitle == "MSTR" ? "MALE" : "FEMALE";
                _PassengerList.dateOfBirth = new DateOfBirth();
                // The birth date is parsed only when present. Otherwise the DateOfBirth object is
                // sent with its fields left unset.
                if (!string.IsNullOrEmpty(dsBooking.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerDOB"].ToString()))
                {
                    DateTimeOffset chddate = DateTimeOffset.Parse(dsBooking.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerDOB"].ToString());
                    _PassengerList.dateOfBirth.day = Int32.Parse(chddate.ToString("dd"));
                    _PassengerList.dateOfBirth.month = Int32.Parse(chddate.ToString("MM"));
                    _PassengerList.dateOfBirth.year = Int32.Parse(chddate.ToString("yyyy"));
                }                
                _PassengerList.operationalContactData = new OperationalContactData();
                // The email comes from the first Imp_Booking row and the phone from the first
                // passenger row, so every passenger carries the same contact. Plus signs are
                // removed, so "+12345" is sent as "12345".
                _PassengerList.operationalContactData.emailAddress = dsBooking.Tables["Imp_Booking"].Rows[0]["BillingPersonEmail"].ToString();
                _PassengerList.operationalContactData.phoneNumber = dsBooking.Tables["Imp_BookingTripPassenger"].Rows[0]["PassengerPhoneNum"].ToString().Replace("+","");

                _PassengerList.operationalContactData.emailAddressRefused = false;
                _PassengerList.operationalContactData.phoneNumberRefused = false;
                // A travel document is attached only when the price reply has a ruleSet table with
                // at least one row. It shares the passenger's DateOfBirth object rather than a
                // copy.
                if (dsAirPrice.Tables.Contains("ruleSet"))
                {
                    if (dsAirPrice.Tables["ruleSet"].Rows.Count > 0)
                    {
                        TravelDocument travelDocument = new TravelDocument();
                        travelDocument.number = "UA12345678";
                        travelDocument.nationality = new Nationality();
                        travelDocument.nationality.iso = "UA";
                        travelDocument.issuingCountry = new IssuingCountry();
                        travelDocument.issuingCountry.iso = "UA";
                        travelDocument.expiration = new Expiration();
                        travelDocument.expiration.day = 12;
                        travelDocument.expiration.month = 12;
                        travelDocument.expiration.year = 2025;
                        travelDocument.type = "IDENTITY_CARD_I";
                        travelDocument.dateOfBirth = _PassengerList.dateOfBirth;

                        _PassengerList.travelDocument = travelDocument;
                    }
                }

                passengerList.Add(_PassengerList);
            }
            application.passengerList = passengerList;            
            application.billingInformation = new BillingInformation();
            application.billingInformation.phoneNumber = "5550100100";
            application.billingInformation.email = "bookings@travel-agency.example";
            application.billingInformation.country = "US";
            application.billingInformation.city = "Springfield";
            application.billingInformation.street = "100 Sample Street, Springfield";
            application.billingInformation.zipCode = "00000";
            application.billingInformation.lastName = "Doe";
            application.billingInformation.firstName = "John";
            var Data = JsonConvert.SerializeObject(application);
            System.IO.File.WriteAllText(xmlPath + "/01_CB_AirBooking_Req.json", Data);
            // GetResponseSelf never retries create-booking, so one failed attempt makes this
            // method return null.
            string response = GetResponseSelf(Data, "create-booking");
            if (!object.Equals(response, null) && response.Contains("<success>true"))
            {
                return response;
            }
        }       
        return null;
    }

    /// <summary>
    /// Looks up an existing booking by its locator and asks for flight info, ticket numbers and
    /// stored ancillaries. Returns the reply XML or null.
    /// </summary>
    public string GetBookRetrievePrice(string PNRStr, string xmlPath)
    {
        RetrieveModel objModel = new RetrieveModel();
        objModel.bookingData = new BookingData();
        objModel.bookingData.locator = PNRStr;
        objModel.retrieveOptions = new RetrieveOptions();
        objModel.retrieveOptions.readFlightInfo = true;
        objModel.retrieveOptions.readTicketNumbers = true;
        objModel.retrieveOptions.readStoredAncillaries = true;
        var Data = JsonConvert.SerializeObject(objModel);
        System.IO.File.WriteAllText(xmlPath + "/01_CB_AirBookRetrieve_Req.json", Data);
        string response = GetResponseSelf(Data, "retrieve-booking-plus");
        if (!object.Equals(response, null) && response.Contains("<success>true"))
        {
            return response;
        }
        return null;
    }

    /// <summary>
    /// Posts the JSON to the cbUrl app setting plus actionType, sending login and password headers.
    /// Returns the reply converted from JSON to XML under a "Root" element, or an empty string if
    /// the request fails. Only WebException is caught; other exceptions reach the caller.
    /// </summary>
    public static String GetResponseSelf(string requestData, string actionType)
    {
        var result = string.Empty;
        int retry = 0;
        // The loop runs at most twice. On the first WebException for any action but
        // create-booking, retry is set and continue jumps to the always-true condition for a
        // second attempt. A second failure, or any create-booking failure, falls through to the
        // final break. A search that fails twice therefore posts twice and returns an empty
        // string.
        do
        {
            try
            {
                var webRequest = (HttpWebRequest)WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["cbUrl"] + actionType);
                webRequest.ContentType = "application/json";
                webRequest.Accept = "application/json";
                webRequest.Method = "POST";

                webRequest.Headers.Add("login", "YOUR_LOGIN");
                webRequest.Headers.Add("password", "YOUR_PASSWORD");
                webRequest.KeepAlive = false;
                // ServicePointManager is static, so this sets TLS 1.2 for every HttpWebRequest in
                // the app domain, not just this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                using (var sw = new StreamWriter(webRequest.GetRequestStream()))
                {
                    sw.Write(requestData);
                }

                var response = (HttpWebResponse)webRequest.GetResponse();

                using (var sr = new StreamReader(response.GetResponseStream()))
                {
                    var sessionid = response.Headers["apihubFlowId"].ToString();
                    // The JSON body is wrapped in a Root element, so a JSON property success: true
                    // becomes <success>true</success>, which is the text callers test for. A body
                    // that is not valid JSON throws a Json.NET exception, which the WebException
                    // handler does not catch.
                    result = JsonConvert.DeserializeXmlNode(sr.ReadToEnd(), "Root").OuterXml;
                }
                break;
            }
            catch (WebException e)
            {
                if (retry == 0 && actionType != "create-booking")
                {
                    retry = 1;
                    continue;
                }
                else
                {
                    if (e.Response != null)
                    {
                        string strjson = new StreamReader(e.Response.GetResponseStream()).ReadToEnd();
                    }
                }
            }
            break;
        } while (true);

        return result;
    }

    /// <summary>
    /// Applies the same JSON-to-XML conversion as GetResponseSelf, with the same "Root" wrapper, to
    /// JSON obtained elsewhere.
    /// </summary>
    public static String ConvertJsonToXml(string result)
    {
        return JsonConvert.DeserializeXmlNode(result, "Root").OuterXml;
    }
    /// <summary>
    /// Returns the type of the first destination whose code starts with prefixText or whose name
    /// contains it, ignoring case.
    /// </summary>
    public string GetTypeList(string prefixText)
    {

        // The first character picks the lookup file, so "LON" reads L.xml. An empty prefixText
        // makes Substring throw.
        string tbl = prefixText.Substring(0, 1).Trim().ToUpper();
        // MapPath goes through HttpContext.Current, so this works only while a web request is
        // being handled.
        string filepath = HttpContext.Current.Server.MapPath("xmlfiles/Destination/" + tbl + ".xml");
        XElement tList = XElement.Load(filepath);

        var Code =
          from x in tList.Elements("Destination")
          where x.Element("code").Value.ToUpper().StartsWith(prefixText.ToUpper())
          select x.Element("type").Value;

        var Name =
         from x in tList.Elements("Destination")
         where x.Element("DestinationName").Value.ToUpper().Contains(prefixText.ToUpper())
         select x.Element("type").Value;

        // Code matches come before name matches, so a code prefix hit wins over a name that merely
        // contains the text.
        var Final = Code.Concat(Name);
        // When nothing matches, the lookup falls back to the entry whose code starts with NORESULT
        // and returns its DestinationStr instead of a type.
        if (!Final.Any())
        {
            prefixText = "NORESULT";
            Final =
                 from noRes in tList.Elements("Destination")
                 where noRes.Element("code").Value.ToUpper().StartsWith(prefixText.ToUpper())
                 select noRes.Element("DestinationStr").Value;
        }
        // If the fallback also finds nothing, FirstOrDefault yields null and the ToString call
        // throws.
        return Final.FirstOrDefault().ToString();
    }
}
