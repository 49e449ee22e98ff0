using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace zenvoTo.Tests
{
    /// <summary>
    /// Routes with GDS 1P go to Travelport. Fares per passenger in stubs/suppliers/flights.xml; every account has a markup
    /// of 12.50 per adult, 6.00 per child and 2.00 per infant.
    /// London - Hong Kong one way: BA31 610.00 + 150.00 tax; return with BA32 600.00 + 148.00 tax.
    /// </summary>
    [Collection("host")]
    public class TravelportTests
    {
        const string PartnerLogin = "&partner=jetradar&password=jr-secret&currency=GBP";

        static Offer Ba31(string answer)
        {
            return Host.Offers(answer).First(o => o.Flights[0] == "BA31 LHR-HKG");
        }

        [Fact]
        public void JetCostPricesOneWayAndReturnByPassengers()
        {
            // 2 × (760.00 + 12.50) = 1545.00.
            Offer oneWay = Ba31(Host.Air("jetCost", "origin=LHR&destination=HKG&depDate=" + Host.Day(30) + "&adults=2&Class=ECO"));
            Assert.Equal(2 * (610.00m + 150.00m + 12.50m), oneWay.Price);
            // The tp_ prefix of indexId marks an offer priced by Travelport.
            Assert.StartsWith("tp_", oneWay.Index);
            Offer roundTrip = Ba31(Host.Air("jetCost", "origin=LHR&destination=HKG&depDate=" + Host.Day(30) + "&retDate=" + Host.Day(37) + "&adults=1&children=1&Infants=1&Class=ECO"));
            Assert.Equal(new[] { "BA31 LHR-HKG", "BA32 HKG-LHR" }, roundTrip.Flights);
            // Adult 1508.00 + 12.50, child 1155.00 + 6.00, and infant 190.00 + 2.00 give 2873.50.
            // Each type's markup is added once for the return.
            Assert.Equal(1508.00m + 12.50m + 458.00m + 125.00m + 450.00m + 122.00m + 6.00m + 61.00m + 35.00m + 60.00m + 34.00m + 2.00m, roundTrip.Price);
        }

        [Fact]
        public void FaresAnswersOneWay()
        {
            Assert.Equal(610.00m + 150.00m + 12.50m, Ba31(Host.Air("fares", "origin=LHR&destination=HKG&depDate=" + Host.Day(31) + "&adults=1&Class=ECO")).Price);
        }

        [Fact]
        public void DCheckAnswersReturn()
        {
            Offer offer = Ba31(Host.Air("dCheck", "origin=LHR&destination=HKG&depDate=" + Host.Day(31) + "&retDate=" + Host.Day(38) + "&adults=1&Class=ECO"));
            // 1508.00 + 12.50 = 1520.50.
            Assert.Equal(610.00m + 150.00m + 600.00m + 148.00m + 12.50m, offer.Price);
        }

        [Fact]
        public void MetaFormatsForEachPartner()
        {
            string search = "origin=LHR&destination=HKG&depDate=" + Host.Day(32) + "&adults=1&Class=ECO&sup=";
            // jc and jr answers are XML that Host.Offers can read.
            foreach (string sup in new[] { "jc", "jr" })
            {
                Assert.Equal(772.50m, Ba31(Host.Air("meta", search + sup)).Price);
            }
            foreach (string sup in new[] { "wego", "json" })
            {
                // wego and json answers are JSON with a per-adult price.
                string json = Host.Air("meta", search + sup);
                Assert.Contains("\"pricePerAdult\":772.50", json);
                Assert.Contains("\"flightNumber\":\"31\"", json);
            }
            // OpenApi answers the master XML itself.
            XElement master = XElement.Parse(Host.Air("meta", search + "OpenApi"));
            Assert.Contains(master.Elements("ItineraryDetails"), i => (string)i.Element("TotAmount") == "772.50" && (string)i.Element("DepartAirlineCode") == "BA");
            var roundTrips = Host.Offers(Host.Air("meta", "origin=LHR&destination=JFK&depDate=" + Host.Day(45) + "&retDate=" + Host.Day(52) + "&adults=2&children=1&Class=ECO&sup=jc"));
            // Adults pay 2 × (827.80 + 12.50) = 1680.60 and the child pays 638.00 + 6.00 = 644.00,
            // so the total is 2324.60.
            Assert.Contains(roundTrips, o => o.Flights.SequenceEqual(new[] { "BA117 LHR-JFK", "BA112 JFK-LHR" }) && o.Price == 2 * (320.00m + 95.50m + 310.00m + 102.30m + 12.50m) + 240.00m + 80.00m + 232.00m + 86.00m + 6.00m);
        }

        [Fact]
        public void JetRadarAnswersOneWayAndReturn()
        {
            string search = "jetRadar.svc/api/search?from=LHR&to=HKG&date1=" + Host.Day(33);
            Assert.Equal(772.50m, Ba31(Host.Get(search + "&adults=1&children=0&infants=0&cabin=Y" + PartnerLogin)).Price);
            // children and infants may be left out of the query.
            Assert.Equal(772.50m, Ba31(Host.Get(search + "&adults=1&cabin=Y" + PartnerLogin)).Price);
            Offer roundTrip = Ba31(Host.Get(search + "&date2=" + Host.Day(40) + "&adults=1&children=0&infants=0&cabin=Y" + PartnerLogin));
            Assert.Equal(new[] { "BA31 LHR-HKG", "BA32 HKG-LHR" }, roundTrip.Flights);
            // With currency=EUR the Travelport response saved in the newest ZT1005 search must be
            // in EUR.
            Host.Get("jetRadar.svc/api/search?from=LHR&to=HKG&date1=" + Host.Day(46) + "&adults=1&children=0&infants=0&cabin=Y&partner=jetradar&password=jr-secret&currency=EUR");
            Assert.Contains("TotalPrice=\"EUR", File.ReadAllText(Path.Combine(Host.LatestSearch("ZT1005"), "01_1P_LowFareSearchReq_OW_res.xml")));
        }

        [Fact]
        public void MultiCityAnswersTwoAndThreeLegsAndJetRadarHandsOver()
        {
            string legs = "from=LHR&to=JFK&date1=" + Host.Day(34) + "&from2=JFK&to2=LHR&date2=" + Host.Day(38);
            Offer twoLegs = Host.Offers(Host.Get("MultiCity.svc/api/search?" + legs + "&adults=1&children=0&infants=0&cabin=Y" + PartnerLogin)).First(o => o.Flights.SequenceEqual(new[] { "BA117 LHR-JFK", "BA112 JFK-LHR" }));
            // 827.80 + 12.50 = 840.30.
            Assert.Equal(320.00m + 95.50m + 310.00m + 102.30m + 12.50m, twoLegs.Price);
            // A jetRadar search with from2/to2 is handed to the multi-city search; two adults
            // double the price.
            Offer handedOver = Host.Offers(Host.Get("jetRadar.svc/api/search?" + legs + "&adults=2&cabin=Y" + PartnerLogin)).First(o => o.Flights.SequenceEqual(twoLegs.Flights));
            Assert.Equal(2 * twoLegs.Price, handedOver.Price);
            string threeLegSearch = "from=LHR&to=JFK&date1=" + Host.Day(34) + "&from2=JFK&to2=LHR&date2=" + Host.Day(39) + "&from3=LHR&to3=DXB&date3=" + Host.Day(42);
            Offer threeLegs = Host.Offers(Host.Get("MultiCity.svc/api/search?" + threeLegSearch + "&adults=1&children=0&infants=0&cabin=Y" + PartnerLogin))
                .First(o => o.Flights.SequenceEqual(new[] { "BA117 LHR-JFK", "BA112 JFK-LHR", "EK2 LHR-DXB" }));
            // The third leg adds 410.00 + 120.00 without another markup: 1370.30.
            Assert.Equal(twoLegs.Price + 410.00m + 120.00m, threeLegs.Price);
        }

        [Fact]
        public void ARouteWithoutFlightsGivesTheSuppliersFault()
        {
            // Travelport's no-availability text is passed through inside MasterDetails.
            Assert.Equal("<MasterDetails>NO AVAILABILITY FOR THIS REQUEST</MasterDetails>", Host.Air("jetCost", "origin=MAN&destination=JFK&depDate=" + Host.Day(30) + "&adults=1&Class=ECO"));
        }

        [Fact]
        public void OfflineFareReplacesTheDearerOnlineFareAndIsOfferedFromTheDatabase()
        {
            var offers = Host.Offers(Host.Air("jetCost", "origin=LHR&destination=DXB&depDate=" + Host.Day(35) + "&adults=2&Class=ECO"));
            // The offline fare is 450.00 per adult with no markup added: 900.00 for two.
            Assert.Contains(offers, o => o.Index.StartsWith("db_") && o.Price == 2 * 450.00m && o.Flights[0] == "EK2 LHR-DXB");
            Assert.Contains(offers, o => o.Index.StartsWith("na_") && o.Price == 2 * 450.00m);
            // No Travelport offer survives on this route.
            Assert.DoesNotContain(offers, o => o.Index.StartsWith("tp_"));
        }

        [Fact]
        public void SpecialJourneyAppearsInAOneWayAnswer()
        {
            var offers = Host.Offers(Host.Air("jetCost", "origin=LHR&destination=JFK&depDate=" + Host.Day(36) + "&adults=1&children=1&Class=ECO"));
            // The special journey is 260.00 for the adult plus 200.00 for the child, with no
            // markup.
            Assert.Contains(offers, o => o.Index.StartsWith("dbso_") && o.Flights.SequenceEqual(new[] { "VS3 LHR-JFK" }) && o.Price == 260.00m + 200.00m);
        }

        [Fact]
        public void SameAirlineAndCodeShareFiltersDropItineraries()
        {
            var toHongKong = Host.Offers(Host.Air("jetCost", "origin=LHR&destination=HKG&depDate=" + Host.Day(37) + "&adults=1&Class=ECO"));
            Assert.Contains(toHongKong, o => o.Flights.SequenceEqual(new[] { "EK2 LHR-DXB", "EK380 DXB-HKG" }));
            // Connections through DXB that continue on CX738 must be dropped, while EK2 with EK380
            // stays.
            Assert.DoesNotContain(toHongKong, o => o.Flights.Contains("CX738 DXB-HKG"));
            var toNewYork = Host.Offers(Host.Air("jetCost", "origin=LHR&destination=JFK&depDate=" + Host.Day(37) + "&adults=1&Class=ECO"));
            Assert.Contains(toNewYork, o => o.Flights[0] == "BA117 LHR-JFK");
            // The AA code share of the LHR-JFK flight is dropped.
            Assert.DoesNotContain(toNewYork, o => o.Flights[0] == "AA6135 LHR-JFK");
        }

        [Fact]
        public void RepeatedFaresSearchIsAnsweredFromTheCache()
        {
            string search = "origin=LHR&destination=HKG&depDate=" + Host.Day(44) + "&adults=4&Class=ECO";
            // 4 × 772.50 = 3090.00.
            Assert.Equal(4 * 772.50m, Ba31(Host.Air("fares", search)).Price);
            // The newest ExternalClicks row's UserHit names the folder of the search just made
            // under ZT1002.
            string folder = Path.Combine(Host.Root, "site/xmlfiles/ZT1002", (string)Host.Scalar("SELECT UserHit FROM ExternalClicks ORDER BY Id DESC LIMIT 1"));
            string response = Path.Combine(folder, "01_1P_LowFareSearchReq_OW_res.xml");
            // GBP3040.00 is 4 × 760.00. Editing the saved response shows the repeat reads it:
            // 2000.00 + 4 × 12.50 = 2050.00.
            File.WriteAllText(response, File.ReadAllText(response).Replace("TotalPrice=\"GBP3040.00\"", "TotalPrice=\"GBP2000.00\""));
            Assert.Equal(2000.00m + 4 * 12.50m, Ba31(Host.Air("fares", search)).Price);
            string filtered = "origin=AMS&destination=MAD&depDate=" + Host.Day(44) + "&adults=1&Class=ECO";
            // Repeating a filtered search must give the same offers in the same order.
            Assert.Equal(Host.Offers(Host.Air("fares", filtered)).Select(o => o.ToString()), Host.Offers(Host.Air("fares", filtered)).Select(o => o.ToString()));
        }
    }
}
