/*
 * Builds a low fare air search request as indented XML and saves it to a file rather than
 * returning it. SearchLowFareSearch opens one writer and emits the AirSearchQuery elements in a
 * fixed order: master identifiers, journey type and currency, one or two segments, passenger
 * counts, search flags, cabin, airline filter, fare type, availability and authentication. Company
 * id, currency and credential values come from application settings. The other values come from
 * the parameters or from fixed literals.
 */
using System.Collections.Generic;
using System.Xml;

namespace APP
{
    /// <summary>
    /// Compressed low fare search request builder
    /// </summary>
    public class PC_CompressResult
    {
        int addStopCount = 0;
        /// <summary>
        /// Builds the AirSearchQuery XML request and writes it to a file.
        /// </summary>
        public void SearchLowFareSearch(string DepDt, string RetDt, string DepartCode, string Arrival,
                                       string CabinClass, int Adt, int Chd, int Inf, string jType, string xmlPath,
                                       List<string> airlineCodes = null, List<string> airlineCodeList = null,
                                       string xmlNameSuffix = "", string currency = null)
        {
            // The file name is built from its parts, so xmlPath "C:/out", jType "R" and suffix
            // "_2" give "C:/out/01_PC_LowFareSearchReq_RW_Rq_2.xml". A null encoding makes the
            // writer use UTF-8.
            XmlTextWriter xtw = new XmlTextWriter(xmlPath.ToString() + "/01_PC_LowFareSearchReq_" + jType + "W_Rq" + xmlNameSuffix + ".xml", null);
            xtw.Formatting = System.Xml.Formatting.Indented;
            //Header.
            xtw.WriteStartDocument();            
            xtw.WriteStartElement("AirSearchQuery");
            //Segments            
            {
                xtw.WriteStartElement("Master");
                xtw.WriteStartElement("CompanyId");
                // Each AppSettings key read in this method must exist. A missing key yields null,
                // and the ToString call then throws before the request is finished.
                xtw.WriteString(System.Configuration.ConfigurationManager.AppSettings["PC_CompanyId"].ToString());
                xtw.WriteEndElement();
                xtw.WriteStartElement("AgentId");
                xtw.WriteString("1");
                xtw.WriteEndElement();
                xtw.WriteStartElement("BranchId");
                xtw.WriteString("1");
                xtw.WriteEndElement();
                xtw.WriteStartElement("CoustmerType");
                xtw.WriteString("AGNT");
                xtw.WriteEndElement();
                xtw.WriteEndElement();

                // The journey type is written exactly as passed. Only the exact string "R" adds
                // the return segment below.
                xtw.WriteStartElement("JourneyType");//For round trip add "R"
                xtw.WriteString(jType);//For one way add "O"
                xtw.WriteEndElement();
                xtw.WriteStartElement("Currency");
                xtw.WriteString(System.Configuration.ConfigurationManager.AppSettings["currencyCode"].ToString());
                xtw.WriteEndElement();


                // Segment 1 is always the outbound leg from DepartCode to Arrival on DepDt.
                xtw.WriteStartElement("Segments");
                xtw.WriteStartElement("Segment");
                xtw.WriteAttributeString("id", "1");
                xtw.WriteStartElement("Origin");
                xtw.WriteString(DepartCode);//Origin
                xtw.WriteEndElement();
                xtw.WriteStartElement("Destination");
                xtw.WriteString(Arrival);//Destination
                xtw.WriteEndElement();
                xtw.WriteStartElement("Date");
                xtw.WriteString(DepDt);//departure date
                xtw.WriteEndElement();
                xtw.WriteEndElement();//Close segment

                // With DepartCode "DEL", Arrival "BOM" and jType "R", segment 2 runs BOM to DEL on
                // RetDt. Any other jType, including "r", writes only segment 1, and RetDt is not
                // written.
                if (jType == "R")
                {
                    xtw.WriteStartElement("Segment");
                    xtw.WriteAttributeString("id", "2");
                    xtw.WriteStartElement("Origin");
                    xtw.WriteString(Arrival);
                    xtw.WriteEndElement();
                    xtw.WriteStartElement("Destination");
                    xtw.WriteString(DepartCode);
                    xtw.WriteEndElement();
                    xtw.WriteStartElement("Date");
                    xtw.WriteString(RetDt);
                    xtw.WriteEndElement();
                    xtw.WriteEndElement();//Close segment
                }
                // This closes Segments and must come after the optional return segment so both
                // segments sit inside it.
                xtw.WriteEndElement();
            }

            //Passengers
            {
                xtw.WriteStartElement("PaxDetail");
                xtw.WriteStartElement("NoAdult");
                // Passenger counts are written with ToString and no range check, so zero or
                // negative values pass through unchanged.
                xtw.WriteString(Adt.ToString());
                xtw.WriteEndElement();

                xtw.WriteStartElement("NoChild");
                xtw.WriteString(Chd.ToString());
                xtw.WriteEndElement();

                xtw.WriteStartElement("NoInfant");
                xtw.WriteString(Inf.ToString());
                xtw.WriteEndElement(); //Infant

                xtw.WriteEndElement(); //PaxDetail
            }
            // Flexi and Direct are always sent as "0" whatever the inputs.
            xtw.WriteStartElement("Flexi");
            xtw.WriteString("0");
            xtw.WriteEndElement(); //Flexi

            xtw.WriteStartElement("Direct");
            xtw.WriteString("0");
            xtw.WriteEndElement(); //Direct

            //Cabin            
            xtw.WriteStartElement("Cabin");
            xtw.WriteStartElement("Class");
            xtw.WriteString(CabinClass);//cabin: Y-Economy,C-Bussiness,F-First
            xtw.WriteEndElement();
            xtw.WriteEndElement(); //Cabin

            //airlines to be included.
            xtw.WriteStartElement("Airlines");
            // The airline filter is always the literal "All" and does not depend on any parameter.
            xtw.WriteStartElement("Airline");
            xtw.WriteString("All");
            xtw.WriteEndElement();
            xtw.WriteEndElement();

            xtw.WriteStartElement("FareType"); // 1:Published,3:Private ,blank = both
            xtw.WriteString("");
            xtw.WriteEndElement(); //FareType

            xtw.WriteStartElement("Availability");
            xtw.WriteString("AF");
            xtw.WriteEndElement(); //Availability

            // The credentials for this block come from application settings, so each run uses the
            // configured account.
            xtw.WriteStartElement("Authentication");

            xtw.WriteStartElement("HAP");
            xtw.WriteString(System.Configuration.ConfigurationManager.AppSettings["PC_HAP"].ToString());
            xtw.WriteEndElement(); //HAP

            xtw.WriteStartElement("HapPassword");
            xtw.WriteString(System.Configuration.ConfigurationManager.AppSettings["PC_HapPassword"].ToString());
            xtw.WriteEndElement(); //HapPassword

            xtw.WriteStartElement("HapType");
            xtw.WriteString(System.Configuration.ConfigurationManager.AppSettings["PC_HapType"].ToString());
            xtw.WriteEndElement(); //HapType

            xtw.WriteEndElement(); //Authentication
            // XmlTextWriter closes the most recently opened element on each WriteEndElement call.
            // These two calls therefore close Authentication and then the root, and the start and
            // end calls throughout must stay paired in order.
            xtw.WriteEndElement();//Close AirSearchQuery

            // Closing flushes the writer and releases the file. Without it, the saved XML may be
            // incomplete.
            xtw.Close();
        }
    }
}
