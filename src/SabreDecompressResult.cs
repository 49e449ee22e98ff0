/*
 * Builds Sabre SOAP requests by string concatenation and writes them as files into the search
 * folder for other code to send; nothing is sent from here. The session request carries the
 * username, password and PCC from the settings. The low-fare search request instead carries a
 * security token supplied by the caller. Both share MessageHeader, which stamps userHit as the
 * conversation and message id. GetResponseDocument takes a search reply and strips it down to its
 * OTA_AirLowFareSearchRS element.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml;

/// <summary>
/// Writes the Sabre session and low-fare search requests into the search folder, and reads the search reply.
/// </summary>
public class SabreDecompressResult
{
    /// <summary>
    /// Set once by the constructor and possibly null; only CreateSessionRQ reads it.
    /// </summary>
    string xmlPath;

    public SabreDecompressResult(string xmlPath)
    {
        this.xmlPath = xmlPath;
    }

    public void CreateSessionRQ(string userHit, string websiteId)
    {
        // With no xmlPath, the first directory named exactly userHit anywhere under the xmlfiles
        // folder of the "path" setting is used. If no such directory exists, indexing [0] throws
        // IndexOutOfRangeException.
        string folder = xmlPath ?? Directory.GetDirectories(ConfigurationManager.AppSettings["path"] + "xmlfiles", userHit, SearchOption.AllDirectories)[0];
        string pcc = ConfigurationManager.AppSettings["sabrePcc"];
        File.WriteAllText(folder + "/createSessionRQ_Req.xml",
            "<soap-env:Envelope xmlns:soap-env=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:eb=\"http://www.ebxml.org/namespaces/messageHeader\" xmlns:wsse=\"http://schemas.xmlsoap.org/ws/2002/12/secext\">"
            + "<soap-env:Header>" + MessageHeader("SessionCreateRQ", userHit)
            + "<wsse:Security><wsse:UsernameToken><wsse:Username>" + ConfigurationManager.AppSettings["sabreUserName"] + "</wsse:Username><wsse:Password>" + ConfigurationManager.AppSettings["sabrePassword"]
            + "</wsse:Password><Organization>" + pcc + "</Organization><Domain>DEFAULT</Domain></wsse:UsernameToken></wsse:Security></soap-env:Header>"
            + "<soap-env:Body><SessionCreateRQ><POS><Source PseudoCityCode=\"" + pcc + "\"/></POS></SessionCreateRQ></soap-env:Body></soap-env:Envelope>");
    }

    /// <summary>
    /// The folder comes from the xmlPath parameter here, not from the field set by the constructor.
    /// </summary>
    public void Create_OTA_AirLowFareSearchLLSRQ(string userHit, string securityToken, string depCityCode, string arrCityCode, string jType, string depDate, string retDate, string cabinCode,
        string adt, string chd, string inf, string websiteId, string xmlPath)
    {
        string legs = OriginDestination("1", depCityCode, arrCityCode, depDate);
        // Only jType "R" adds a second leg, RPH 2, with the cities swapped and retDate; any other
        // value gives a one-way request.
        if (jType == "R")
        {
            legs = legs + OriginDestination("2", arrCityCode, depCityCode, retDate);
        }
        // Children are sent under the code CNN, and the order is always ADT, CNN, INF. For
        // example, adt "2", chd "0" and inf "1" give ADT Quantity 2 followed by INF Quantity 1.
        string passengers = PassengerType("ADT", adt) + PassengerType("CNN", chd) + PassengerType("INF", inf);
        File.WriteAllText(xmlPath + "/OTA_AirLowFareSearchLLSRQ_Req.xml",
            "<soap-env:Envelope xmlns:soap-env=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:eb=\"http://www.ebxml.org/namespaces/messageHeader\" xmlns:wsse=\"http://schemas.xmlsoap.org/ws/2002/12/secext\">"
            + "<soap-env:Header>" + MessageHeader("OTA_AirLowFareSearchLLSRQ", userHit)
            + "<wsse:Security><wsse:BinarySecurityToken>" + securityToken + "</wsse:BinarySecurityToken></wsse:Security></soap-env:Header>"
            + "<soap-env:Body><OTA_AirLowFareSearchRQ Version=\"2.0.0\" xmlns=\"http://webservices.sabre.com/sabreXML/2011/10\">" + legs
            + "<PriceRequestInformation><OptionalQualifiers><PricingQualifiers>" + passengers + "</PricingQualifiers></OptionalQualifiers></PriceRequestInformation>"
            + "<TravelPreferences><CabinPref Cabin=\"" + cabinCode + "\"/></TravelPreferences></OTA_AirLowFareSearchRQ></soap-env:Body></soap-env:Envelope>");
    }

    /// <summary>
    /// The low-fare search reply without its SOAP envelope: OTA_AirLowFareSearchRS is the root.
    /// </summary>
    public XmlDocument GetResponseDocument(string response)
    {
        XmlDocument envelope = new XmlDocument();
        envelope.LoadXml(response);
        XmlDocument document = new XmlDocument();
        // The "*" namespace matches the local name in any namespace. If the reply holds no such
        // element, for example a SOAP fault, the empty list yields null and OuterXml throws a
        // NullReferenceException.
        document.LoadXml(envelope.GetElementsByTagName("OTA_AirLowFareSearchRS", "*")[0].OuterXml);
        return document;
    }

    private string MessageHeader(string action, string userHit)
    {
        // The action fills both Service and Action. The timestamp is the current UTC time, and
        // userHit serves as both ConversationId and MessageId.
        return "<eb:MessageHeader soap-env:mustUnderstand=\"1\" eb:version=\"1.0\"><eb:From><eb:PartyId>zenvoTo</eb:PartyId></eb:From><eb:To><eb:PartyId>Sabre</eb:PartyId></eb:To>"
            + "<eb:CPAId>" + ConfigurationManager.AppSettings["sabrePcc"] + "</eb:CPAId><eb:ConversationId>" + userHit + "</eb:ConversationId><eb:Service>" + action + "</eb:Service><eb:Action>" + action
            + "</eb:Action><eb:MessageData><eb:MessageId>" + userHit + "</eb:MessageId><eb:Timestamp>" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "</eb:Timestamp></eb:MessageData></eb:MessageHeader>";
    }

    private string OriginDestination(string rph, string origin, string destination, string date)
    {
        // The date is inserted exactly as given, with no formatting, so the caller must pass it in
        // the form Sabre expects.
        return "<OriginDestinationInformation RPH=\"" + rph + "\"><FlightSegment DepartureDateTime=\"" + date + "\"><DestinationLocation LocationCode=\"" + destination
            + "\"/><OriginLocation LocationCode=\"" + origin + "\"/></FlightSegment></OriginDestinationInformation>";
    }

    private string PassengerType(string code, string quantity)
    {
        // Only the exact string "0" drops a passenger type; "", "00" or null still emit an
        // element.
        return quantity == "0" ? "" : "<PassengerType Code=\"" + code + "\" Quantity=\"" + quantity + "\"/>";
    }
}
