/*
 * Sends a flight fare search to a JSON endpoint and returns the reply converted to XML.
 * GetLowFareSearchRes first posts the login body from GetCreateSession through GetResponseSelf. It
 * saves that reply to disk and takes Root/Data/SessionId from it when it holds a true Success
 * element. With an id, it fills the private request classes, serialises them with Json.NET and
 * posts them with the id as a bearer token. The id and the last result are instance fields, so
 * they carry over between calls on one object.
 */
using System;
using System.Linq;
using System.Web;
using System.IO;
using System.Net;
using System.Xml;
using Newtonsoft.Json;
using System.Collections.Generic;

public class MystiflyAPICall
{
    #region global declariation

    /// <summary>
    /// Holds the last search reply as XML and is returned as is, so it stays null, or keeps an
    /// earlier reply, when the search post never runs on this call.
    /// </summary>
    string SearchResultObj;
    /// <summary>
    /// Set only from a successful session reply and never cleared, so a later call whose session
    /// step fails still searches with the earlier id.
    /// </summary>
    string SessionId = "";
    ExceptionHandler ExceptionHandler = new ExceptionHandler();
    #endregion

    public string GetLowFareSearchRes(string DepDt, string RetDt, string DepartCode, string Arrival, string CabinClass, int Adt, int Chd, int Inf, string jType, string xmlPath, string DepartType, string ReturnType, List<string> DBOfferPermittedAirlineList = null, List<string> prohibitedAirlineCodeList = null, string xmlNameSuffix = "", string currency = null, bool isReturnOneWay = false, string accountNo = null, String Dir = null)
    {
        try
        {
            String CreateSessionRes = GetResponseSelf(GetCreateSession(), "CreateSession");
            // GetResponseSelf returns an empty string, not null, on a web error, so LoadXml below
            // then throws and the catch at the end takes over.
            if (!Equals(CreateSessionRes, null))
            {

                XmlDocument xml = new XmlDocument();
                xml.LoadXml(CreateSessionRes);

                xml.Save(xmlPath + "/CreateSession_Res_MY.xml");
                if (CreateSessionRes.Contains("<Success>true"))
                {
                    // The path holds because GetResponseSelf wraps the JSON reply in a Root
                    // element, so a top-level Data object becomes Root/Data.
                    SessionId = xml.SelectSingleNode("Root/Data/SessionId").InnerText;
                }
            }
            if (!string.IsNullOrEmpty(SessionId))
            {

                Root RQ = new Root();
                RQ.OriginDestinationInformations = new List<OriginDestinationInformation>();
                // For R a second leg is added with the ends swapped and the return date, e.g. A to
                // B on DepDt, then B to A on RetDt; any other value gives one outbound leg.
                if (jType == "R")
                {
                    RQ.OriginDestinationInformations.Add(new OriginDestinationInformation { DepartureDateTime = DepDt, OriginLocationCode = DepartCode, DestinationLocationCode = Arrival });
                    RQ.OriginDestinationInformations.Add(new OriginDestinationInformation { DepartureDateTime = RetDt, OriginLocationCode = Arrival, DestinationLocationCode = DepartCode });
                }
                else
                {
                    RQ.OriginDestinationInformations.Add(new OriginDestinationInformation { DepartureDateTime = DepDt, OriginLocationCode = DepartCode, DestinationLocationCode = Arrival });
                }
                TravelPreferences Preferences = new TravelPreferences { MaxStopsQuantity = "All", CabinPreference = CabinClass };
                // Only R and O set AirTripType; any other jType leaves it null in the serialised
                // request.
                if (jType == "R")
                {
                    Preferences.AirTripType = "Return";
                }
                else if (jType == "O")
                {
                    Preferences.AirTripType = "OneWay";
                }

                RQ.TravelPreferences = Preferences;
                RQ.PricingSourceType = "Public";
                RQ.IsRefundable = true;
                RQ.PassengerTypeQuantities = new List<PassengerTypeQuantity>();
                // Types with a zero or negative count are left out, so 2 adults, 0 children and 0
                // infants send one ADT entry with quantity 2.
                if (Adt > 0)
                {
                    RQ.PassengerTypeQuantities.Add(new PassengerTypeQuantity { Code = "ADT", Quantity = Adt });
                }
                if (Chd > 0)
                {
                    RQ.PassengerTypeQuantities.Add(new PassengerTypeQuantity { Code = "Chd", Quantity = Chd });
                }
                if (Inf > 0)
                {
                    RQ.PassengerTypeQuantities.Add(new PassengerTypeQuantity { Code = "Inf", Quantity = Inf });
                }
                string requestData = JsonConvert.SerializeObject(RQ);
                SearchResultObj = GetResponseSelf(requestData, "v2/Search/Flight", SessionId);
            }

        }
        catch (Exception ex)
        {
            // Only the stack trace and any result so far are logged, and the method then returns
            // SearchResultObj.
            ExceptionHandler.WriteAPIError(ex.StackTrace + "_____" + "__Res__" + SearchResultObj);
        }
        return SearchResultObj;
    }

