/*
 * Follows the same path as the Brightsun search, but for the aerticket reply shape, and also
 * forwards accountNo to CabinetAPI. Each fareList element becomes one itinerary. Its
 * passengerTypeFareList entries supply the fares, the first legList supplies the departure
 * segments and every later legList supplies return segments. The parsed reply is saved into
 * xmlPath, MasterAirDetailsPre_CB.xml is written with the tag "CB", and a Success or faultError
 * fragment reports the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// Gets aerticket (Cabinet) fares through CabinetAPI and writes MasterAirDetailsPre_CB.xml for CommonFilter.
/// </summary>
public class CabinetAPI_MasterXmlFunction
{
    public string GetMaster_CB(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode, string cabinClass,
     int AdtCount, int ChdCount, int Infcount, string journeyType, string xmlPath, string userHit, string marketingMedia, string accountNo)
    {
        // Unlike the Brightsun mapping, "FLX" becomes "Premium_Economy" with an underscore; any
        // other unknown code, null included, gives "Economy".
        string cabinCode = cabinClass == "BIZ" ? "Business" : cabinClass == "FST" ? "First" : cabinClass == "FLX" ? "Premium_Economy" : "Economy";
        string result = new CabinetAPI().SearchLowFareSearch(DepartCode, ArrivalCode, null, DepartDate, ReturnDate, cabinCode, AdtCount, ChdCount, Infcount, 0, xmlPath, journeyType, false, false, accountNo);
        // Only a null or empty reply is treated as no flights; zero fareList elements still
        // produce an empty master file.
        if (string.IsNullOrEmpty(result))
        {
            return "<faultError>No flights found!!</faultError>";
        }
        try
        {
            XDocument response = XDocument.Parse(result);
            // For example, journeyType "O" saves the reply as 01_CB_LowFareSearchReq_OW_Res.xml.
            response.Save(xmlPath + "/01_CB_LowFareSearchReq_" + journeyType + "W_Res.xml");
            List<MasterAirDetailsPre.Itinerary> itineraries = new List<MasterAirDetailsPre.Itinerary>();
            foreach (XElement fare in response.Root.Elements("fareList"))
            {
                MasterAirDetailsPre.Itinerary itinerary = new MasterAirDetailsPre.Itinerary();
                foreach (XElement paxFare in fare.Elements("passengerTypeFareList"))
                {
                    // A missing or non-numeric baseFare or taxAmount makes the decimal cast throw,
                    // which aborts the whole search through the catch below.
                    itinerary.SetFare((string)paxFare.Element("passengerTypeCode"), (decimal)paxFare.Element("baseFare"), (decimal)paxFare.Element("taxAmount"));
                }
                // The legs are listed so they can be indexed by position. Leg 0 is outbound and
                // every later leg goes to Return, so a reply with three legList elements puts both
                // leg 1 and leg 2 into Return.
                List<XElement> legs = fare.Elements("legList").ToList();
                for (int leg = 0; leg < legs.Count; leg++)
                {
                    // A segment without a departure or destination element makes the nested
                    // Element call throw a NullReferenceException. That, like a bad date or
                    // duration, ends in the catch below.
                    foreach (XElement segment in legs[leg].Elements("segmentList"))
                    {
                        (leg == 0 ? itinerary.Depart : itinerary.Return).Add(new MasterAirDetailsPre.Segment
                        {
                            Carrier = (string)segment.Element("marketingAirline"),
                            TicketCarrier = (string)segment.Element("operatingAirline"),
                            FlightNumber = (string)segment.Element("flightNumber"),
                            Origin = (string)segment.Element("departure").Element("iata"),
                            Destination = (string)segment.Element("destination").Element("iata"),
                            Departure = DateTime.Parse((string)segment.Element("departureDateTime")),
                            Arrival = DateTime.Parse((string)segment.Element("arrivalDateTime")),
                            Duration = (int)segment.Element("duration"),
                            Equipment = (string)segment.Element("equipment"),
                            BookingCode = (string)segment.Element("bookingClass")
                        });
                    }
                }
                itineraries.Add(itinerary);
            }
            // The counts written are the requested passenger counts, not ones read from the fares.
            MasterAirDetailsPre.Write(xmlPath + "/MasterAirDetailsPre_CB.xml", "CB", itineraries, AdtCount, ChdCount, Infcount);
            return "<Success></Success>";
        }
        catch (Exception ex)
        {
            // Only the stack trace is logged, and a logging failure is swallowed, so this return
            // always follows.
            new ExceptionHandler().WriteApplicationError(ex.StackTrace);
            return "<faultError>Server error!!</faultError>";
        }
    }
}
