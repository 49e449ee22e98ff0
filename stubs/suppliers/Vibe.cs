using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Suppliers
{
    /// <summary>Vibe search/flight: a FlightSearchReq gets flights with their legs and per-passenger prices; no flights gives an empty answer.</summary>
    public static class Vibe
    {
        public static Reply Handle(string body, HttpListenerRequest request)
        {
            XElement search = XElement.Parse(body);
            string[] paxTypes = { "adult", "child", "infant" };
            int[] counts = paxTypes.Select(type => search.Element("Passengers").Elements("Passenger").Count(p => (string)p.Attribute("Type") == type)).ToArray();
            List<List<Option>> legs = new[] { "OutboundFlight", "InboundFlight" }.Select(name => search.Element(name)).Where(leg => leg != null)
                .Select(leg => Schedule.Search((string)leg.Element("Departure"), (string)leg.Element("Destination"), DateTime.Parse((string)leg.Element("Date"))).Take(4).ToList()).ToList();
            XElement response = new XElement("FlightSearchRsp");
            if (legs.All(options => options.Count > 0))
            {
                List<List<Option>> itineraries = Schedule.Itineraries(legs);
                int number = 0;
                foreach (List<Option> itinerary in itineraries)
                {
                    number++;
                    XElement prices = new XElement("PriceBreakdown");
                    for (int pax = 0; pax < 3; pax++)
                    {
                        if (counts[pax] > 0)
                        {
                            prices.Add(new XElement("Passenger", new XElement("Type", char.ToUpper(paxTypes[pax][0]) + paxTypes[pax].Substring(1)),
                                new XElement("BasePrice", Schedule.Money(itinerary.Sum(o => o.Base(pax)))), new XElement("Tax", Schedule.Money(itinerary.Sum(o => o.Tax(pax))))));
                        }
                    }
                    XElement flight = new XElement("Flight", new XElement("ID", "VB" + number), new XElement("Results", itinerary.Select((o, leg) => new XElement("Result", (leg == 0 ? "OUT" : "IN") + number))),
                        new XElement("OutboundLegs", Legs(itinerary[0]), new XElement("PriceDetails", prices)));
                    if (itinerary.Count > 1)
                    {
                        flight.Add(new XElement("InboundLegs", Legs(itinerary[1])));
                    }
                    response.Add(flight);
                }
            }
            return new Reply(200, "text/xml; charset=utf-8", response.ToString());
        }

        static IEnumerable<XElement> Legs(Option option)
        {
            return option.Segments.Select(segment => new XElement("Leg", new XElement("AirlineCode", segment.Carrier), new XElement("AirlineName", segment.Carrier), new XElement("FlightNumber", segment.Number),
                new XElement("DepartureAirportCode", segment.From), new XElement("DepartureAirportName", segment.From), new XElement("DestinationAirportCode", segment.To), new XElement("DestinationAirportName", segment.To),
                new XElement("DepartureDate", segment.Departure.ToString("yyyy-MM-dd")), new XElement("DepartureTime", segment.Departure.ToString("HH:mm")),
                new XElement("ArrivalDate", segment.Arrival.ToString("yyyy-MM-dd")), new XElement("ArrivalTime", segment.Arrival.ToString("HH:mm")), new XElement("Class", segment.BookingClass),
                new XElement("OriginTerminal", ""), new XElement("DestinationTerminal", "")));
        }
    }
}
