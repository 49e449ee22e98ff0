/*
 * Checks the one-way, return and fares answers for London to Frankfurt through the shared host
 * fixture. Each test builds a query string and reads the offers with Host.Offers, then compares
 * one offer's price and flights with sums of the flights' fares and taxes plus 12.50 per adult.
 */
using System.Linq;
using Xunit;

namespace zenvoTo.Tests
{
    /// <summary>
    /// Routes with GDS BR go to Brightsun, then CommonFilter and MetaFormatter. London - Frankfurt: LH901 99.00 + 52.00 tax,
    /// back LH920 97.00 + 51.00; UA9431 is a United code share operated by Lufthansa.
    /// </summary>
    [Collection("host")]
    public class BrightsunTests
    {
        /// <summary>
        /// Picks the first offer whose first flight is LH901. First throws if the answer has no
        /// such offer, which fails the test.
        /// </summary>
        static Offer Lh901(string answer)
        {
            return Host.Offers(answer).First(o => o.Flights[0] == "LH901 LHR-FRA");
        }

        [Fact]
        public void JetCostAnswersOneWayAndReturnAndDropsCodeShares()
        {
            var oneWay = Host.Offers(Host.Air("jetCost", "origin=LHR&destination=FRA&depDate=" + Host.Day(90) + "&adults=1&Class=ECO"));
            // One adult: 99.00 + 52.00 + 12.50 = 163.50.
            Assert.Equal(99.00m + 52.00m + 12.50m, oneWay.First(o => o.Flights[0] == "LH901 LHR-FRA").Price);
            Assert.DoesNotContain(oneWay, o => o.Flights[0] == "UA9431 LHR-FRA");
            Offer roundTrip = Lh901(Host.Air("jetCost", "origin=LHR&destination=FRA&depDate=" + Host.Day(90) + "&retDate=" + Host.Day(97) + "&adults=3&Class=ECO"));
            Assert.Equal(new[] { "LH901 LHR-FRA", "LH920 FRA-LHR" }, roundTrip.Flights);
            // Three adults on a return trip. The 12.50 is added once per adult for the whole trip,
            // not once per leg, so the price is 3 × 311.50 = 934.50.
            Assert.Equal(3 * (99.00m + 52.00m + 97.00m + 51.00m + 12.50m), roundTrip.Price);
        }

        [Fact]
        public void FaresAnswersOneWayAndANoFlightsRouteGivesAnEmptyAnswer()
        {
            // Two adults: 2 × 163.50 = 327.00.
            Assert.Equal(2 * (99.00m + 52.00m + 12.50m), Lh901(Host.Air("fares", "origin=LHR&destination=FRA&depDate=" + Host.Day(91) + "&adults=2&Class=ECO")).Price);
            // The unwrapped answer must be exactly an empty MasterDetails element, so any text
            // inside it fails the test.
            Assert.Equal("<MasterDetails></MasterDetails>", Host.Air("fares", "origin=MAN&destination=FRA&depDate=" + Host.Day(91) + "&adults=1&Class=ECO"));
        }
    }
}
