/*
 * Answers Sabre SOAP requests with made-up data from Schedule. Any envelope without
 * OTA_AirLowFareSearchRQ gets an approved SessionCreateRS with a fresh token, whatever credentials
 * it carries, whereas the real service checks them. A search takes up to four options per leg and
 * returns a NotProcessed error when a leg has none. Otherwise it prices each combined itinerary
 * per passenger type, reporting every segment as nonstop whatever its real stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Suppliers
{
    /// <summary>Sabre web services: SessionCreateRQ gets an approved session with a security token; OTA_AirLowFareSearchRQ gets priced itineraries.</summary>
    public static class Sabre
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/", Wsse = "http://schemas.xmlsoap.org/ws/2002/12/secext",
            Ota = "http://webservices.sabre.com/sabreXML/2011/10", Stl = "http://services.sabre.com/STL/v01";

        public static Reply Handle(string body, HttpListenerRequest request)
        {
            XDocument envelope = XDocument.Parse(body);
            XElement search = envelope.Descendants(Ota + "OTA_AirLowFareSearchRQ").SingleOrDefault();
            if (search == null)
            {
                return Envelope(new XElement(Wsse + "Security", new XElement(Wsse + "BinarySecurityToken", new XAttribute("valueType", "String"), new XAttribute("EncodingType", "wsse:Base64Binary"),
                    "Shared/IDL:IceSess\\/SessMgr:1\\.0.IDL/Common/!ICESMS\\/RESF!ICESMSLB\\/RES.LB!" + Guid.NewGuid().ToString("N"))),
                    new XElement("SessionCreateRS", new XAttribute("status", "Approved"), new XElement("ConversationId", (string)envelope.Descendants().FirstOrDefault(e => e.Name.LocalName == "ConversationId"))));
            }
            string[] paxCodes = { "ADT", "CNN", "INF" };
            int[] counts = paxCodes.Select(code => (int?)search.Descendants(Ota + "PassengerType").Where(p => (string)p.Attribute("Code") == code).Select(p => p.Attribute("Quantity")).FirstOrDefault() ?? 0).ToArray();
            List<List<Option>> legs = search.Elements(Ota + "OriginDestinationInformation").Select(leg => leg.Element(Ota + "FlightSegment")).Select(segment => Schedule.Search(
                (string)segment.Element(Ota + "OriginLocation").Attribute("LocationCode"), (string)segment.Element(Ota + "DestinationLocation").Attribute("LocationCode"),
                DateTime.Parse((string)segment.Attribute("DepartureDateTime"))).Take(4).ToList()).ToList();
            if (legs.Any(options => options.Count == 0))
            {
                return Envelope(null, new XElement(Ota + "OTA_AirLowFareSearchRS", new XElement(Stl + "ApplicationResults", new XAttribute("status", "NotProcessed"),
                    new XElement(Stl + "Error", new XAttribute("type", "Application"), new XElement(Stl + "SystemSpecificResults", new XElement(Stl + "Message", "NO COMBINABLE FARES FOR CLASS USED"))))));
            }
            List<List<Option>> itineraries = Schedule.Itineraries(legs);
            XElement priced = new XElement(Ota + "PricedItineraries");
            foreach (List<Option> itinerary in itineraries)
            {
                XElement element = new XElement(Ota + "PricedItinerary", new XAttribute("TotalAmount", Schedule.Money(Enumerable.Range(0, 3).Sum(pax => itinerary.Sum(o => o.Base(pax) + o.Tax(pax)) * counts[pax]))));
                for (int pax = 0; pax < 3; pax++)
                {
                    if (counts[pax] > 0)
                    {
                        decimal paxBase = itinerary.Sum(o => o.Base(pax)), paxTotal = paxBase + itinerary.Sum(o => o.Tax(pax));
                        element.Add(new XElement(Ota + "AirItineraryPricingInfo", new XAttribute("PassengerTypeQuantity", counts[pax]),
                            new XElement(Ota + "ItinTotalFare", new XElement(Ota + "BaseFare", new XAttribute("Amount", Schedule.Money(paxBase))), new XElement(Ota + "Commission", new XAttribute("Amount", "0.00")),
                                new XElement(Ota + "FareCalculation", new XElement(Ota + "Text", string.Join(" ", itinerary.Select(o => o.Segments[0].From + " " + o.Segments[0].Carrier + " " + o.Segments.Last().To)) + " END")),
                                new XElement(Ota + "TotalFare", new XAttribute("Amount", Schedule.Money(paxTotal)))),
                            new XElement(Ota + "PTC_FareBreakdown", new XAttribute("Code", paxCodes[pax]), new XElement(Ota + "FareBasis", new XAttribute("Code", itinerary[0].Segments[0].BookingClass + "LOW" + paxCodes[pax][0]), new XAttribute("GlobalInd", "AT")))));
                    }
                }
                foreach (Option option in itinerary)
                {
                    element.Add(new XElement(Ota + "OriginDestinationOption", option.Segments.Select(segment => new XElement(Ota + "FlightSegment",
                        new XAttribute("DepartureDateTime", segment.Departure.ToString("yyyy-MM-ddTHH:mm")), new XAttribute("ArrivalDateTime", segment.Arrival.ToString("yyyy-MM-ddTHH:mm")),
                        new XAttribute("ElapsedTime", segment.Minutes), new XAttribute("FlightNumber", segment.Number), new XAttribute("ResBookDesigCode", segment.BookingClass), new XAttribute("StopQuantity", 0),
                        new XElement(Ota + "DestinationLocation", new XAttribute("LocationCode", segment.To)), new XElement(Ota + "Equipment", new XAttribute("AirEquipType", segment.Equipment)),
                        new XElement(Ota + "MarketingAirline", new XAttribute("Code", segment.Carrier), new XAttribute("FlightNumber", segment.Number)),
                        new XElement(Ota + "OperatingAirline", new XAttribute("Code", segment.Operator)), new XElement(Ota + "OriginLocation", new XAttribute("LocationCode", segment.From))))));
                }
                priced.Add(element);
            }
            return Envelope(null, new XElement(Ota + "OTA_AirLowFareSearchRS", new XElement(Stl + "ApplicationResults", new XAttribute("status", "Complete"), new XElement(Stl + "Success")), priced));
        }

        static Reply Envelope(XElement header, XElement body)
        {
            return new Reply(200, "text/xml; charset=utf-8", new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap-env", Soap), new XElement(Soap + "Header", header), new XElement(Soap + "Body", body)).ToString());
        }
    }
}
