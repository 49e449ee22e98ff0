using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using MySqlConnector;
using Xunit;

namespace zenvoTo.Tests
{
    /// <summary>
    /// Starts the supplier stand-in and the host (as scripts/start.sh does) unless they already listen, and sends partner requests.
    /// </summary>
    public class Host : IDisposable
    {
        public static readonly string Root = FindRoot();
        readonly Process suppliers, host;

        public Host()
        {
            suppliers = StartIfClosed(8091, "mono", "stubs/suppliers/bin/Debug/net48/Suppliers.exe 8091");
            host = StartIfClosed(8090, "mono", "site/bin/ZenvoToHost.exe site 8090");
        }

        public void Dispose()
        {
            foreach (Process process in new[] { host, suppliers })
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                }
            }
        }

        static string FindRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "zenvoTo.csproj")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return folder;
        }

        static Process StartIfClosed(int port, string program, string arguments)
        {
            if (IsListening(port))
            {
                return null;
            }
            Process process = Process.Start(new ProcessStartInfo(program, arguments) { WorkingDirectory = Root, UseShellExecute = false });
            for (int i = 0; i < 120 && !IsListening(port); i++)
            {
                Thread.Sleep(500);
            }
            return process;
        }

        static bool IsListening(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static string Get(string pathAndQuery)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadString("http://127.0.0.1:8090/" + pathAndQuery);
            }
        }

        /// <summary>The string an air/{searchStr} service returns, unwrapped from its WCF envelope.</summary>
        public static string Air(string service, string searchStr)
        {
            return XElement.Parse(Get(service + ".svc/air/" + searchStr)).Value;
        }

        public static string Day(int daysFromToday)
        {
            return DateTime.Today.AddDays(daysFromToday).ToString("yyyy-MM-dd");
        }

        public static object Scalar(string sql)
        {
            using (MySqlConnection connection = new MySqlConnection("Server=127.0.0.1;Database=zenvoTo;User ID=zenvoto;Password=zenvoto;"))
            {
                connection.Open();
                return new MySqlCommand(sql, connection).ExecuteScalar();
            }
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host> { }
}
