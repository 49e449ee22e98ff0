// Stand-in for the Travelport Universal API C# connection library (Travelport.UniversalApi.Connection.CSharp),
// which is not available here: only the members the project calls. It posts the request in a SOAP 1.1 envelope to Uri
// with Basic authentication and returns the reply document (a SOAP fault included), or null when nothing came back.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace Travelport.UniversalApi.Connection.CSharp
{
    public class Connection
    {
        public Uri Uri { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public XmlDocument SendRequest(XmlDocument request)
        {
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(Uri);
                webRequest.Method = "POST";
                webRequest.ContentType = "text/xml; charset=utf-8";
                webRequest.Headers.Add("SOAPAction", "\"\"");
                if (!string.IsNullOrEmpty(UserName))
                {
                    webRequest.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Password)));
                }
                byte[] body = Encoding.UTF8.GetBytes("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>"
                    + request.DocumentElement.OuterXml + "</soapenv:Body></soapenv:Envelope>");
                using (Stream stream = webRequest.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                XmlDocument response = new XmlDocument();
                try
                {
                    using (WebResponse webResponse = webRequest.GetResponse())
                    {
                        response.Load(webResponse.GetResponseStream());
                    }
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    response.Load(ex.Response.GetResponseStream());
                }
                return response;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
