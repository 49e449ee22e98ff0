using System.IO;
using System.Linq;
using Xunit;

namespace zenvoTo.Tests
{
    /// <summary>
    /// Routes with GDS VB go to Vibe, then CommonFilter and MetaFormatter. Amsterdam - Madrid: AF1241 06:00 + AF1300 09:10 (arrives 11:15)
    /// 187.00 with tax (child 146.00), KL1701 188.00 (offline fare 150.00); back AF1801 + AF1840 180.00 (child 141.00).
    /// </summary>
    [Collection("host")]
    public class VibeTests
    {
        const string PartnerLogin = "&partner=jetradar&password=jr-secret&currency=GBP";
        static readonly string[] AirFrance = { "AF1241 AMS-CDG", "AF1300 CDG-MAD" }, AirFranceBack = { "AF1801 MAD-CDG", "AF1840 CDG-AMS" };

        [Fact]
        public void JetCostAnswersOneWayAndReturnWithDurations()
        {
            Assert.Contains(Host.Offers(Host.Air("jetCost", "origin=AMS&destination=MAD&depDate=" + Host.Day(60) + "&adults=1&Class=ECO")), o => o.Flights.SequenceEqual(AirFrance) && o.Price == 187.00m + 12.50m);
            Offer roundTrip = Host.Offers(Host.Air("jetCost", "origin=AMS&destination=MAD&depDate=" + Host.Day(60) + "&retDate=" + Host.Day(67) + "&adults=2&children=1&Class=ECO")).Single();
            Assert.Equal(AirFrance.Concat(AirFranceBack), roundTrip.Flights);
            // Adult surcharge 12.50 is added once per adult per booking, not per leg, and each
            // child adds 6.00: 2 × (187 + 180 + 12.50) + 146 + 141 + 6 = 1052.00.
            Assert.Equal(2 * (187.00m + 180.00m + 12.50m) + 146.00m + 141.00m + 6.00m, roundTrip.Price);
            string master = File.ReadAllText(Path.Combine(Host.LatestSearch("ZT1001"), "MasterAirDetails_VB.xml"));
            // Outbound leaves 06:00 and arrives 11:15, so 5h 15m covers the whole connection, not
            // only time in the air.
            Assert.Contains("<DepartDuration>5h 15m</DepartDuration>", master);
            Assert.Contains("<ReturnDuration>4h 35m</ReturnDuration>", master);
        }

        [Fact]
        public void FaresAnswersOneWayWithAChild()
        {
            Assert.Contains(Host.Offers(Host.Air("fares", "origin=AMS&destination=MAD&depDate=" + Host.Day(61) + "&adults=1&children=1&Class=ECO")),
                o => o.Flights.SequenceEqual(AirFrance) && o.Price == 187.00m + 12.50m + 146.00m + 6.00m);
        }

        [Fact]
        public void DCheckAnswersReturn()
        {
            Offer offer = Host.Offers(Host.Air("dCheck", "origin=AMS&destination=MAD&depDate=" + Host.Day(62) + "&retDate=" + Host.Day(69) + "&adults=1&Class=ECO")).Single();
            Assert.Equal(187.00m + 180.00m + 12.50m, offer.Price);
        }

        [Fact]
        public void JetRadarAnswersOneWayAndReturn()
        {
            string search = "jetRadar.svc/api/search?from=AMS&to=MAD&date1=" + Host.Day(63);
            // 199.50 is the same 187.00 + 12.50 that jetCost returns for one adult.
            Assert.Contains(Host.Offers(Host.Get(search + "&adults=1&children=0&infants=0&cabin=Y" + PartnerLogin)), o => o.Flights.SequenceEqual(AirFrance) && o.Price == 199.50m);
            Assert.Equal(AirFrance.Concat(AirFranceBack), Host.Offers(Host.Get(search + "&date2=" + Host.Day(70) + "&adults=1&children=0&infants=0&cabin=Y" + PartnerLogin)).Single().Flights);
        }

        [Fact]
        public void ARouteWithoutFlightsGivesAnEmptyAnswer()
        {
            // A route with no flights still gives an empty MasterDetails element, not an error.
            Assert.Equal("<MasterDetails></MasterDetails>", Host.Air("jetCost", "origin=MAN&destination=SIN&depDate=" + Host.Day(60) + "&adults=1&Class=ECO"));
        }

        [Fact]
        public void CommonFilterTakesTheCheaperOfflineFareAndDropsMixedAirlineReturns()
        {
            // KL1701 is priced from the offline fare, 150.00 instead of 188.00, so two adults pay
            // 300.00 and no 12.50 surcharge is added. The "db_" index prefix marks the offline
            // source.
            Assert.Contains(Host.Offers(Host.Air("jetCost", "origin=AMS&destination=MAD&depDate=" + Host.Day(64) + "&adults=2&Class=ECO")),
                o => o.Flights.SequenceEqual(new[] { "KL1701 AMS-MAD" }) && o.Price == 2 * 150.00m && o.Index.StartsWith("db_"));
            // Only KL offers the outbound, while the return is Air France, so no round trip may
            // start with KL1701.
            Assert.DoesNotContain(Host.Offers(Host.Air("jetCost", "origin=AMS&destination=MAD&depDate=" + Host.Day(64) + "&retDate=" + Host.Day(71) + "&adults=1&Class=ECO")),
                o => o.Flights[0] == "KL1701 AMS-MAD");
        }
    }
}
