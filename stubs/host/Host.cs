// Stand-in for IIS, which is not available here: listens on 127.0.0.1 and hands each request to Mono's ASP.NET runtime
// for the site folder. Usage: mono ZenvoToHost.exe <site folder> <port>
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Hosting;

namespace HostCompat
{
    public class AspHost : MarshalByRefObject
    {
        public string Process(string page, string query, out int status, out string contentType)
        {
            StringWriter output = new StringWriter();
            CapturingWorkerRequest request = new CapturingWorkerRequest(page, query, output);
            HttpRuntime.ProcessRequest(request);
            status = request.Status;
            contentType = request.ContentType;
            return output.ToString();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    public class CapturingWorkerRequest : SimpleWorkerRequest
    {
        public int Status = 200;
        public string ContentType = "text/plain";

        public CapturingWorkerRequest(string page, string query, TextWriter output) : base(page, query, output) { }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Status = statusCode;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            // Response headers other than Content-Type are dropped, cookies included.
            if (index == HeaderContentType)
            {
                ContentType = value;
            }
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            Directory.SetCurrentDirectory(args[0]);
            AspHost host = (AspHost)ApplicationHost.CreateApplicationHost(typeof(AspHost), "/", Directory.GetCurrentDirectory());
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + args[1] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status;
                string contentType;
                string body;
                try
                {
                    // Only the path and query reach ASP.NET, since a SimpleWorkerRequest always
                    // reports GET with no body or request headers. Requests are also served one at
                    // a time, unlike IIS.
                    body = host.Process(context.Request.Url.AbsolutePath.TrimStart('/'), context.Request.Url.Query.TrimStart('?'), out status, out contentType);
                }
                catch (Exception ex)
                {
                    body = ex.ToString();
                    status = 500;
                    contentType = "text/plain";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
