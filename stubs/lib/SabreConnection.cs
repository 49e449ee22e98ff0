// Stand-in for the Sabre web-services C# connection library (SabreApi.Connection.CSharp), which is not available here:
// only the members the project calls. It posts the SOAP document to the address of the "sabreUrl" setting and returns
// the reply text (a SOAP fault included), or an empty string when nothing came back.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace SabreApi.Connection.CSharp
{
    public class Connection
    {
        public string SendRequest(XmlDocument request)
        {
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["sabreUrl"]);
                webRequest.Method = "POST";
                webRequest.ContentType = "text/xml; charset=utf-8";
                byte[] body = Encoding.UTF8.GetBytes(request.OuterXml);
                using (Stream stream = webRequest.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                WebResponse webResponse;
                try
                {
                    webResponse = webRequest.GetResponse();
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    webResponse = ex.Response;
                }
                using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
