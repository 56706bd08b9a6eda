using System;
using Microsoft.VisualBasic.CompilerServices;

namespace mjDBLibBase
{
    /// <summary>
    /// The base of the database back ends: the connection, the kind of database and the jobs that
    /// every back end runs the same way. Each back end fills in the abstract members.
    /// </summary>
    public abstract class mjDBBase
    {
        public enum enmDbTypes
        {
            eSQLite,
            eMySQLTunnel
        }

        public enum enmFieldType
        {
            eInteger,
            eDouble,
            eString,
            eBlob
        }

        protected System.Data.Common.DbConnection m_Conn;
        protected enmDbTypes m_eDbKind;

        public enmDbTypes DataBaseKind
        {
            get
            {
                return m_eDbKind;
            }
        }

        public abstract bool DBOpen(string connectionString);
        public abstract void DBClose(bool bClearPool = true);
        public abstract string GetSQL_Limit(string sSQL, int nLimit);
        public abstract System.Data.Common.DbParameter CreateDbParameter(string name, object value);
        public abstract System.Data.Common.DbDataAdapter CreateDataAdapter(string sSQL);
        public abstract bool AddColumn(string TBLname, string FieldName, enmFieldType DType, long nSize = 0L, object defVal = null, string SQL_Update = "");
        public abstract System.Data.DataTable GetSchema_Tables();
        public abstract System.Data.DataTable GetSchema_Fields(string sTableName);
        public abstract System.Data.DataTable GetSchema_Indexes(string sTableName);
        public abstract string CnvSQLData(string sData);
        protected abstract string GetInsertidSQL();
        public abstract bool DbPing();
        public abstract int GetConnectionID();
        public abstract void DbClearPool();
        public abstract string GetNextCodeNum(string sTBL, string sField, int iCodeLen, string sWHERE = "");

        /// <summary>
        /// Runs the SQL and returns the provider's count of changed rows. -1 means the connection
        /// could not be kept or the SQL failed; the error is shown in a message box.
        /// </summary>
        public int ExecuteNonQuery(string sSQL)
        {
            System.Data.Common.DbCommand cmd;
            int nRet;

            if (!KeepDbConn(false))
                return -1;

            cmd = m_Conn.CreateCommand();
            cmd.CommandText = sSQL;
            try
            {
                nRet = cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                System.Windows.Forms.MessageBox.Show(ex.Message + "\r\n" + sSQL, "ExecuteNonQuery Error");
                nRet = -1;
                ProjectData.ClearProjectError();
            }
            finally
            {
                cmd.Dispose();
            }

            return nRet;
        }

        /// <summary>
        /// True when the connection is open and answers DbPing. A closed connection is opened
        /// again.
        /// </summary>
        public bool KeepDbConn(bool bShowMsg)
        {
            if (m_Conn == null)
                return false;

            try
            {
                if (m_Conn.State == System.Data.ConnectionState.Closed)
                    m_Conn.Open();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                if (bShowMsg)
                    System.Windows.Forms.MessageBox.Show(ex.Message, "KeepDbConn Error");
                ProjectData.ClearProjectError();
                return false;
            }

            return DbPing();
        }

        /// <summary>
        /// The id of the last row inserted on this connection.
        /// </summary>
        public long GetInsertid()
        {
            using (System.Data.Common.DbCommand cmd = m_Conn.CreateCommand())
            {
                cmd.CommandText = GetInsertidSQL();
                return Conversions.ToLong(cmd.ExecuteScalar());
            }
        }
    }
}
