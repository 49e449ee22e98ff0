/*
 * Checks London to Amsterdam answers through the shared host. It covers one-way and return through
 * the air/ services, fares, and the partner search, which Host.Get calls directly with no envelope
 * to unwrap. Prices are checked against fare and tax sums plus 12.50 per adult and 6.00 per child.
 */
using System.Linq;
using Xunit;

namespace zenvoTo.Tests
{
    /// <summary>
    /// Routes with GDS MY go to Mystifly, then CommonFilter and MetaFormatter. London - Amsterdam: KL1000 79.00 + 42.00 tax
    /// (child 60.00 + 35.00), back KL1007 76.00 + 41.00 (child 57.00 + 34.00).
    /// </summary>
    [Collection("host")]
    public class MystiflyTests
    {
        /// <summary>
        /// Partner login and currency, appended to each direct partner search query.
        /// </summary>
        const string PartnerLogin = "&partner=jetradar&password=jr-secret&currency=GBP";

        static Offer Kl1000(string answer)
        {
            return Host.Offers(answer).First(o => o.Flights[0] == "KL1000 LHR-AMS");
        }

        [Fact]
        public void JetCostAnswersOneWayFromTheOriginAskedAndReturn()
        {
            var oneWay = Host.Offers(Host.Air("jetCost", "origin=LHR&destination=AMS&depDate=" + Host.Day(80) + "&adults=1&Class=ECO"));
            // Every offer's first flight must leave from LHR. Split(' ')[1] takes the route part,
            // for example "LHR-AMS" from "KL1000 LHR-AMS", so an offer from any other origin
            // fails.
            Assert.All(oneWay, o => Assert.StartsWith("LHR-", o.Flights[0].Split(' ')[1]));
            Assert.Equal(79.00m + 42.00m + 12.50m, Kl1000(Host.Air("jetCost", "origin=LHR&destination=AMS&depDate=" + Host.Day(80) + "&adults=1&Class=ECO")).Price);
            Offer roundTrip = Kl1000(Host.Air("jetCost", "origin=LHR&destination=AMS&depDate=" + Host.Day(80) + "&retDate=" + Host.Day(87) + "&adults=2&children=1&Class=ECO"));
            Assert.Equal(new[] { "KL1000 LHR-AMS", "KL1007 AMS-LHR" }, roundTrip.Flights);
            // The adults pay 2 × 250.50 = 501.00 and the child pays 60.00 + 35.00 + 57.00 + 34.00
            // + 6.00 = 192.00, so the total is 693.00.
            Assert.Equal(2 * (79.00m + 42.00m + 76.00m + 41.00m + 12.50m) + 60.00m + 35.00m + 57.00m + 34.00m + 6.00m, roundTrip.Price);
        }

        [Fact]
        public void FaresAnswersOneWayAndANoFlightsRouteGivesAnEmptyAnswer()
        {
            // Two adults: 2 × 133.50 = 267.00.
            Assert.Equal(2 * (79.00m + 42.00m + 12.50m), Kl1000(Host.Air("fares", "origin=LHR&destination=AMS&depDate=" + Host.Day(81) + "&adults=2&Class=ECO")).Price);
            Assert.Equal("<MasterDetails></MasterDetails>", Host.Air("fares", "origin=MAN&destination=AMS&depDate=" + Host.Day(81) + "&adults=1&Class=ECO"));
        }

        [Fact]
        public void JetRadarAnswersOneWayAndReturn()
        {
            string search = "jetRadar.svc/api/search?from=LHR&to=AMS&date1=" + Host.Day(82);
            Assert.Equal(79.00m + 42.00m + 12.50m, Kl1000(Host.Get(search + "&adults=1&children=0&infants=0&cabin=Y" + PartnerLogin)).Price);
            // Adding date2 turns the partner search into a return trip, so the offer lists both
            // legs.
            Assert.Equal(new[] { "KL1000 LHR-AMS", "KL1007 AMS-LHR" }, Kl1000(Host.Get(search + "&date2=" + Host.Day(89) + "&adults=1&children=0&infants=0&cabin=Y" + PartnerLogin)).Flights);
        }
    }
}
