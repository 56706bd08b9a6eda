/*
 * Adapts the shared database base class to SQLite: it opens and closes the SQLite connection,
 * builds SQLite-specific SQL text, and reads table, column, foreign-key and index metadata through
 * the provider's GetSchema collections. DBOpen must succeed before any other member is used,
 * because every query, schema call, parameter and adapter works on the single connection held in
 * m_Conn. Schema methods turn provider metadata into fixed-layout DataTables. GetSchema_Fields
 * hands its raw column rows to a private helper that adds key letters from the foreign-key and
 * index schemas. GetNextCodeNum produces the next zero-padded numeric code for a column.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace ixneNex
{
    /// <summary>
    /// Sealed SQLite implementation of the base class; several pooling and ping members are no-ops,
    /// since an SQLite connection has no server session.
    /// </summary>
    public sealed class mjSQLite : mjDBLibBase.mjDBBase
    {
        public mjSQLite() : base()
        {
        }

        public override bool DBOpen(string connectionString)
        {
            // The database kind is recorded before the connect attempt, so it is set even when the
            // open fails.
            m_eDbKind = mjDBLibBase.mjDBBase.enmDbTypes.eSQLite;

            if (!(m_Conn == null))
            {
                if (m_Conn.State != System.Data.ConnectionState.Closed) m_Conn.Close();
                m_Conn = null;
            }

            m_Conn = new System.Data.SQLite.SQLiteConnection(connectionString);
            try
            {
                m_Conn.Open();

                // 외래키 참조 기능 적용
                ExecuteNonQuery("PRAGMA foreign_keys = ON");

            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "DBConnect Error");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Closes only a connection that exists and is not already closed, so repeated calls are
        /// harmless; m_Conn stays assigned, so the object can be reused.
        /// </summary>
        public override void DBClose(bool bClearPool = true)
        {
            if (!(m_Conn == null))
            {
                if ((m_Conn.State != System.Data.ConnectionState.Closed)) m_Conn.Close();
            }
        }

        /// <summary>
        /// Appends the row limit to the end of the statement, e.g. ("SELECT * FROM T", 10) gives
        /// "SELECT * FROM T LIMIT 10", so sSQL must not already end in a LIMIT or anything that
        /// cannot precede it.
        /// </summary>
        public override string GetSQL_Limit(string sSQL, int nLimit)
        {
            return sSQL + " LIMIT " + nLimit.ToString();
        }

        public override System.Data.Common.DbParameter CreateDbParameter(string name, object value)
        {
            return new System.Data.SQLite.SQLiteParameter(name, value);
        }
        /// <summary>
        /// The adapter is bound to the current connection, so DBOpen must have run first or the
        /// cast has no open connection to use.
        /// </summary>
        public override System.Data.Common.DbDataAdapter CreateDataAdapter(string sSQL)
        {
            return new System.Data.SQLite.SQLiteDataAdapter(sSQL, (System.Data.SQLite.SQLiteConnection)m_Conn);
        }

        /// <summary>
        /// Builds and runs one ALTER TABLE ... ADD COLUMN statement, then optionally fills the new
        /// column. SQL_Update is "" for no fill, "DEF_UPDATE" to write the type's default into NULL
        /// cells, or any other text to run that text as the fill statement. Returns false only for
        /// an unknown type or when ExecuteNonQuery reports a negative count.
        /// </summary>
        public override bool AddColumn(string TBLname, string FieldName, mjDBLibBase.mjDBBase.enmFieldType DType, long nSize = 0L, object defVal = null, string SQL_Update = "")
        {
            string sSQL;
            string sFldType;
            string sDefVal;

            switch (DType)
            {
                case mjDBLibBase.mjDBBase.enmFieldType.eInteger:
                    sFldType = "INTEGER";
                    if (defVal is null)
                    {
                        sDefVal = "NULL";
                    }
                    else
                    {
                        sDefVal = Conversions.ToString(defVal);
                    }

                    break;

                case mjDBLibBase.mjDBBase.enmFieldType.eDouble:
                    sFldType = "REAL";
                    if (defVal is null)
                    {
                        sDefVal = "NULL";
                    }
                    else
                    {
                        sDefVal = Conversions.ToString(defVal);
                    }

                    break;

                case mjDBLibBase.mjDBBase.enmFieldType.eString:
                    // A zero size means 255, e.g. eString with nSize 0 becomes VARCHAR(255).
                    if (nSize == 0L)
                        nSize = 255L;
                    sFldType = "VARCHAR(" + nSize + ")";
                    // The string type always uses an empty quoted literal for the DEF_UPDATE fill,
                    // whatever defVal holds.
                    sDefVal = "''";
                    break;

                case mjDBLibBase.mjDBBase.enmFieldType.eBlob:
                    sFldType = "BLOB";
                    sDefVal = "NULL";
                    break;

                default:
                    System.Windows.Forms.MessageBox.Show("정의되지 않은 필드타입입니다.");
                    return false;
            }

            sSQL = "";
            sSQL = sSQL + "ALTER TABLE `" + TBLname + "` ";
            sSQL = sSQL + (" ADD COLUMN `" + FieldName + "`");
            sSQL = sSQL + (" " + sFldType);

            // NOT NULL DEFAULT is added only when defVal is given and its text is not "NULL", e.g.
            // eInteger with defVal 0 gives "ALTER TABLE `T` ADD COLUMN `F` INTEGER NOT NULL
            // DEFAULT 0". With defVal null the column stays nullable with no default.
            if (!(defVal is null))
            {
                if (Operators.CompareString(Conversions.ToString(defVal), "NULL", false) != 0)
                {
                    sSQL += " NOT NULL";
                    sSQL = Conversions.ToString(Operators.ConcatenateObject(sSQL + " DEFAULT ", defVal));
                }
            }

            if (ExecuteNonQuery(sSQL) < 0)
            {
                return false;
            }
            else
            {
                // The fill step runs only after the ALTER succeeded, and its own result is not
                // checked, so a failed fill still returns true.
                if (Operators.CompareString(SQL_Update, "", false) != 0)
                {
                    if (Operators.CompareString(SQL_Update, "DEF_UPDATE", false) == 0)
                    {
                        // Integer and real columns with no defVal, and every blob column, carry
                        // "NULL" here, so DEF_UPDATE issues no update for them.
                        if (Operators.CompareString(sDefVal, "NULL", false) != 0)
                        {
                            sSQL = "UPDATE `" + TBLname + "` SET `" + FieldName + "` = " + sDefVal + " WHERE `" + FieldName + "` IS NULL";
                            ExecuteNonQuery(sSQL);
                        }
                    }
                    else
                    {
                        sSQL = SQL_Update;
                        ExecuteNonQuery(sSQL);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Lists only base tables (restriction index 3 is "table"), sorted by name, as rows of
        /// running number, name and an empty description, e.g. tables B and A give rows
        /// ("1","A","") and ("2","B","").
        /// </summary>
        public override System.Data.DataTable GetSchema_Tables()
        {
            string[] sColRest = new string[4];
            var df = new System.Data.DataTable();

            df.Columns.Add("TABLE_NUM", typeof(string));
            df.Columns.Add("TABLE_NAME", typeof(string));
            df.Columns.Add("TABLE_DESC", typeof(string));

            // The first two restrictions are empty and the third is null, so only the table type
            // filters the result.
            sColRest[0] = "";
            sColRest[1] = "";
            sColRest[2] = null;
            sColRest[3] = "table";
            System.Data.DataView schemaView = m_Conn.GetSchema(System.Data.SQLite.SQLiteMetaDataCollectionNames.Tables, sColRest).DefaultView;
            schemaView.Sort = "TABLE_NAME";
            string[] sRow = new string[3];
            int nNum = 0;
            foreach (System.Data.DataRow dr in schemaView.ToTable().Rows)
            {
                nNum = checked(nNum + 1);
                // The row buffer is reused for every table and cleared first so no value carries
                // over from the previous table.
                Array.Clear(sRow, 0, sRow.Length);
                sRow[0] = nNum.ToString();
                sRow[1] = Conversions.ToString(dr["TABLE_NAME"]);
                // SQLite keeps no description for a table.
                sRow[2] = "";
                df.Rows.Add(sRow);
            }

            return df;
        }

        /// <summary>
        /// Returns one row per column in the layout F_ORD, F_KEY, F_NAME, F_TYPE, F_SIZE, F_DEF,
        /// F_NULL, F_DESC, filled by the helper below from the Columns schema restricted to
        /// sTableName.
        /// </summary>
        public override System.Data.DataTable GetSchema_Fields(string sTableName)
        {
            string[] sColRest = new string[4];

            System.Data.DataTable df = new System.Data.DataTable();
            df.Columns.Add("F_ORD", typeof(int));
            df.Columns.Add("F_KEY", typeof(string));
            df.Columns.Add("F_NAME", typeof(string));
            df.Columns.Add("F_TYPE", typeof(string));
            df.Columns.Add("F_SIZE", typeof(string));
            df.Columns.Add("F_DEF", typeof(string));
            df.Columns.Add("F_NULL", typeof(string));
            df.Columns.Add("F_DESC", typeof(string));

            sColRest[0] = "";
            sColRest[1] = "";
            sColRest[2] = sTableName;
            System.Data.DataTable schemaTable = m_Conn.GetSchema(System.Data.SQLite.SQLiteMetaDataCollectionNames.Columns, sColRest);
            GetSchema_Fields_Sub_SQLite(sTableName, schemaTable, df);
            return df;
        }

        /// <summary>
        /// Fills tblOut in three passes: first one row per column from the Columns schema, then
        /// foreign-key marks, then index marks. The later passes find rows by F_NAME, so they
        /// depend on the first pass having added every column.
        /// </summary>
        private void GetSchema_Fields_Sub_SQLite(string sTableName, System.Data.DataTable tblTmp, System.Data.DataTable tblOut)
        {
            string sKey;
            string sSize;
            string sDefVal;
            string sFldType;
            string[] sTmp = new string[8];

            foreach (System.Data.DataRow dr in tblTmp.Rows)
            {
                sKey = "";
                // A primary key gives "P"; "U" is set only when the column is unique but not
                // primary, so a key column never carries both letters.
                if (Operators.ConditionalCompareObjectEqual(dr["PRIMARY_KEY"], true, false))
                {
                    sKey += "P";
                }
                else
                {
                    if (Operators.ConditionalCompareObjectEqual(dr["UNIQUE"], true, false))
                    {
                        sKey += "U";
                    }
                }

                // A size is reported only for non-numeric columns: when NUMERIC_PRECISION is
                // DBNull the character length is used, otherwise the size is left empty.
                if (Information.IsDBNull(RuntimeHelpers.GetObjectValue(dr["NUMERIC_PRECISION"])))
                {
                    sSize = Conversions.ToString(dr["CHARACTER_MAXIMUM_LENGTH"]);
                }
                else
                {
                    sSize = "";
                }

                if (Operators.ConditionalCompareObjectEqual(dr["COLUMN_HASDEFAULT"], true, false))
                {
                    sDefVal = Conversions.ToString(dr["COLUMN_DEFAULT"]);
                    // This localtime expression is shown as "now"; a column with no default shows
                    // "(x)".
                    if (Operators.CompareString(sDefVal, "datetime('now', 'localtime')", false) == 0)
                    {
                        sDefVal = "now";
                    }
                }
                else
                {
                    sDefVal = "(x)";
                }

                sFldType = Conversions.ToString(dr["DATA_TYPE"]);
                if (Operators.ConditionalCompareObjectEqual(dr["AUTOINCREMENT"], true, false))
                {
                    sFldType += "(Auto)";
                }

                Array.Clear(sTmp, 0, sTmp.Length);
                // The provider's ORDINAL_POSITION is shifted by one before display, e.g. ordinal 0
                // appears as "1".
                sTmp[0] = Conversions.ToString(Operators.AddObject(dr["ORDINAL_POSITION"], 1));
                sTmp[1] = sKey;
                sTmp[2] = Conversions.ToString(dr["COLUMN_NAME"]);
                sTmp[3] = sFldType;
                sTmp[4] = sSize;
                sTmp[5] = sDefVal;
                sTmp[6] = Conversions.ToString(dr["IS_NULLABLE"]);
                tblOut.Rows.Add(sTmp);
            }

            string[] sColRest = new string[3];
            sColRest[0] = "";
            sColRest[1] = "";
            sColRest[2] = sTableName;
            // Each foreign key appends "F" to the key letters of the first column with the
            // matching name and adds "[table.column]" of its target to F_DESC, so a primary key
            // that is also a foreign key reads "PF".
            System.Data.DataTable tblRef = m_Conn.GetSchema(System.Data.SQLite.SQLiteMetaDataCollectionNames.ForeignKeys, sColRest);
            foreach (System.Data.DataRow dr in tblRef.Rows)
            {
                string sFld = Conversions.ToString(dr["FKEY_FROM_COLUMN"]);
                var loopTo = tblOut.Rows.Count - 1;
                for (int i = 0; i <= loopTo; i++)
                {
                    if (Operators.ConditionalCompareObjectEqual(tblOut.Rows[i]["F_NAME"], sFld, false))
                    {
                        var withBlock = tblOut.Rows[i];
                        withBlock["F_Key"] = Operators.ConcatenateObject(withBlock["F_Key"], "F");
                        withBlock["F_DESC"] = Operators.ConcatenateObject(withBlock["F_DESC"], Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject("[", dr["FKEY_TO_TABLE"]), "."), dr["FKEY_TO_COLUMN"]), "]"));
                        break;
                    }
                }
            }

            // Index columns are marked "I" only when the column has no other key letter yet, so P,
            // U and F marks take precedence over I.
            System.Data.DataTable tblIndex = GetSchema_Indexes(sTableName);
            foreach (System.Data.DataRow dr in tblIndex.Rows)
            {
                string sFld = Conversions.ToString(dr["COLUMN_NAME"]);
                var loopTo1 = tblOut.Rows.Count - 1;
                for (int i = 0; i <= loopTo1; i++)
                {
                    if (Operators.ConditionalCompareObjectEqual(tblOut.Rows[i]["F_NAME"], sFld, false))
                    {
                        if (!Operators.ConditionalCompareObjectEqual(tblOut.Rows[i]["F_Key"], "", false))
                            break;
                        tblOut.Rows[i]["F_Key"] = "I";
                        break;
                    }
                }
            }
        }

        public override System.Data.DataTable GetSchema_Indexes(string sTableName)
        {
            string[] sColRest = new string[4];

            sColRest[0] = "";
            sColRest[1] = "";
            sColRest[2] = sTableName;
            return m_Conn.GetSchema(System.Data.SQLite.SQLiteMetaDataCollectionNames.IndexColumns, sColRest);
        }

        /// <summary>
        /// Prepares text for a single-quoted SQL literal: everything from the first NUL character
        /// onward is dropped and each quote is doubled, e.g. "ab'c\0xyz" becomes "ab''c". Null or
        /// empty input returns an empty string.
        /// </summary>
        public override string CnvSQLData(string sData)
        {
            if (string.IsNullOrEmpty(sData))
            {
                return string.Empty;
            }

            if (Strings.InStr(sData, "\0", Microsoft.VisualBasic.CompareMethod.Binary) > 0)
            {
                sData = Strings.Left(sData, Strings.InStr(sData, "\0", Microsoft.VisualBasic.CompareMethod.Binary) - 1);
            }

            sData = Strings.Replace(sData, "'", "''", 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
            return sData;
        }

        /// <summary>
        /// last_insert_rowid() reads the rowid of the latest insert on the same connection, so the
        /// query must run on m_Conn right after that insert.
        /// </summary>
        protected override string GetInsertidSQL()
        {
            return "SELECT last_insert_rowid()";
        }

        /// <summary>
        /// VACUUM rebuilds the whole database file, so it can take a long time on a large database.
        /// </summary>
        public void Vaccum()
        {
            ExecuteNonQuery("VACUUM");
        }

        /// <summary>
        /// Reports the connection as alive without querying the database.
        /// </summary>
        public override bool DbPing()
        {
            return true;
        }

        public override int GetConnectionID()
        {
            return 0;
        }

        public override void DbClearPool()
        {
        }

        /// <summary>
        /// Returns the next zero-padded numeric code for sField, looking only at values whose
        /// length equals iCodeLen and that contain no non-digit characters. With iCodeLen 4: no
        /// such value gives "0001", a maximum of "0041" gives "0042", and a maximum of 9999 shows a
        /// limit message and returns "". An empty string is also returned when KeepDbConn fails.
        /// </summary>
        public override string GetNextCodeNum(string sTBL, string sField, int iCodeLen, string sWHERE = "")
        {
            string S = null;
            System.Data.Common.DbCommand cmd;
            object objWork = null;

            cmd = m_Conn.CreateCommand();
            string strWork;
            strWork = "SELECT MAX(" + sField + ") FROM " + sTBL;
            strWork = strWork + " WHERE LENGTH(" + sField + ")=" + iCodeLen.ToString();
            // The GLOB matches any value containing a non-digit, so comparing it to 0 keeps only
            // all-digit values and keeps MAX numeric in practice.
            strWork = strWork + " AND (" + sField + " GLOB '*[^0123456789]*') = 0";

            // sWHERE is appended verbatim as an extra AND condition, so it must be a complete SQL
            // condition.
            if (Operators.CompareString(sWHERE, "", false) != 0)
                strWork = strWork + " AND " + sWHERE;
            cmd.CommandText = strWork;

            if (!KeepDbConn(false))
            {
                S = "";
                cmd.Dispose();
            }
            else
            {
                try
                {
                    objWork = cmd.ExecuteScalar();
                    if (objWork == null || Information.IsDBNull(RuntimeHelpers.GetObjectValue(objWork)))
                    {
                        S = Strings.StrDup(iCodeLen - 1, "0") + "1";
                    }
                    else if (Conversions.ToLong(objWork) < (Math.Pow(10d, iCodeLen) - 1d))
                    {
                        S = Strings.Format(Conversions.ToLong(objWork) + 1L, Strings.StrDup(iCodeLen, "0"));
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("코드가 한계를 초과하였습니다. (" + sTBL + "." + sField + ")");
                        S = "";
                    }
                }
                catch (Exception ex)
                {
                    // Errors are also recorded in the Visual Basic Err state and cleared again
                    // before leaving the handler.
                    ProjectData.SetProjectError(ex);
                    if (!ex.Message.StartsWith("Fatal error encountered"))
                    {
                        System.Windows.Forms.MessageBox.Show(ex.Message + "\r\n" + strWork, "GetNextCodeNum Error");
                    }

                    // For the tunnel kind with a fatal error, the loop retries KeepDbConn every
                    // second until it succeeds, and S stays null. Otherwise the code is still
                    // computed from objWork plus one.
                    if (DataBaseKind == mjDBLibBase.mjDBBase.enmDbTypes.eMySQLTunnel && ex.Message.StartsWith("Fatal error encountered"))
                    {
                        while (true)
                        {
                            if (KeepDbConn(false))
                                break;
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                    else
                    {
                        S = Strings.Format(Conversions.ToDouble(objWork) + 1d, Strings.StrDup(iCodeLen, "0"));
                    }

                    ProjectData.ClearProjectError();
                }
                finally
                {
                    cmd.Dispose();
                }
            }

            return S;
        }
    }
}
