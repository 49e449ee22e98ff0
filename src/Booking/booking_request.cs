/*
 * Data shapes for a booking request, with no logic of their own. Application is the root: a fare
 * id, a list of passengers, billing details and booking options. Each passenger nests a date of
 * birth, contact data and a travel document, which in turn nests nationality, issuing country and
 * expiry objects. Every member is a plain auto-property, so an unset graph holds nulls, zeros and
 * false. Newtonsoft's default serializer keeps property names as written, so these lowercase names
 * are the JSON keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

public class Airline
{
    public string icao { get; set; }
    public string iata { get; set; }
}

public class FrequentFlyerNumber
{
    public Airline airline { get; set; }
    public string number { get; set; }
}

public class IssuingCountry
{
    public string iso { get; set; }

}
public class Nationality
{
    public string iso { get; set; }
}

public class ResidenceCountry
{
    public string iso { get; set; }
}

public class OperationalContactData
{
    public string emailAddress { get; set; }
    public string phoneNumber { get; set; }
    /// <summary>
    /// The refused flags sit beside the values, so a passenger can decline a contact channel while
    /// its string stays null.
    /// </summary>
    public bool emailAddressRefused { get; set; }
    public bool phoneNumberRefused { get; set; }
}


public class RuleSetBookingList
{
    public string name { get; set; }
    public bool required { get; set; }
    public string value { get; set; }
    public string description { get; set; }
    public string inputPattern { get; set; }
    public string key { get; set; }
}

public class AirlineRecipient
{
    public IList<RuleSetBookingList> ruleSetBookingList { get; set; }
}

public class BookingOptions
{
    public bool instantTicketOrder { get; set; }
    public bool pullRules { get; set; }
}

public class Application
{
    public string fareId { get; set; }
    /// <summary>
    /// Each PassengerList instance describes one passenger; the list holds one entry per traveller.
    /// </summary>
    public IList<PassengerList> passengerList { get; set; }
    public BillingInformation billingInformation { get; set; }
    public BookingOptions bookingOptions { get; set; }
}

public class PassengerList
{
    public string title { get; set; }
    public string firstName { get; set; }
    public string lastName { get; set; }
    public string passengerTypeCode { get; set; }
    public string gender { get; set; }
    public DateOfBirth dateOfBirth { get; set; }
    public OperationalContactData operationalContactData { get; set; }
    public TravelDocument travelDocument { get; set; }
}

public class DateOfBirth
{
    /// <summary>
    /// Date parts are separate ints, so an unset date reads as day 0, month 0, year 0 rather than
    /// null.
    /// </summary>
    public int day { get; set; }
    public int month { get; set; }
    public int year { get; set; }
}

public class Expiration
{
    public int day { get; set; }
    public int month { get; set; }
    public int year { get; set; }
}

public class TravelDocument
{
    public string number { get; set; }
    public Nationality nationality { get; set; }
    public IssuingCountry issuingCountry { get; set; }
    public Expiration expiration { get; set; }
    public string type { get; set; }
    /// <summary>
    /// The document carries its own birth date, separate from the passenger's, and nothing here
    /// checks that the two match.
    /// </summary>
    public DateOfBirth dateOfBirth { get; set; }
}

public class BillingInformation
{
    public string phoneNumber { get; set; }
    public string email { get; set; }
    public string country { get; set; }
    public string city { get; set; }
    public string street { get; set; }
    public string zipCode { get; set; }
    public string lastName { get; set; }
    public string firstName { get; set; }
}
