/*
 * Maps the site's cabin code to a supplier cabin name and asks BrightsunAPI for a low-fare search.
 * If a reply comes back, it is parsed and saved into xmlPath, and each Result element becomes a
 * MasterAirDetailsPre.Itinerary holding per-passenger fares and its departure and return segments.
 * MasterAirDetailsPre.Write then produces MasterAirDetailsPre_BR.xml tagged "BR". The caller
 * learns the outcome only from the returned fragment: Success, or a faultError for an empty reply
 * or for any exception.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

/// <summary>
/// Gets Brightsun fares through BrightsunAPI and writes MasterAirDetailsPre_BR.xml for CommonFilter.
/// </summary>
public class BrightsunAPI_MasterXmlFunction
{
    public string GetMaster_BR(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode, string cabinClass,
     int AdtCount, int ChdCount, int Infcount, string journeyType, string xmlPath, string userHit, string marketingMedia, string accountNo)
    {
        // Any code other than BIZ, FST or FLX, null included, becomes "Economy"; for example "FLX"
        // gives "PremiumEconomy", with no underscore.
        string cabinCode = cabinClass == "BIZ" ? "Business" : cabinClass == "FST" ? "First" : cabinClass == "FLX" ? "PremiumEconomy" : "Economy";
        string result = new BrightsunAPI().SearchLowFareSearch(DepartCode, ArrivalCode, null, DepartDate, ReturnDate, cabinCode, AdtCount, ChdCount, Infcount, 0, xmlPath, journeyType, false, false);
        // Only a null or empty reply counts as no flights. A reply with no Result elements still
        // goes on and writes a master file with no itineraries.
        if (string.IsNullOrEmpty(result))
        {
            return "<faultError>No flights found!!</faultError>";
        }
        try
        {
            XDocument response = XDocument.Parse(result);
            // The copy's name carries the journey type, so "R" saves
            // 01_BR_LowFareSearchReq_RW_Res.xml.
            response.Save(xmlPath + "/01_BR_LowFareSearchReq_" + journeyType + "W_Res.xml");
            List<MasterAirDetailsPre.Itinerary> itineraries = new List<MasterAirDetailsPre.Itinerary>();
            foreach (XElement flight in response.Root.Elements("Result"))
            {
                MasterAirDetailsPre.Itinerary itinerary = new MasterAirDetailsPre.Itinerary();
                itinerary.AdtPaxType = (string)flight.Element("AdtPaxType");
                foreach (XElement fare in flight.Elements("Fare"))
                {
                    // The explicit decimal casts throw when BaseFare or Tax is missing or not
                    // numeric, and that ends the whole search in the catch below rather than
                    // skipping one fare.
                    itinerary.SetFare((string)fare.Element("PaxType"), (decimal)fare.Element("BaseFare"), (decimal)fare.Element("Tax"));
                }
                // Only a Group of exactly "1" goes to Return; every other value, a missing one
                // included, goes to Depart. A bad DepartureTime, ArrivalTime or Duration throws
                // like the fare casts do.
                foreach (XElement segment in flight.Elements("Segments"))
                {
                    (((string)segment.Element("Group")) == "1" ? itinerary.Return : itinerary.Depart).Add(new MasterAirDetailsPre.Segment
                    {
                        Carrier = (string)segment.Element("Carrier"),
                        TicketCarrier = (string)segment.Element("TicketCarrier"),
                        FlightNumber = (string)segment.Element("FlightNumber"),
                        Origin = (string)segment.Element("Origin"),
                        Destination = (string)segment.Element("Destination"),
                        Departure = DateTime.Parse((string)segment.Element("DepartureTime")),
                        Arrival = DateTime.Parse((string)segment.Element("ArrivalTime")),
                        Duration = (int)segment.Element("Duration"),
                        Equipment = (string)segment.Element("Equipment"),
                        BookingCode = (string)segment.Element("BookingCode")
                    });
                }
                itineraries.Add(itinerary);
            }
            // The passenger counts passed are the requested ones, not counts taken from the Fare
            // elements.
            MasterAirDetailsPre.Write(xmlPath + "/MasterAirDetailsPre_BR.xml", "BR", itineraries, AdtCount, ChdCount, Infcount);
            return "<Success></Success>";
        }
        catch (Exception ex)
        {
            // Only the stack trace is logged. WriteError swallows its own failures, so the fault
            // reply below is still returned.
            new ExceptionHandler().WriteApplicationError(ex.StackTrace);
            return "<faultError>Server error!!</faultError>";
        }
    }
}