    #region Create Session
    public string GetCreateSession()
    {
        return "{\"Password\":\"YOUR_PASSWORD\",\"AccountNumber\":\"YOUR_ACCOUNT_NUMBER\",\"UserName\":\"YOUR_USER_NAME\"}";
    }
    #endregion

    /// <summary>
    /// Posts requestData to the myUrl app setting joined to actionType by plain concatenation, so
    /// any separator must be part of myUrl. The reply is returned as XML under a Root element;
    /// after a WebException the result stays an empty string.
    /// </summary>
    public static string GetResponseSelf(string requestData, string actionType, string sessionToken = null)
    {
        string result = string.Empty;
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["myUrl"] + actionType);
            request.ContentType = "application/json-patch+json";
            request.Method = "POST";
            if (!string.IsNullOrEmpty(sessionToken))
            {
                request.Headers.Add("Authorization", "Bearer " + sessionToken);
            }

            // The writer is disposed before GetResponse runs, so the body is flushed and the
            // request stream closed first.
            using (var stream = new StreamWriter(request.GetRequestStream()))
            {
                stream.Write(requestData);
            }

            using (var stream = new StreamReader(request.GetResponse().GetResponseStream()))
            {
                // DeserializeXmlNode needs one root element, which the Root name supplies around
                // the reply's top-level properties.
                result = JsonConvert.DeserializeXmlNode(stream.ReadToEnd(), "Root").OuterXml;
            }
        }
        catch (WebException wex)
        {
            // Handle the web exception.
            if (wex.Response != null)
            {
                var response = new StreamReader(wex.Response.GetResponseStream()).ReadToEnd();
            }
        }
        return result;
    }
    /// <summary>
    /// Uses the same JSON-to-XML step as GetResponseSelf, for a JSON string already in hand.
    /// </summary>
    public static string ConvertJsonToXml(string result)
    {
        return JsonConvert.DeserializeXmlNode(result, "Root").OuterXml;
    }
    private class Preferences
    {
        public CabinClassPreference CabinClassPreference { get; set; }
    }

    private class CabinClassPreference
    {
        public string CabinType { get; set; }
        public string PreferenceLevel { get; set; }
    }

    private class OriginDestinationInformation
    {
        public string DepartureDateTime { get; set; }
        public string OriginLocationCode { get; set; }
        public string DestinationLocationCode { get; set; }
    }

    private class PassengerTypeQuantity
    {
        public string Code { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>
    /// Forms the search request body; Json.NET writes property names as declared, so renaming one
    /// changes the JSON field it becomes.
    /// </summary>
    private class Root
    {
        public List<OriginDestinationInformation> OriginDestinationInformations { get; set; }
        public TravelPreferences TravelPreferences { get; set; }
        public string PricingSourceType { get; set; }
        public bool IsRefundable { get; set; }
        public List<PassengerTypeQuantity> PassengerTypeQuantities { get; set; }
    }
    private class TravelPreferences
    {
        public string MaxStopsQuantity { get; set; }
        public string CabinPreference { get; set; }
        public string AirTripType { get; set; }
    }
}
