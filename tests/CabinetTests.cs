/*
 * Checks the one-way, return and fares answers for London to Madrid through the shared host. An
 * offer's price is compared with fare and tax sums plus 12.50 per adult and 6.00 per child.
 */
using System.Linq;
using Xunit;

namespace zenvoTo.Tests
{
    /// <summary>
    /// Routes with GDS CB go to aerticket (Cabinet), then CommonFilter and MetaFormatter. London - Madrid: IB3167 110.00 + 55.00 tax
    /// (child 83.00 + 46.00), back IB3166 108.00 + 54.00 (child 81.00 + 45.00).
    /// </summary>
    [Collection("host")]
    public class CabinetTests
    {
        static Offer Ib3167(string answer)
        {
            return Host.Offers(answer).First(o => o.Flights[0] == "IB3167 LHR-MAD");
        }

        [Fact]
        public void JetCostAnswersOneWayAndReturn()
        {
            Assert.Equal(110.00m + 55.00m + 12.50m, Ib3167(Host.Air("jetCost", "origin=LHR&destination=MAD&depDate=" + Host.Day(100) + "&adults=1&Class=ECO")).Price);
            Offer roundTrip = Ib3167(Host.Air("jetCost", "origin=LHR&destination=MAD&depDate=" + Host.Day(100) + "&retDate=" + Host.Day(107) + "&adults=2&children=1&Class=ECO"));
            Assert.Equal(new[] { "IB3167 LHR-MAD", "IB3166 MAD-LHR" }, roundTrip.Flights);
            // Two adults and one child. The adults pay 2 × (110.00 + 55.00 + 108.00 + 54.00 +
            // 12.50) = 679.00 and the child pays 83.00 + 46.00 + 81.00 + 45.00 + 6.00 = 261.00, so
            // the total is 940.00.
            Assert.Equal(2 * (110.00m + 55.00m + 108.00m + 54.00m + 12.50m) + 83.00m + 46.00m + 81.00m + 45.00m + 6.00m, roundTrip.Price);
        }

        [Fact]
        public void FaresAnswersOneWayAndANoFlightsRouteGivesAnEmptyAnswer()
        {
            // Three adults: 3 × 177.50 = 532.50.
            Assert.Equal(3 * (110.00m + 55.00m + 12.50m), Ib3167(Host.Air("fares", "origin=LHR&destination=MAD&depDate=" + Host.Day(101) + "&adults=3&Class=ECO")).Price);
            // Manchester has no flights, so the answer is an empty MasterDetails element, compared
            // as an exact string.
            Assert.Equal("<MasterDetails></MasterDetails>", Host.Air("fares", "origin=MAN&destination=MAD&depDate=" + Host.Day(101) + "&adults=1&Class=ECO"));
        }
    }
}
