/*
 * Builds a low-fare flight search as JSON, saves a copy to disk and posts it to a configured
 * endpoint with Basic authorization. SearchLowFareSearch maps the trip type, joins the permitted
 * airline list and serializes the request. It then stores GetCredential's token in SessionId and
 * calls GetResponseSelf. GetResponseSelf returns the JSON reply converted to XML, so callers test
 * XML text such as a status element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using System.Xml.Serialization;
using Newtonsoft.Json;

public class BrightsunAPI
{
    #region Methods

    public string SearchLowFareSearch(string DepartCode, string Arrival, string AirlineCode, string DepDt, string RetDt, string CabinClass, int Adt, int Chd, int Inf, int yth, string xmlPath, string jType, bool IsFlaxiDate, bool IsDirectFlight, List<string> DBOfferPermittedAirlineList = null, string CompanyCode = "YOUR_COMPANY_CODE", string websiteName = "travelshop.example")
    {
        // Maps "R" to "RT" and "O" to "OW"; any other value passes unchanged, and jType must not
        // be null.
        if (jType.Equals("R"))
        {
            jType = "RT";
        }
        else if (jType.Equals("O"))
        {
            jType = "OW";
        }

        string offerPermittedAirlineListAsString = "";

        if (DBOfferPermittedAirlineList != null && DBOfferPermittedAirlineList.Count > 0)
        {
            foreach (var item in DBOfferPermittedAirlineList)
            {
                offerPermittedAirlineListAsString += item + ",";
            }
            // Drops the trailing comma from the loop, e.g. "BA,EK," becomes "BA,EK".
            offerPermittedAirlineListAsString = offerPermittedAirlineListAsString.Substring(0, offerPermittedAirlineListAsString.Length - 1);
        }

        // A non-empty joined airline list takes the place of AirlineCode, and passenger counts are
        // sent as strings.
        var jsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(new
        {

            triptype = jType,
            DepartCode = DepartCode,
            ArrivalCode = Arrival,
            AirlineCode = string.IsNullOrEmpty(offerPermittedAirlineListAsString) ? AirlineCode : offerPermittedAirlineListAsString,
            DepartDate = DepDt,
            ReturnDate = RetDt,
            CabinClasss = CabinClass,
            IsFlaxSearch = IsFlaxiDate,
            IsDirectFlight = IsDirectFlight,
            Adt = Adt.ToString(),
            Inf = Inf.ToString(),
            Chd = Chd.ToString(),
            Yht = yth.ToString(),
            CompanyCode = CompanyCode,
            websitename = websiteName,
            LiveOrTest = "Live"
        });


        // The file name uses the mapped trip type, e.g. "RT" gives
        // "01_BR_LowFareSearchReq_RTW_Req.json", and the xmlPath directory must already exist.
        System.IO.File.WriteAllText(xmlPath + "/01_BR_LowFareSearchReq_" + jType + "W_Req.json", jsonStr);

        SessionId = this.GetCredential();

        string result;
        // Request Call  
        result = GetResponseSelf(jsonStr, "BSFlight/flightsearch", SessionId);

        // An empty string from a failed call lacks the status tag, so the method returns null.
        if (!Equals(result, null) && result.Contains("<status>OK"))
        {

            return result;
        }
        else
        {
            return null;
        }

    }

    public string GetCredential()
    {
        // Encodes "code:password" as UTF-8 and then Base64, the form an HTTP Basic header expects.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(("YOUR_COMPANY_CODE" + ":" + "YOUR_API_PASSWORD").ToCharArray()));
    }

    static public string GetResponseSelf(string requestData, string actionType, string sessionToken = null)
    {
        string strResult = string.Empty;
        try
        {
            // The URL is the "brUrl" app setting with the action path appended, e.g. that base
            // plus "BSFlight/flightsearch".
            HttpWebRequest webRequest = WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["brUrl"] + actionType) as HttpWebRequest;
            webRequest.ContentType = "application/json-patch+json";
            webRequest.Method = "POST";
            if (!string.IsNullOrEmpty(sessionToken))
            {
                webRequest.Headers.Add("Authorization", "Basic " + sessionToken);
            }
            // Disposing the writer closes the request stream before GetResponse sends the request.
            using (StreamWriter writer = new StreamWriter(webRequest.GetRequestStream()))
            {
                writer.Write(requestData);
            }
            using (StreamReader sr = new StreamReader(webRequest.GetResponse().GetResponseStream()))
            {

                // The reply JSON is wrapped under a "Root" element and returned as XML text.
                strResult = Newtonsoft.Json.JsonConvert.DeserializeXmlNode(sr.ReadToEnd(), "Root").OuterXml;
            }
        }
        catch (WebException ex)
        {
            // The error body is read but not kept, so strResult stays empty.
            if (ex.Response != null)
            {
                using (StreamReader sr1 = new StreamReader(ex.Response.GetResponseStream()))
                {
                    var ss = sr1.ReadToEnd();
                }
            }
        }
        return strResult;
    }

    /// <summary>
    /// Applies the same JSON-to-XML conversion as GetResponseSelf to an already fetched reply.
    /// </summary>
    public static string ConvertJsonToXml(string result)
    {
        return Newtonsoft.Json.JsonConvert.DeserializeXmlNode(result, "Root").OuterXml;
    }
    #endregion

    #region Private Fields 

    /// <summary>
    /// Holds the Base64 credential set by each search.
    /// </summary>
    private string SessionId = "";

    #endregion
}
