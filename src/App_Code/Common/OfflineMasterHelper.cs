/*
 * OfflineMaster carries one filter for offline fares. Each public method of OfflineMasterHelper
 * hands it to the private RunProcedure with a different procedure name. All six therefore send the
 * same ten named parameters, and each returns the first result set, or an empty table when the
 * procedure returns none.
 */
using System;
using System.Data;
using System.Data.SqlClient;

/// <summary>
/// Offline (database) fare filter.
/// </summary>
public class OfflineMaster
{
    public string Depart { get; set; }
    public string Destination { get; set; }
    public DateTime DateFrom { get; set; }
    public string CabinClassCode { get; set; }
    public int AdtCount { get; set; }
    public int ChdCount { get; set; }
    public int InfCount { get; set; }
    public string AccountNo { get; set; }
    public string jType { get; set; }
    public string Type { get; set; }
}

/// <summary>
/// Reads offline fares, database offers, carrier lists and special journeys; one stored procedure per method.
/// </summary>
public class OfflineMasterHelper
{
    /// <summary>
    /// Each helper has its own Database, and no connection is kept between calls.
    /// </summary>
    Database database = new Database();

    public DataTable GetOfflineDBfare(OfflineMaster offlineMaster)
    {
        return RunProcedure("GetOfflineDBfare", offlineMaster);
    }

    public DataTable GetOfflineDbFareAirlineList(OfflineMaster offlineMaster)
    {
        return RunProcedure("GetOfflineDbFareAirlineList", offlineMaster);
    }

    public DataTable GetOfflineDbFareAirlineDetail(OfflineMaster offlineMaster)
    {
        return RunProcedure("GetOfflineDbFareAirlineDetail", offlineMaster);
    }

    public DataTable GetProhibitedCarriersAirlineCodeList(OfflineMaster offlineMaster)
    {
        return RunProcedure("GetProhibitedCarriersAirlineCodeList", offlineMaster);
    }

    public DataTable GetPermittedAirlineCodeList(OfflineMaster offlineMaster)
    {
        return RunProcedure("GetPermittedAirlineCodeList", offlineMaster);
    }

    /// <summary>
    /// The name is sent as command text, so it must match the procedure's spelling in the database
    /// exactly.
    /// </summary>
    public DataTable GetSepcialJourney(OfflineMaster offlineMaster)
    {
        return RunProcedure("GetSepcialJourney", offlineMaster);
    }

    private DataTable RunProcedure(string procedureName, OfflineMaster offlineMaster)
    {
        DataTable dataTable;
        // An unset DateFrom goes out as DateTime.MinValue and unset counts go out as 0. The types
        // and sizes given here are not sent, only names and values.
        database.RunProcedure(procedureName, new SqlParameter[] {
            database.MakeInParameter("@Depart", SqlDbType.NVarChar, 5, offlineMaster.Depart),
            database.MakeInParameter("@Destination", SqlDbType.NVarChar, 5, offlineMaster.Destination),
            database.MakeInParameter("@DateFrom", SqlDbType.DateTime, 8, offlineMaster.DateFrom),
            database.MakeInParameter("@CabinClassCode", SqlDbType.NVarChar, 5, offlineMaster.CabinClassCode),
            database.MakeInParameter("@AdtCount", SqlDbType.Int, 4, offlineMaster.AdtCount),
            database.MakeInParameter("@ChdCount", SqlDbType.Int, 4, offlineMaster.ChdCount),
            database.MakeInParameter("@InfCount", SqlDbType.Int, 4, offlineMaster.InfCount),
            database.MakeInParameter("@AccountNo", SqlDbType.NVarChar, 50, offlineMaster.AccountNo),
            database.MakeInParameter("@jType", SqlDbType.Char, 1, offlineMaster.jType),
            database.MakeInParameter("@Type", SqlDbType.Char, 1, offlineMaster.Type) }, out dataTable);
        return dataTable;
    }
}
