using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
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
        /// <summary>
        /// Found once, when the class is first used; every path and process below depends on it.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Null when the port was already listening at startup, so Dispose leaves alone any process
        /// it did not start.
        /// </summary>
        readonly Process suppliers, host;

        public Host()
        {
            suppliers = StartIfClosed(8091, "mono", "stubs/suppliers/bin/Debug/net48/Suppliers.exe 8091");
            host = StartIfClosed(8090, "mono", "site/bin/ZenvoToHost.exe site 8090");
        }

        /// <summary>
        /// xUnit calls this once, after every test of the host collection has run. It kills the
        /// host first, then the suppliers.
        /// </summary>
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
                // TrimEnd is needed because BaseDirectory ends in '/'. GetDirectoryName of "/a/b/"
                // gives "/a/b", the same folder, while the trimmed "/a/b" gives "/a", one level
                // up.
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return folder;
        }

        /// <summary>Starts a second host on a copy of the site whose setting has another value.</summary>
        public static Process StartSiteWith(int port, string setting, string value)
        {
            // Each port gets its own folder under the temp directory. An old copy is deleted first
            // so that cp -r creates the copy at this path rather than inside the old one.
            string site = Path.Combine(Path.GetTempPath(), "zenvoTo-site-" + port);
            if (Directory.Exists(site))
            {
                Directory.Delete(site, true);
            }
            Process.Start(new ProcessStartInfo("cp", "-r site " + site) { WorkingDirectory = Root, UseShellExecute = false }).WaitForExit();
            XElement config = XElement.Load(Path.Combine(site, "Web.config"));
            // Single throws unless exactly one add element has this key, so a misspelt setting
            // fails here instead of starting an unchanged site.
            config.Descendants("add").Single(a => (string)a.Attribute("key") == setting).SetAttributeValue("value", value);
            config.Save(Path.Combine(site, "Web.config"));
            // Runs the same host build from site/bin, passing the copy's folder and the port.
            // Returns null without starting anything if the port is already open.
            return StartIfClosed(port, "mono", "site/bin/ZenvoToHost.exe " + site + " " + port);
        }

        static Process StartIfClosed(int port, string program, string arguments)
        {
            if (IsListening(port))
            {
                return null;
            }
            Process process = Process.Start(new ProcessStartInfo(program, arguments) { WorkingDirectory = Root, UseShellExecute = false });
            // Polls up to 120 times at 500 ms intervals, about 60 seconds in all. The process is
            // returned even if the port never opened, in which case the first request fails.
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
                // A completed TCP connection means something is listening. A refused connection
                // raises SocketException and gives false; any other exception propagates to the
                // caller.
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

        public static string Get(string pathAndQuery, int port = 8090)
        {
            using (WebClient client = new WebClient())
            {
                // DownloadString throws WebException on a non-success status, so an error reply
                // fails the calling test.
                return client.DownloadString("http://127.0.0.1:" + port + "/" + pathAndQuery);
            }
        }

        /// <summary>The string an air/{searchStr} service returns, unwrapped from its WCF envelope.</summary>
        public static string Air(string service, string searchStr)
        {
            // The service returns the answer as escaped text inside one XML element. Value joins
            // and unescapes that text, so a caller gets, for example, the literal
            // "<MasterDetails></MasterDetails>".
            return XElement.Parse(Get(service + ".svc/air/" + searchStr)).Value;
        }

        /// <summary>The offers of a partner answer (momondo flight or jetradar variant elements): price, flights ("BA31 LHR-HKG") and the landing page's indexId.</summary>
        public static List<Offer> Offers(string answer)
        {
            // The answer can have several top-level elements, so it is wrapped in one root before
            // parsing. A flight element counts as an offer only if it has a price child, which
            // keeps segment-level flight elements out. Each leg is written as operating carrier,
            // number and route, and missing elements become empty text. Every offer needs a url
            // whose decrypted query contains indexId.
            return XElement.Parse("<answer>" + answer + "</answer>").Descendants().Where(e => e.Name == "variant" || (e.Name == "flight" && e.Element("price") != null))
                .Select(e => new Offer
                {
                    Price = decimal.Parse(e.Element("price").Value),
                    Flights = e.Descendants().Where(l => l.Name == "leg" || l.Name == "flight").Select(l => (string)(l.Element("operatingAirline") ?? l.Element("operatingCarrier")) + (string)(l.Element("flightNumber") ?? l.Element("number"))
                        + " " + (string)(l.Element("origin") ?? l.Element("departure")) + "-" + (string)(l.Element("destination") ?? l.Element("arrival"))).ToList(),
                    Index = Landing((string)e.Element("url"))["indexId"]
                }).ToList();
        }

        /// <summary>The query string inside a landing-page URL, decrypted with the site's encryptKey.</summary>
        public static Dictionary<string, string> Landing(string url)
        {
            // Reads the key from the main site's Web.config on every call, never from a copy made
            // by StartSiteWith.
            string key = XElement.Load(Path.Combine(Root, "site/Web.config")).Descendants("add").Single(a => (string)a.Attribute("key") == "encryptKey").Attribute("value").Value;
            // Turns the URL-safe Base64 after "?q=" back into the standard Base64 alphabet.
            string data = url.Substring(url.IndexOf("?q=") + 3).Replace('-', '+').Replace('_', '/');
            // Restores '=' padding to a multiple of four characters: 22 characters get (4 - 2) % 4
            // = 2 added, and 24 get none.
            byte[] bytes = Convert.FromBase64String(data.PadRight(data.Length + (4 - data.Length % 4) % 4, '='));
            using (Aes aes = Aes.Create())
            {
                // The key is the 32-byte SHA-256 of the UTF-8 encryptKey, which makes this
                // AES-256. Aes.Create defaults to CBC mode with PKCS7 padding.
                aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key));
                // The first 16 bytes are the IV; the rest is the ciphertext.
                aes.IV = bytes.Take(16).ToArray();
                string query = Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(bytes, 16, bytes.Length - 16));
                // Each pair must contain '=' or p[1] throws, and a repeated name makes
                // ToDictionary throw. Values are not URL-decoded.
                return query.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
            }
        }

        /// <summary>The folder of an account's latest search.</summary>
        public static string LatestSearch(string account)
        {
            // Returns the newest subfolder by creation time. Last throws if the account has no
            // search folders yet.
            return new DirectoryInfo(Path.Combine(Root, "site/xmlfiles", account)).GetDirectories().OrderBy(d => d.CreationTimeUtc).Last().FullName;
        }

        public static string Day(int daysFromToday)
        {
            // Today's local date plus the offset in yyyy-MM-dd form, as the query strings use it;
            // Day(90) is 90 days ahead.
            return DateTime.Today.AddDays(daysFromToday).ToString("yyyy-MM-dd");
        }

        public static object Scalar(string sql)
        {
            // Each call opens its own connection and closes it when the call returns.
            using (MySqlConnection connection = new MySqlConnection("Server=127.0.0.1;Database=zenvoTo;User ID=zenvoto;Password=zenvoto;"))
            {
                connection.Open();
                // Gives the first column of the first row, or null if there are no rows.
                // Statements with no result, such as the markup setup's DELETE and INSERT, also
                // run through here.
                return new MySqlCommand(sql, connection).ExecuteScalar();
            }
        }
    }

    public class Offer
    {
        public decimal Price;
        public List<string> Flights;
        public string Index;

        public override string ToString()
        {
            // Joins the price, the flights and the index with spaces, for example a price, then
            // "LH901 LHR-FRA", then the index.
            return Price + " " + string.Join(" ", Flights) + " " + Index;
        }
    }

    /// <summary>
    /// Ties the collection name used by the test classes to one shared Host. xUnit creates it
    /// before the first test of the collection and disposes it after the last, and tests in one
    /// collection don't run in parallel.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host> { }
}
