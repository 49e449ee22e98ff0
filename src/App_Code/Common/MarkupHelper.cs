/*
 * Markup gathers the filter values for markup rules and site lookups. MarkupHelper sends ten of
 * them as named parameters to the procedures that take a Markup, and sends plain codes to the
 * others. Each call goes through Database, which opens its own connection, and every DataTable
 * result is the first result set or an empty table.
 */
using System;
using System.Data;
using System.Data.SqlClient;

/// <summary>
/// Markup rule filter, also used to look up a site's details.
/// </summary>
public class Markup
{
    public string DepartCode { get; set; }
    public string ArrivalCode { get; set; }
    public string CabinClass { get; set; }
    public DateTime TravelDateFrom { get; set; }
    public DateTime ReturnTravelDateFrom { get; set; }
    public string Sa_AccountNo { get; set; }
    public string DestinationCountry { get; set; }
    public string AirlineCode { get; set; }
    public string Type { get; set; }
    public string jType { get; set; }
    public string origin { get; set; }
    public string destination { get; set; }
    public string AccountNo { get; set; }
}

/// <summary>
/// Reads markup rules, site details, code-share lists and country codes; one stored procedure per method.
/// </summary>
public class MarkupHelper
{
    /// <summary>
    /// Shared by all methods; it holds no connection between calls.
    /// </summary>
    Database database = new Database();

    public DataSet MarkupDetails_InsertDeleteSelect(Markup markup)
    {
        DataSet dataSet;
        // Unlike the other methods, this one returns the whole DataSet, so callers can read every
        // result set the procedure gives back.
        database.RunProcedure("MarkupDetails_InsertDeleteSelect", MarkupParameters(markup), out dataSet);
        return dataSet;
    }

    public DataTable MarkupManage_SelectUpdate(Markup markup)
    {
        return RunProcedure("MarkupManage_SelectUpdate", MarkupParameters(markup));
    }

    public DataTable GetSiteDetails(Markup markup)
    {
        return RunProcedure("GetSiteDetails", MarkupParameters(markup));
    }

    public string GetCountryCode(string cityCode)
    {
        string destinationStr = new Markup_Function().getCountryName(cityCode);
        // Takes the text after the first dash: "A-B" gives "B", and "A-B-C" also gives "B". A
        // result with no dash gives an empty code.
        return destinationStr.Contains("-") ? destinationStr.Split('-')[1] : "";
    }

    public DataTable getPermittedCountry(string destinationCity, string accountNo)
    {
        // The city is first turned into a country code, so a city whose country text has no dash
        // is looked up with an empty code.
        return RunProcedure("getPermittedCountry", new SqlParameter[] {
            database.MakeInParameter("@countryCode", SqlDbType.NVarChar, 5, GetCountryCode(destinationCity)),
            database.MakeInParameter("@accountNo", SqlDbType.NVarChar, 50, accountNo) });
    }

    public DataTable GetAirlineCodeShare(string accountNo, string departCode, string arrivalCode)
    {
        return RunProcedure("GetAirlineCodeShare", new SqlParameter[] {
            database.MakeInParameter("@accountNo", SqlDbType.NVarChar, 50, accountNo),
            database.MakeInParameter("@departCode", SqlDbType.NVarChar, 5, departCode),
            database.MakeInParameter("@arrivalCode", SqlDbType.NVarChar, 5, arrivalCode) });
    }

    public DataTable GetInOutAirlineMaster(string accountNo)
    {
        return RunProcedure("GetInOutAirlineMaster", new SqlParameter[] {
            database.MakeInParameter("@accountNo", SqlDbType.NVarChar, 50, accountNo) });
    }

    /// <summary>
    /// Keeps only the first result set and drops the count that Database.RunProcedure returns.
    /// </summary>
    private DataTable RunProcedure(string procedureName, SqlParameter[] parameters)
    {
        DataTable dataTable;
        database.RunProcedure(procedureName, parameters, out dataTable);
        return dataTable;
    }

    /// <summary>
    /// Unset DateTime properties are sent as DateTime.MinValue. Because Database passes values
    /// only, the Char size of 1 does not cut longer Type or jType strings.
    /// </summary>
    private SqlParameter[] MarkupParameters(Markup markup)
    {
        return new SqlParameter[] {
            database.MakeInParameter("@Type", SqlDbType.Char, 1, markup.Type),
            database.MakeInParameter("@DepartCode", SqlDbType.NVarChar, 5, markup.DepartCode),
            database.MakeInParameter("@ArrivalCode", SqlDbType.NVarChar, 5, markup.ArrivalCode),
            database.MakeInParameter("@CabinClass", SqlDbType.NVarChar, 5, markup.CabinClass),
            database.MakeInParameter("@TravelDateFrom", SqlDbType.DateTime, 8, markup.TravelDateFrom),
            database.MakeInParameter("@ReturnTravelDateFrom", SqlDbType.DateTime, 8, markup.ReturnTravelDateFrom),
            database.MakeInParameter("@jType", SqlDbType.Char, 1, markup.jType),
            database.MakeInParameter("@Sa_AccountNo", SqlDbType.NVarChar, 50, markup.Sa_AccountNo),
            database.MakeInParameter("@DestinationCountry", SqlDbType.NVarChar, 50, markup.DestinationCountry),
            database.MakeInParameter("@AirlineCode", SqlDbType.NVarChar, 5, markup.AirlineCode) };
    }
}
