using Core.Common;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;

namespace zenvoTo.function.metaProvider
{
    /// <summary>
    /// Turns the master XML saved for one search into a meta-search feed: a JSON document for
    /// "wego" and "json", and XML elements for "jc" and "jr".
    /// </summary>
    public class MetaFormatter
    {
        private string airlineCode;
        private string landingUrl;
        private string landingWebsiteId;
        private string currencyCode;
        private string xmlPath;        
        /// <summary>
        /// The helpers append to finalStr and ReadXml merges into dsMasterXml, so both start empty
        /// only on a new instance. One instance serves one call.
        /// </summary>
        private string finalStr = "";
        DataSet dsMasterXml = new DataSet();
        ExceptionHandler exceptionHandler = new ExceptionHandler();
        DataTable dtItineraryDetails = new DataTable();
        Encrypt encrypt = new Encrypt();
        private string cabinClassStr;
        string userHitStr;
        string landingUrlStr, encryptUrlStr, totalAmount;
        string wgPriceStr = "";
        string depSegmentStr = ""; string retSegmentStr = "";
        string feeStr, cabinCode;

        public string GetProviderFormatString(string provider, string accountNo, string userHit, string cabinClass)
        {
            int i;
            try
            {
                userHitStr = userHit;
                xmlPath = ConfigurationManager.AppSettings["path"].ToString() + "/xmlfiles/" + accountNo + "/" + userHit;
                landingUrl = ConfigurationManager.AppSettings["landingUrl"].ToString();
                landingWebsiteId = "websiteId=" + accountNo;
                currencyCode = ConfigurationManager.AppSettings["currencyCode"].ToString();
                // Any other cabinClass leaves cabinClassStr and cabinCode unset, and concatenating
                // them yields empty text in the output.
                if (cabinClass == "BIZ")
                {
                    cabinClassStr = "Business";
                    cabinCode = "J";
                }
                else if (cabinClass == "ECO")
                {
                    cabinClassStr = "Economy";
                    cabinCode = "Y";
                }
                else if (cabinClass == "FST")
                {
                    cabinClassStr = "First";
                    cabinCode = "F";
                }
                else if (cabinClass == "FLX")
                {
                    cabinClassStr = "PremiumEconomy";
                    cabinCode = "P";
                }


                // The resolved master file must lie under the xmlfiles directory. If accountNo or
                // userHit steps outside it, for example through "..", the call returns the empty
                // answer without reading anything. The base path keeps its trailing separator, so
                // a sibling directory whose name only starts with "xmlfiles" does not pass the
                // prefix test.
                string xmlBaseDir = Path.GetFullPath(ConfigurationManager.AppSettings["path"].ToString() + "/xmlfiles/");
                string masterXmlFile = Path.GetFullPath(xmlPath + "/MasterAirDetails_TP.xml");
                if (!masterXmlFile.StartsWith(xmlBaseDir, StringComparison.OrdinalIgnoreCase))
                {
                    return finalStr;
                }
                // no master file, or one without itineraries, means the supplier offered nothing: the answer is empty
                if (!File.Exists(masterXmlFile))
                {
                    return finalStr;
                }

                this.dsMasterXml.ReadXml(masterXmlFile);

                // Without an ItineraryDetails table nothing is built, and even the JSON providers
                // receive an empty string rather than a wrapped array.
                if (!Object.Equals(this.dsMasterXml, null) && this.dsMasterXml.Tables.Contains("ItineraryDetails"))
                {
                    dtItineraryDetails = dsMasterXml.Tables["ItineraryDetails"];

                    for (i = 0; i <= dtItineraryDetails.Rows.Count - 1; i++)
                    {
                        decimal adtAmt = 0, chdAmt = 0, infAmt = 0, totAmt = 0;
                        Boolean isReturn = false;

                        DataTable dtDepartPaxRow = new DataTable();
                        DataTable dtReturnPaxRow = new DataTable();

                        // ReadXml infers the nested tables and gives each child row an int
                        // ItineraryDetails_Id that points at its parent, which is why Field<int>
                        // works here. CopyToDataTable throws when no row matches, so an itinerary
                        // without outbound segments sends the whole call to the catch block.
                        dtDepartPaxRow = (from x in dsMasterXml.Tables["DepartPaxRow"].AsEnumerable()
                                          where x.Field<int>("ItineraryDetails_Id") == int.Parse(dsMasterXml.Tables["ItineraryDetails"].Rows[i]["ItineraryDetails_Id"].ToString())
                                          select x).CopyToDataTable();

                        // Whether a trip counts as a return is decided once per file, by this
                        // table existing, and not per itinerary. If the table exists but holds no
                        // rows for this itinerary, CopyToDataTable throws as above.
                        if (dsMasterXml.Tables.Contains("ReturnPaxRow"))
                        {
                            isReturn = true;
                            dtReturnPaxRow = (from x in dsMasterXml.Tables["ReturnPaxRow"].AsEnumerable()
                                              where x.Field<int>("ItineraryDetails_Id") == int.Parse(dsMasterXml.Tables["ItineraryDetails"].Rows[i]["ItineraryDetails_Id"].ToString())
                                              select x).CopyToDataTable();
                        }

                        // Each passenger type costs (base + tax + misc) times its count, e.g. (100
                        // + 20 + 5) × 2 = 250 for two adults. Child and infant amounts are added
                        // only when their count field is non-empty. A count of "0" still parses
                        // their fare fields and adds zero.
                        adtAmt = (decimal.Parse(dtItineraryDetails.Rows[i]["AdtBaseFare"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[i]["AdtTaxFees"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[i]["AdtMiscFees"].ToString())) * int.Parse(dtItineraryDetails.Rows[i]["AdtCount"].ToString());
                        totAmt = adtAmt;
                        if (!string.IsNullOrEmpty(dtItineraryDetails.Rows[i]["ChdCount"].ToString()))
                        {
                            chdAmt = (decimal.Parse(dtItineraryDetails.Rows[i]["ChdBaseFare"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[i]["ChdTaxFees"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[i]["ChdMiscFees"].ToString())) * int.Parse(dtItineraryDetails.Rows[i]["ChdCount"].ToString());
                            totAmt = totAmt + chdAmt;
                        }
                        if (!string.IsNullOrEmpty(dtItineraryDetails.Rows[i]["InfCount"].ToString()))
                        {
                            infAmt = (decimal.Parse(dtItineraryDetails.Rows[i]["InfBaseFare"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[i]["InfTaxFees"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[i]["InfMiscFees"].ToString())) * int.Parse(dtItineraryDetails.Rows[i]["InfCount"].ToString());
                            totAmt = totAmt + infAmt;
                        }

                        // wego and json are matched case-sensitively, while jc and jr below are
                        // matched after ToLower.
                        if (provider == "wego" || provider=="json")
                        {

                            // These locals hide the fields of the same names, so the JSON branch
                            // neither reads nor changes the field values that the jc and jr
                            // branches reset and use.
                            string depSegmentStr = ""; 
                            string retSegmentStr = ""; 
                            string wgPriceStr = "";
                            

                            wgPriceStr = "\"price\":{\"currencyCode\":\"" + currencyCode + "\",\"pricePerAdult\":" + adtAmt.ToString() + ",\"pricePerChild\":" + chdAmt.ToString() + ",\"pricePerInfant\":" + infAmt.ToString() + ",\"totalAmount\":" + totAmt.ToString() + ",\"isRefundable\":true},";
                            for (int j = 0; j < dtDepartPaxRow.Rows.Count; j++)
                            {
                                depSegmentStr = depSegmentStr + "{\"cabin\":\"" + cabinClassStr + "\",\"flightNumber\":\"" + dtDepartPaxRow.Rows[j]["DepartDepFlightno"].ToString() + "\",\"airlineCode\":\"" + dtDepartPaxRow.Rows[j]["DepartAirlineCode"].ToString() + "\",\"operatingAirlineCode\":\"" + dtDepartPaxRow.Rows[j]["DepartAirlineCode"].ToString() + "\",\"aircraftCode\":\"" + dtDepartPaxRow.Rows[j]["Equipment"].ToString() + "\",\"departureDateTime\":\"" + DateTime.Parse(dtDepartPaxRow.Rows[j]["DepartDepDate"].ToString()).ToString("yyyy-MM-dd") + "T" + dtDepartPaxRow.Rows[j]["DepartDepTime"].ToString().Trim() + "\",\"arrivalDateTime\":\"" + DateTime.Parse(dtDepartPaxRow.Rows[j]["DepartArrDate"].ToString()).ToString("yyyy-MM-dd") + "T" + dtDepartPaxRow.Rows[j]["DepartArrTime"].ToString().Trim() + "\",\"departureAirportCode\":\"" + dtDepartPaxRow.Rows[j]["DepartDepCityCode"].ToString() + "\",\"arrivalAirportCode\":\"" + dtDepartPaxRow.Rows[j]["DepartArrCityCode"].ToString() + "\"},";
                            }
                            // Drops the trailing comma after the last segment object so the array
                            // is valid JSON.
                            depSegmentStr = depSegmentStr.Remove((depSegmentStr.Length - 1));
                            if (isReturn)
                            {
                                for (int k = 0; k < dtReturnPaxRow.Rows.Count; k++)
                                {
                                    retSegmentStr = retSegmentStr + "{\"cabin\":\"" + cabinClassStr + "\",\"flightNumber\":\"" + dtReturnPaxRow.Rows[k]["ReturnDepFlightno"].ToString() + "\",\"airlineCode\":\"" + dtReturnPaxRow.Rows[k]["ReturnAirlineCode"].ToString() + "\",\"operatingAirlineCode\":\"" + dtReturnPaxRow.Rows[k]["ReturnAirlineCode"].ToString() + "\",\"aircraftCode\":\"" + dtReturnPaxRow.Rows[k]["Equipment"].ToString() + "\",\"departureDateTime\":\"" + DateTime.Parse(dtReturnPaxRow.Rows[k]["ReturnDepDate"].ToString()).ToString("yyyy-MM-dd") + "T" + dtReturnPaxRow.Rows[k]["ReturnDepTime"].ToString().Trim() + "\",\"arrivalDateTime\":\"" + DateTime.Parse(dtReturnPaxRow.Rows[k]["ReturnArrDate"].ToString()).ToString("yyyy-MM-dd") + "T" + dtReturnPaxRow.Rows[k]["ReturnArrTime"].ToString().Trim() + "\",\"departureAirportCode\":\"" + dtReturnPaxRow.Rows[k]["ReturnDepCityCode"].ToString() + "\",\"arrivalAirportCode\":\"" + dtReturnPaxRow.Rows[k]["ReturnArrCityCode"].ToString() + "\"},";
                                }
                                retSegmentStr = retSegmentStr.Remove((retSegmentStr.Length - 1));
                            }
                            // The destination passed on is the arrival city of the last outbound
                            // segment, the outbound's final stop.
                            createWegoMasterXml(depSegmentStr, retSegmentStr, wgPriceStr, dtItineraryDetails.Rows[i]["index"].ToString(), dtDepartPaxRow.Rows[(dtDepartPaxRow.Rows.Count - 1)]["DepartArrCityCode"].ToString());

                        }
                        
                        if (provider.ToLower() == "jc")
                        {

                            depSegmentStr = ""; retSegmentStr = "";
                            airlineCode = dtItineraryDetails.Rows[i]["AirlineCode"].ToString();
                            totalAmount = dtItineraryDetails.Rows[i]["TotAmount"].ToString();

                            for (int j = 0; j < dtDepartPaxRow.Rows.Count; j++)
                            {
                                depSegmentStr = depSegmentStr + "<leg><operatingAirline>" + dtDepartPaxRow.Rows[j]["DepartAirlineCode"].ToString() + "</operatingAirline><flightNumber>" + dtDepartPaxRow.Rows[j]["DepartDepFlightno"].ToString() + "</flightNumber><origin>" + dtDepartPaxRow.Rows[j]["DepartDepCityCode"].ToString() + "</origin><departureDate>" + DateTime.Parse(dtDepartPaxRow.Rows[j]["DepartDepDate"].ToString()).ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dtDepartPaxRow.Rows[j]["DepartDepTime"].ToString().Trim() + "</departureTime><destination>" + dtDepartPaxRow.Rows[j]["DepartArrCityCode"].ToString() + "</destination><arrivalDate>" + DateTime.Parse(dtDepartPaxRow.Rows[j]["DepartArrDate"].ToString()).ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dtDepartPaxRow.Rows[j]["DepartArrTime"].ToString().Trim() + "</arrivalTime><equipment></equipment><cabin>" + cabinClassStr + "</cabin><fareBasis></fareBasis></leg>";
                            }
                            // For a one-way file, dtReturnPaxRow is still the empty table created
                            // above. This loop then adds nothing, and the helper closes the
                            // element after a single segment.
                            for (int k = 0; k < dtReturnPaxRow.Rows.Count; k++)
                            {
                                retSegmentStr = retSegmentStr + "<leg><operatingAirline>" + dtReturnPaxRow.Rows[k]["ReturnAirlineCode"].ToString() + "</operatingAirline><flightNumber>" + dtReturnPaxRow.Rows[k]["ReturnDepFlightno"].ToString() + "</flightNumber><origin>" + dtReturnPaxRow.Rows[k]["ReturnDepCityCode"].ToString() + "</origin><departureDate>" + DateTime.Parse(dtReturnPaxRow.Rows[k]["ReturnDepDate"].ToString()).ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dtReturnPaxRow.Rows[k]["ReturnDepTime"].ToString().Trim() + "</departureTime><destination>" + dtReturnPaxRow.Rows[k]["ReturnArrCityCode"].ToString() + "</destination><arrivalDate>" + DateTime.Parse(dtReturnPaxRow.Rows[k]["ReturnArrDate"].ToString()).ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dtReturnPaxRow.Rows[k]["ReturnArrTime"].ToString().Trim() + "</arrivalTime><equipment></equipment><cabin>" + cabinClassStr + "</cabin><fareBasis></fareBasis></leg>";
                            }
                            // jc keeps only itineraries whose computed total is above 80. jr below
                            // filters on the TotAmount column instead, so the two can differ for
                            // the same itinerary.
                            if (Convert.ToDecimal(totAmt) > 80)
                            {
                                string marketingMediaXml = provider;
                                createMomondoMasterXml(depSegmentStr, retSegmentStr, totAmt.ToString(), airlineCode, dtItineraryDetails.Rows[i]["index"].ToString(), marketingMediaXml, dtDepartPaxRow.Rows[(dtDepartPaxRow.Rows.Count - 1)]["DepartArrCityCode"].ToString());

                            }
                        }
                        if (provider.ToLower() == "jr")
                        {

                            depSegmentStr = ""; retSegmentStr = "";
                            airlineCode = dtItineraryDetails.Rows[i]["AirlineCode"].ToString();
                            totalAmount = dtItineraryDetails.Rows[i]["TotAmount"].ToString();
                          

                            for (int j = 0; j < dtDepartPaxRow.Rows.Count; j++)
                            {
                                // jr puts the raw request code (BIZ, ECO, …) in cabin, while its
                                // deeplink carries the one-letter cabinCode and the other
                                // providers use the long name.
                                depSegmentStr = depSegmentStr + "<flight><operatingCarrier>" + dtDepartPaxRow.Rows[j]["DepartAirlineCode"].ToString() + "</operatingCarrier><marketingCarrier>" + dtDepartPaxRow.Rows[j]["DepartAirlineCode"].ToString() + "</marketingCarrier><number>" + dtDepartPaxRow.Rows[j]["DepartDepFlightno"].ToString() + "</number><departure>" + dtDepartPaxRow.Rows[j]["DepartDepCityCode"].ToString() + "</departure><departureDate>" + DateTime.Parse(dtDepartPaxRow.Rows[j]["DepartDepDate"].ToString()).ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dtDepartPaxRow.Rows[j]["DepartDepTime"].ToString().Trim() + "</departureTime><arrival>" + dtDepartPaxRow.Rows[j]["DepartArrCityCode"].ToString() + "</arrival><arrivalDate>" + DateTime.Parse(dtDepartPaxRow.Rows[j]["DepartArrDate"].ToString()).ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dtDepartPaxRow.Rows[j]["DepartArrTime"].ToString().Trim() + "</arrivalTime><equipment></equipment><cabin>" + cabinClass + "</cabin><baggage></baggage><handbags></handbags><baggageRecheck>false</baggageRecheck> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight>";
                            }
                            for (int k = 0; k < dtReturnPaxRow.Rows.Count; k++)
                            {
                                retSegmentStr = retSegmentStr + "<flight><operatingCarrier>" + dtReturnPaxRow.Rows[k]["ReturnAirlineCode"].ToString() + "</operatingCarrier><marketingCarrier>" + dtReturnPaxRow.Rows[k]["ReturnAirlineCode"].ToString() + "</marketingCarrier><number>" + dtReturnPaxRow.Rows[k]["ReturnDepFlightno"].ToString() + "</number><departure>" + dtReturnPaxRow.Rows[k]["ReturnDepCityCode"].ToString() + "</departure><departureDate>" + DateTime.Parse(dtReturnPaxRow.Rows[k]["ReturnDepDate"].ToString()).ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dtReturnPaxRow.Rows[k]["ReturnDepTime"].ToString().Trim() + "</departureTime><arrival>" + dtReturnPaxRow.Rows[k]["ReturnArrCityCode"].ToString() + "</arrival><arrivalDate>" + DateTime.Parse(dtReturnPaxRow.Rows[k]["ReturnArrDate"].ToString()).ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dtReturnPaxRow.Rows[k]["ReturnArrTime"].ToString().Trim() + "</arrivalTime><equipment></equipment><cabin>" + cabinClass + "</cabin><baggage></baggage><handbags></handbags><baggageRecheck>false</baggageRecheck> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight>";
                            }
                            if (Convert.ToDecimal(totalAmount) > 80)
                            {
                                createJetRadarMasterXml(depSegmentStr, retSegmentStr, totalAmount, dtItineraryDetails.Rows[i]["index"].ToString(), dtDepartPaxRow.Rows[(dtDepartPaxRow.Rows.Count - 1)]["DepartArrCityCode"].ToString());
                                
                            }
                        }

                    }

                    // Strips the comma left after the last itinerary object before wrapping. When
                    // no itinerary was emitted, finalStr is empty, Remove throws, and the catch
                    // answers with the JSON fault object.
                    if(provider=="wego" || provider=="json")
                    {
                        
                        finalStr = finalStr.Remove((finalStr.Length - 1));
                        finalStr = "{\"flightItineraries\":[" + finalStr + "]}";

                    }
                }
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
                // Any failure discards the partial output and answers with a fault in the
                // provider's format: JSON for wego and json, XML otherwise. Only the stack trace
                // is logged.
                finalStr = (provider == "wego" || provider == "json") ? "{\"faultError\":\"Server error!!\"}" : "<faultError>Server error!!</faultError>";
            }
            return finalStr;
        }

        private void createWegoMasterXml(string depSegmentStr, string retSegmentStr, string wgPriceStr, string indexId, string arrivalCode)
        {
            landingUrlStr = "";encryptUrlStr = "";
            // The deeplink parameters are encrypted as one query string and appended to
            // landingUrl. The same URL fills both deeplink fields.
            encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinClassStr +"&desCode="+ arrivalCode);

            landingUrlStr = landingUrl + encryptUrlStr;
            if (retSegmentStr != "")
            {
                finalStr = finalStr + "{" + wgPriceStr + "\"leg1\":{\"segments\":[" + depSegmentStr + "]},\"leg2\":{\"segments\":[" + retSegmentStr + "]},\"deeplinkUrl\":\"" + landingUrlStr + "\",\"mobileDeeplinkUrl\":\"" + landingUrlStr + "\"},";
            }
            else
            {
                finalStr = finalStr + "{" + wgPriceStr + "\"leg1\":{\"segments\":[" + depSegmentStr + "]},\"deeplinkUrl\":\"" + landingUrlStr + "\",\"mobileDeeplinkUrl\":\"" + landingUrlStr + "\"},";
            }
        }
        private void createMomondoMasterXml(string momondoDepSegmentStr, string momondoRetSegmentStr, string momondoTotAmt, string momondoAirlineCode, string indexId, string marketingMediaXmlfunc, string arrivalCode)
        {
            // feeStr must be cleared first because getFeesString appends to the field rather than
            // to a local.
            feeStr = ""; landingUrlStr = ""; encryptUrlStr = "";
            feeStr = getFeesString(momondoTotAmt);

            encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinClassStr + "&desCode=" + arrivalCode);

            landingUrlStr = landingUrl + encryptUrlStr;
            if (marketingMediaXmlfunc == "IM")
            {
                finalStr = finalStr + "<flight>" +
                          "<img>" + ConfigurationManager.AppSettings["companyLogo"].ToString() + "</img>" +
                          "<price>" + momondoTotAmt + "</price>" +
                          "<currency>" + currencyCode + "</currency>" +
                          "<class>" + cabinClassStr + "</class>" +
                          "<fees>" + feeStr + "</fees>" +
                          "<url>" + landingUrlStr + "</url>" +
                          "<marketingAirline>" + momondoAirlineCode + "</marketingAirline>" +
                           "<segment>" + momondoDepSegmentStr + "</segment>";
            }
            else
            {
                finalStr = finalStr + "<flight>" +
                          "<price>" + momondoTotAmt + "</price>" +
                          "<currency>" + currencyCode + "</currency>" +
                          "<class>" + cabinClassStr + "</class>" +
                          "<fees>" + feeStr + "</fees>" +
                          "<url>" + landingUrlStr + "</url>" +
                          "<marketingAirline>" + momondoAirlineCode + "</marketingAirline>" +
                           "<segment>" + momondoDepSegmentStr + "</segment>";
            }
            if (momondoRetSegmentStr != "")
            {
                finalStr = finalStr + "<segment>" + momondoRetSegmentStr + "</segment></flight>";
            }
            else
            {
                finalStr = finalStr + "</flight>";
            }
        }
        private string getFeesString(string momondoTotAmt)
        {
            string[] allowedCards = ConfigurationManager.AppSettings["cardType"].ToString().Split(',');
            foreach (string str in allowedCards)
            {
                string[] feeCard = str.Split('-');
                // cardType holds comma-separated "name-percent" pairs. The fee is percent / 100 ×
                // total, rounded to two places (Math.Round defaults to banker's rounding), then
                // capped at cardMaxCharge. For example, 2.5 on 400 gives 10.00, and with a cap of
                // 8 the amount becomes 8. An entry without "-" throws, and the exception ends in
                // the catch block of GetProviderFormatString.
                string totAmtCharged = Math.Round(decimal.Parse(feeCard[1].ToString()) / 100 * decimal.Parse(momondoTotAmt), 2).ToString();
                if (decimal.Parse(totAmtCharged) <= decimal.Parse(ConfigurationManager.AppSettings["cardMaxCharge"].ToString()))
                {
                    feeStr = feeStr + "<fee>" + "<paymentName>" + feeCard[0].ToString() + "</paymentName>" + "<amount>" + totAmtCharged + "</amount>" + "</fee>";
                }
                else
                {
                    feeStr = feeStr + "<fee>" + "<paymentName>" + feeCard[0].ToString() + "</paymentName>" + "<amount>" + ConfigurationManager.AppSettings["cardMaxCharge"].ToString() + "</amount>" + "</fee>";
                }
            }
            return feeStr;
        }
        private void createJetRadarMasterXml(string depSegmentStr, string retSegmentStr, string wgPriceStr, string indexId, string arrivalCode)
        { 
            feeStr = ""; landingUrlStr = ""; encryptUrlStr = "";
            // Unlike the other providers, the jr deeplink carries the one-letter cabinCode rather
            // than the cabin name.
            encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinCode + "&desCode=" + arrivalCode);
            landingUrlStr = landingUrl + encryptUrlStr;      
            // jc and jr output is a run of sibling elements with no enclosing root. The return
            // segment, when present, becomes a second segment element.
            finalStr = finalStr + "<variant>" +
                      "<price>" + wgPriceStr + "</price>" +
                      "<currency>" + currencyCode + "</currency>" +
                      "<url>" + landingUrlStr + "</url>" +
                      "<seats></seats>" +
                      "<isCharter>false</isCharter>" +
                      "<commission>0</commission>" +
                       "<segment>" + depSegmentStr + "</segment>";
            if (retSegmentStr != "")
            {
                finalStr = finalStr + "<segment>" + retSegmentStr + "</segment></variant>";
            }
            else
            {
                finalStr = finalStr + "</variant>";
            }
        }
    }
}
