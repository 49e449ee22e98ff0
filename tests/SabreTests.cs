using System.IO;
using System.Linq;
using Xunit;

namespace zenvoTo.Tests
{
    /// <summary>
    /// Routes with GDS 1S go to Sabre. London - Mumbai: AI130 380.00 + 110.00 tax, back AI131 370.00 + 108.00; markup 12.50 per adult.
    /// </summary>
    [Collection("host")]
    public class SabreTests
    {
        static Offer Ai130(string answer)
        {
            return Host.Offers(answer).First(o => o.Flights[0] == "AI130 LHR-BOM");
        }

        [Fact]
        public void JetCostAnswersOneWayAndReturnByPassengers()
        {
            Assert.Equal(380.00m + 110.00m + 12.50m, Ai130(Host.Air("jetCost", "origin=LHR&destination=BOM&depDate=" + Host.Day(50) + "&adults=1&Class=ECO")).Price);
            // The Sabre master file of ZT1001's newest search records the fare calculation line.
            Assert.Contains("<FareCalculation>LHR AI BOM END</FareCalculation>", File.ReadAllText(Path.Combine(Host.LatestSearch("ZT1001"), "MasterAirDetails_SB.xml")));
            Offer roundTrip = Ai130(Host.Air("jetCost", "origin=LHR&destination=BOM&depDate=" + Host.Day(50) + "&retDate=" + Host.Day(57) + "&adults=2&Class=ECO"));
            Assert.Equal(new[] { "AI130 LHR-BOM", "AI131 BOM-LHR" }, roundTrip.Flights);
            // 2 × (968.00 + 12.50) = 1961.00; markup once per adult for the return.
            Assert.Equal(2 * (380.00m + 110.00m + 370.00m + 108.00m + 12.50m), roundTrip.Price);
        }

        [Fact]
        public void MetaAnswersInJcAndJson()
        {
            string search = "origin=LHR&destination=BOM&depDate=" + Host.Day(51) + "&retDate=" + Host.Day(58) + "&adults=2&Class=ECO&sup=";
            // sup=jc gives offers Host.Offers can read; sup=json gives JSON.
            Assert.Equal(2 * (380.00m + 110.00m + 370.00m + 108.00m + 12.50m), Ai130(Host.Air("meta", search + "jc")).Price);
            string json = Host.Air("meta", search + "json");
            Assert.Contains("\"totalAmount\":" + 2 * (380.00m + 110.00m + 370.00m + 108.00m + 12.50m), json);
            // The return flight AI131 appears as number 131.
            Assert.Contains("\"flightNumber\":\"131\"", json);
        }

        [Fact]
        public void NoResultsPausesSabreUntilTheFailureTimePasses()
        {
            // The check file is saved so the pause can be undone in finally.
            string check = Path.Combine(Host.Root, "site/xmlfiles/sbreResponseCheck.xml"), original = File.ReadAllText(check);
            string search = "origin=LHR&destination=BOM&depDate=" + Host.Day(52) + "&adults=1&Class=ECO";
            try
            {
                // A search with no results pauses Sabre, so the LHR search that normally has
                // flights answers empty too.
                Assert.Equal("<MasterDetails></MasterDetails>", Host.Air("jetCost", "origin=MAN&destination=BOM&depDate=" + Host.Day(52) + "&adults=1&Class=ECO"));
                Assert.Equal("<MasterDetails></MasterDetails>", Host.Air("jetCost", search));
            }
            finally
            {
                // Restoring the file clears the pause, even when an assertion fails.
                File.WriteAllText(check, original);
            }
            // With the pause cleared, the same search finds offers again.
            Assert.NotEmpty(Host.Offers(Host.Air("jetCost", search)));
        }
    }
}
