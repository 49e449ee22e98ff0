using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Suppliers
{
    /// <summary>A flight of flights.xml on one date.</summary>
    public class Segment
    {
        public string Carrier, Operator, Number, From, To, Equipment, BookingClass;
        public DateTimeOffset Departure, Arrival;
        public int Minutes;
        public decimal[] Base, Tax;
    }

    /// <summary>The segments of one leg (origin to destination, direct or with one connection), with its fare per passenger type.</summary>
    public class Option
    {
        public List<Segment> Segments = new List<Segment>();

        public decimal Base(int pax) { return Segments.Sum(s => s.Base[pax]); }

        public decimal Tax(int pax) { return Segments.Sum(s => s.Tax[pax]); }
    }

    public static class Schedule
    {
        public const int Adt = 0, Chd = 1, Inf = 2;
        static Dictionary<string, TimeSpan> offsets;
        static List<XElement> flights;

        public static void Load(string file)
        {
            XElement root = XElement.Load(file);
            offsets = root.Elements("Airport").ToDictionary(a => (string)a.Attribute("Code"), a => TimeSpan.Parse(((string)a.Attribute("Offset")).TrimStart('+')));
            flights = root.Elements("Flight").ToList();
        }

        /// <summary>Direct flights and one-connection journeys from origin to destination departing on the date, cheapest first.</summary>
        public static List<Option> Search(string origin, string destination, DateTime date, ICollection<string> permitted = null, ICollection<string> prohibited = null)
        {
            List<Option> options = new List<Option>();
            foreach (Segment first in Departures(origin, date))
            {
                if (first.To == destination)
                {
                    options.Add(new Option { Segments = { first } });
                    continue;
                }
                foreach (Segment second in Departures(first.To, first.Arrival.Date).Concat(Departures(first.To, first.Arrival.Date.AddDays(1))))
                {
                    TimeSpan connection = second.Departure - first.Arrival;
                    if (second.To == destination && connection >= TimeSpan.FromHours(1) && connection <= TimeSpan.FromHours(12))
                    {
                        options.Add(new Option { Segments = { first, second } });
                    }
                }
            }
            return options.Where(o => o.Segments.All(s => (permitted == null || permitted.Count == 0 || permitted.Contains(s.Carrier)) && (prohibited == null || !prohibited.Contains(s.Carrier))))
                .OrderBy(o => o.Base(Adt) + o.Tax(Adt)).ToList();
        }

        /// <summary>Every combination of one option per leg: each outbound option, or each outbound and return pair, and so on.</summary>
        public static List<List<Option>> Itineraries(List<List<Option>> legs)
        {
            List<List<Option>> itineraries = new List<List<Option>> { new List<Option>() };
            foreach (List<Option> options in legs)
            {
                itineraries = itineraries.SelectMany(itinerary => options.Select(option => itinerary.Concat(new[] { option }).ToList())).ToList();
            }
            return itineraries;
        }

        static IEnumerable<Segment> Departures(string from, DateTime date)
        {
            foreach (XElement flight in flights.Where(f => (string)f.Attribute("From") == from))
            {
                string to = (string)flight.Attribute("To");
                DateTimeOffset departure = new DateTimeOffset(date.Date + TimeSpan.Parse((string)flight.Attribute("Departs")), offsets[from]);
                int minutes = (int)flight.Attribute("Minutes");
                yield return new Segment
                {
                    Carrier = (string)flight.Attribute("Carrier"),
                    Operator = (string)flight.Attribute("Operator") ?? (string)flight.Attribute("Carrier"),
                    Number = (string)flight.Attribute("Number"),
                    From = from,
                    To = to,
                    Equipment = (string)flight.Attribute("Equipment"),
                    BookingClass = (string)flight.Attribute("Class"),
                    Departure = departure,
                    Arrival = departure.AddMinutes(minutes).ToOffset(offsets[to]),
                    Minutes = minutes,
                    Base = new[] { (decimal)flight.Attribute("Adt"), (decimal)flight.Attribute("Chd"), (decimal)flight.Attribute("Inf") },
                    Tax = new[] { (decimal)flight.Attribute("AdtTax"), (decimal)flight.Attribute("ChdTax"), (decimal)flight.Attribute("InfTax") }
                };
            }
        }

        public static string Money(decimal amount)
        {
            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
