/*
 * Records search clicks and queries the fare cache through two stored procedures,
 * Manage_ExternalClicks_MetaService and CacheGDS_InsertSelect, both fed from an ExternalClick.
 * Each call lazily gets one shared Database object, builds a fresh SqlParameter array, runs the
 * procedure and clears the array in finally. Failures are logged rather than thrown, so callers
 * receive whatever the result field holds.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace zenvoTo.meta_ExternalClick
{
    public class ExternalClickHelper
    {
        /// <summary>
        /// Created on first use by GetDatabaseReservationObject and reused by later calls on the
        /// same helper.
        /// </summary>
        Database dataBaseReservation;
        /// <summary>
        /// The result fields outlive a call. After a failed call, a method returns the value left
        /// by an earlier successful call, or null if there was none.
        /// </summary>
        DataTable datatable;

        SqlParameter[] param;
        ExceptionHandler exceptionHandler = new ExceptionHandler();
        DataSet dataSet;
        int Id;

        private Database GetDatabaseReservationObject()
        {
            if (Equals(dataBaseReservation, null))
            {
                dataBaseReservation = new Database();
            }
            return dataBaseReservation;
        }

        public DataSet ExternalClick_InsertDeleteSelect(ExternalClick externalclick)
        {
            try
            {
                GetDatabaseReservationObject();
                param = new SqlParameter[14];

                param[0] = dataBaseReservation.MakeInParameter("@mode", SqlDbType.Char, 2, externalclick.mode);
                param[1] = dataBaseReservation.MakeInParameter("@Id", SqlDbType.Int, 10, externalclick.Id);
                param[2] = dataBaseReservation.MakeInParameter("@Origin", SqlDbType.VarChar, 5, externalclick.Origin);
                param[3] = dataBaseReservation.MakeInParameter("@Destination", SqlDbType.NChar, 5, externalclick.Destination);
                param[4] = dataBaseReservation.MakeInParameter("@DepartDate", SqlDbType.DateTime, 50, externalclick.DepartDate);
                // DateTime.MinValue marks a one-way search and is sent as NULL rather than as a
                // date.
                if (externalclick.ReturnDate == DateTime.MinValue)
                {
                    param[5] = dataBaseReservation.MakeInParameter("@ReturnDate", SqlDbType.DateTime, 50, DBNull.Value);
                }
                else
                {
                    param[5] = dataBaseReservation.MakeInParameter("@ReturnDate", SqlDbType.DateTime, 50, externalclick.ReturnDate);
                }
                param[6] = dataBaseReservation.MakeInParameter("@Adt", SqlDbType.Int, 3, externalclick.Adt);
                param[7] = dataBaseReservation.MakeInParameter("@Chd", SqlDbType.Int, 3, externalclick.Chd);
                param[8] = dataBaseReservation.MakeInParameter("@Inf", SqlDbType.Int, 3, externalclick.Inf);
                param[9] = dataBaseReservation.MakeInParameter("@jType", SqlDbType.Char, 1, externalclick.jType);
                param[10] = dataBaseReservation.MakeInParameter("@CabinClass", SqlDbType.NVarChar, 20, externalclick.Class);
                param[11] = dataBaseReservation.MakeInParameter("@websiteId", SqlDbType.NVarChar, 50, externalclick.websiteId);
                param[12] = dataBaseReservation.MakeInParameter("@User_IPadress", SqlDbType.NVarChar, 50, externalclick.User_IPadress);
                param[13] = dataBaseReservation.MakeInParameter("@UserHit", SqlDbType.NVarChar, 50, externalclick.userhit);


                dataBaseReservation.RunProcedure("Manage_ExternalClicks_MetaService", param, out dataSet);

            }
            catch (Exception ex)
            {
                exceptionHandler.WriteDBError(ex.StackTrace);
            }
            finally
            {
                Reset();
            }
            return dataSet;
        }

        /// <summary>
        /// Sends 11 values, including gdsType, to CacheGDS_InsertSelect and returns the table it
        /// yields. Here the dates are passed as NVarChar parameters rather than DateTime.
        /// </summary>
        public DataTable CacheGDS_InsertSelect(ExternalClick cacheGDS)
        {
            try
            {
                GetDatabaseReservationObject();
                param = new SqlParameter[11];

                param[0] = dataBaseReservation.MakeInParameter("@origin", SqlDbType.Char, 3, cacheGDS.Origin);
                param[1] = dataBaseReservation.MakeInParameter("@destination", SqlDbType.Char, 3, cacheGDS.Destination);
                param[2] = dataBaseReservation.MakeInParameter("@depDate", SqlDbType.NVarChar, 20, cacheGDS.DepartDate);
                param[3] = dataBaseReservation.MakeInParameter("@retDate", SqlDbType.NVarChar, 20, cacheGDS.ReturnDate);
                param[4] = dataBaseReservation.MakeInParameter("@Class", SqlDbType.NChar, 10, cacheGDS.Class);
                param[5] = dataBaseReservation.MakeInParameter("@adults", SqlDbType.Int, 4, cacheGDS.Adt);
                param[6] = dataBaseReservation.MakeInParameter("@children", SqlDbType.Int, 4, cacheGDS.Chd);
                param[7] = dataBaseReservation.MakeInParameter("@Infants", SqlDbType.Int, 4, cacheGDS.Inf);
                param[8] = dataBaseReservation.MakeInParameter("@userHit", SqlDbType.NVarChar, 100, cacheGDS.userhit);
                param[9] = dataBaseReservation.MakeInParameter("@websiteId", SqlDbType.NVarChar, 30, cacheGDS.websiteId);
                param[10] = dataBaseReservation.MakeInParameter("@gdsType", SqlDbType.NChar, 2, cacheGDS.gdsType);


                dataBaseReservation.RunProcedure("CacheGDS_InsertSelect", param, out datatable);
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteDBError(ex.StackTrace);
            }
            finally
            {
                Reset();
            }
            return datatable;
        }


        /// <summary>
        /// Drops the parameter array so it is not carried into the next call.
        /// </summary>
        private void Reset()
        {
            param = null;
        }
    }

    /// <summary>
    /// Carries one search's values to both procedures; ReturnDate left at its default
    /// DateTime.MinValue means no return leg.
    /// </summary>
    public class ExternalClick
    {
        public char mode { get; set; }
        public int Id { get; set; }
        public string Origin { get; set; }
        public string Destination { get; set; }
        public DateTime DepartDate { get; set; }
        public DateTime ReturnDate { get; set; }
        public int Adt { get; set; }
        public int Chd { get; set; }
        public int Inf { get; set; }
        public string jType { get; set; }
        public string Class { get; set; }
        public string websiteId { get; set; }
        public string User_IPadress { get; set; }
        public string userhit { get; set; }
        public string gdsType { get; set; }
    }
}
