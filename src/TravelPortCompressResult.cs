/*
 * Writes low-fare air search request XML files to disk for a fare search service that uses the
 * air_v50_0 and common_v50_0 schemas. The constructor loads the default target branch and provider
 * code from appSettings. SearchLowFareSearch can overwrite both from per-account credentials, and
 * because it writes to the instance fields, SearchLowFare_MultiSearch on the same instance later
 * reuses those values. Each method writes, in order, the search legs, the search modifiers with
 * carrier rules, one SearchPassenger per traveller, and the pricing modifiers, then closes the
 * file. Nothing is sent or returned, so callers read the result from xmlPath.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using System.Xml.Schema;
using System.Security.Cryptography;
using System.Configuration;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;

public class TravelPortCompressResult
{
    /// <summary>
    /// targetBranch and gdsProvider start as the configured defaults. SearchLowFareSearch replaces
    /// them in place when account credentials are non-empty, and they stay replaced for every later
    /// call on this instance.
    /// </summary>
    string tpUri = "", gdsProvider = "", targetBranch = "";
    /// <summary>
    /// Offset added to the configured MaxStops in SearchLowFare_MultiSearch. It grows by one after
    /// each call that writes a FlightType, so with MaxStops set to 1 the first call writes 1 and
    /// the second writes 2.
    /// </summary>
    int addStopCount = 0;
    CommonFunction commonFunction = new CommonFunction();
    Markup markup = new Markup();
    /// <summary>
    /// Read only by SearchLowFareSearch. When it has rows, the TimeDuration column of its first row
    /// becomes the MaxJourneyTime attribute.
    /// </summary>
    System.Data.DataTable dtSiteDetail = new DataTable();
    public TravelPortCompressResult()
    {
        // Each of these keys must exist in appSettings. A missing key yields null, and ToString
        // then throws NullReferenceException, so the object cannot be constructed.
        tpUri = ConfigurationManager.AppSettings["tpUrl"].ToString();
        gdsProvider = ConfigurationManager.AppSettings["tpGdsProvider"].ToString();
        targetBranch = ConfigurationManager.AppSettings["tpTargetBranch"].ToString();
    }
    /// <summary>
    /// Writes a one-way request, or a round-trip request when jType is exactly "R", to xmlPath plus
    /// "/01_1P_LowFareSearchReq_" + jType + "W_Rq" + xmlNameSuffix + ".xml". For example, jType "R"
    /// with suffix "_2" produces 01_1P_LowFareSearchReq_RW_Rq_2.xml. The file is overwritten if it
    /// already exists.
    /// </summary>
    public void SearchLowFareSearch(string DepDt, string RetDt, string DepartCode, string Arrival, string CabinClass, int Adt, int Chd, int Inf, string jType, string xmlPath,
        string DepartType, string ReturnType, List<string> DBOfferPermittedAirlineList = null, List<string> prohibitedAirlineCodeList = null, string xmlNameSuffix = "",
        string currency = null, bool isReturnOneWay = false, string accountNo = null, string Dir = null, string SplInBoundCabinClass = null, string airlineCode = null)
    {
        string groupId = string.Empty;
        string apiKey = string.Empty;
        // Credentials are looked up only when an account number is given. The "pcc" value becomes
        // the branch and the "API" value becomes the provider code. The shared markup object is
        // also given the route and account here.
        if (!string.IsNullOrEmpty(accountNo))
        {
            groupId = commonFunction.GetWebSiteApiCredential("pcc", "Flight", accountNo).ToString();
            apiKey = commonFunction.GetWebSiteApiCredential("API", "Flight", accountNo);
            markup.origin = DepartCode;
            markup.destination = Arrival;
            markup.AccountNo = accountNo;           
        }

        // Empty results leave the previous instance values, which may come from config or from an
        // earlier account.
        if (!string.IsNullOrEmpty(groupId))
        {
            targetBranch = groupId;
        }

        if (!string.IsNullOrEmpty(apiKey))
        {
            gdsProvider = apiKey;
        }
        XmlTextWriter writer = new XmlTextWriter(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + jType + "W_Rq" + xmlNameSuffix + ".xml", null);
        writer.Formatting = System.Xml.Formatting.Indented;
        writer.WriteStartDocument();
        writer.WriteStartElement("LowFareSearchReq");
        // Writing an attribute named xmlns sets the default namespace of this element. Each child
        // that belongs to the common schema declares its own xmlns in the same way.
        writer.WriteAttributeString("TargetBranch", targetBranch);
        writer.WriteAttributeString("SolutionResult", "true");
        writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/air_v50_0");
        writer.WriteStartElement("BillingPointOfSaleInfo");
        writer.WriteAttributeString("OriginApplication", "UAPI");
        writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
        writer.WriteEndElement();
        writer.WriteStartElement("SearchAirLeg");
        writer.WriteStartElement("SearchOrigin");
        // For a return one-way search both ends use CityOrAirport, and DepartType and ReturnType
        // are ignored. Otherwise only the exact, case-sensitive value "city" selects City and any
        // other value selects Airport. A null DepartType throws here.
        if (isReturnOneWay)
        {
            writer.WriteStartElement("CityOrAirport");
        }
        else
        {
            if (DepartType.Equals("city"))
            {
                writer.WriteStartElement("City");
            }
            else
            {
                writer.WriteStartElement("Airport");
            }
        }
        writer.WriteAttributeString("Code", DepartCode);
        writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteStartElement("SearchDestination");
        if (isReturnOneWay)
        {
            writer.WriteStartElement("CityOrAirport");
        }
        else
        {
            if (ReturnType.Equals("city"))
            {
                writer.WriteStartElement("City");
            }
            else
            {
                writer.WriteStartElement("Airport");
            }
        }
        writer.WriteAttributeString("Code", Arrival);
        writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
        writer.WriteEndElement();
        writer.WriteEndElement();
        // DepDt is passed through unchanged, so the caller must already supply it in the format
        // the service expects.
        writer.WriteStartElement("SearchDepTime");
        writer.WriteAttributeString("PreferredTime", DepDt);
        writer.WriteEndElement();
        writer.WriteStartElement("AirLegModifiers");
        writer.WriteAttributeString("AllowDirectAccess", "true");
        writer.WriteStartElement("PreferredCabins");
        writer.WriteStartElement("CabinClass");
        writer.WriteAttributeString("Type", CabinClass);
        writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        // The return leg reverses the route and uses RetDt. The element choice also swaps: the
        // origin follows ReturnType and the destination follows DepartType, so each code keeps the
        // same City or Airport kind as in the outbound leg.
        if (jType == "R")
        {
            writer.WriteStartElement("SearchAirLeg");
            writer.WriteStartElement("SearchOrigin");
            if (isReturnOneWay)
            {
                writer.WriteStartElement("CityOrAirport");
            }
            else
            {
                if (ReturnType.Equals("city"))
                {
                    writer.WriteStartElement("City");
                }
                else
                {
                    writer.WriteStartElement("Airport");
                }
            }
            writer.WriteAttributeString("Code", Arrival);
            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("SearchDestination");
            if (isReturnOneWay)
            {
                writer.WriteStartElement("CityOrAirport");
            }
            else
            {
                if (DepartType.Equals("city"))
                {
                    writer.WriteStartElement("City");
                }
                else
                {
                    writer.WriteStartElement("Airport");
                }
            }
            writer.WriteAttributeString("Code", DepartCode);
            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("SearchDepTime");
            writer.WriteAttributeString("PreferredTime", RetDt);
            writer.WriteEndElement();
            writer.WriteStartElement("AirLegModifiers");
            writer.WriteAttributeString("AllowDirectAccess", "true");
            writer.WriteStartElement("PreferredCabins");
            writer.WriteStartElement("CabinClass");
            // On a return one-way search, the inbound leg may ask for a different cabin. If
            // SplInBoundCabinClass is null there, the Type attribute is written with no value.
            if (isReturnOneWay)
            {
                writer.WriteAttributeString("Type", SplInBoundCabinClass);
            }
            else
            {
                writer.WriteAttributeString("Type", CabinClass);
            }
            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        // AirSearchModifiers is opened in both branches. It stays open while providers and
        // carriers are written and is closed after the FlightType block.
        if (dtSiteDetail != null && dtSiteDetail.Rows.Count > 0)
        {
            writer.WriteStartElement("AirSearchModifiers");
            writer.WriteAttributeString("MaxJourneyTime", dtSiteDetail.Rows[0]["TimeDuration"].ToString());
        }
        else
        {
            writer.WriteStartElement("AirSearchModifiers");
        }

        writer.WriteStartElement("PreferredProviders");
        writer.WriteStartElement("Provider");
        // gdsProvider is the account's API value when one was found, otherwise the configured
        // default.
        writer.WriteAttributeString("Code", gdsProvider);
        writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
        writer.WriteEndElement();
        writer.WriteEndElement();
        // The setting must exist. An empty setting splits into a single empty string, which is why
        // later checks test element 0 for "".
        string[] airlineBlockList = ConfigurationManager.AppSettings["ProhibitedCarriers"].ToString().Split(',');
        string[] preferedAirlineCode = null;

        // Airlines linked to the arrival city, taken from the comma-separated Airline column of
        // the first row. Any failure during the lookup is swallowed and leaves the list null, so
        // the search proceeds without these airlines.
        try
        {
            System.Data.DataTable dt = new System.Data.DataTable();
            dt = commonFunction.GetSpecialAirlineByCity(Arrival, accountNo);
            if (!object.Equals(dt, null) && dt.Rows.Count > 0)
            {
                preferedAirlineCode = dt.Rows[0]["Airline"].ToString().Split(',').ToArray();
            }
        }
        catch (Exception ex)
        {

        }
        // A specific airline is requested when airlineCode is non-empty and not "0". If that code
        // matches an entry in the block list (trimmed and case-insensitive), no carrier element is
        // written at all. For example, with the setting "AA, BB" and airlineCode "bb", the match
        // on "BB" suppresses both PermittedCarriers and ProhibitedCarriers.
        if (airlineCode != "0" && !string.IsNullOrEmpty(airlineCode))
        {
            bool existsAirline = false;
            if (airlineBlockList.Length > 0)
            {
                for (int i = 0; i < airlineBlockList.Length; i++)
                {
                    if (airlineBlockList[i].Trim().ToUpper() == airlineCode.Trim().ToUpper())
                    {
                        existsAirline = true;

                    }
                }
            }

            if (existsAirline == false)
            {
                writer.WriteStartElement("PermittedCarriers");
                writer.WriteStartElement("Carrier");
                writer.WriteAttributeString("Code", airlineCode);
                writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                writer.WriteEndElement();

                // City-linked airlines are added alongside the requested one. Blank entries are
                // skipped, and non-blank entries are written without trimming.
                if (preferedAirlineCode != null && preferedAirlineCode[0] != "")
                {
                    for (int i = 0; i < preferedAirlineCode.Length; i++)
                    {
                        if (preferedAirlineCode[i].Trim() != "")
                        {
                            writer.WriteStartElement("Carrier");
                            writer.WriteAttributeString("Code", preferedAirlineCode[i]);
                            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                            writer.WriteEndElement();
                        }
                    }
                }
                writer.WriteEndElement();
            }
        }
        else
        {
            // With no specific airline, both lists can be written together: blocked carriers as
            // ProhibitedCarriers, trimmed and uppercased, and city-linked airlines as
            // PermittedCarriers.
            if (airlineBlockList[0] != "")
            {
                writer.WriteStartElement("ProhibitedCarriers");
                for (int i = 0; i < airlineBlockList.Length; i++)
                {
                    if (airlineBlockList[i].Trim() != "")
                    {
                        writer.WriteStartElement("Carrier");
                        writer.WriteAttributeString("Code", airlineBlockList[i].Trim().ToUpper());
                        writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
            }

            if (!object.Equals(preferedAirlineCode, null) && preferedAirlineCode[0] != "")
            {
                writer.WriteStartElement("PermittedCarriers");
                if (preferedAirlineCode != null && preferedAirlineCode[0] != "")
                {
                    for (int i = 0; i < preferedAirlineCode.Length; i++)
                    {
                        if (preferedAirlineCode[i].Trim() != "")
                        {
                            writer.WriteStartElement("Carrier");
                            writer.WriteAttributeString("Code", preferedAirlineCode[i]);
                            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                            writer.WriteEndElement();
                        }
                    }
                }
                writer.WriteEndElement();
            }
        }

        // Any Dir other than null, empty or "0" limits results to nonstop, single-carrier
        // itineraries.
        if (Dir != "0" && !string.IsNullOrEmpty(Dir))
        {
            writer.WriteStartElement("FlightType");
            writer.WriteAttributeString("RequireSingleCarrier", "true");
            writer.WriteAttributeString("MaxConnections", "0");
            writer.WriteAttributeString("MaxStops", "0");
            writer.WriteEndElement();
        }

        // Closes AirSearchModifiers. The passengers and pricing modifiers are written as siblings
        // of it under the root element.
        writer.WriteEndElement();
        // Writes one element per traveller with a fixed age per type: 30 for adults, 5 for
        // children and 1 for infants. With Adt=2, Chd=1 and Inf=0, three elements are written.
        // Zero or negative counts write none.
        for (int i = 0; i < Adt; i++)
        {
            writer.WriteStartElement("SearchPassenger");
            writer.WriteAttributeString("Code", "ADT");
            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            writer.WriteAttributeString("Age", "30");
            writer.WriteEndElement();
        }
        for (int i = 0; i < Chd; i++)
        {
            writer.WriteStartElement("SearchPassenger");
            writer.WriteAttributeString("Code", "CNN");
            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            writer.WriteAttributeString("Age", "5");
            writer.WriteEndElement();
        }
        for (int i = 0; i < Inf; i++)
        {
            writer.WriteStartElement("SearchPassenger");
            writer.WriteAttributeString("Code", "INF");
            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            writer.WriteAttributeString("Age", "1");
            writer.WriteEndElement();
        }
        writer.WriteComment("Add AirSearchModifiers");
        writer.WriteStartElement("AirPricingModifiers");
        writer.WriteAttributeString("FaresIndicator", "PublicAndPrivateFares");
        // The ?? operator only falls back on null, so an empty currency string is written as is,
        // and the currencyCode setting is read only when currency is null.
        writer.WriteAttributeString("CurrencyType", currency ?? ConfigurationManager.AppSettings["currencyCode"].ToString());
        // This tests the local apiKey, not gdsProvider, so only an account-derived value of "1PR"
        // or "1GR" adds the two account codes. The configured provider never does. The string is
        // written raw into AirPricingModifiers without escaping or validation.
        if (apiKey == "1PR" || apiKey == "1GR")
        {
            string _accountCodeXML= "<AccountCodes> <AccountCode Code=\"HT\" ProviderCode=\"1G\" xmlns=\"http://www.travelport.com/schema/common_v50_0\" /> ";
            _accountCodeXML+="<AccountCode Code=\"SKYRES\" ProviderCode=\"1G\" xmlns=\"http://www.travelport.com/schema/common_v50_0\" /> </AccountCodes>";
            writer.WriteRaw(_accountCodeXML);
        }
        // Closes AirPricingModifiers and then the root element. Close flushes the content and
        // releases the file.
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.Close();
    }

    /// <summary>
    /// Writes a multi-city request to the same file name pattern as SearchLowFareSearch. The first
    /// leg comes from the parameters, and up to three more come from hashSearchDetails. It uses the
    /// current targetBranch and gdsProvider fields, so values left by an earlier account search on
    /// this instance carry over. It also sets ReturnUpsellFare.
    /// </summary>
    public void SearchLowFare_MultiSearch(string DepDt, string RetDt, string DepartCode, string Arrival, string CabinClass, int Adt, int Chd, int Inf, string jType, string xmlPath,
        List<string> airlineCodes = null, List<string> airlineCodeList = null, string xmlNameSuffix = "", string currency = null, Hashtable hashSearchDetails = null)
    {
        XmlTextWriter writer = new XmlTextWriter(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + jType + "W_Rq" + xmlNameSuffix + ".xml", null);
        writer.Formatting = System.Xml.Formatting.Indented;
        writer.WriteStartDocument();
        writer.WriteStartElement("LowFareSearchReq");
        writer.WriteAttributeString("TargetBranch", targetBranch);        
        writer.WriteAttributeString("ReturnUpsellFare", "true");
        writer.WriteAttributeString("SolutionResult", "true");
        writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/air_v50_0");
        writer.WriteStartElement("BillingPointOfSaleInfo");
        writer.WriteAttributeString("OriginApplication", "UAPI");
        writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
        writer.WriteEndElement();
        writer.WriteStartElement("SearchAirLeg");
        writer.WriteStartElement("SearchOrigin");
        // Every leg here uses CityOrAirport, so no city or airport type is needed.
        writer.WriteStartElement("CityOrAirport");
        writer.WriteAttributeString("Code", DepartCode);
        writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteStartElement("SearchDestination");
        writer.WriteStartElement("CityOrAirport");
        writer.WriteAttributeString("Code", Arrival);
        writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteStartElement("SearchDepTime");
        writer.WriteAttributeString("PreferredTime", DepDt);
        writer.WriteEndElement();
        writer.WriteStartElement("AirLegModifiers");
        writer.WriteAttributeString("AllowDirectAccess", "true");
        writer.WriteStartElement("PreferredCabins");
        writer.WriteStartElement("CabinClass");
        writer.WriteAttributeString("Type", CabinClass);
        writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        // Each extra leg is added only when its fromN key exists, and the toN and dateN keys must
        // then exist too. A missing key gives null, and ToString throws. The checks are
        // independent, so from3 without from2 still writes a leg.
        if (hashSearchDetails != null && hashSearchDetails.ContainsKey("from2"))
        {
            writer.WriteStartElement("SearchAirLeg");
            writer.WriteStartElement("SearchOrigin");
            writer.WriteStartElement("CityOrAirport");
            writer.WriteAttributeString("Code", hashSearchDetails["from2"].ToString());
            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("SearchDestination");
            writer.WriteStartElement("CityOrAirport");
            writer.WriteAttributeString("Code", hashSearchDetails["to2"].ToString());
            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("SearchDepTime");
            // The date value is parsed with Convert.ToDateTime under the current culture and
            // rewritten as four-digit year, month and day separated by dashes. Unparseable text
            // throws FormatException.
            writer.WriteAttributeString("PreferredTime", Convert.ToDateTime(hashSearchDetails["date2"].ToString()).ToString("yyyy-MM-dd"));
            writer.WriteEndElement();
            writer.WriteStartElement("AirLegModifiers");
            writer.WriteAttributeString("AllowDirectAccess", "true");
            writer.WriteStartElement("PreferredCabins");
            writer.WriteStartElement("CabinClass");
            writer.WriteAttributeString("Type", CabinClass);
            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        if (hashSearchDetails != null && hashSearchDetails.ContainsKey("from3"))
        {
            writer.WriteStartElement("SearchAirLeg");
            writer.WriteStartElement("SearchOrigin");
            writer.WriteStartElement("CityOrAirport");
            writer.WriteAttributeString("Code", hashSearchDetails["from3"].ToString());
            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("SearchDestination");
            writer.WriteStartElement("CityOrAirport");
            writer.WriteAttributeString("Code", hashSearchDetails["to3"].ToString());
            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("SearchDepTime");
            writer.WriteAttributeString("PreferredTime", Convert.ToDateTime(hashSearchDetails["date3"].ToString()).ToString("yyyy-MM-dd"));
            writer.WriteEndElement();
            writer.WriteStartElement("AirLegModifiers");
            writer.WriteAttributeString("AllowDirectAccess", "true");
            writer.WriteStartElement("PreferredCabins");
            writer.WriteStartElement("CabinClass");
            writer.WriteAttributeString("Type", CabinClass);
            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        if (hashSearchDetails != null && hashSearchDetails.ContainsKey("from4"))
        {
            writer.WriteStartElement("SearchAirLeg");
            writer.WriteStartElement("SearchOrigin");
            writer.WriteStartElement("CityOrAirport");
            writer.WriteAttributeString("Code", hashSearchDetails["from4"].ToString());
            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("SearchDestination");
            writer.WriteStartElement("CityOrAirport");
            writer.WriteAttributeString("Code", hashSearchDetails["to4"].ToString());
            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("SearchDepTime");
            writer.WriteAttributeString("PreferredTime", Convert.ToDateTime(hashSearchDetails["date4"].ToString()).ToString("yyyy-MM-dd"));
            writer.WriteEndElement();
            writer.WriteStartElement("AirLegModifiers");
            writer.WriteAttributeString("AllowDirectAccess", "true");
            writer.WriteStartElement("PreferredCabins");
            writer.WriteStartElement("CabinClass");
            writer.WriteAttributeString("Type", CabinClass);
            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        writer.WriteStartElement("AirSearchModifiers");
        // MaxSolutions must exist in appSettings. Its text is copied verbatim.
        writer.WriteAttributeString("MaxSolutions", ConfigurationManager.AppSettings["MaxSolutions"].ToString());
        writer.WriteStartElement("PreferredProviders");
        writer.WriteStartElement("Provider");
        writer.WriteAttributeString("Code", gdsProvider);
        writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
        writer.WriteEndElement();
        writer.WriteEndElement();
        // Any exception while writing the carrier rules is swallowed and writing continues with
        // the rest of the request.
        try
        {
            // A non-empty airlineCodes list takes precedence and becomes PermittedCarriers.
            // airlineCodeList is used only when airlineCodes is null or empty, and only its first
            // string is split on commas.
            if (!object.Equals(airlineCodes, null) && airlineCodes.Count > 0)
            {
                writer.WriteStartElement("PermittedCarriers");
                foreach (string airlineCode in airlineCodes)
                {
                    writer.WriteStartElement("Carrier");
                    writer.WriteAttributeString("Code", airlineCode);
                    writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                // Both checks must pass, and a present value must parse as an integer or an
                // exception leaves the FlightType unfinished. Each time this runs, addStopCount
                // grows, so repeated calls on one instance raise MaxStops.
                if (ConfigurationManager.AppSettings["MaxStops"] != "" && !object.Equals(ConfigurationManager.AppSettings["MaxStops"], null))
                {
                    writer.WriteStartElement("FlightType");
                    writer.WriteAttributeString("RequireSingleCarrier", "true");
                    writer.WriteAttributeString("MaxStops", (int.Parse(ConfigurationManager.AppSettings["MaxStops"].ToString()) + addStopCount).ToString());
                    writer.WriteEndElement();
                    addStopCount++;
                }
            }
            else if (!object.Equals(airlineCodeList, null) && airlineCodeList.Count > 0)
            {
                writer.WriteStartElement("ProhibitedCarriers");
                string[] airlineBlockList = airlineCodeList[0].Split(',');
                for (int i = 0; i < airlineBlockList.Length; i++)
                {
                    if (airlineBlockList[i].Trim() != "")
                    {
                        writer.WriteStartElement("Carrier");
                        writer.WriteAttributeString("Code", airlineBlockList[i].Trim().ToUpper());
                        writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
            }
        }
        catch (Exception ex)
        {

        }
        // Closes AirSearchModifiers. Unlike SearchLowFareSearch, the passengers below carry no Age
        // attribute.
        writer.WriteEndElement();
        for (int i = 0; i < Adt; i++)
        {
            writer.WriteStartElement("SearchPassenger");
            writer.WriteAttributeString("Code", "ADT");
            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            writer.WriteEndElement();
        }
        for (int i = 0; i < Chd; i++)
        {
            writer.WriteStartElement("SearchPassenger");
            writer.WriteAttributeString("Code", "CNN");
            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            writer.WriteEndElement();
        }
        for (int i = 0; i < Inf; i++)
        {
            writer.WriteStartElement("SearchPassenger");
            writer.WriteAttributeString("Code", "INF");
            writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            writer.WriteEndElement();
        }
        writer.WriteComment("Add AirSearchModifiers");
        writer.WriteStartElement("AirPricingModifiers");
        writer.WriteAttributeString("FaresIndicator", "PublicAndPrivateFares");
        // A null currency falls back to the currencyCode setting, while an empty string is written
        // as is.
        if (!object.Equals(currency, null))
        {
            writer.WriteAttributeString("CurrencyType", currency);
        }
        else
        {
            writer.WriteAttributeString("CurrencyType", ConfigurationManager.AppSettings["currencyCode"].ToString());
        }
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.Close();
    }
}
