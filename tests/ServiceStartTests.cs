using Xunit;

namespace zenvoTo.Tests
{
    /// <summary>Each service answers through its own code before any supplier is asked.</summary>
    [Collection("host")]
    public class ServiceStartTests
    {
        [Fact]
        public void JetCostRefusesARouteOutsideItsRouteList()
        {
            Assert.Equal("<MasterDetails><faultError>Route not exists!!</faultError></MasterDetails>",
                Host.Air("jetCost", "origin=LHR&destination=SYD&depDate=" + Host.Day(20) + "&adults=1&Class=ECO"));
        }

        [Fact]
        public void FaresRefusesADepartureTomorrowAndFaresJetCostAndDCheckRecordAllowedSearchesWithTheCallersAddress()
        {
            // Rows are counted before and after, so rows left by earlier runs do not matter.
            string searches = "SELECT COUNT(*) FROM ExternalClicks WHERE websiteId = 'ZT1002' AND Origin = 'MAN' AND Adt = 3";
            long before = (long)Host.Scalar(searches);
            // A departure tomorrow is refused; Day(20) is accepted.
            Assert.Equal("<MasterDetails><faultError>Server error!! Departure Date Not Allowed</faultError></MasterDetails>",
                Host.Air("fares", "origin=MAN&destination=JFK&depDate=" + Host.Day(1) + "&adults=3&Class=ECO"));
            Assert.Equal("<MasterDetails><faultError>Route not exists!!</faultError></MasterDetails>",
                Host.Air("fares", "origin=MAN&destination=SYD&depDate=" + Host.Day(20) + "&adults=3&Class=ECO"));
            // Refused searches, for date or route, add no row.
            Assert.Equal(before, (long)Host.Scalar(searches));
            Host.Air("fares", "origin=MAN&destination=JFK&depDate=" + Host.Day(20) + "&adults=3&Class=ECO");
            // An allowed fares search adds exactly one row.
            Assert.Equal(before + 1, (long)Host.Scalar(searches));
            // A jetCost search is recorded under ZT1001 with its passengers, a NULL ReturnDate,
            // jType 'O' for one way and the caller's address.
            string jetCostSearches = "SELECT COUNT(*) FROM ExternalClicks WHERE websiteId = 'ZT1001' AND Origin = 'MAN' AND Destination = 'JFK' AND DepartDate = '" + Host.Day(21) + "' AND ReturnDate IS NULL AND Adt = 2 AND Chd = 1 AND Inf = 0 AND jType = 'O' AND User_IPadress = '127.0.0.1'";
            before = (long)Host.Scalar(jetCostSearches);
            Host.Air("jetCost", "origin=MAN&destination=JFK&depDate=" + Host.Day(21) + "&adults=2&children=1&Class=ECO");
            Assert.Equal(before + 1, (long)Host.Scalar(jetCostSearches));
            // dCheck's rows are matched without a websiteId.
            string dCheckSearches = "SELECT COUNT(*) FROM ExternalClicks WHERE Origin = 'MAN' AND DepartDate = '" + Host.Day(22) + "' AND Adt = 3 AND User_IPadress = '127.0.0.1'";
            before = (long)Host.Scalar(dCheckSearches);
            // The answer is ignored; only the recorded row is checked.
            Host.Air("dCheck", "origin=MAN&destination=JFK&depDate=" + Host.Day(22) + "&adults=3&Class=ECO");
            Assert.Equal(before + 1, (long)Host.Scalar(dCheckSearches));
        }

        [Fact]
        public void DCheckRefusesADepartureTomorrowAndARouteOutsideItsRouteList()
        {
            Assert.Equal("<MasterDetails><faultError>Server error!! Departure Date Not Allowed</faultError></MasterDetails>",
                Host.Air("dCheck", "origin=LHR&destination=JFK&depDate=" + Host.Day(1) + "&adults=1&Class=ECO"));
            Assert.Equal("<MasterDetails><faultError>Route not exists!!</faultError></MasterDetails>",
                Host.Air("dCheck", "origin=LHR&destination=SYD&depDate=" + Host.Day(20) + "&adults=1&Class=ECO"));
        }

        [Fact]
        public void MetaRefusesARouteOutsideItsRouteListInXmlAndJson()
        {
            string search = "origin=LHR&destination=SYD&depDate=" + Host.Day(20) + "&adults=1&Class=ECO&sup=jc";
            // With sup=jc even the fault is JSON.
            Assert.Equal("{\"faultError\":\"Route not exists!!\"}", Host.Air("meta", search));
            // format=json wraps the JSON string, escaped, in GetSearchAirFareResponseResult.
            Assert.Equal("{\"GetSearchAirFareResponseResult\":\"{\\\"faultError\\\":\\\"Route not exists!!\\\"}\"}", Host.Get("meta.svc/air/" + search + "&format=json"));
        }

        [Fact]
        public void JetRadarRefusesAWrongPartnerPassword()
        {
            // The password is checked before any supplier is asked.
            Assert.Equal("<MasterDetails><faultError>Invalid credentials!!</faultError></MasterDetails>",
                Host.Get("jetRadar.svc/api/search?from=LHR&to=JFK&date1=" + Host.Day(20) + "&adults=1&children=0&infants=0&cabin=Y&partner=jetradar&password=wrong&currency=GBP"));
        }

        [Fact]
        public void MultiCityRefusesAWrongPartnerPassword()
        {
            // MultiCity checks the same partner credentials.
            Assert.Equal("<MasterDetails><faultError>Invalid credentials!!</faultError></MasterDetails>",
                Host.Get("MultiCity.svc/api/search?from=LHR&to=JFK&date1=" + Host.Day(20) + "&from2=JFK&to2=LHR&date2=" + Host.Day(27) + "&adults=1&children=0&infants=0&cabin=Y&partner=jetradar&password=wrong&currency=GBP"));
        }
    }
}
