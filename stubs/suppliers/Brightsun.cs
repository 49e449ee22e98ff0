using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Suppliers
{
    /// <summary>Brightsun BSFlight/flightsearch: status OK with priced flights built from the request; NoResult when there are none.</summary>
    public static class Brightsun
    {
        public static Reply Handle(string body, HttpListenerRequest request)
        {
            JObject search = JObject.Parse(body);
            string origin = (string)search["DepartCode"], destination = (string)search["ArrivalCode"];
            int[] counts = { int.Parse((string)search["Adt"]), int.Parse((string)search["Chd"]), int.Parse((string)search["Inf"]) };
            List<List<Option>> legs = new List<List<Option>> { Schedule.Search(origin, destination, DateTime.Parse((string)search["DepartDate"])).Take(4).ToList() };
            if ((string)search["triptype"] == "RT")
            {
                legs.Add(Schedule.Search(destination, origin, DateTime.Parse((string)search["ReturnDate"])).Take(4).ToList());
            }
            if (legs.Any(options => options.Count == 0))
            {
                return new Reply(200, "application/json", new JObject { ["status"] = "NoResult", ["message"] = "No flights found" }.ToString(Formatting.None));
            }
            List<List<Option>> itineraries = Schedule.Itineraries(legs);
            string[] paxTypes = { "ADT", "CHD", "INF" };
            JArray results = new JArray();
            foreach (List<Option> itinerary in itineraries)
            {
                JArray fares = new JArray(Enumerable.Range(0, 3).Where(pax => counts[pax] > 0).Select(pax => new JObject
                {
                    ["PaxType"] = paxTypes[pax], ["BaseFare"] = itinerary.Sum(o => o.Base(pax)), ["Tax"] = itinerary.Sum(o => o.Tax(pax))
                }));
                JArray segments = new JArray(itinerary.SelectMany((option, leg) => option.Segments.Select(segment => new JObject
                {
                    ["Group"] = leg.ToString(), ["Carrier"] = segment.Carrier, ["TicketCarrier"] = segment.Operator, ["FlightNumber"] = segment.Number, ["Origin"] = segment.From,
                    ["Destination"] = segment.To, ["DepartureTime"] = segment.Departure.ToString("yyyy-MM-ddTHH:mm"), ["ArrivalTime"] = segment.Arrival.ToString("yyyy-MM-ddTHH:mm"),
                    ["Duration"] = segment.Minutes, ["Equipment"] = segment.Equipment, ["BookingCode"] = segment.BookingClass
                })));
                results.Add(new JObject { ["AdtPaxType"] = "ADT", ["Fare"] = fares, ["Segments"] = segments });
            }
            return new Reply(200, "application/json", new JObject { ["status"] = "OK", ["Result"] = results }.ToString(Formatting.None));
        }
    }
}
