// Supplier stand-in: one program that serves every supplier's protocol on 127.0.0.1 (port 8091 by default), each under
// its own path, answering each search from the request (legs, dates, passengers, carriers) and the flights in flights.xml.
// Usage: mono Suppliers.exe [port]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Suppliers
{
    public static class Program
    {
        static readonly Dictionary<string, Func<string, HttpListenerRequest, Reply>> handlers = new Dictionary<string, Func<string, HttpListenerRequest, Reply>>
        {
            { "/tp/", Travelport.Handle },
            { "/pc/", Pc.Handle },
            { "/sabre", Sabre.Handle },
            { "/vibe/", Vibe.Handle },
            { "/mystifly/", Mystifly.Handle },
            { "/brightsun/", Brightsun.Handle },
            { "/aerticket/", Cabinet.Handle },
        };

        public static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "8091";
            Schedule.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "flights.xml"));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("suppliers listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Reply reply;
                try
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    reply = new Reply(404, "text/plain", "no supplier at " + context.Request.Url.AbsolutePath);
                    foreach (KeyValuePair<string, Func<string, HttpListenerRequest, Reply>> handler in handlers)
                    {
                        if (context.Request.Url.AbsolutePath.StartsWith(handler.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            reply = handler.Value(body, context.Request);
                        }
                    }
                }
                catch (Exception ex)
                {
                    reply = new Reply(500, "text/plain", ex.ToString());
                }
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Body);
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = reply.ContentType;
                foreach (KeyValuePair<string, string> header in reply.Headers)
                {
                    context.Response.Headers[header.Key] = header.Value;
                }
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }

    public class Reply
    {
        public int Status;
        public string ContentType, Body;
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public Reply(int status, string contentType, string body)
        {
            Status = status;
            ContentType = contentType;
            Body = body;
        }
    }
}
