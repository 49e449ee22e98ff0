/*
 * Turns a supplier's parsed itineraries into one XML file. Each Itinerary holds fares in
 * three-slot arrays plus depart and return segment lists. For each itinerary, Write emits the fare
 * block, the legs through WriteLegs, empty misc placeholders, and a summary taken from the first
 * and last depart segments. Airline and airport names come from CommonFunction and are cached in
 * dictionaries that live for one Write call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

/// <summary>
/// Writes a supplier's itineraries as MasterAirDetailsPre_XX.xml, the MasterDetails/ItineraryDetails layout that CommonFilter reads.
/// Fares are per passenger; TotAmount is the price of all passengers.
/// </summary>
public static class MasterAirDetailsPre
{
    /// <summary>
    /// Duration is in minutes; WriteLegs adds it up and prints it as hours and minutes.
    /// </summary>
    public class Segment
    {
        public string Carrier, TicketCarrier, FlightNumber, Origin, Destination, Equipment, BookingCode;
        public DateTime Departure, Arrival;
        public int Duration;
    }

    public class Itinerary
    {
        public string AdtPaxType = "ADT";
        /// <summary>
        /// Slot 0 is adult, 1 is child and 2 is infant, as SetFare and Write index them; unset
        /// slots stay 0.
        /// </summary>
        public decimal[] BaseFare = new decimal[3], Tax = new decimal[3];
        public List<Segment> Depart = new List<Segment>(), Return = new List<Segment>();

        public void SetFare(string paxType, decimal baseFare, decimal tax)
        {
            // Only the first letter decides: "CNN" or "CHD" go to slot 1, "INF" goes to slot 2,
            // and anything else, including lowercase "c", goes to the adult slot. A second call
            // for the same slot overwrites rather than adds.
            int pax = paxType.StartsWith("C") ? 1 : paxType.StartsWith("I") ? 2 : 0;
            BaseFare[pax] = baseFare;
            Tax[pax] = tax;
        }
    }

    /// <summary>
    /// Each itinerary needs at least one Depart segment, since Depart[0] is read for the summary.
    /// The writer creates or overwrites fileName.
    /// </summary>
    public static void Write(string fileName, string apiType, List<Itinerary> itineraries, int adtCount, int chdCount, int infCount)
    {
        CommonFunction commonFunction = new CommonFunction();
        Dictionary<string, string> airlines = new Dictionary<string, string>(), airports = new Dictionary<string, string>();
        // Both lookups go through Cached, so each distinct code reaches the database or an airport
        // file once per call.
        Func<string, string> airlineName = code => Cached(airlines, code, commonFunction.GetAirlineCode), airportName = code => Cached(airports, code, commonFunction.GetAirportName);
        int[] counts = { adtCount, chdCount, infCount };
        string[] paxTypes = { "Adt", "Chd", "Inf" };
        using (XmlTextWriter writer = new XmlTextWriter(fileName, null))
        {
            writer.Formatting = Formatting.Indented;
            writer.WriteStartDocument();
            writer.WriteStartElement("MasterDetails");
            for (int i = 0; i < itineraries.Count; i++)
            {
                Itinerary itinerary = itineraries[i];
                writer.WriteStartElement("ItineraryDetails");
                // With apiType "X", the indexes run X_0, X_1, and so on, in list order.
                writer.WriteAttributeString("index", apiType + "_" + i);
                decimal totalAmount = 0;
                // A passenger type with count 0 still gets its elements, left empty, so every
                // itinerary has the same element set.
                for (int pax = 0; pax < 3; pax++)
                {
                    bool hasPax = counts[pax] > 0;
                    decimal baseFare = itinerary.BaseFare[pax], tax = itinerary.Tax[pax];
                    // Fares are per passenger, so the total multiplies by the count. Two adults at
                    // 100 + 20 and one child at 75 + 15 give 240 + 90 = 330, and a fare set for a
                    // type with count 0 adds nothing.
                    totalAmount += (baseFare + tax) * counts[pax];
                    writer.WriteElementString(paxTypes[pax] + "Count", hasPax ? counts[pax].ToString() : "");
                    writer.WriteElementString(paxTypes[pax] + "BaseFare", hasPax ? baseFare.ToString() : "");
                    writer.WriteElementString("Row" + paxTypes[pax] + "BaseFare", hasPax ? baseFare.ToString() : "");
                    writer.WriteElementString(paxTypes[pax] + "TaxFees", hasPax ? tax.ToString() : "");
                    writer.WriteElementString(paxTypes[pax] + "MiscFees", "");
                }
                writer.WriteElementString("TotAmount", totalAmount.ToString());
                writer.WriteElementString("RowTotAmount", totalAmount.ToString());
                writer.WriteElementString("TotAmountMarkup", "");
                writer.WriteElementString("markupAmt", "");
                writer.WriteElementString("AdtPaxType", itinerary.AdtPaxType);
                writer.WriteElementString("AirlineCode", itinerary.Depart[0].Carrier);
                writer.WriteElementString("DepartAirlineCode", itinerary.Depart[0].Carrier);
                WriteLegs(writer, airlineName, airportName, "Depart", "DepStopDurationColor", itinerary.Depart);
                // One-way itineraries have no Return rows and, below, no ReturnMiscDetails.
                if (itinerary.Return.Count > 0)
                {
                    WriteLegs(writer, airlineName, airportName, "Return", "RetStopDurationColor", itinerary.Return);
                }
                writer.WriteComment("Misc Details");
                writer.WriteStartElement("MiscDetails");
                writer.WriteStartElement("DepartMiscDetails");
                writer.WriteAttributeString("Id", "0");
                writer.WriteElementString("Key", "");
                writer.WriteEndElement();
                if (itinerary.Return.Count > 0)
                {
                    writer.WriteStartElement("ReturnMiscDetails");
                    writer.WriteAttributeString("Id", "0");
                    writer.WriteElementString("Key", "");
                    writer.WriteEndElement();
                }
                writer.WriteElementString("FareRuleKey", "");
                writer.WriteElementString("FareInfoRef", "");
                writer.WriteElementString("FareType", "");
                writer.WriteElementString("FareBasis", "");
                // Closes MiscDetails, so the summary elements that follow sit directly under
                // ItineraryDetails.
                writer.WriteEndElement();
                writer.WriteElementString("DepartAirlineName", airlineName(itinerary.Depart[0].Carrier));
                // Stops count connections: three segments give 2.
                writer.WriteElementString("DepartStopCount", (itinerary.Depart.Count - 1).ToString());
                writer.WriteElementString("DepartDepCityCode", itinerary.Depart[0].Origin);
                // The depart leg's end city and arrival date come from its last segment; its other
                // summary fields come from the first.
                writer.WriteElementString("DepartArrCityCode", itinerary.Depart.Last().Destination);
                writer.WriteElementString("DepartDepDate", itinerary.Depart[0].Departure.ToString("ddd, dd MMM yyyy"));
                writer.WriteElementString("DepartArrDate", itinerary.Depart.Last().Arrival.ToString("ddd, dd MMM yyyy"));
                writer.WriteElementString("Equipment", itinerary.Depart[0].Equipment);
                writer.WriteElementString("DepartBookingCode", itinerary.Depart[0].BookingCode);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndDocument();
        }
    }

    /// <summary>A name looked up once per search: each lookup reads the database or a data file.</summary>
    private static string Cached(Dictionary<string, string> cache, string code, Func<string, string> lookup)
    {
        string name;
        // A null or empty name is cached as well, so an unknown code is still looked up only once;
        // a null code throws from the dictionary.
        if (!cache.TryGetValue(code, out name))
        {
            name = lookup(code);
            cache[code] = name;
        }
        return name;
    }

    /// <summary>
    /// Writes one PaxRow per segment, numbered from 0, then a layover grade and the leg's total
    /// time, both computed from the segments in list order.
    /// </summary>
    private static void WriteLegs(XmlTextWriter writer, Func<string, string> airlineName, Func<string, string> airportName, string leg, string stopColorElement, List<Segment> segments)
    {
        int travelMinutes = 0, layoverMinutes = 0;
        for (int j = 0; j < segments.Count; j++)
        {
            Segment segment = segments[j];
            writer.WriteStartElement(leg + "PaxRow");
            writer.WriteAttributeString("Id", j.ToString());
            writer.WriteElementString(leg + "AirlineCode", segment.Carrier);
            writer.WriteElementString(leg + "AirlineName", airlineName(segment.Carrier));
            writer.WriteElementString(leg + "DepCityName", airportName(segment.Origin));
            writer.WriteElementString(leg + "DepCityCode", segment.Origin);
            writer.WriteElementString(leg + "DepTime", segment.Departure.ToString("HH:mm"));
            writer.WriteElementString(leg + "DepDate", segment.Departure.ToString("ddd, dd MMM yyyy"));
            writer.WriteElementString(leg + "DepFlightno", segment.FlightNumber);
            writer.WriteElementString(leg + "ArrCityName", airportName(segment.Destination));
            writer.WriteElementString(leg + "ArrCityCode", segment.Destination);
            writer.WriteElementString(leg + "ArrTime", segment.Arrival.ToString("HH:mm"));
            writer.WriteElementString(leg + "ArrDate", segment.Arrival.ToString("ddd, dd MMM yyyy"));
            writer.WriteElementString("OriginTerminal", "");
            writer.WriteElementString("DestinationTerminal", "");
            writer.WriteElementString("TravelTime", segment.Duration.ToString());
            writer.WriteElementString("Equipment", segment.Equipment);
            writer.WriteElementString("BookingCode", segment.BookingCode);
            writer.WriteElementString("Carrier", segment.Carrier);
            writer.WriteElementString("TicketCarrier", segment.TicketCarrier);
            writer.WriteEndElement();
            travelMinutes += segment.Duration;
            if (j > 0)
            {
                // Layover is the gap between this departure and the previous arrival, taken from
                // the DateTime values as given, so the first segment adds none.
                layoverMinutes += (int)(segment.Departure - segments[j - 1].Arrival).TotalMinutes;
            }
        }
        // Grades total layover: up to 240 minutes is "1", up to 480 is "2", and more is "3". A
        // direct flight has 0 minutes and gets "1".
        writer.WriteElementString(stopColorElement, layoverMinutes <= 240 ? "1" : layoverMinutes <= 480 ? "2" : "3");
        travelMinutes += layoverMinutes;
        // The total includes layovers. Flights of 90 and 120 minutes with a 185-minute gap give
        // 395 minutes, printed with integer division as "6h 35m".
        writer.WriteElementString(leg + "Duration", (travelMinutes / 60) + "h " + (travelMinutes % 60) + "m");
    }
}
