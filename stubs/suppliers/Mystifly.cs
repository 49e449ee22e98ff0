using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Suppliers
{
    /// <summary>Mystifly REST API: CreateSession gives a session id; v2/Search/Flight with that bearer token gives priced itineraries.</summary>
    public static class Mystifly
    {
        static readonly HashSet<string> sessions = new HashSet<string>();

        public static Reply Handle(string body, HttpListenerRequest request)
        {
            if (request.Url.AbsolutePath.EndsWith("/CreateSession"))
            {
                string session = Guid.NewGuid().ToString("N").ToUpper();
                sessions.Add(session);
                return Json(200, new JObject { ["Success"] = true, ["Data"] = new JObject { ["SessionId"] = session } });
            }
            if (!sessions.Contains((request.Headers["Authorization"] ?? "").Replace("Bearer ", "")))
            {
                return Json(401, new JObject { ["Success"] = false, ["Message"] = "Invalid session" });
            }
            JObject search = JObject.Parse(body);
            string[] paxCodes = { "ADT", "CHD", "INF" };
            int[] counts = paxCodes.Select(code => search["PassengerTypeQuantities"].Where(p => ((string)p["Code"]).ToUpper() == code).Select(p => (int)p["Quantity"]).FirstOrDefault()).ToArray();
            List<List<Option>> legs = search["OriginDestinationInformations"].Select(leg => Schedule.Search((string)leg["OriginLocationCode"], (string)leg["DestinationLocationCode"],
                DateTime.Parse((string)leg["DepartureDateTime"])).Take(4).ToList()).ToList();
            if (legs.Any(options => options.Count == 0))
            {
                return Json(200, new JObject { ["Success"] = false, ["Data"] = new JObject { ["Errors"] = new JArray(new JObject { ["Code"] = "ERSER021", ["Message"] = "No flights available for the requested journey" }) } });
            }
            List<List<Option>> itineraries = Schedule.Itineraries(legs);
            JArray priced = new JArray(), segments = new JArray(), fares = new JArray();
            foreach (List<Option> itinerary in itineraries)
            {
                JArray originDestinations = new JArray();
                for (int leg = 0; leg < itinerary.Count; leg++)
                {
                    foreach (Segment segment in itinerary[leg].Segments)
                    {
                        string reference = "S" + segments.Count;
                        segments.Add(new JObject
                        {
                            ["SegmentRef"] = reference, ["DepartureAirportLocationCode"] = segment.From, ["ArrivalAirportLocationCode"] = segment.To,
                            ["DepartureDateTime"] = segment.Departure.ToString("yyyy-MM-ddTHH:mm:ss"), ["ArrivalDateTime"] = segment.Arrival.ToString("yyyy-MM-ddTHH:mm:ss"),
                            ["MarketingCarriercode"] = segment.Carrier, ["MarketingFlightNumber"] = segment.Number, ["JourneyDuration"] = segment.Minutes.ToString(), ["Equipment"] = segment.Equipment
                        });
                        originDestinations.Add(new JObject { ["SegmentRef"] = reference, ["LegIndicator"] = leg.ToString() });
                    }
                }
                JArray passengerFares = new JArray();
                for (int pax = 0; pax < 3; pax++)
                {
                    if (counts[pax] > 0)
                    {
                        passengerFares.Add(new JObject { ["PaxType"] = paxCodes[pax], ["BaseFare"] = Schedule.Money(itinerary.Sum(o => o.Base(pax))), ["TotalFare"] = Schedule.Money(itinerary.Sum(o => o.Base(pax) + o.Tax(pax))) });
                    }
                }
                priced.Add(new JObject { ["FareRef"] = fares.Count.ToString(), ["OriginDestinations"] = originDestinations });
                fares.Add(new JObject { ["FareRef"] = fares.Count.ToString(), ["PassengerFare"] = passengerFares });
            }
            return Json(200, new JObject { ["Success"] = true, ["Data"] = new JObject { ["PricedItineraries"] = priced, ["FlightSegmentList"] = segments, ["FlightFaresList"] = fares } });
        }

        static Reply Json(int status, JObject body)
        {
            return new Reply(status, "application/json", body.ToString(Formatting.None));
        }
    }
}
