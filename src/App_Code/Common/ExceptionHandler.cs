using System;
using System.Configuration;
using System.IO;

/// <summary>
/// Appends errors to the logs under the site's ErrorLog folder; a failure to log is ignored.
/// </summary>
public class ExceptionHandler
{
    public void WriteApplicationError(string message)
    {
        WriteError("ApplicationError.txt", message);
    }

    public void WriteAPIError(string message)
    {
        WriteError("APIError.txt", message);
    }

    public void WriteDBError(string message)
    {
        WriteError("DBError.txt", message);
    }

    private void WriteError(string fileName, string message)
    {
        try
        {
            string folder = ConfigurationManager.AppSettings["path"] + "ErrorLog";
            Directory.CreateDirectory(folder);
            File.AppendAllText(folder + "/" + fileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
        catch (Exception)
        {
        }
    }
}
