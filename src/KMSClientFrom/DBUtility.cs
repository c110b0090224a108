using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;

namespace WindowsFormsApplication1.com
{
    /// <summary>
    /// Holds one SqlConnection per instance. Every open reads the connection string again from the
    /// DB_VALVARA_String app setting.
    /// </summary>
    public class DBUtility
    {
        SqlConnection conn = null;

        /// <summary>
        /// Opens a new connection and replaces any earlier one. On failure it logs and returns
        /// false instead of throwing.
        /// </summary>
        public bool connection()
        {
            bool result = false;
            try
            {
                conn = new SqlConnection(ConfigurationManager.AppSettings["DB_VALVARA_String"]);
                conn.Open();
                result = true;
            }
            catch (Exception exx)
            {
                Utility.writeLog("DBUtility.connection Exception : " + exx.Message, "LOG");
            }
            return result;
        }
        /// <summary>
        /// Returns false and logs when no connection was ever opened, since conn is then still
        /// null.
        /// </summary>
        public bool disConnection()
        {
            bool result = false;
            try
            {
                conn.Close();
                result = true;
            }
            catch (Exception exx)
            {
                Utility.writeLog("DBUtility.disConnection Exception : " + exx.Message, "LOG");
            }
            return result;
        }
        /// <summary>
        /// Reopens when conn is null or closed. With exeClose false the connection stays open, so
        /// the next call can reuse it. Errors are logged and give 0, the same result as a statement
        /// that touched no rows.
        /// </summary>
        public int exeNonQuery(string sqlString, bool exeClose = true)
        {
            int result = 0;
            try
            {
                if (conn == null || conn.State == ConnectionState.Closed)
                {
                    conn = new SqlConnection(ConfigurationManager.AppSettings["DB_VALVARA_String"]);
                    conn.Open();
                }
                SqlCommand cmd = new SqlCommand(sqlString, conn);
                result = cmd.ExecuteNonQuery();
            }
            catch (Exception exx)
            {
                Utility.writeLog("DBUtility.exeNonQuery Exception : " + exx.Message, "LOG");
            }
            finally
            {
                if (exeClose)
                {
                    disConnection();
                }
            }
            return result;
        }
        /// <summary>
        /// On failure this returns the empty DataTable, never null, so callers can always read
        /// Rows.
        /// </summary>
        public DataTable exeQuery(string sqlString, bool exeClose = true)
        {
            DataTable result = new DataTable();
            try
            {
                if (conn == null || conn.State == ConnectionState.Closed)
                {
                    conn = new SqlConnection(ConfigurationManager.AppSettings["DB_VALVARA_String"]);
                    conn.Open();
                }
                SqlCommand cmd = new SqlCommand(sqlString, conn);
                SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                adapter.Fill(result);
                adapter.Dispose();
            }
            catch (Exception exx)
            {
                Utility.writeLog("DBUtility.exeQuery Exception : " + exx.Message, "LOG");
            }
            finally
            {
                if (exeClose)
                {
                    disConnection();
                }
            }
            return result;
        }
    }
}
