using System.Collections.Generic;
using System.IO;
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
            // Runs once, before the first test here. Deleting first means reruns start from the
            // same rows.
            Host.Scalar("DELETE FROM MarkupDetails WHERE Sa_AccountNo = 'ZTRULES'");
            // Expected outcomes: VS adults get the 10.00 adt rule over the 3.00 generic one. BA
            // adults get 10% within the band up to 500.00, or a fixed 5.00 from 700.00 up.
            // Children get 4.00.
            Host.Scalar(@"INSERT INTO MarkupDetails (Sa_AccountNo, TravelDateFrom, TravelDateTo, AirlineCode, PaxType, markupType, Markup, StartingPrice, EndingPrice) VALUES
                ('ZTRULES', '2020-01-01', '2099-12-31', '0', '0', 'F', 3.00, 0, 0),
                ('ZTRULES', '2020-01-01', '2099-12-31', '0', 'adt', 'F', 10.00, 0, 0),
                ('ZTRULES', '2020-01-01', '2099-12-31', 'BA', 'adt', 'P', 10.00, 0, 500.00),
                ('ZTRULES', '2020-01-01', '2099-12-31', 'BA', 'adt', 'F', 5.00, 700.00, 0),
                ('ZTRULES', '2020-01-01', '2099-12-31', '0', 'chd', 'F', 4.00, 0, 0)");
            // This removes duration rules of every account, not only ZTRULES, so earlier runs
            // leave none behind.
            Host.Scalar("DELETE FROM MarkupDetails WHERE DepartDurationCondition <> ''");
            string durationRule = "INSERT INTO MarkupDetails (Sa_AccountNo, TravelDateFrom, TravelDateTo, AirlineCode, PaxType, markupType, Markup, DepartDurationCondition, DepartDurationInHours) VALUES ";
            Host.Scalar(durationRule + "('ZTRULES', '2020-01-01', '2099-12-31', 'VS', 'adt', 'F', 7.00, '>=', '8.30')");
            foreach (string account in new[] { "ZT1001", "ZT1005" })
            {
                // These rules are limited to travel on Day(111); the threshold is written as
                // hours.minutes.
                Host.Scalar(durationRule + "('" + account + "', '" + Host.Day(111) + "', '" + Host.Day(111) + "', 'BA', 'adt', 'F', 7.00, '>=', '12.30')");
            }
            // VS3 plus VS4 take 15h 05m, under ZT1002's 15h 30m, so this rule must not add 7.00.
            Host.Scalar(durationRule + "('ZT1002', '" + Host.Day(111) + "', '" + Host.Day(111) + "', 'VS', 'adt', 'F', 7.00, '>=', '15.30')");
        }

        /// <summary>Adult, child and infant markup of each itinerary, by its first carrier.</summary>
        static Dictionary<string, string> Markups(string destination)
        {
            // One adult, one child and one infant make all three MiscFees fields carry a value.
            // AccountNo selects the ZTRULES rules.
            return XElement.Parse(Host.Air("meta", "origin=LHR&destination=" + destination + "&depDate=" + Host.Day(110) + "&adults=1&children=1&Infants=1&Class=ECO&sup=OpenApi&AccountNo=ZTRULES"))
                .Elements("ItineraryDetails").GroupBy(i => (string)i.Element("DepartAirlineCode"))
                .ToDictionary(g => g.Key, g => (string)g.First().Element("AdtMiscFees") + " " + (string)g.First().Element("ChdMiscFees") + " " + (string)g.First().Element("InfMiscFees"));
        }

        [Fact]
        public void AirlinePriceBandAndPassengerTypeRulesOverrideGenericOnes()
        {
            Dictionary<string, string> toNewYork = Markups("JFK");
            // The 7.00 VS duration rule for 8h 30m does not apply, since VS3 takes 8h 05m.
            Assert.Equal("10.00 4.00 0", toNewYork["VS"]);
            // 10% of BA117's 320.00 + 95.50 = 415.50 gives 41.55, inside the band ending at
            // 500.00.
            Assert.Equal("41.55 4.00 0", toNewYork["BA"]);
            // BA31 costs 760.00, above 700.00, so the fixed 5.00 rule wins over the percentage
            // one.
            Assert.Equal("5.00 4.00 0", Markups("HKG")["BA"]);
        }

        /// <summary>BA31 takes 12h 05m (725 minutes), so the BA rule for 12h 30m and longer does not apply; nor does meta's VS rule for 8h 30m to VS3 (8h 05m), or MultiCity's for 15h 30m to VS3 and VS4 (15h 05m).</summary>
        [Fact]
        public void DurationRulesAndDurationsCountHoursAndMinutes()
        {
            string partner = "&adults=1&children=0&infants=0&cabin=Y&partner=jetradar&password=jr-secret&currency=GBP";
            // 610.00 + 150.00 + 12.50 = 772.50, with no 7.00 from the BA duration rule.
            Assert.Contains(Host.Offers(Host.Air("jetCost", "origin=LHR&destination=HKG&depDate=" + Host.Day(111) + "&adults=1&Class=ECO")), o => o.Flights[0] == "BA31 LHR-HKG" && o.Price == 772.50m);
            Assert.Contains("<DepartDuration>12h 5m</DepartDuration>", File.ReadAllText(Path.Combine(Host.LatestSearch("ZT1001"), "MasterAirDetails_TP.xml")));
            Assert.Contains(Host.Offers(Host.Get("jetRadar.svc/api/search?from=LHR&to=HKG&date1=" + Host.Day(111) + partner)), o => o.Flights[0] == "BA31 LHR-HKG" && o.Price == 772.50m);
            // 777.30 + 12.50 = 789.80; no duration markup is added.
            Assert.Contains(Host.Offers(Host.Get("MultiCity.svc/api/search?from=LHR&to=JFK&date1=" + Host.Day(111) + "&from2=JFK&to2=LHR&date2=" + Host.Day(118) + partner)),
                o => o.Flights.SequenceEqual(new[] { "VS3 LHR-JFK", "VS4 JFK-LHR" }) && o.Price == 299.00m + 91.20m + 289.00m + 98.10m + 12.50m);
        }
    }
}
