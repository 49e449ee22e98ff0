using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace zenvoTo.Tests
{
    /// <summary>
    /// Markup rules of a test account, applied by Markup_Function to Travelport fares and read back from meta's master file
    /// (meta takes the account from the request). Rules run from generic to specific; the last one that matches wins.
    /// </summary>
    [Collection("host")]
    public class MarkupRulesTests
    {
        static MarkupRulesTests()
        {
            Host.Scalar("DELETE FROM MarkupDetails WHERE Sa_AccountNo = 'ZTRULES'");
            Host.Scalar(@"INSERT INTO MarkupDetails (Sa_AccountNo, TravelDateFrom, TravelDateTo, AirlineCode, PaxType, markupType, Markup, StartingPrice, EndingPrice) VALUES
                ('ZTRULES', '2020-01-01', '2099-12-31', '0', '0', 'F', 3.00, 0, 0),
                ('ZTRULES', '2020-01-01', '2099-12-31', '0', 'adt', 'F', 10.00, 0, 0),
                ('ZTRULES', '2020-01-01', '2099-12-31', 'BA', 'adt', 'P', 10.00, 0, 500.00),
                ('ZTRULES', '2020-01-01', '2099-12-31', 'BA', 'adt', 'F', 5.00, 700.00, 0),
                ('ZTRULES', '2020-01-01', '2099-12-31', '0', 'chd', 'F', 4.00, 0, 0)");
        }

        /// <summary>Adult, child and infant markup of each itinerary, by its first carrier.</summary>
        static Dictionary<string, string> Markups(string destination)
        {
            return XElement.Parse(Host.Air("meta", "origin=LHR&destination=" + destination + "&depDate=" + Host.Day(110) + "&adults=1&children=1&Infants=1&Class=ECO&sup=OpenApi&AccountNo=ZTRULES"))
                .Elements("ItineraryDetails").GroupBy(i => (string)i.Element("DepartAirlineCode"))
                .ToDictionary(g => g.Key, g => (string)g.First().Element("AdtMiscFees") + " " + (string)g.First().Element("ChdMiscFees") + " " + (string)g.First().Element("InfMiscFees"));
        }

        [Fact]
        public void AirlinePriceBandAndPassengerTypeRulesOverrideGenericOnes()
        {
            Dictionary<string, string> toNewYork = Markups("JFK");
            Assert.Equal("10.00 4.00 0", toNewYork["VS"]);
            Assert.Equal("41.55 4.00 0", toNewYork["BA"]);
            Assert.Equal("5.00 4.00 0", Markups("HKG")["BA"]);
        }
    }
}
