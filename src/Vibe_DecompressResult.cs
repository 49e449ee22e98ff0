/*
 * Builds flight search request XML for a second supplier and exchanges XML with it over HTTP.
 * SearchLowFareSearch writes a plain, namespace-free request file to disk. CallVibeAPI sends a
 * request string as a header and returns the response body. postXMLData posts an XML body and
 * returns the response text, including error bodies. GetXMLStringShop reads a file back into a
 * string. Both HTTP methods append their path argument to the vbUrl setting and authenticate with
 * HTTP Basic credentials.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Xsl;

public class Vibe_DecompressResult
{
    /// <summary>
    /// Writes the request file 01_VB_LowFareSearchReq_ + jType + W_Rq.xml under xmlPath,
    /// overwriting any existing file. Values are written as element text rather than attributes,
    /// and one Passenger element is written per traveller.
    /// </summary>
    public void SearchLowFareSearch(string DepDt, string RetDt, string DepartCode, string Arrival, string CabinClass, int Adt, int Chd, int Inf, string jType, string xmlPath, string accountNo= null)
    {
        XmlTextWriter FltSrcReqXML = new XmlTextWriter(xmlPath.ToString() + "/01_VB_LowFareSearchReq_" + jType + "W_Rq.xml", null);
        FltSrcReqXML.Formatting = System.Xml.Formatting.Indented;
        FltSrcReqXML.WriteStartDocument();
        FltSrcReqXML.WriteStartElement("FlightSearchReq");
        FltSrcReqXML.WriteStartElement("OutboundFlight");
        FltSrcReqXML.WriteStartElement("Departure");
        FltSrcReqXML.WriteString(DepartCode);
        FltSrcReqXML.WriteEndElement();
        FltSrcReqXML.WriteStartElement("Destination");
        FltSrcReqXML.WriteString(Arrival);
        FltSrcReqXML.WriteEndElement();
        FltSrcReqXML.WriteStartElement("Date");
        FltSrcReqXML.WriteString(DepDt);
        FltSrcReqXML.WriteEndElement();
        FltSrcReqXML.WriteEndElement();
        // A jType of exactly "R" adds an inbound flight with the route reversed and dated RetDt.
        if (jType == "R")
        {
            FltSrcReqXML.WriteStartElement("InboundFlight");
            FltSrcReqXML.WriteStartElement("Departure");
            FltSrcReqXML.WriteString(Arrival);
            FltSrcReqXML.WriteEndElement();
            FltSrcReqXML.WriteStartElement("Destination");
            FltSrcReqXML.WriteString(DepartCode);
            FltSrcReqXML.WriteEndElement();
            FltSrcReqXML.WriteStartElement("Date");
            FltSrcReqXML.WriteString(RetDt);
            FltSrcReqXML.WriteEndElement();
            FltSrcReqXML.WriteEndElement();
        }
        FltSrcReqXML.WriteStartElement("JourneyType");
        FltSrcReqXML.WriteString(jType);
        FltSrcReqXML.WriteEndElement();

        FltSrcReqXML.WriteStartElement("CabinClass");
        FltSrcReqXML.WriteString(CabinClass);
        FltSrcReqXML.WriteEndElement();

        FltSrcReqXML.WriteStartElement("Passengers");
        for (int i = 0; i < Adt; i++)
        {
            FltSrcReqXML.WriteStartElement("Passenger");
            FltSrcReqXML.WriteAttributeString("Type", "adult");
            FltSrcReqXML.WriteEndElement();
        }
        for (int i = 0; i < Chd; i++)
        {
            FltSrcReqXML.WriteStartElement("Passenger");
            FltSrcReqXML.WriteAttributeString("Type", "child");
            FltSrcReqXML.WriteEndElement();
        }
        for (int i = 0; i < Inf; i++)
        {
            FltSrcReqXML.WriteStartElement("Passenger");
            FltSrcReqXML.WriteAttributeString("Type", "infant");
            FltSrcReqXML.WriteEndElement();
        }
        FltSrcReqXML.WriteEndElement();
        FltSrcReqXML.WriteEndElement();
        FltSrcReqXML.Close();
    }
    /// <summary>
    /// Sends requestXML in a request header rather than in the body, using the default GET method.
    /// It returns the body only for status 200 and null for other success codes. Error statuses
    /// throw WebException from GetResponse, which is written to the console and rethrown.
    /// </summary>
    public static string CallVibeAPI(string requestXML, string api)
    {
        string output = null;
        try
        {
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["vbUrl"] + api);
            request.Accept = "application/xml";
            request.Headers.Add("requestXml", requestXML);

            // Basic authentication uses the Base64 encoding of the ASCII text "user:password".
            var credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes("API_USER:API_PASSWORD"));
            request.Headers.Add("Authorization", "Basic " + credentials);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    output = new StreamReader(response.GetResponseStream()).ReadToEnd();
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            throw;
        }
        return output;
    }
    /// <summary>
    /// Parses requestXml before any network call, so malformed input throws XmlException. On
    /// success, the response is parsed and re-serialized, and a non-XML body throws. A WebException
    /// with a response returns that error body unparsed. One without a response returns the empty
    /// document's OuterXml, which is an empty string.
    /// </summary>
    public string postXMLData(string destinationUrl, string requestXml)
    {
        // This setting is process-wide and affects every later connection made through
        // ServicePointManager.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["vbUrl"] + destinationUrl);
        var credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes("API_USER:API_PASSWORD"));
        request.Headers.Add("Authorization", "Basic " + credentials);
        request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        request.ContentType = "text/xml; charset=utf-8";
        request.Method = "POST";
        XmlDocument reqDoc = new XmlDocument();
        reqDoc.LoadXml(requestXml);
        using (Stream stream = request.GetRequestStream())
        {
            reqDoc.Save(stream);
        }

        XmlDocument doc = new XmlDocument();
        try
        {
            HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse();
            Stream respStream = httpResponse.GetResponseStream();
            StreamReader reader = new StreamReader(respStream);
            string result = reader.ReadToEnd();
            reader.Close();
            doc.LoadXml(result);
        }
        catch (WebException e)
        {
            WebResponse resp = e.Response;
            if (resp != null)
            {
                Stream respStream = resp.GetResponseStream();
                var result = new StreamReader(respStream).ReadToEnd();
                resp.Close();
                return result;
            }
        }
        return doc.OuterXml;
    }
    /// <summary>
    /// Only XmlException is caught, and in that case the result is the empty document serialized as
    /// an empty string. Other errors, such as a missing file, propagate to the caller.
    /// </summary>
    private string GetXMLStringShop(string filePath)
    {
        XmlDocument doc = new XmlDocument();
        try { doc.Load(filePath); }
        catch (XmlException e) { Console.WriteLine(e.Message); }
        StringWriter sw = new StringWriter();
        XmlTextWriter xw = new XmlTextWriter(sw);
        doc.WriteTo(xw);
        return sw.ToString();
    }
}
