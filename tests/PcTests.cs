/*
 * Checks the PC routing on London to Paris. It covers one-way and return through the air/
 * services, fares with a child, a JSON meta answer, and the partner search together with the
 * durations it writes to the account's latest search folder. It also runs a multi-city search on a
 * second host whose airApi setting is PC. Unlike the other suppliers' tests, a route with no
 * flights here returns the supplier's message inside MasterDetails.
 */
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace zenvoTo.Tests
{
    /// <summary>
    /// Routes with GDS PC go to the PC supplier (BrasaBex SearchFare). London - Paris: AF1081 89.00 + 45.00 tax
    /// (child 67.00 + 38.00), back AF1680 85.00 + 44.00; markup 12.50 per adult, 6.00 per child.
    /// </summary>
    [Collection("host")]
    public class PcTests
    {
        const string PartnerLogin = "&partner=jetradar&password=jr-secret&currency=GBP";

        static Offer Af1081(string answer)
        {
            return Host.Offers(answer).First(o => o.Flights[0] == "AF1081 LHR-CDG");
        }

        [Fact]
        public void JetCostAnswersOneWayAndReturn()
        {
            Assert.Equal(89.00m + 45.00m + 12.50m, Af1081(Host.Air("jetCost", "origin=LHR&destination=CDG&depDate=" + Host.Day(40) + "&adults=1&Class=ECO")).Price);
            Offer roundTrip = Af1081(Host.Air("jetCost", "origin=LHR&destination=CDG&depDate=" + Host.Day(40) + "&retDate=" + Host.Day(47) + "&adults=2&Class=ECO"));
            Assert.Equal(new[] { "AF1081 LHR-CDG", "AF1680 CDG-LHR" }, roundTrip.Flights);
            // Two adults: 2 × (89.00 + 45.00 + 85.00 + 44.00 + 12.50) = 551.00.
            Assert.Equal(2 * (89.00m + 45.00m + 85.00m + 44.00m + 12.50m), roundTrip.Price);
        }

        [Fact]
        public void FaresAnswersOneWayAndANoFlightsRouteGivesTheSuppliersMessage()
        {
            // One adult and one child: 146.50 for the adult plus 67.00 + 38.00 + 6.00 = 111.00 for
            // the child, so 257.50.
            Assert.Equal(89.00m + 45.00m + 67.00m + 38.00m + 12.50m + 6.00m, Af1081(Host.Air("fares", "origin=LHR&destination=CDG&depDate=" + Host.Day(41) + "&adults=1&children=1&Class=ECO")).Price);
            Assert.Equal("<MasterDetails>No fares found for the requested journey</MasterDetails>", Host.Air("fares", "origin=MAN&destination=CDG&depDate=" + Host.Day(41) + "&adults=1&Class=ECO"));
        }

        [Fact]
        public void MetaAnswersReturnInJson()
        {
            string json = Host.Air("meta", "origin=LHR&destination=CDG&depDate=" + Host.Day(42) + "&retDate=" + Host.Day(49) + "&adults=1&Class=ECO&sup=json");
            // The expected total is 275.50: one adult's return fares and taxes plus 12.50,
            // compared as text.
            Assert.Contains("\"totalAmount\":" + (89.00m + 45.00m + 85.00m + 44.00m + 12.50m), json);
            // The second leg's first segment must be flight 1680 in Economy.
            Assert.Contains("\"leg2\":{\"segments\":[{\"cabin\":\"Economy\",\"flightNumber\":\"1680\"", json);
        }

        [Fact]
        public void JetRadarAnswersOneWayAndReturnWithDurations()
        {
            string search = "jetRadar.svc/api/search?from=LHR&to=CDG&date1=" + Host.Day(43);
            Assert.Equal(89.00m + 45.00m + 12.50m, Af1081(Host.Get(search + "&adults=1&children=0&infants=0&cabin=Y" + PartnerLogin)).Price);
            Assert.Equal(new[] { "AF1081 LHR-CDG", "AF1680 CDG-LHR" }, Af1081(Host.Get(search + "&date2=" + Host.Day(50) + "&adults=1&children=0&infants=0&cabin=Y" + PartnerLogin)).Flights);
            // Reads the newest search folder of account ZT1005, so it relies on the return search
            // just above being the last one written there. Tests in this collection run one at a
            // time.
            string master = System.IO.File.ReadAllText(System.IO.Path.Combine(Host.LatestSearch("ZT1005"), "MasterAirDetails.xml"));
            Assert.Contains("<DepartDuration>1h 15m</DepartDuration>", master);
            Assert.Contains("<ReturnDuration>1h 20m</ReturnDuration>", master);
        }

        [Fact]
        public void MultiCityAsksPcWhenAirApiNamesIt()
        {
            // Starts a host on port 8092 from a copy of the site with airApi set to PC. It returns
            // null if something already listens on 8092, and then that listener answers instead.
            Process pcOnlyHost = Host.StartSiteWith(8092, "airApi", "PC");
            try
            {
                Offer offer = Af1081(Host.Get("MultiCity.svc/api/search?from=LHR&to=CDG&date1=" + Host.Day(44) + "&from2=CDG&to2=LHR&date2=" + Host.Day(46) + "&adults=1&children=0&infants=0&cabin=Y" + PartnerLogin, 8092));
                Assert.Equal(new[] { "AF1081 LHR-CDG", "AF1680 CDG-LHR" }, offer.Flights);
                // One adult over both legs: 89.00 + 45.00 + 85.00 + 44.00 + 12.50 = 275.50.
                Assert.Equal(89.00m + 45.00m + 85.00m + 44.00m + 12.50m, offer.Price);
            }
            finally
            {
                // Kills only a host that this test started. The temporary site copy remains until
                // the next StartSiteWith on this port deletes it.
                pcOnlyHost?.Kill();
            }
        }
    }
}
