/*
 * Runs a flight search against a remote air-fare service and turns the priced itineraries it
 * returns into two outputs. The first is an indented XML file of fare, segment and pricing details
 * written under xmlPath. The second is a string of flight, leg and fee fragments, which the public
 * entry method returns. getSabreMasterXmlFunction opens a session, requests a low-fare search and
 * passes the response to getMasterXml. That method walks each PricedItinerary, has
 * GetLowFareTableDetails load its parts into per-passenger and per-direction DataSets, and writes
 * one ItineraryDetails element from them; itineraries over 200 are also handed to
 * createMomondoMasterXml and getFeesString. The methods pass data through instance fields rather
 * than parameters, so the order of calls matters. A timestamp in xmlfiles/sbreResponseCheck.xml
 * pauses searching for a configured number of minutes after a search fails.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;

/// <summary>
/// All working state lives in instance fields that persist between calls. Each method reads values
/// that an earlier method left behind, so the entry method is the only intended starting point.
/// </summary>
public class Sabre_MasterXmlFunction
{
    /// <summary>
    /// Search parameters copied in by getSabreMasterXmlFunction, plus intermediate strings for the
    /// file and the feed. momondoMasterXmlStr grows through += in createMomondoMasterXml and
    /// becomes the returned result. flightBookingRes is only assigned on some paths, so it is null
    /// on a fresh instance until then.
    /// </summary>
    string xmlPath, depDate, retDate, depCityCode, arrCityCode, jType, adt, chd, inf, cabinCode, userHit, securityToken, websiteId, flightBookingRes, cabinClassCode, cabinClassStr, userHitStr, countryStr,
            momondoTotAmt, momondoAirlineCode, momondoFinalMaster, feeStr, currencyCode, momondoMasterXmlStr, landingUrl, landingUrlStr, landingWebsiteId, encryptUrlStr, indexIdStr;

    /// <summary>
    /// adtMarkup, chdMarkup and infMarkup are filled through ref arguments by getTotalMarkupValue
    /// for each itinerary and are then written as per-passenger MiscFees. The offline fares are
    /// reset to zero at the start of every itinerary.
    /// </summary>
    decimal adtMarkup, chdMarkup, infMarkup, totalMarkup, adtOfflineFare, chdOfflineFare, infOfflineFare;
    /// <summary>
    /// Set to true at the start of every itinerary in getMasterXml. It selects the branch that
    /// reads fares from the pricing DataSets.
    /// </summary>
    bool isOnlineFare = true;
    /// <summary>
    /// pricingInfoCount and itineraryCount route the child nodes of one PricedItinerary to the
    /// right DataSet in GetLowFareTableDetails. rowCount numbers the itineraries actually written,
    /// and that number forms their index attribute.
    /// </summary>
    int pricingInfoCount, itineraryCount, rowCount;
    /// <summary>
    /// searchStrType is the suffix of the MasterAirDetails file name. totalAmt holds, as text, the
    /// TotalAmount attribute of the itinerary being processed and is parsed as a decimal in
    /// getMasterXml.
    /// </summary>
    string searchStrType = "", totalAmt = "";
    /// <summary>
    /// Each of its Create calls is followed by loading a request file from xmlPath, so the code
    /// relies on those calls writing createSessionRQ_Req.xml and OTA_AirLowFareSearchLLSRQ_Req.xml
    /// there. Its GetResponseDocument turns the raw search response into the XmlDocument that
    /// getMasterXml walks.
    /// </summary>
    SabreDecompressResult sabreDecompressResult = new SabreDecompressResult(null);
    ExceptionHandler exceptionHandler = new ExceptionHandler();
    /// <summary>
    /// dsSessionRQ is filled once per search from the session response. The five itinerary DataSets
    /// are replaced with new instances for every PricedItinerary in GetLowFareTableDetails, so no
    /// table from one itinerary carries over into the next.
    /// </summary>
    DataSet dsSessionRQ = new DataSet(), dsAirAvail = new DataSet(), dsAdtPricingInfo = new DataSet(), dsChdPricingInfo = new DataSet(),
        dsInfPricingInfo = new DataSet(), dsDepartItinerary = new DataSet(), dsReturnItinerary = new DataSet();

    /// <summary>
    /// Supplies the destination country lookup and the per-passenger markup amounts used in
    /// getMasterXml.
    /// </summary>
    Markup_Function markup_function = new Markup_Function();
    /// <summary>
    /// Used only in createMomondoMasterXml to encrypt the landing-page query string.
    /// </summary>
    Core.Common.Encrypt encrypt = new Core.Common.Encrypt();
    CheckOffline_OnlineFare offlineToOnline = new CheckOffline_OnlineFare();   

    /// <summary>
    /// Entry point. It takes the route, dates, passenger counts as text, a cabin code (BIZ, ECO,
    /// FST or FLX), a journey type ("R" means return) and the folder for request and response
    /// files. It returns the concatenated flight fragments, or "&lt;faultError&gt;Server
    /// error!!&lt;/faultError&gt;" when result building fails. When the search is paused, the
    /// session is not approved or the search is incomplete, it returns flightBookingRes unchanged,
    /// which is null on a fresh instance.
    /// </summary>
    public string getSabreMasterXmlFunction(string userHit, string searchStr, string DepartCode, string ArrivalCode, string DepartDate, string ReturnDate, string AdtCount, string ChdCount, string Infcount, string cabinClass, string journeyType, string xmlPath, string marketingMediaMasterXml)
    {
        depCityCode = DepartCode;
        arrCityCode = ArrivalCode;
        retDate = ReturnDate;
        // These AppSettings reads run before the try block. If a key is missing, ToString on the
        // null value throws to the caller instead of being logged.
        websiteId = ConfigurationManager.AppSettings["accountNo"].ToString();
        depDate = DepartDate;
        adt = AdtCount;
        chd = ChdCount;
        inf = Infcount;
        jType = journeyType;
        cabinClassCode = cabinClass;
        landingUrl = ConfigurationManager.AppSettings["landingUrl"].ToString();
        // Becomes the first query-string pair of every landing URL built in
        // createMomondoMasterXml.
        landingWebsiteId = "websiteId=" + ConfigurationManager.AppSettings["accountNo"].ToString();
        userHitStr = userHit;
        currencyCode = ConfigurationManager.AppSettings["currencyCode"].ToString();
        // Maps the incoming cabin code to a display name used in each leg's cabin element and in
        // the landing URL, and to a single-letter code sent to the search and markup lookup. BIZ
        // gives Business and J, ECO gives Economy and Y, FST gives First and F, and FLX gives
        // PremiumEconomy and P. Any other code leaves both fields as they were, which is null on a
        // fresh instance.
        if (cabinClassCode == "BIZ")
        {
            cabinClassStr = "Business";
            cabinCode = "J";
        }
        else if (cabinClassCode == "ECO")
        {
            cabinClassStr = "Economy";
            cabinCode = "Y";
        }
        else if (cabinClassCode == "FST")
        {
            cabinClassStr = "First";
            cabinCode = "F";
        }
        else if (cabinClassCode == "FLX")
        {
            cabinClassStr = "PremiumEconomy";
            cabinCode = "P";
        }
        try
        {
            // Holds the time before which no search is sent. It is read from the
            // responsefailedTime node of the check file when that file exists.
            string failureDateTime = "";
            if (File.Exists(HttpContext.Current.Server.MapPath(@"~/xmlfiles/sbreResponseCheck.xml")))
            {
                XmlDocument myChildXmlDoc = new XmlDocument();
                myChildXmlDoc.Load(HttpContext.Current.Server.MapPath(@"~/xmlfiles/sbreResponseCheck.xml"));
                failureDateTime = myChildXmlDoc.SelectSingleNode("//responsefailedTime").InnerText;
            }
            // With no stored time, yesterday's date is used so the comparison below always lets
            // the search go ahead.
            if (failureDateTime == "")
            {
                DateTime previousDateTime = DateTime.Now;
                previousDateTime = previousDateTime.AddDays(-1);
                failureDateTime = previousDateTime.ToString();
            }
            // The time was written with DateTime.ToString and is read back with
            // Convert.ToDateTime, both under the current culture. Example: if a failure recorded
            // 14:10, a request at 14:05 skips everything and returns flightBookingRes, and one at
            // 14:11 searches.
            if (DateTime.Now > Convert.ToDateTime(failureDateTime))
            {
                // Copied so getMasterXml can name its output file
                // MasterAirDetails_<searchStr>.xml.
                searchStrType = searchStr;
                SabreApi.Connection.CSharp.Connection connection = new SabreApi.Connection.CSharp.Connection();
                // Must run before the file below is loaded, because the request is read from
                // xmlPath rather than returned by this call.
                sabreDecompressResult.CreateSessionRQ(userHit, websiteId);
                XmlDocument sessionRequestDoc = new XmlDocument();
                sessionRequestDoc.Load(xmlPath + @"/createSessionRQ_Req.xml");
                string createSessionStr = connection.SendRequest(sessionRequestDoc);
                // The whole raw response is tested for the substring "Approved". Anything else
                // leaves flightBookingRes unchanged without logging.
                if (createSessionStr.Contains("Approved"))
                {
                    XmlDocument createSessionXmlDocRes = new XmlDocument();
                    createSessionXmlDocRes.LoadXml(createSessionStr);
                    // A copy of the session response is kept in xmlPath next to the request file.
                    createSessionXmlDocRes.Save(xmlPath + @"/createSessionRQ_Res.xml");
                    // DataSet inference turns each element into a table named after it, and an
                    // element's text becomes a column named <Element>_Text. That is why the token
                    // is read from BinarySecurityToken_Text.
                    dsSessionRQ.ReadXml(XmlReader.Create(new StringReader(createSessionStr)));
                    // If the response has no BinarySecurityToken element, the table lookup returns
                    // null and reading Rows throws. The outer catch then logs the exception and
                    // returns.
                    if (!Object.Equals(dsSessionRQ, null) && dsSessionRQ.Tables["BinarySecurityToken"].Rows.Count > 0)
                    {
                        securityToken = dsSessionRQ.Tables["BinarySecurityToken"].Rows[0]["BinarySecurityToken_Text"].ToString();
                        // Kept in session state. getMasterXml abandons the session at the end of a
                        // successful build.
                        HttpContext.Current.Session["securityToken"] = securityToken;
                        // Writes the search request file from the route, dates, cabin letter and
                        // passenger counts, using the token just obtained.
                        sabreDecompressResult.Create_OTA_AirLowFareSearchLLSRQ(userHit, securityToken, depCityCode, arrCityCode, jType, depDate, retDate, cabinCode, adt, chd, inf, websiteId, xmlPath);
                        XmlDocument searchRequestDoc = new XmlDocument();
                        searchRequestDoc.Load(xmlPath + @"/OTA_AirLowFareSearchLLSRQ_Req.xml");
                        string airLowFareSearch = connection.SendRequest(searchRequestDoc);
                        // As with the session, only the substring "Complete" is checked. Any other
                        // reply is treated as a failed search and starts the pause below.
                        if (airLowFareSearch.Contains("Complete"))
                        {
                            XmlDocument airLowFareSearchXmlDoc = new XmlDocument();
                            airLowFareSearchXmlDoc.LoadXml(airLowFareSearch);
                            // The search response is saved to xmlPath alongside the request.
                            airLowFareSearchXmlDoc.Save(xmlPath + @"/OTA_AirLowFareSearchLLSRQ_Res.xml");
                            // A true return with an empty string means no itinerary reached the
                            // feed, or the accumulated string is still empty. Both that case and a
                            // false return are reported with the same fault element.
                            if (getMasterXml(airLowFareSearch, adt, chd, inf, jType, cabinCode, xmlPath, out momondoFinalMaster, marketingMediaMasterXml))
                            {
                                if (!string.IsNullOrEmpty(momondoFinalMaster))
                                {
                                    flightBookingRes = momondoFinalMaster;
                                }
                                else
                                {
                                    flightBookingRes = "<faultError>Server error!!</faultError>";
                                }
                            }
                            else
                            {
                                flightBookingRes = "<faultError>Server error!!</faultError>";
                            }
                        }
                        else
                        {
                            // Records a pause after a failed search by setting responsefailedTime
                            // to now plus the addMinute setting. Example: addMinute 10 and a
                            // failure at 14:00 store 14:10, and every call before then skips the
                            // search. The pause is recorded only when the check file already
                            // exists.
                            if (File.Exists(HttpContext.Current.Server.MapPath(@"~/xmlfiles/sbreResponseCheck.xml")))
                            {
                                XmlDocument myFailureXmlDoc = new XmlDocument();
                                myFailureXmlDoc.Load(HttpContext.Current.Server.MapPath(@"~/xmlfiles/sbreResponseCheck.xml"));
                                XmlNode failedNode = myFailureXmlDoc.SelectSingleNode("//responsefailedTime");
                                int addMinute = Convert.ToInt32(ConfigurationManager.AppSettings["addMinute"].ToString());
                                DateTime Dtime = DateTime.Now;
                                Dtime = Dtime.AddMinutes(addMinute);
                                failedNode.InnerText = Dtime.ToString().Trim();
                                myFailureXmlDoc.Save(HttpContext.Current.Server.MapPath(@"~/xmlfiles/sbreResponseCheck.xml"));
                            }
                        }
                    }
                }
            }
            // Reached on every non-exception path, including the paused and failed ones, which
            // return whatever flightBookingRes already held.
            return flightBookingRes;
        }
        catch (Exception err)
        {
            // Only the stack trace is logged. The caller still gets flightBookingRes, which may be
            // null or a value from an earlier call.
            exceptionHandler.WriteApplicationError(err.StackTrace);
            return flightBookingRes;
        }

    }

    /// <summary>
    /// Writes the MasterAirDetails file from the search response and collects feed fragments for
    /// itineraries above the price threshold. It returns true with momondoFinalMaster set to the
    /// accumulated string. Any exception closes the writer, logs the exception's Source, sets the
    /// out value to "" and returns false. The method reads many fields set by the caller, such as
    /// depCityCode, depDate, websiteId and cabinClassStr, so it only works after
    /// getSabreMasterXmlFunction has filled them.
    /// </summary>
    bool getMasterXml(string airLowFareStr, string adt, string chd, string inf, string jType, string cabinCode, string xmlPath, out string momondoFinalMaster, string marketingMediaSBXmlFuction)
    {

        XmlTextWriter xml = null;
        try
        {
            // An out parameter must be assigned before any return, including the one in catch, so
            // it is set first.
            momondoFinalMaster = "";
            // Restarts itinerary numbering, so index values start again at sb_0 in each new file.
            rowCount = 0;
            // Takes the children of the second child node of the response's root element. The loop
            // below picks only the PricedItinerary nodes from among them.
            XmlNodeList airLowFareNodeList = sabreDecompressResult.GetResponseDocument(airLowFareStr).DocumentElement.ChildNodes[1].ChildNodes;
            // A null encoding makes the writer use UTF-8. Opening the file replaces any earlier
            // file with the same search string in its name.
            xml = new XmlTextWriter(xmlPath + "/MasterAirDetails_" + searchStrType + ".xml", null);
            xml.Formatting = Formatting.Indented;
            xml.WriteStartDocument();
            xml.WriteStartElement("MasterDetails");
            // The lookup's result is split on '-' and its second part kept, so a value "A-B" gives
            // "B". An empty result becomes "0". The value is passed to the markup lookup.
            countryStr = markup_function.getCountryName(arrCityCode);
            if (countryStr != "")
            {
                countryStr = countryStr.Split('-')[1].ToString();
            }
            else
            {
                countryStr = "0";
            }
            foreach (XmlNode xnl in airLowFareNodeList)
            {
                // Because of the short-circuit, GetLowFareTableDetails only runs for
                // PricedItinerary nodes. If it returns false, the node is skipped without writing
                // anything or advancing rowCount.
                if (xnl.LocalName == "PricedItinerary" && GetLowFareTableDetails(xnl))
                {                    
                        // Per-itinerary values are reset here so nothing from the previous
                        // itinerary leaks into this one's totals or feed entry.
                        isOnlineFare = true;
                        adtOfflineFare = 0.00M;
                        chdOfflineFare = 0.00M;
                        infOfflineFare = 0.00M;
                        momondoTotAmt = "";
                        momondoAirlineCode = "";
                        indexIdStr = "";
                        decimal totalAmount = 0.00M;
                        // The first segment's operating carrier is the airline key for the markup
                        // lookup.
                        string departureAirlineCode = dsDepartItinerary.Tables["OperatingAirline"].Rows[0]["Code"].ToString();
                        if (isOnlineFare)
                        {
                            string departureBookingCode = dsDepartItinerary.Tables["FlightSegment"].Rows[0]["ResBookDesigCode"].ToString();
                            // Return journeys also send the first return segment's carrier and
                            // booking code to the markup lookup. One-way journeys pass empty
                            // strings in those places.
                            if (jType == "R")
                            {
                                string returnBookingCode = dsReturnItinerary.Tables["FlightSegment"].Rows[0]["ResBookDesigCode"].ToString();
                                string returnAirlineCode = dsReturnItinerary.Tables["OperatingAirline"].Rows[0]["Code"].ToString();
                                // The passenger counts are parsed with int.Parse here. Non-numeric
                                // counts throw and end the whole build through the catch,
                                // returning false.
                                totalMarkup = markup_function.getTotalMarkupValue(depCityCode, arrCityCode, departureAirlineCode, cabinCode, int.Parse(adt), int.Parse(chd), int.Parse(inf), depDate, ref adtMarkup, ref chdMarkup, ref infMarkup, websiteId, "", countryStr, departureBookingCode, returnAirlineCode, returnBookingCode, jType);
                            }
                            else
                            {
                                totalMarkup = markup_function.getTotalMarkupValue(depCityCode, arrCityCode, departureAirlineCode, cabinCode, int.Parse(adt), int.Parse(chd), int.Parse(inf), depDate, ref adtMarkup, ref chdMarkup, ref infMarkup, websiteId, "", countryStr, departureBookingCode, "", "", jType);
                            }
                        }
                        if (isOnlineFare)
                        {
                            // Example: the third itinerary written gets index "sb_2". The same
                            // value goes into the encrypted landing URL, which ties each feed
                            // entry to its ItineraryDetails element.
                            indexIdStr = "sb_" + rowCount.ToString();
                        }
                        else
                        {
                            indexIdStr = "so_" + rowCount.ToString();
                        }
                        xml.WriteStartElement("ItineraryDetails");
                        xml.WriteAttributeString("index", indexIdStr);
                        if (isOnlineFare)
                        {
                            // The adult block fills fare and fee elements from the first
                            // AirItineraryPricingInfo part. The per-adult markup appears as
                            // AdtMiscFees and starts the extra amount added to the service's
                            // total.
                            if (!Object.Equals(dsAdtPricingInfo, null) && dsAdtPricingInfo.Tables.Count > 0)
                            {
                                xml.WriteStartElement("AdtCount");
                                xml.WriteString(adt);
                                xml.WriteEndElement();
                                xml.WriteStartElement("AdtBaseFare");
                                xml.WriteString(dsAdtPricingInfo.Tables["BaseFare"].Rows[0]["Amount"].ToString());
                                xml.WriteEndElement();
                                // Tax and fees are the total fare minus the base fare. Example:
                                // TotalFare 250.00 and BaseFare 200.00 give 50.00.
                                string adtTaxFee = (decimal.Parse(dsAdtPricingInfo.Tables["TotalFare"].Rows[0]["Amount"].ToString()) - decimal.Parse(dsAdtPricingInfo.Tables["BaseFare"].Rows[0]["Amount"].ToString())).ToString();
                                xml.WriteStartElement("AdtTaxFees");
                                xml.WriteString(adtTaxFee);
                                xml.WriteEndElement();
                                xml.WriteStartElement("AdtMiscFees");
                                xml.WriteString(adtMarkup.ToString());
                                xml.WriteEndElement();
                                // Only the markup is multiplied by the passenger count. The fares
                                // themselves are already inside the TotalAmount attribute that
                                // totalAmt holds.
                                totalAmount = adtMarkup * Convert.ToInt16(adt);
                            }
                            // The string is compared with "0". With no children, empty Chd
                            // elements are written instead, so every ItineraryDetails has the same
                            // set of child elements.
                            if (chd != "0")
                            {
                                if (!Object.Equals(dsChdPricingInfo, null) && dsChdPricingInfo.Tables.Count > 0)
                                {
                                    xml.WriteStartElement("ChdCount");
                                    xml.WriteString(chd);
                                    xml.WriteEndElement();
                                    xml.WriteStartElement("ChdBaseFare");
                                    xml.WriteString(dsChdPricingInfo.Tables["BaseFare"].Rows[0]["Amount"].ToString());
                                    xml.WriteEndElement();
                                    string chdTaxFee = (decimal.Parse(dsChdPricingInfo.Tables["TotalFare"].Rows[0]["Amount"].ToString()) - decimal.Parse(dsChdPricingInfo.Tables["BaseFare"].Rows[0]["Amount"].ToString())).ToString();
                                    xml.WriteStartElement("ChdTaxFees");
                                    xml.WriteString(chdTaxFee);
                                    xml.WriteEndElement();
                                    xml.WriteStartElement("ChdMiscFees");
                                    xml.WriteString(chdMarkup.ToString());
                                    xml.WriteEndElement();
                                    // Adds the child markup times the child count to the running
                                    // extra.
                                    totalAmount = totalAmount + (chdMarkup * Convert.ToInt16(chd));
                                }
                            }
                            else
                            {
                                xml.WriteStartElement("ChdCount");
                                xml.WriteEndElement();
                                xml.WriteStartElement("ChdBaseFare");
                                xml.WriteEndElement();
                                xml.WriteStartElement("ChdTaxFees");
                                xml.WriteEndElement();
                                xml.WriteStartElement("ChdMiscFees");
                                xml.WriteEndElement();
                            }
                            // The infant block follows the same pattern as the child block,
                            // reading the infant pricing DataSet.
                            if (inf != "0")
                            {
                                if (!Object.Equals(dsInfPricingInfo, null) && dsInfPricingInfo.Tables.Count > 0)
                                {
                                    xml.WriteStartElement("InfCount");
                                    xml.WriteString(inf);
                                    xml.WriteEndElement();
                                    xml.WriteStartElement("InfBaseFare");
                                    xml.WriteString(dsInfPricingInfo.Tables["BaseFare"].Rows[0]["Amount"].ToString());
                                    xml.WriteEndElement();
                                    string infTaxFee = (decimal.Parse(dsInfPricingInfo.Tables["TotalFare"].Rows[0]["Amount"].ToString()) - decimal.Parse(dsInfPricingInfo.Tables["BaseFare"].Rows[0]["Amount"].ToString())).ToString();
                                    xml.WriteStartElement("InfTaxFees");
                                    xml.WriteString(infTaxFee);
                                    xml.WriteEndElement();
                                    xml.WriteStartElement("InfMiscFees");
                                    xml.WriteString(infMarkup.ToString());
                                    xml.WriteEndElement();
                                    totalAmount = totalAmount + (infMarkup * Convert.ToInt16(inf));
                                }
                            }
                            else
                            {
                                xml.WriteStartElement("InfCount");
                                xml.WriteEndElement();
                                xml.WriteStartElement("InfBaseFare");
                                xml.WriteEndElement();
                                xml.WriteStartElement("InfTaxFees");
                                xml.WriteEndElement();
                                xml.WriteStartElement("InfMiscFees");
                                xml.WriteEndElement();
                            }
                            // The final price is the service's TotalAmount plus every markup times
                            // its passenger count. Example: TotalAmount 500, 2 adults at markup 10
                            // and 1 child at markup 5 give 500 + 20 + 5 = 525. totalAmt is parsed
                            // under the current culture.
                            momondoTotAmt = (decimal.Parse(totalAmt) + (totalAmount)).ToString();
                            string TotAmount = (decimal.Parse(totalAmt) + (totalAmount)).ToString();
                            xml.WriteStartElement("TotAmount");
                            xml.WriteString(TotAmount);
                            xml.WriteEndElement();
                        }
                        else
                        {
                            xml.WriteStartElement("AdtCount");
                            xml.WriteString(adt);
                            xml.WriteEndElement();
                            xml.WriteStartElement("AdtBaseFare");
                            xml.WriteString(adtOfflineFare.ToString());
                            xml.WriteEndElement();
                            xml.WriteStartElement("RowAdtBaseFare");
                            xml.WriteString(adtOfflineFare.ToString());
                            xml.WriteEndElement();
                            xml.WriteStartElement("AdtTaxFees");
                            xml.WriteString("0.00");
                            xml.WriteEndElement();
                            xml.WriteStartElement("AdtMiscFees");
                            xml.WriteString("0.00");
                            xml.WriteEndElement();
                            totalAmount = (adtOfflineFare * Convert.ToInt16(adt));
                            if (chd != "0")
                            {
                                xml.WriteStartElement("ChdCount");
                                xml.WriteString(chd);
                                xml.WriteEndElement();
                                xml.WriteStartElement("ChdBaseFare");
                                xml.WriteString(chdOfflineFare.ToString());
                                xml.WriteEndElement();
                                xml.WriteStartElement("RowChdBaseFare");
                                xml.WriteString(chdOfflineFare.ToString());
                                xml.WriteEndElement();
                                xml.WriteStartElement("ChdTaxFees");
                                xml.WriteString("0.00");
                                xml.WriteEndElement();
                                xml.WriteStartElement("ChdMiscFees");
                                xml.WriteString("0.00");
                                xml.WriteEndElement();
                                totalAmount = totalAmount + (chdOfflineFare * Convert.ToInt16(chd));
                            }
                            else
                            {
                                xml.WriteStartElement("ChdCount");
                                xml.WriteEndElement();
                                xml.WriteStartElement("ChdBaseFare");
                                xml.WriteEndElement();
                                xml.WriteStartElement("ChdTaxFees");
                                xml.WriteEndElement();
                                xml.WriteStartElement("ChdMiscFees");
                                xml.WriteEndElement();
                            }
                            if (inf != "0")
                            {
                                xml.WriteStartElement("InfCount");
                                xml.WriteString(inf);
                                xml.WriteEndElement();
                                xml.WriteStartElement("InfBaseFare");
                                xml.WriteString(infOfflineFare.ToString());
                                xml.WriteEndElement();
                                xml.WriteStartElement("RowInfBaseFare");
                                xml.WriteString(infOfflineFare.ToString());
                                xml.WriteEndElement();
                                xml.WriteStartElement("InfTaxFees");
                                xml.WriteString("0.00");
                                xml.WriteEndElement();
                                xml.WriteStartElement("InfMiscFees");
                                xml.WriteString("0.00");
                                xml.WriteEndElement();
                                totalAmount = totalAmount + (infOfflineFare * Convert.ToInt16(inf));
                            }
                            else
                            {
                                xml.WriteStartElement("InfCount");
                                xml.WriteEndElement();
                                xml.WriteStartElement("InfBaseFare");
                                xml.WriteEndElement();
                                xml.WriteStartElement("InfTaxFees");
                                xml.WriteEndElement();
                                xml.WriteStartElement("InfMiscFees");
                                xml.WriteEndElement();
                            }
                            momondoTotAmt = totalAmount.ToString();
                            xml.WriteStartElement("TotAmount");
                            xml.WriteString(totalAmount.ToString());
                            xml.WriteEndElement();
                            xml.WriteStartElement("RowTotAmount");
                            xml.WriteString(totalAmount.ToString());
                            xml.WriteEndElement();
                        }
                        // The first departure segment's operating carrier is recorded as the
                        // airline for the feed entry.
                        momondoAirlineCode = dsDepartItinerary.Tables["OperatingAirline"].Rows[0]["Code"].ToString();
                        string momondoDepSegmentStr = "";
                        // Any exception in the departure block is caught and ignored. The
                        // itinerary is still written and may still reach the feed with the legs
                        // built up to that point.
                        try
                        {
                            if (!Object.Equals(dsDepartItinerary, null))
                            {
                                xml.WriteStartElement("AirlineCode");
                                xml.WriteString(dsDepartItinerary.Tables["OperatingAirline"].Rows[0]["Code"].ToString());
                                xml.WriteEndElement();
                                xml.WriteStartElement("DepartAirlineCode");
                                xml.WriteString(dsDepartItinerary.Tables["OperatingAirline"].Rows[0]["Code"].ToString());
                                xml.WriteEndElement();
                                xml.WriteStartElement("DepartDepDate");
                                // Written as the raw DepartureDateTime text of the first segment,
                                // unlike the formatted per-segment dates below.
                                xml.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[0]["DepartureDateTime"].ToString());
                                xml.WriteEndElement();
                                xml.WriteStartElement("DepartArrDate");
                                // The last segment's arrival time gives the arrival of the whole
                                // outbound journey.
                                xml.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[dsDepartItinerary.Tables["FlightSegment"].Rows.Count - 1]["ArrivalDateTime"].ToString());
                                xml.WriteEndElement();
                                xml.WriteStartElement("DepartStopCount");
                                // Stops are segments minus one. Example: three FlightSegment rows
                                // give a stop count of 2.
                                xml.WriteString(((dsDepartItinerary.Tables["FlightSegment"].Rows.Count) - 1).ToString());
                                xml.WriteEndElement();
                                int departMin = 0;
                                // Row i of OperatingAirline, OriginLocation, DestinationLocation
                                // and Equipment is read for segment i. The code relies on each
                                // FlightSegment holding exactly one of each, so that the rows line
                                // up by index.
                                for (int departpaxrow = 0; departpaxrow < (dsDepartItinerary.Tables["FlightSegment"].Rows.Count); departpaxrow++)
                                {
                                    xml.WriteStartElement("DepartPaxRow");
                                    xml.WriteAttributeString("Id", (departpaxrow).ToString());
                                    xml.WriteStartElement("DepartAirlineCode");
                                    xml.WriteString(dsDepartItinerary.Tables["OperatingAirline"].Rows[departpaxrow]["Code"].ToString());
                                    xml.WriteEndElement();
                                    xml.WriteStartElement("DepartDepCityCode");
                                    xml.WriteString(dsDepartItinerary.Tables["OriginLocation"].Rows[departpaxrow]["LocationCode"].ToString());
                                    xml.WriteEndElement();
                                    // Parsed as DateTimeOffset so the time and date can be
                                    // formatted. The "ddd, dd MMM yyyy" day and month names follow
                                    // the current culture.
                                    DateTimeOffset departDepDateTimeOffset = DateTimeOffset.Parse(dsDepartItinerary.Tables["FlightSegment"].Rows[departpaxrow]["DepartureDateTime"].ToString());
                                    xml.WriteStartElement("DepartDepTime");
                                    xml.WriteString(departDepDateTimeOffset.ToString("HH:mm"));
                                    xml.WriteEndElement();
                                    xml.WriteStartElement("DepartDepDate");
                                    xml.WriteString(departDepDateTimeOffset.ToString("ddd, dd MMM yyyy"));
                                    xml.WriteEndElement();
                                    xml.WriteStartElement("DepartDepFlightno");
                                    xml.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[departpaxrow]["FlightNumber"].ToString());
                                    xml.WriteEndElement();
                                    xml.WriteStartElement("DepartArrCityCode");
                                    xml.WriteString(dsDepartItinerary.Tables["DestinationLocation"].Rows[departpaxrow]["LocationCode"].ToString());
                                    xml.WriteEndElement();
                                    DateTimeOffset departArrDateTimeOffset = DateTimeOffset.Parse(dsDepartItinerary.Tables["FlightSegment"].Rows[departpaxrow]["ArrivalDateTime"].ToString());
                                    xml.WriteStartElement("DepartArrTime");
                                    xml.WriteString(departArrDateTimeOffset.ToString("HH:mm"));
                                    xml.WriteEndElement();
                                    xml.WriteStartElement("DepartArrDate");
                                    xml.WriteString(departArrDateTimeOffset.ToString("ddd, dd MMM yyyy"));
                                    xml.WriteEndElement();
                                    // DataSet inference only creates a column when the attribute
                                    // appears on some segment. These checks write an empty element
                                    // instead of throwing when it never appears.
                                    if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("OriginTerminal"))
                                    {
                                        xml.WriteStartElement("OriginTerminal");
                                        xml.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[departpaxrow]["OriginTerminal"].ToString());
                                        xml.WriteEndElement();
                                    }
                                    else
                                    {
                                        xml.WriteStartElement("OriginTerminal");
                                        xml.WriteEndElement();
                                    }
                                    if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("DestinationTerminal"))
                                    {
                                        xml.WriteStartElement("DestinationTerminal");
                                        xml.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[departpaxrow]["DestinationTerminal"].ToString());
                                        xml.WriteEndElement();
                                    }
                                    else
                                    {
                                        xml.WriteStartElement("DestinationTerminal");
                                        xml.WriteEndElement();
                                    }
                                    xml.WriteStartElement("TravelTime");
                                    xml.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[departpaxrow]["ElapsedTime"].ToString());
                                    xml.WriteEndElement();
                                    xml.WriteStartElement("Equipment");
                                    xml.WriteString(dsDepartItinerary.Tables["Equipment"].Rows[departpaxrow]["AirEquipType"].ToString());
                                    xml.WriteEndElement();
                                    if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("ResBookDesigCode"))
                                    {
                                        xml.WriteStartElement("BookingCode");
                                        xml.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[departpaxrow]["ResBookDesigCode"].ToString());
                                        xml.WriteEndElement();
                                    }
                                    else
                                    {
                                        xml.WriteStartElement("BookingCode");
                                        xml.WriteEndElement();
                                    }
                                    xml.WriteEndElement();
                                    // Adds up each segment's ElapsedTime in minutes. A non-integer
                                    // value throws here, and the catch around the block ends the
                                    // departure details.
                                    departMin = departMin + int.Parse(dsDepartItinerary.Tables["FlightSegment"].Rows[departpaxrow]["ElapsedTime"].ToString());
                                    // Builds a feed leg by plain string concatenation. It uses
                                    // ISO-style yyyy-MM-dd dates and the cabin display name chosen
                                    // in the entry method.
                                    momondoDepSegmentStr += "<leg><operatingAirline>" + dsDepartItinerary.Tables["OperatingAirline"].Rows[departpaxrow]["code"].ToString() + "</operatingAirline><flightNumber>" + dsDepartItinerary.Tables["FlightSegment"].Rows[departpaxrow]["FlightNumber"].ToString() + "</flightNumber><origin>" + dsDepartItinerary.Tables["OriginLocation"].Rows[departpaxrow]["LocationCode"].ToString() + "</origin><departureDate>" + departDepDateTimeOffset.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + departDepDateTimeOffset.ToString("HH:mm") + "</departureTime><destination>" + dsDepartItinerary.Tables["DestinationLocation"].Rows[departpaxrow]["LocationCode"].ToString() + "</destination><arrivalDate>" + departArrDateTimeOffset.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + departArrDateTimeOffset.ToString("HH:mm") + "</arrivalTime><equipment>" + dsDepartItinerary.Tables["Equipment"].Rows[departpaxrow]["AirEquipType"].ToString() + "</equipment><cabin>" + cabinClassStr + "</cabin></leg>";
                                }
                                try
                                {
                                    // Converts minutes to an "Nh Mm" string. Example: 135 minutes
                                    // is 2.25 hours, giving 2 hours and round(0.25 × 60) = 15, so
                                    // "2h 15m". For 100 minutes, 1.666… hours gives 1 and
                                    // round(0.666… × 60) = 40, so "1h 40m".
                                    if (departMin > 0)
                                    {
                                        double departHours = Convert.ToDouble(departMin) / 60;
                                        decimal totalhour = decimal.Parse(Math.Truncate(departHours).ToString());
                                        decimal totalmin = Math.Round((decimal.Parse(departHours.ToString()) - totalhour) * 60);
                                        xml.WriteStartElement("DepartDuration");
                                        xml.WriteString(totalhour.ToString() + "h " + totalmin.ToString() + "m");
                                        xml.WriteEndElement();
                                    }
                                    else
                                    {
                                        // A total of zero minutes, which includes having no
                                        // segments, is written as "0h 0m".
                                        xml.WriteStartElement("DepartDuration");
                                        xml.WriteString("0h 0m");
                                        xml.WriteEndElement();
                                    }
                                }
                                catch
                                {
                                    // If the number conversion fails, the duration falls back to
                                    // "0h 0m" and the rest of the itinerary is still written.
                                    xml.WriteStartElement("DepartDuration");
                                    xml.WriteString("0h 0m");
                                    xml.WriteEndElement();
                                }

                            }
                        }
                        catch (Exception)
                        {
                        }
                        string momondoRetSegmentStr = "";
                        // Return details are written only for journey type "R". For one-way
                        // searches momondoRetSegmentStr stays empty, and the feed entry gets a
                        // single segment.
                        if (jType == "R")
                        {
                            try
                            {
                                // The return block mirrors the departure block, reading the second
                                // OriginDestinationOption part, with any exception swallowed in
                                // the same way.
                                if (!Object.Equals(dsReturnItinerary, null))
                                {
                                    xml.WriteStartElement("ReturnAirlineCode");
                                    xml.WriteString(dsReturnItinerary.Tables["OperatingAirline"].Rows[0]["Code"].ToString());
                                    xml.WriteEndElement();
                                    xml.WriteStartElement("ReturnDepDate");
                                    xml.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[0]["DepartureDateTime"].ToString());
                                    xml.WriteEndElement();
                                    xml.WriteStartElement("ReturnArrDate");
                                    // The last return segment's arrival time gives the arrival of
                                    // the whole return journey.
                                    xml.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[dsReturnItinerary.Tables["FlightSegment"].Rows.Count - 1]["ArrivalDateTime"].ToString());
                                    xml.WriteEndElement();
                                    xml.WriteStartElement("ReturnStopCount");
                                    xml.WriteString(((dsReturnItinerary.Tables["FlightSegment"].Rows.Count) - 1).ToString());
                                    xml.WriteEndElement();
                                    int retMin = 0;
                                    // Each return segment becomes a ReturnPaxRow element and a
                                    // feed leg, and its ElapsedTime is added to retMin.
                                    for (int returnpaxrow = 0; returnpaxrow < (dsReturnItinerary.Tables["FlightSegment"].Rows.Count); returnpaxrow++)
                                    {
                                        xml.WriteStartElement("ReturnPaxRow");
                                        xml.WriteAttributeString("Id", (returnpaxrow).ToString());
                                        xml.WriteStartElement("ReturnAirlineCode");
                                        xml.WriteString(dsReturnItinerary.Tables["OperatingAirline"].Rows[returnpaxrow]["Code"].ToString());
                                        xml.WriteEndElement();
                                        xml.WriteStartElement("ReturnDepCityCode");
                                        xml.WriteString(dsReturnItinerary.Tables["OriginLocation"].Rows[returnpaxrow]["LocationCode"].ToString());
                                        xml.WriteEndElement();
                                        DateTimeOffset returnDepDateTimeOffset = DateTimeOffset.Parse(dsReturnItinerary.Tables["FlightSegment"].Rows[returnpaxrow]["DepartureDateTime"].ToString());
                                        xml.WriteStartElement("ReturnDepTime");
                                        xml.WriteString(returnDepDateTimeOffset.ToString("HH:mm"));
                                        xml.WriteEndElement();
                                        xml.WriteStartElement("ReturnDepDate");
                                        xml.WriteString(returnDepDateTimeOffset.ToString("ddd, dd MMM yyyy"));
                                        xml.WriteEndElement();
                                        xml.WriteStartElement("ReturnDepFlightno");
                                        xml.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[returnpaxrow]["FlightNumber"].ToString());
                                        xml.WriteEndElement();
                                        xml.WriteStartElement("ReturnArrCityCode");
                                        xml.WriteString(dsReturnItinerary.Tables["DestinationLocation"].Rows[returnpaxrow]["LocationCode"].ToString());
                                        xml.WriteEndElement();
                                        DateTimeOffset returnArrDateTimeOffset = DateTimeOffset.Parse(dsReturnItinerary.Tables["FlightSegment"].Rows[returnpaxrow]["ArrivalDateTime"].ToString());
                                        xml.WriteStartElement("ReturnArrTime");
                                        xml.WriteString(returnArrDateTimeOffset.ToString("HH:mm"));
                                        xml.WriteEndElement();
                                        xml.WriteStartElement("ReturnArrDate");
                                        xml.WriteString(returnArrDateTimeOffset.ToString("ddd, dd MMM yyyy"));
                                        xml.WriteEndElement();
                                        if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("OriginTerminal"))
                                        {
                                            xml.WriteStartElement("OriginTerminal");
                                            xml.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[returnpaxrow]["OriginTerminal"].ToString());
                                            xml.WriteEndElement();
                                        }
                                        else
                                        {
                                            xml.WriteStartElement("OriginTerminal");
                                            xml.WriteEndElement();
                                        }
                                        if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("DestinationTerminal"))
                                        {
                                            xml.WriteStartElement("DestinationTerminal");
                                            xml.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[returnpaxrow]["DestinationTerminal"].ToString());
                                            xml.WriteEndElement();
                                        }
                                        else
                                        {
                                            xml.WriteStartElement("DestinationTerminal");
                                            xml.WriteEndElement();
                                        }
                                        xml.WriteStartElement("TravelTime");
                                        xml.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[returnpaxrow]["ElapsedTime"].ToString());
                                        xml.WriteEndElement();
                                        xml.WriteStartElement("Equipment");
                                        xml.WriteString(dsReturnItinerary.Tables["Equipment"].Rows[returnpaxrow]["AirEquipType"].ToString());
                                        xml.WriteEndElement();
                                        if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("ResBookDesigCode"))
                                        {
                                            xml.WriteStartElement("BookingCode");
                                            xml.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[returnpaxrow]["ResBookDesigCode"].ToString());
                                            xml.WriteEndElement();
                                        }
                                        else
                                        {
                                            xml.WriteStartElement("BookingCode");
                                            xml.WriteEndElement();
                                        }
                                        xml.WriteEndElement();
                                        // The sum is turned into ReturnDuration below, with the
                                        // same hours-and-minutes conversion as the departure.
                                        retMin = retMin + int.Parse(dsReturnItinerary.Tables["FlightSegment"].Rows[returnpaxrow]["ElapsedTime"].ToString());
                                        momondoRetSegmentStr += "<leg><operatingAirline>" + dsReturnItinerary.Tables["OperatingAirline"].Rows[returnpaxrow]["Code"].ToString() + "</operatingAirline><flightNumber>" + dsReturnItinerary.Tables["FlightSegment"].Rows[returnpaxrow]["FlightNumber"].ToString() + "</flightNumber><origin>" + dsReturnItinerary.Tables["OriginLocation"].Rows[returnpaxrow]["LocationCode"].ToString() + "</origin><departureDate>" + returnDepDateTimeOffset.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + returnDepDateTimeOffset.ToString("HH:mm") + "</departureTime><destination>" + dsReturnItinerary.Tables["DestinationLocation"].Rows[returnpaxrow]["LocationCode"].ToString() + "</destination><arrivalDate>" + returnArrDateTimeOffset.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + returnArrDateTimeOffset.ToString("HH:mm") + "</arrivalTime><equipment>" + dsReturnItinerary.Tables["Equipment"].Rows[returnpaxrow]["AirEquipType"].ToString() + "</equipment><cabin>" + cabinClassStr + "</cabin></leg>";
                                    }
                                    try
                                    {
                                        if (retMin > 0)
                                        {
                                            // Same conversion as the departure. Example: 200
                                            // minutes is 3.333… hours, giving "3h 20m".
                                            double returnHours = Convert.ToDouble(retMin) / 60;
                                            decimal totalhour = decimal.Parse(Math.Truncate(returnHours).ToString());
                                            decimal totalmin = Math.Round((decimal.Parse(returnHours.ToString()) - totalhour) * 60);
                                            xml.WriteStartElement("ReturnDuration");
                                            xml.WriteString(totalhour.ToString() + "h " + totalmin.ToString() + "m");
                                            xml.WriteEndElement();
                                        }
                                        else
                                        {
                                            xml.WriteStartElement("ReturnDuration");
                                            xml.WriteString("0h 0m");
                                            xml.WriteEndElement();
                                        }
                                    }
                                    catch
                                    {
                                        xml.WriteStartElement("ReturnDuration");
                                        xml.WriteString("0h 0m");
                                        xml.WriteEndElement();
                                    }

                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // Writes an XML comment into the file as a section marker only. It has no
                        // effect on the data.
                        xml.WriteComment("Misc Details");
                        // MiscDetails holds one DepartMiscDetails per outbound segment and one
                        // ReturnMiscDetails per return segment. The PriceInfo elements written
                        // later also end up inside it.
                        xml.WriteStartElement("MiscDetails");
                        if (!Object.Equals(dsDepartItinerary, null))
                        {
                            for (int departMiscRow = 0; departMiscRow < dsDepartItinerary.Tables["FlightSegment"].Rows.Count; departMiscRow++)
                            {
                                xml.WriteStartElement("DepartMiscDetails");
                                xml.WriteAttributeString("Id", (departMiscRow).ToString());
                                // Each optional FlightSegment attribute is guarded by a column
                                // check and written as an empty element when absent, so every
                                // segment entry has the same fields.
                                if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("ConnectionInd"))
                                {
                                    xml.WriteStartElement("ConnectionInd");
                                    xml.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[departMiscRow]["ConnectionInd"].ToString());
                                    xml.WriteEndElement();
                                }
                                else
                                {
                                    xml.WriteStartElement("ConnectionInd");
                                    xml.WriteEndElement();
                                }
                                xml.WriteStartElement("DepartureTime");
                                xml.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[departMiscRow]["DepartureDateTime"].ToString());
                                xml.WriteEndElement();
                                xml.WriteStartElement("ArrivalTime");
                                xml.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[departMiscRow]["ArrivalDateTime"].ToString());
                                xml.WriteEndElement();
                                if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("DestinationTimeZone"))
                                {
                                    xml.WriteStartElement("DestinationTimeZone");
                                    xml.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[departMiscRow]["DestinationTimeZone"].ToString());
                                    xml.WriteEndElement();
                                }
                                else
                                {
                                    xml.WriteStartElement("DestinationTimeZone");
                                    xml.WriteEndElement();
                                }
                                if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("DivideInd"))
                                {
                                    xml.WriteStartElement("DivideInd");
                                    xml.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[departMiscRow]["DivideInd"].ToString());
                                    xml.WriteEndElement();
                                }
                                else
                                {
                                    xml.WriteStartElement("DivideInd");
                                    xml.WriteEndElement();
                                }
                                // The FlightTime element carries the per-segment ElapsedTime
                                // minutes.
                                if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("ElapsedTime"))
                                {
                                    xml.WriteStartElement("FlightTime");
                                    xml.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[departMiscRow]["ElapsedTime"].ToString());
                                    xml.WriteEndElement();
                                }
                                else
                                {
                                    xml.WriteStartElement("FlightTime");
                                    xml.WriteEndElement();
                                }
                                if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("eTicket"))
                                {
                                    xml.WriteStartElement("eTicket");
                                    xml.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[departMiscRow]["eTicket"].ToString());
                                    xml.WriteEndElement();
                                }
                                else
                                {
                                    xml.WriteStartElement("eTicket");
                                    xml.WriteEndElement();
                                }
                                if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("MarketingCabin"))
                                {
                                    xml.WriteStartElement("MarketingCabin");
                                    xml.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[departMiscRow]["MarketingCabin"].ToString());
                                    xml.WriteEndElement();
                                }
                                else
                                {
                                    xml.WriteStartElement("MarketingCabin");
                                    xml.WriteEndElement();
                                }
                                if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("OriginTimeZone"))
                                {
                                    xml.WriteStartElement("OriginTimeZone");
                                    xml.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[departMiscRow]["OriginTimeZone"].ToString());
                                    xml.WriteEndElement();
                                }
                                else
                                {
                                    xml.WriteStartElement("OriginTimeZone");
                                    xml.WriteEndElement();
                                }
                                if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("StopQuantity"))
                                {
                                    xml.WriteStartElement("StopQuantity");
                                    xml.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[departMiscRow]["StopQuantity"].ToString());
                                    xml.WriteEndElement();
                                }
                                else
                                {
                                    xml.WriteStartElement("StopQuantity");
                                    xml.WriteEndElement();
                                }
                                if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("ResBookDesigCode"))
                                {
                                    xml.WriteStartElement("ResBookDesigCode");
                                    xml.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[departMiscRow]["ResBookDesigCode"].ToString());
                                    xml.WriteEndElement();
                                }
                                else
                                {
                                    xml.WriteStartElement("ResBookDesigCode");
                                    xml.WriteEndElement();
                                }
                                // Here the Equipment table itself is checked. Earlier in the
                                // departure details it was read without that check.
                                if(dsDepartItinerary.Tables.Contains("Equipment"))
                                {
                                    xml.WriteStartElement("Equipment");
                                    xml.WriteString(dsDepartItinerary.Tables["Equipment"].Rows[departMiscRow]["AirEquipType"].ToString());
                                    xml.WriteEndElement();
                                }
                                else
                                {
                                    xml.WriteStartElement("Equipment");
                                    xml.WriteEndElement();
                                }
                                // MarriageGrp and Meal may have fewer rows than there are
                                // segments. If the row lookup throws after the start element is
                                // written, the catch closes that element, so the writer's nesting
                                // stays balanced.
                                if (dsDepartItinerary.Tables.Contains("MarriageGrp"))
                                {
                                    try
                                    {
                                        xml.WriteStartElement("MarriageGrp_Ind");
                                        xml.WriteString(dsDepartItinerary.Tables["MarriageGrp"].Rows[departMiscRow]["Ind"].ToString());
                                        xml.WriteEndElement();
                                    }
                                    catch 
                                    {
                                        xml.WriteEndElement();
                                    }
                                }
                                else
                                {
                                    xml.WriteStartElement("MarriageGrp_Ind");
                                    xml.WriteEndElement();
                                }
                                if (dsDepartItinerary.Tables.Contains("Meal"))
                                {
                                    try
                                    {
                                        xml.WriteStartElement("Meal");
                                        xml.WriteString(dsDepartItinerary.Tables["Meal"].Rows[departMiscRow]["MealCode"].ToString());
                                        xml.WriteEndElement();
                                    }
                                    catch 
                                    {
                                        xml.WriteEndElement();
                                    }
                                }
                                else
                                {
                                    xml.WriteStartElement("Meal");
                                    xml.WriteEndElement();
                                }
                                xml.WriteStartElement("Origin");
                                xml.WriteString(dsDepartItinerary.Tables["OriginLocation"].Rows[departMiscRow]["LocationCode"].ToString());
                                xml.WriteEndElement();
                                xml.WriteStartElement("Destination");
                                xml.WriteString(dsDepartItinerary.Tables["DestinationLocation"].Rows[departMiscRow]["LocationCode"].ToString());
                                xml.WriteEndElement();
                                xml.WriteStartElement("Carrier");
                                // Carrier and FlightNumber here come from the MarketingAirline
                                // table, while the earlier sections use OperatingAirline codes.
                                xml.WriteString(dsDepartItinerary.Tables["MarketingAirline"].Rows[departMiscRow]["Code"].ToString());
                                xml.WriteEndElement();
                                xml.WriteStartElement("FlightNumber");
                                xml.WriteString(dsDepartItinerary.Tables["MarketingAirline"].Rows[departMiscRow]["FlightNumber"].ToString());
                                xml.WriteEndElement();
                                // Closes the DepartMiscDetails element for this segment.
                                xml.WriteEndElement();
                            }
                        }
                        if (jType == "R")
                        {
                            if (!Object.Equals(dsReturnItinerary, null))
                            {
                                // Return segments get ReturnMiscDetails entries with the same
                                // fields and guards as the departure ones.
                                for (int returnMiscRow = 0; returnMiscRow < dsReturnItinerary.Tables["FlightSegment"].Rows.Count; returnMiscRow++)
                                {
                                    xml.WriteStartElement("ReturnMiscDetails");
                                    xml.WriteAttributeString("Id", (returnMiscRow).ToString());
                                    if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("ConnectionInd"))
                                    {
                                        xml.WriteStartElement("ConnectionInd");
                                        xml.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[returnMiscRow]["ConnectionInd"].ToString());
                                        xml.WriteEndElement();
                                    }
                                    else
                                    {
                                        xml.WriteStartElement("ConnectionInd");
                                        xml.WriteEndElement();
                                    }
                                    xml.WriteStartElement("DepartureTime");
                                    xml.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[returnMiscRow]["DepartureDateTime"].ToString());
                                    xml.WriteEndElement();
                                    xml.WriteStartElement("ArrivalTime");
                                    xml.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[returnMiscRow]["ArrivalDateTime"].ToString());
                                    xml.WriteEndElement();
                                    if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("DestinationTimeZone"))
                                    {
                                        xml.WriteStartElement("DestinationTimeZone");
                                        xml.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[returnMiscRow]["DestinationTimeZone"].ToString());
                                        xml.WriteEndElement();
                                    }
                                    else
                                    {
                                        xml.WriteStartElement("DestinationTimeZone");
                                        xml.WriteEndElement();
                                    }
                                    if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("DivideInd"))
                                    {
                                        xml.WriteStartElement("DivideInd");
                                        xml.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[returnMiscRow]["DivideInd"].ToString());
                                        xml.WriteEndElement();
                                    }
                                    else
                                    {
                                        xml.WriteStartElement("DivideInd");
                                        xml.WriteEndElement();
                                    }
                                    if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("ElapsedTime"))
                                    {
                                        xml.WriteStartElement("FlightTime");
                                        xml.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[returnMiscRow]["ElapsedTime"].ToString());
                                        xml.WriteEndElement();
                                    }
                                    else
                                    {
                                        xml.WriteStartElement("FlightTime");
                                        xml.WriteEndElement();
                                    }
                                    if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("eTicket"))
                                    {
                                        xml.WriteStartElement("eTicket");
                                        xml.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[returnMiscRow]["eTicket"].ToString());
                                        xml.WriteEndElement();
                                    }
                                    else
                                    {
                                        xml.WriteStartElement("eTicket");
                                        xml.WriteEndElement();
                                    }
                                    if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("MarketingCabin"))
                                    {
                                        xml.WriteStartElement("MarketingCabin");
                                        xml.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[returnMiscRow]["MarketingCabin"].ToString());
                                        xml.WriteEndElement();
                                    }
                                    else
                                    {
                                        xml.WriteStartElement("MarketingCabin");
                                        xml.WriteEndElement();
                                    }
                                    if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("OriginTimeZone"))
                                    {
                                        xml.WriteStartElement("OriginTimeZone");
                                        xml.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[returnMiscRow]["OriginTimeZone"].ToString());
                                        xml.WriteEndElement();
                                    }
                                    else
                                    {
                                        xml.WriteStartElement("OriginTimeZone");
                                        xml.WriteEndElement();
                                    }
                                    if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("StopQuantity"))
                                    {
                                        xml.WriteStartElement("StopQuantity");
                                        xml.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[returnMiscRow]["StopQuantity"].ToString());
                                        xml.WriteEndElement();
                                    }
                                    else
                                    {
                                        xml.WriteStartElement("StopQuantity");
                                        xml.WriteEndElement();
                                    }
                                    if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("ResBookDesigCode"))
                                    {
                                        xml.WriteStartElement("ResBookDesigCode");
                                        xml.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[returnMiscRow]["ResBookDesigCode"].ToString());
                                        xml.WriteEndElement();
                                    }
                                    else
                                    {
                                        xml.WriteStartElement("ResBookDesigCode");
                                        xml.WriteEndElement();
                                    }
                                    if (dsReturnItinerary.Tables.Contains("Equipment"))
                                    {
                                        xml.WriteStartElement("Equipment");
                                        xml.WriteString(dsReturnItinerary.Tables["Equipment"].Rows[returnMiscRow]["AirEquipType"].ToString());
                                        xml.WriteEndElement();
                                    }
                                    else
                                    {
                                        xml.WriteStartElement("Equipment");
                                        xml.WriteEndElement();
                                    }
                                    // Uses the same balancing catch as the departure side, closing
                                    // the element started just before the failed row lookup.
                                    if (dsReturnItinerary.Tables.Contains("MarriageGrp"))
                                    {
                                        try
                                        {
                                            xml.WriteStartElement("MarriageGrp_Ind");
                                            xml.WriteString(dsReturnItinerary.Tables["MarriageGrp"].Rows[returnMiscRow]["Ind"].ToString());
                                            xml.WriteEndElement();
                                        }
                                        catch
                                        {
                                            xml.WriteEndElement();
                                        }
                                    }
                                    else
                                    {
                                        xml.WriteStartElement("MarriageGrp_Ind");
                                        xml.WriteEndElement();
                                    }
                                    if (dsReturnItinerary.Tables.Contains("Meal"))
                                    {
                                        try
                                        {
                                            xml.WriteStartElement("Meal");
                                            xml.WriteString(dsReturnItinerary.Tables["Meal"].Rows[returnMiscRow]["MealCode"].ToString());
                                            xml.WriteEndElement();
                                        }
                                        catch
                                        {
                                            xml.WriteEndElement();
                                        }
                                    }
                                    else
                                    {
                                        xml.WriteStartElement("Meal");
                                        xml.WriteEndElement();
                                    }
                                    xml.WriteStartElement("Origin");
                                    xml.WriteString(dsReturnItinerary.Tables["OriginLocation"].Rows[returnMiscRow]["LocationCode"].ToString());
                                    xml.WriteEndElement();
                                    xml.WriteStartElement("Destination");
                                    xml.WriteString(dsReturnItinerary.Tables["DestinationLocation"].Rows[returnMiscRow]["LocationCode"].ToString());
                                    xml.WriteEndElement();
                                    xml.WriteStartElement("Carrier");
                                    xml.WriteString(dsReturnItinerary.Tables["MarketingAirline"].Rows[returnMiscRow]["Code"].ToString());
                                    xml.WriteEndElement();
                                    xml.WriteStartElement("FlightNumber");
                                    xml.WriteString(dsReturnItinerary.Tables["MarketingAirline"].Rows[returnMiscRow]["FlightNumber"].ToString());
                                    xml.WriteEndElement();
                                    // Closes the ReturnMiscDetails element for this return
                                    // segment.
                                    xml.WriteEndElement();
                                }
                            }
                        }
                        // One PriceInfo element is written per PTC_FareBreakdown row, reading
                        // FareBasis row i alongside it. FareCalculation row 0 is repeated in every
                        // entry.
                        xml.WriteComment("PricingInfo Details");
                        if (!Object.Equals(dsAdtPricingInfo, null))
                        {
                            for (int fareBasisAdtRow = 0; fareBasisAdtRow < dsAdtPricingInfo.Tables["PTC_FareBreakdown"].Rows.Count; fareBasisAdtRow++)
                            {
                                xml.WriteStartElement("AdtPriceInfo");
                                xml.WriteAttributeString("Id", (fareBasisAdtRow).ToString());
                                xml.WriteStartElement("FareBasis");
                                xml.WriteString(dsAdtPricingInfo.Tables["FareBasis"].Rows[fareBasisAdtRow]["Code"].ToString());
                                xml.WriteEndElement();
                                xml.WriteStartElement("GlobalInd");
                                xml.WriteString(dsAdtPricingInfo.Tables["FareBasis"].Rows[fareBasisAdtRow]["GlobalInd"].ToString());
                                xml.WriteEndElement();
                                xml.WriteStartElement("FareCalculation");
                                xml.WriteString(dsAdtPricingInfo.Tables["FareCalculation"].Rows[0]["Text"].ToString());
                                xml.WriteEndElement();
                                xml.WriteEndElement();
                            }
                        }
                        // Child and infant pricing entries are written only when that passenger
                        // count is not "0". This matches how GetLowFareTableDetails routes the
                        // pricing parts.
                        if (chd != "0" && !Object.Equals(dsChdPricingInfo, null))
                        {
                            for (int fareBasisChdRow = 0; fareBasisChdRow < dsChdPricingInfo.Tables["PTC_FareBreakdown"].Rows.Count; fareBasisChdRow++)
                            {
                                xml.WriteStartElement("ChdPriceInfo");
                                xml.WriteAttributeString("Id", (fareBasisChdRow).ToString());
                                xml.WriteStartElement("FareBasis");
                                xml.WriteString(dsChdPricingInfo.Tables["FareBasis"].Rows[fareBasisChdRow]["Code"].ToString());
                                xml.WriteEndElement();
                                xml.WriteStartElement("GlobalInd");
                                xml.WriteString(dsChdPricingInfo.Tables["FareBasis"].Rows[fareBasisChdRow]["GlobalInd"].ToString());
                                xml.WriteEndElement();
                                xml.WriteStartElement("FareCalculation");
                                xml.WriteString(dsChdPricingInfo.Tables["FareCalculation"].Rows[0]["Text"].ToString());
                                xml.WriteEndElement();
                                xml.WriteEndElement();
                            }
                        }

                        if (inf != "0" && !Object.Equals(dsInfPricingInfo, null))
                        {
                            for (int fareBasisInfRow = 0; fareBasisInfRow < dsInfPricingInfo.Tables["PTC_FareBreakdown"].Rows.Count; fareBasisInfRow++)
                            {
                                xml.WriteStartElement("InfPriceInfo");
                                xml.WriteAttributeString("Id", (fareBasisInfRow).ToString());
                                xml.WriteStartElement("FareBasis");
                                xml.WriteString(dsInfPricingInfo.Tables["FareBasis"].Rows[fareBasisInfRow]["Code"].ToString());
                                xml.WriteEndElement();
                                xml.WriteStartElement("GlobalInd");
                                xml.WriteString(dsInfPricingInfo.Tables["FareBasis"].Rows[fareBasisInfRow]["GlobalInd"].ToString());
                                xml.WriteEndElement();
                                xml.WriteStartElement("FareCalculation");
                                xml.WriteString(dsInfPricingInfo.Tables["FareCalculation"].Rows[0]["Text"].ToString());
                                xml.WriteEndElement();
                                xml.WriteEndElement();
                            }
                        }
                        // Closes MiscDetails, which also contains the PriceInfo elements. An empty
                        // FareType element follows, and then ItineraryDetails is closed.
                        xml.WriteEndElement();
                        xml.WriteStartElement("FareType");
                        xml.WriteEndElement();                        
                        xml.WriteEndElement();
                        // Only itineraries priced above 200 go into the returned feed string,
                        // while every itinerary is written to the file. Example: a total of 180 is
                        // written with its index but produces no flight fragment.
                        if (Convert.ToDecimal(momondoTotAmt) > 200)
                        {
                            createMomondoMasterXml(momondoDepSegmentStr, momondoRetSegmentStr, momondoTotAmt, momondoAirlineCode, indexIdStr, marketingMediaSBXmlFuction);
                        }
                        // Advanced only after an itinerary is fully written, so index values stay
                        // consecutive across the itineraries that were written.
                        rowCount++;
                    
                }
            }
            // Closes the MasterDetails root and flushes the file. If an exception happens before
            // this point, the catch only closes the writer.
            xml.WriteEndElement();
            xml.WriteEndDocument();
            xml.Close();
            
            // Hands back the accumulated field rather than a value built in this call.
            momondoFinalMaster = momondoMasterXmlStr;
            // Ends the ASP.NET session on success, which discards the securityToken stored by the
            // entry method.
            HttpContext.Current.Session.Abandon();
            return true;
        }
        catch (Exception err)
        {
            // Closing the writer in the catch releases the file handle even when the document is
            // incomplete.
            if (xml != null)
            {
                xml.Close();
            }
            exceptionHandler.WriteApplicationError(err.Source);
            momondoFinalMaster = "";
            return false;
        }
    }

    /// <summary>
    /// Splits one PricedItinerary node into the shared DataSets. Pricing parts go in order to the
    /// adult, child and infant sets, and OriginDestinationOption parts go to the departure and then
    /// the return set. It returns false only when an exception is thrown, after logging the
    /// exception, and getMasterXml then skips that itinerary.
    /// </summary>
    bool GetLowFareTableDetails(XmlNode lowFareStr)
    {
        try
        {
            // New DataSets are created for each itinerary, because ReadXml into an existing
            // DataSet would merge this itinerary's rows with the previous one's.
            dsAdtPricingInfo = new DataSet();
            dsChdPricingInfo = new DataSet();
            dsInfPricingInfo = new DataSet();
            dsDepartItinerary = new DataSet();
            dsReturnItinerary = new DataSet();
            pricingInfoCount = 0;
            itineraryCount = 0;
            totalAmt = "";
            // If the TotalAmount attribute is missing, the attribute lookup is null and reading
            // Value throws. The method then returns false and the itinerary is skipped.
            totalAmt = lowFareStr.Attributes["TotalAmount"].Value;
            foreach (XmlNode arrItinerary in lowFareStr)
            {
                if (arrItinerary.LocalName == "AirItineraryPricingInfo")
                {
                    StringReader theReader = new StringReader(arrItinerary.OuterXml);
                    // Routes pricing parts by their position. The first is adult. The second is
                    // child when children were requested, otherwise infant. The third is infant.
                    // Example: 1 adult and 1 infant sends the second part to the infant set. Any
                    // fourth or later part is counted but not loaded.
                    if (pricingInfoCount == 0)
                    {
                        dsAdtPricingInfo.ReadXml(theReader);
                    }
                    else if (pricingInfoCount == 1)
                    {
                        if (chd != "0")
                        {
                            dsChdPricingInfo.ReadXml(theReader);
                        }
                        else
                        {
                            dsInfPricingInfo.ReadXml(theReader);
                        }
                    }

                    else if (pricingInfoCount == 2)
                    {
                        dsInfPricingInfo.ReadXml(theReader);
                    }

                    pricingInfoCount++;
                }

                else if (arrItinerary.LocalName == "OriginDestinationOption")
                {
                    StringReader arrItineraryReader = new StringReader(arrItinerary.OuterXml);
                    // The first OriginDestinationOption is the outbound journey and the second is
                    // the return. Any further ones are counted and ignored.
                    if (itineraryCount == 0)
                    {
                        dsDepartItinerary.ReadXml(arrItineraryReader);
                    }
                    else if (itineraryCount == 1)
                    {
                        dsReturnItinerary.ReadXml(arrItineraryReader);
                    }
                    itineraryCount++;
                }

            }
            return true;
        }
        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
            return false;
        }
    }

    /// <summary>
    /// Appends one flight fragment to momondoMasterXmlStr. The fragment holds the price, currency,
    /// cabin code, card fees, an encrypted landing URL, the airline and the departure segment, plus
    /// a return segment when there is one. The "IM" marketing-media value adds the companyLogo
    /// setting as an img element first.
    /// </summary>
    void createMomondoMasterXml(string momondoDepSegmentStr, string momondoRetSegmentStr, string momondoTotAmt, string momondoAirlineCode, string indexId, string marketingMediaMasterXmlFunc)
    {
        feeStr = "";
        landingUrlStr = "";
        encryptUrlStr = "";
        // feeStr is cleared just above because getFeesString appends to the field rather than
        // starting a new string.
        feeStr = getFeesString(momondoTotAmt);
        // Example query string before encryption:
        // websiteId=<accountNo>&userHit=<userHit>&indexId=sb_2&cabinClass=Economy. The encrypted
        // text is appended directly to the configured landing URL.
        encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinClassStr);
        landingUrlStr = landingUrl + encryptUrlStr;
        if (marketingMediaMasterXmlFunc == "IM")
        {
            momondoMasterXmlStr += "<flight><img>" + ConfigurationManager.AppSettings["companyLogo"].ToString() + "</img><price>" + momondoTotAmt + "</price><currency>" + currencyCode + "</currency><class>" + cabinClassCode + "</class><fees>" + feeStr + "</fees><url>" + landingUrlStr + "</url><marketingAirline>" + momondoAirlineCode + "</marketingAirline><segment>" + momondoDepSegmentStr + "</segment>";
        }
        else
        {
            momondoMasterXmlStr += "<flight><price>" + momondoTotAmt + "</price><currency>" + currencyCode + "</currency><class>" + cabinClassCode + "</class><fees>" + feeStr + "</fees><url>" + landingUrlStr + "</url><marketingAirline>" + momondoAirlineCode + "</marketingAirline><segment>" + momondoDepSegmentStr + "</segment>";
        }
        // The flight element opened above is closed on both paths. When there are return legs, a
        // second segment element holding them is written first.
        if (momondoRetSegmentStr != "")
        {
            momondoMasterXmlStr += "<segment>" + momondoRetSegmentStr + "</segment></flight>";
        }
        else
        {
            momondoMasterXmlStr += "</flight>";
        }

    }

    /// <summary>
    /// Builds one fee element per comma-separated cardType entry, where each entry has the form
    /// name-rate and the rate is a percentage of the price. Each fee is capped at cardMaxCharge.
    /// The method appends to the feeStr field and returns it, so the caller clears that field
    /// first.
    /// </summary>
    string getFeesString(string momondoTotAmt)
    {
        foreach (string cardType in ConfigurationManager.AppSettings["cardType"].ToString().Split(','))
        {
            string[] cardTypeRates = cardType.Split('-');
            // Example: a rate of 2.5 on a price of 400 gives round(0.025 × 400, 2) = 10.00. An
            // entry without a '-' makes cardTypeRates[1] throw.
            string cardRate = Math.Round((decimal.Parse(cardTypeRates[1]) / 100) * decimal.Parse(momondoTotAmt), 2).ToString();
            // If the computed fee is above cardMaxCharge, the configured cap is written unchanged
            // in its place. Example: 10.00 against a cap of 8 writes 8.
            if (decimal.Parse(cardRate) <= decimal.Parse(ConfigurationManager.AppSettings["cardMaxCharge"].ToString()))
            {
                feeStr += "<fee><paymentName>" + cardTypeRates[0] + "</paymentName><amount>" + cardRate + "</amount></fee>";
            }
            else
            {
                feeStr += "<fee><paymentName>" + cardTypeRates[0] + "</paymentName><amount>" + ConfigurationManager.AppSettings["cardMaxCharge"].ToString() + "</amount></fee>";
            }
        }
        return feeStr;
    }

    /// <summary>
    /// Returns the text between the first occurrence of FirstString and the first occurrence of
    /// LastString. Both are searched from the start of Text. Example: "ab[xy]cd" with "[" and "]"
    /// gives Pos1 = 2 + 1 = 3 and Pos2 = 5, so Substring(3, 2) returns "xy". If LastString comes
    /// before the end of FirstString, the length is negative and Substring throws.
    /// </summary>
    public string Between(string Text, string FirstString, string LastString)
    {
        string StrText = Text;
        int Pos1 = StrText.IndexOf(FirstString) + FirstString.Length;
        int Pos2 = StrText.IndexOf(LastString);
        string FinalString = StrText.Substring(Pos1, Pos2 - Pos1);
        return FinalString;
    }
}
