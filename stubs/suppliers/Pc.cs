using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Suppliers
{
    /// <summary>PC (BrasaBex FlightBookingService): a SOAP 1.1 SearchFare whose InputSTR is an AirSearchQuery gets a SearchFareResponse.</summary>
    public static class Pc
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/", Tempuri = "http://tempuri.org/";

        public static Reply Handle(string body, HttpListenerRequest request)
        {
            XElement query = XElement.Parse(XDocument.Parse(body).Descendants(Tempuri + "InputSTR").Single().Value);
            int[] counts = { (int)query.Element("PaxDetail").Element("NoAdult"), (int)query.Element("PaxDetail").Element("NoChild"), (int)query.Element("PaxDetail").Element("NoInfant") };
            List<List<Option>> legs = query.Element("Segments").Elements("Segment").Select(segment => Schedule.Search((string)segment.Element("Origin"), (string)segment.Element("Destination"),
                DateTime.ParseExact((string)segment.Element("Date"), "dd/MM/yyyy", CultureInfo.InvariantCulture)).Take(4).ToList()).ToList();
            XElement result;
            if (legs.Any(options => options.Count == 0))
            {
                result = new XElement("AirSearchResult", new XAttribute("status", "error"), new XElement("Message", "No fares found for the requested journey"));
            }
            else
            {
                result = new XElement("AirSearchResult");
                List<List<Option>> itineraries = Schedule.Itineraries(legs);
                foreach (List<Option> itinerary in itineraries)
                {
                    Func<int, decimal> paxBase = pax => itinerary.Sum(o => o.Base(pax)), paxTax = pax => itinerary.Sum(o => o.Tax(pax));
                    XElement element = new XElement("Itinerary", new XElement("FareType", "Published"),
                        new XElement("TotalPrice", Schedule.Money(Enumerable.Range(0, 3).Sum(pax => (paxBase(pax) + paxTax(pax)) * counts[pax]))),
                        new XElement("Adult", new XElement("AdtBFare", Schedule.Money(paxBase(Schedule.Adt))), new XElement("AdTax", Schedule.Money(paxTax(Schedule.Adt)))));
                    if (counts[Schedule.Chd] > 0)
                    {
                        element.Add(new XElement("Child", new XElement("ChdBFare", Schedule.Money(paxBase(Schedule.Chd))), new XElement("CHTax", Schedule.Money(paxTax(Schedule.Chd)))));
                    }
                    if (counts[Schedule.Inf] > 0)
                    {
                        element.Add(new XElement("Infant", new XElement("InfBFare", Schedule.Money(paxBase(Schedule.Inf))), new XElement("InTax", Schedule.Money(paxTax(Schedule.Inf)))));
                    }
                    XElement sectors = new XElement("Sectors");
                    for (int leg = 0; leg < itinerary.Count; leg++)
                    {
                        foreach (Segment segment in itinerary[leg].Segments)
                        {
                            sectors.Add(new XElement("Sector", new XAttribute("isReturn", leg == 1 ? "true" : "false"), new XElement("AirV", segment.Carrier), new XElement("Class", segment.BookingClass),
                                new XElement("FltNum", segment.Number), new XElement("EquipType", segment.Equipment), new XElement("ElapsedTime", TimeSpan.FromMinutes(segment.Minutes).ToString(@"hh\:mm")),
                                new XElement("NoSeats", 9), Point("Departure", segment.From, segment.Departure), Point("Arrival", segment.To, segment.Arrival)));
                        }
                    }
                    element.Add(sectors, new XElement("FareBasisCodes", itinerary.Select((o, leg) => new XElement("FareBasiCode", new XAttribute("Leg", leg + 1), o.Segments[0].BookingClass + "LOW"))));
                    result.Add(element);
                }
            }
            return new Reply(200, "text/xml; charset=utf-8", new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XElement(Soap + "Body", new XElement(Tempuri + "SearchFareResponse", new XElement(Tempuri + "SearchFareResult", result.ToString(SaveOptions.DisableFormatting))))).ToString());
        }

        static XElement Point(string name, string airport, DateTimeOffset time)
        {
            return new XElement(name, new XElement("AirpCode", airport), new XElement("Date", time.ToString("yyyy-MM-dd")), new XElement("Time", time.ToString("HH:mm")));
        }
    }
}
