/*
 * Every call opens a new connection and closes it with the using block. The SqlParameter objects
 * only carry names and values, so the SqlDbType and size given to MakeInParameter never reach the
 * server.
 */
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using MySqlConnector;

/// <summary>
/// Runs the application's stored procedures (db/zenvoTo.sql) on MariaDB, passing each parameter's name and value.
/// </summary>
public class Database
{
    public SqlParameter MakeInParameter(string parameterName, SqlDbType dbType, int size, object value)
    {
        SqlParameter parameter = new SqlParameter(parameterName, dbType, size);
        parameter.Value = value;
        return parameter;
    }

    public int RunProcedure(string procedureName, SqlParameter[] parameters, out DataSet dataSet)
    {
        dataSet = new DataSet();
        using (MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["zenvoTo"].ConnectionString))
        {
            MySqlCommand command = new MySqlCommand(procedureName, connection);
            command.CommandType = CommandType.StoredProcedure;
            foreach (SqlParameter parameter in parameters)
            {
                // AddWithValue infers the type from the value, and a char is sent as a
                // one-character string.
                command.Parameters.AddWithValue(parameter.ParameterName, parameter.Value is char ? parameter.Value.ToString() : parameter.Value);
            }
            new MySqlDataAdapter(command).Fill(dataSet);
        }
        return dataSet.Tables.Count;
    }

    public int RunProcedure(string procedureName, SqlParameter[] parameters, out DataTable dataTable)
    {
        DataSet dataSet;
        RunProcedure(procedureName, parameters, out dataSet);
        // A procedure that returns no result set yields an empty table, so callers may read Rows
        // without a null check.
        dataTable = dataSet.Tables.Count > 0 ? dataSet.Tables[0] : new DataTable();
        return dataTable.Rows.Count;
    }
}
