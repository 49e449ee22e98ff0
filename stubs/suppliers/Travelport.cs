/*
 * Parses a LowFareSearchReq and asks Schedule for at most four options per leg. If any leg has
 * none, it returns a SOAP fault with status 500. Otherwise it combines the legs into itineraries,
 * sorts them by adult base plus tax (cheapest first) and keeps MaxSolutions of them, or 50 when
 * that is absent. Each distinct option and segment pair is written once into AirSegmentList and
 * FlightDetailsList under the key "S" plus a running count, and journeys and booking infos refer
 * back to it by that key. For each passenger type present, a FareInfo and an AirPricingInfo are
 * added, and the solution totals multiply each per-passenger price by that passenger count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Suppliers
{
    /// <summary>Travelport Universal API AirService: a SOAP LowFareSearchReq gets a LowFareSearchRsp, or the no-availability fault.</summary>
    public static class Travelport
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/", Air = "http://www.travelport.com/schema/air_v50_0";

        public static Reply Handle(string body, HttpListenerRequest request)
        {
            XElement search = XDocument.Parse(body).Descendants(Air + "LowFareSearchReq").Single();
            string currency = (string)search.Descendants(Air + "AirPricingModifiers").Select(m => m.Attribute("CurrencyType")).FirstOrDefault() ?? "GBP";
            List<string> permitted = Carriers(search, "PermittedCarriers"), prohibited = Carriers(search, "ProhibitedCarriers");
            string[] paxCodes = { "ADT", "CNN", "INF" };
            int[] counts = paxCodes.Select(code => search.Elements().Count(e => e.Name.LocalName == "SearchPassenger" && (string)e.Attribute("Code") == code)).ToArray();
            List<List<Option>> legs = search.Elements(Air + "SearchAirLeg").Select(leg => Schedule.Search(
                (string)leg.Element(Air + "SearchOrigin").Elements().First().Attribute("Code"),
                (string)leg.Element(Air + "SearchDestination").Elements().First().Attribute("Code"),
                DateTime.Parse((string)leg.Element(Air + "SearchDepTime").Attribute("PreferredTime")), permitted, prohibited).Take(4).ToList()).ToList();
            if (legs.Any(options => options.Count == 0))
            {
                return new Reply(500, "text/xml", new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "SOAP", Soap), new XElement(Soap + "Body", new XElement(Soap + "Fault",
                    new XElement("faultcode", "Server.Business"), new XElement("faultstring", "NO AVAILABILITY FOR THIS REQUEST")))).ToString());
            }
            int maxSolutions = (int?)search.Descendants(Air + "AirSearchModifiers").Select(m => m.Attribute("MaxSolutions")).FirstOrDefault() ?? 50;
            List<List<Option>> solutions = Schedule.Itineraries(legs).OrderBy(solution => solution.Sum(o => o.Base(Schedule.Adt) + o.Tax(Schedule.Adt))).Take(maxSolutions).ToList();
            Dictionary<Tuple<Option, Segment>, string> keys = new Dictionary<Tuple<Option, Segment>, string>();
            XElement segmentList = new XElement(Air + "AirSegmentList"), detailsList = new XElement(Air + "FlightDetailsList"), fareList = new XElement(Air + "FareInfoList");
            XElement response = new XElement(Air + "LowFareSearchRsp", new XAttribute("CurrencyType", currency), detailsList, segmentList, fareList);
            for (int s = 0; s < solutions.Count; s++)
            {
                List<Option> solution = solutions[s];
                XElement pricing = new XElement(Air + "AirPricingSolution", new XAttribute("Key", "P" + s));
                decimal totalBase = 0, totalTax = 0;
                for (int leg = 0; leg < solution.Count; leg++)
                {
                    XElement journey = new XElement(Air + "Journey");
                    Option option = solution[leg];
                    foreach (Segment segment in option.Segments)
                    {
                        Tuple<Option, Segment> optionSegment = Tuple.Create(option, segment);
                        if (!keys.ContainsKey(optionSegment))
                        {
                            string key = "S" + keys.Count;
                            keys[optionSegment] = key;
                            detailsList.Add(new XElement(Air + "FlightDetails", new XAttribute("Key", "FD" + key), new XAttribute("Origin", segment.From), new XAttribute("Destination", segment.To),
                                new XAttribute("DepartureTime", Time(segment.Departure)), new XAttribute("ArrivalTime", Time(segment.Arrival)), new XAttribute("FlightTime", segment.Minutes),
                                new XAttribute("TravelTime", (int)(option.Segments.Last().Arrival - option.Segments[0].Departure).TotalMinutes), new XAttribute("Equipment", segment.Equipment)));
                            // Distance here is the segment's flight minutes times eight, not the
                            // route distance the live service reports, so a 60-minute segment
                            // shows 480.
                            XElement airSegment = new XElement(Air + "AirSegment", new XAttribute("Key", key), new XAttribute("Group", leg), new XAttribute("Carrier", segment.Carrier),
                                new XAttribute("FlightNumber", segment.Number), new XAttribute("Origin", segment.From), new XAttribute("Destination", segment.To),
                                new XAttribute("DepartureTime", Time(segment.Departure)), new XAttribute("ArrivalTime", Time(segment.Arrival)), new XAttribute("FlightTime", segment.Minutes),
                                new XAttribute("Distance", segment.Minutes * 8), new XAttribute("ETicketability", "Yes"), new XAttribute("Equipment", segment.Equipment), new XAttribute("ChangeOfPlane", "false"),
                                new XAttribute("ParticipantLevel", "Secure Sell"), new XAttribute("OptionalServicesIndicator", "false"), new XAttribute("AvailabilitySource", "S"));
                            airSegment.Add(new XElement(Air + "CodeshareInfo", new XAttribute("OperatingCarrier", segment.Operator)), new XElement(Air + "FlightDetailsRef", new XAttribute("Key", "FD" + key)));
                            segmentList.Add(airSegment);
                        }
                        journey.Add(new XElement(Air + "AirSegmentRef", new XAttribute("Key", keys[optionSegment])));
                    }
                    pricing.Add(journey);
                }
                for (int pax = 0; pax < 3; pax++)
                {
                    if (counts[pax] == 0)
                    {
                        continue;
                    }
                    decimal paxBase = solution.Sum(o => o.Base(pax)), paxTax = solution.Sum(o => o.Tax(pax));
                    totalBase += paxBase * counts[pax];
                    totalTax += paxTax * counts[pax];
                    string fareKey = "F" + s + paxCodes[pax];
                    fareList.Add(new XElement(Air + "FareInfo", new XAttribute("Key", fareKey), new XAttribute("FareBasis", solution[0].Segments[0].BookingClass + "LOW" + paxCodes[pax].Substring(0, 1)),
                        new XAttribute("PassengerTypeCode", paxCodes[pax]), new XElement(Air + "FareRuleKey", new XAttribute("FareInfoRef", fareKey), new XAttribute("ProviderCode", "1P"), "RK" + fareKey)));
                    XElement paxPricing = new XElement(Air + "AirPricingInfo", new XAttribute("Key", "A" + s + paxCodes[pax]), new XAttribute("BasePrice", currency + Schedule.Money(paxBase)),
                        new XAttribute("Taxes", currency + Schedule.Money(paxTax)), new XAttribute("TotalPrice", currency + Schedule.Money(paxBase + paxTax)), new XElement(Air + "FareInfoRef", new XAttribute("Key", fareKey)));
                    foreach (Tuple<Option, Segment> optionSegment in solution.SelectMany(o => o.Segments.Select(segment => Tuple.Create(o, segment))))
                    {
                        paxPricing.Add(new XElement(Air + "BookingInfo", new XAttribute("BookingCode", optionSegment.Item2.BookingClass), new XAttribute("FareInfoRef", fareKey), new XAttribute("SegmentRef", keys[optionSegment])));
                    }
                    paxPricing.Add(new XElement(Air + "PassengerType", new XAttribute("Code", paxCodes[pax])));
                    pricing.Add(paxPricing);
                }
                pricing.Add(new XAttribute("TotalPrice", currency + Schedule.Money(totalBase + totalTax)), new XAttribute("BasePrice", currency + Schedule.Money(totalBase)), new XAttribute("Taxes", currency + Schedule.Money(totalTax)));
                response.Add(pricing);
            }
            return new Reply(200, "text/xml", new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "SOAP", Soap), new XElement(Soap + "Body", response)).ToString());
        }

        static List<string> Carriers(XElement search, string list)
        {
            return search.Descendants(Air + list).Elements().Select(c => (string)c.Attribute("Code")).ToList();
        }

        static string Time(DateTimeOffset time)
        {
            return time.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");
        }
    }
}
