using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Suppliers
{
    /// <summary>aerticket API hub search: success with fares built from the request's segments and passenger types, and the apihubFlowId header.</summary>
    public static class Cabinet
    {
        public static Reply Handle(string body, HttpListenerRequest request)
        {
            JObject search = JObject.Parse(body);
            string[] paxCodes = { "ADT", "CHD", "INF" };
            int[] counts = paxCodes.Select(code => search["requestPassengerTypeList"].Where(p => (string)p["passengerTypeCode"] == code).Select(p => (int)p["count"]).FirstOrDefault()).ToArray();
            List<List<Option>> legs = search["segmentList"].Select(segment => Schedule.Search((string)segment["departure"]["iata"], (string)segment["destination"]["iata"],
                new DateTime((int)segment["departureDate"]["year"], (int)segment["departureDate"]["month"], (int)segment["departureDate"]["day"])).Take(4).ToList()).ToList();
            Reply reply;
            if (legs.Any(options => options.Count == 0))
            {
                reply = new Reply(200, "application/json", new JObject { ["success"] = false, ["errorList"] = new JArray(new JObject { ["message"] = "No fares found" }) }.ToString(Formatting.None));
            }
            else
            {
                List<List<Option>> itineraries = Schedule.Itineraries(legs);
                JArray fares = new JArray(itineraries.Select((itinerary, number) => new JObject
                {
                    ["fareId"] = "CB" + number,
                    ["passengerTypeFareList"] = new JArray(Enumerable.Range(0, 3).Where(pax => counts[pax] > 0).Select(pax => new JObject
                    {
                        ["passengerTypeCode"] = paxCodes[pax], ["count"] = counts[pax], ["baseFare"] = itinerary.Sum(o => o.Base(pax)), ["taxAmount"] = itinerary.Sum(o => o.Tax(pax))
                    })),
                    ["legList"] = new JArray(itinerary.Select(option => new JObject
                    {
                        ["segmentList"] = new JArray(option.Segments.Select(segment => new JObject
                        {
                            ["marketingAirline"] = segment.Carrier, ["operatingAirline"] = segment.Operator, ["flightNumber"] = segment.Number,
                            ["departure"] = new JObject { ["iata"] = segment.From }, ["destination"] = new JObject { ["iata"] = segment.To },
                            ["departureDateTime"] = segment.Departure.ToString("yyyy-MM-ddTHH:mm"), ["arrivalDateTime"] = segment.Arrival.ToString("yyyy-MM-ddTHH:mm"),
                            ["duration"] = segment.Minutes, ["equipment"] = segment.Equipment, ["bookingClass"] = segment.BookingClass
                        }))
                    }))
                }));
                reply = new Reply(200, "application/json", new JObject { ["success"] = true, ["fareList"] = fares }.ToString(Formatting.None));
            }
            reply.Headers["apihubFlowId"] = Guid.NewGuid().ToString();
            return reply;
        }
    }
}
