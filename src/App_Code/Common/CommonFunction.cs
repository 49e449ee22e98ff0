/*
 * Supplies names and settings for flight searches. Airline names come from a stored procedure
 * through Database. Airport names, API credentials and saved search files live under the folder in
 * the "path" app setting. The instance methods only read; the static copy method writes files.
 */
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// Airline and airport names, a site's API credentials, special airlines by city, and the search cache copy.
/// </summary>
public class CommonFunction
{
    Database database = new Database();

    public string GetAirlineCode(string carrierCode)
    {
        DataTable dataTable;
        database.RunProcedure("GetAirlineCode", new SqlParameter[] { database.MakeInParameter("@airlineCode", SqlDbType.NVarChar, 5, carrierCode) }, out dataTable);
        // Only the first row counts, and a code with no row gives an empty name instead of an
        // error.
        return dataTable.Rows.Count > 0 ? dataTable.Rows[0]["AirlineName"].ToString() : "";
    }

    public string GetAirportName(string airportCode)
    {
        // Airports are split into one file per first letter, so code "abc" is read from A.xml, yet
        // the match below is case-sensitive. An empty code or a missing file throws.
        XElement destinations = XElement.Load(ConfigurationManager.AppSettings["path"] + "xmlfiles/Destination/" + airportCode.Substring(0, 1).ToUpper() + ".xml");
        return destinations.Elements("Destination").Where(x => x.Element("code").Value == airportCode).Select(x => x.Element("DestinationName").Value).FirstOrDefault() ?? "";
    }

    public string GetWebSiteApiCredential(string key, string apiCategory, string accountNo)
    {
        string siteConfig = ConfigurationManager.AppSettings["path"] + "SiteConfig/" + accountNo + "/siteConfig.xml";
        if (!File.Exists(siteConfig))
        {
            return "";
        }
        // Picks the first GDS entry whose Type equals apiCategory and returns its child named by
        // key. The string casts turn a missing entry or child into null, and then into an empty
        // string.
        return XElement.Load(siteConfig).Elements("GDS").Where(x => (string)x.Element("Type") == apiCategory).Select(x => (string)x.Element(key)).FirstOrDefault() ?? "";
    }

    public DataTable GetSpecialAirlineByCity(string cityCode, string accountNo)
    {
        DataTable dataTable;
        database.RunProcedure("GetSpecialAirlineByCity", new SqlParameter[] {
            database.MakeInParameter("@cityCode", SqlDbType.NVarChar, 5, cityCode),
            database.MakeInParameter("@accountNo", SqlDbType.NVarChar, 50, accountNo) }, out dataTable);
        return dataTable;
    }

    /// <summary>
    /// Copies the supplier requests and answers (01_*) of an earlier identical search into the new search's folder.
    /// </summary>
    public static void CopyXmlToNewUserHit(string oldUserHit, string websiteId, string newUserHit)
    {
        string accountFolder = ConfigurationManager.AppSettings["path"] + "xmlfiles/" + websiteId + "/";
        Directory.CreateDirectory(accountFolder + newUserHit);
        foreach (string file in Directory.GetFiles(accountFolder + oldUserHit, "01_*"))
        {
            string target = accountFolder + newUserHit + "/" + Path.GetFileName(file);
            // Files already in the new folder are kept, so running the copy again adds only what
            // is missing.
            if (!File.Exists(target))
            {
                File.Copy(file, target);
            }
        }
    }
}
