/*
 * xUnit tests that drive mjSQLite against a real database file, checking its return values, the
 * schema tables it builds and the captions of the error boxes it raises. xUnit makes a new
 * instance for each test, so the constructor and Dispose give each test its own folder and open
 * connection, then close it and remove the folder. Exec, Scalar and BoxCaption are the shared
 * helpers. Most tests create tables with Exec, then compare schema rows or a single queried value
 * with the expected text or numbers.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Xunit;
using mjDBLibBase;

namespace ixneNex.Tests
{
    /// <summary>
    /// Each test opens its own database file in a temporary folder, as a caller does. Message
    /// boxes are modal, so a test that expects one closes it from a timer and checks its caption.
    /// </summary>
    public class mjSQLiteTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format gives a 32-hex-digit folder name, so parallel tests never share a
        /// file.
        /// </summary>
        private readonly string m_sDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string m_sFile;
        private readonly mjSQLite m_DB = new mjSQLite();

        public mjSQLiteTests()
        {
            Directory.CreateDirectory(m_sDir);
            m_sFile = Path.Combine(m_sDir, "t.db");
            // If the open fails, the test fails here before its body runs.
            Assert.True(m_DB.DBOpen("Data Source=" + m_sFile));
        }

        public void Dispose()
        {
            // The connection is closed first so the file is no longer held when the folder is
            // deleted recursively.
            m_DB.DBClose();
            Directory.Delete(m_sDir, true);
        }

        // Runs the call and returns the caption of the message box it showed, or null for none.
        private static string BoxCaption(Action act)
        {
            string sCaption = null;
            // A WinForms timer ticks only while messages are pumped, so it fires inside the modal
            // loop that a shown box runs.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // With no open form the tick returns, and the timer polls again 50 ms later.
                if (Application.OpenForms.Count == 0) return;
                sCaption = Application.OpenForms[0].Text;
                Application.OpenForms[0].Close();
            };
            timer.Start();
            // The timer is disposed even when the call throws, so it cannot fire during a later
            // test.
            try { act(); }
            finally { timer.Dispose(); }
            return sCaption;
        }

        private void Exec(params string[] sSQLs)
        {
            // A DDL statement may return 0, so only -1 counts as failure; the statement text is
            // the assert message.
            foreach (string sSQL in sSQLs)
                Assert.True(m_DB.ExecuteNonQuery(sSQL) >= 0, sSQL);
        }

        private object Scalar(string sSQL)
        {
            DataTable dt = new DataTable();
            m_DB.CreateDataAdapter(sSQL).Fill(dt);
            // Throws when the query returns no rows.
            return dt.Rows[0][0];
        }

        [Fact]
        public void DBOpen_EnforcesForeignKeys_AndReportsAMissingFolder()
        {
            // The engine may enforce foreign keys by default: DBOpen must turn them on even when
            // the connection string turns them off.
            Assert.True(m_DB.DBOpen("Data Source=" + m_sFile + ";Foreign Keys=False"));
            // There is no row 7 in p, so the insert below breaks the reference.
            Exec("CREATE TABLE p (id INTEGER PRIMARY KEY)", "CREATE TABLE c (pid INTEGER REFERENCES p(id))");
            int nRet = 0;
            Assert.Equal("ExecuteNonQuery Error", BoxCaption(() => nRet = m_DB.ExecuteNonQuery("INSERT INTO c VALUES (7)")));
            Assert.Equal(-1, nRet);

            var db = new mjSQLite();
            bool bOpen = true;
            // The folder "no" does not exist, so the file cannot be created.
            Assert.Equal("DBConnect Error", BoxCaption(() => bOpen = db.DBOpen("Data Source=" + Path.Combine(m_sDir, "no", "t.db"))));
            Assert.False(bOpen);
        }

        [Fact]
        public void ExecuteNonQuery_CountsChangedRows_AndBadSqlGivesMinusOne()
        {
            Exec("CREATE TABLE t (a INTEGER)", "INSERT INTO t VALUES (1), (2), (3)");
            // Of 1, 2 and 3, only 2 and 3 match a > 1, giving 2.
            Assert.Equal(2, m_DB.ExecuteNonQuery("UPDATE t SET a = 0 WHERE a > 1"));

            int nRet = 0;
            Assert.Equal("ExecuteNonQuery Error", BoxCaption(() => nRet = m_DB.ExecuteNonQuery("SELEC nothing")));
            Assert.Equal(-1, nRet);
        }

        [Fact]
        public void AddColumn_DefaultsAndBackfills()
        {
            Exec("CREATE TABLE t (a INTEGER)", "INSERT INTO t VALUES (1)");

            // The default is passed as SQL text, so the string literal keeps its quotes.
            Assert.True(m_DB.AddColumn("t", "s", mjDBBase.enmFieldType.eString, 10, "'x'"));
            Assert.True(m_DB.AddColumn("t", "e", mjDBBase.enmFieldType.eString, 0, null, "DEF_UPDATE"));
            Assert.True(m_DB.AddColumn("t", "n", mjDBBase.enmFieldType.eInteger, 0, null, "UPDATE t SET n = 5"));
            Assert.True(m_DB.AddColumn("t", "k", mjDBBase.enmFieldType.eDouble, 0, 1.5));
            // quote(e) yields '' rather than NULL, showing that DEF_UPDATE filled e with an empty
            // string.
            Assert.Equal("x|''|5|1.5", Scalar("SELECT s || '|' || quote(e) || '|' || n || '|' || k FROM t"));
            DataTable dtF = m_DB.GetSchema_Fields("t");
            // Row 1 is column s, the first column added after a.
            DataRow drS = dtF.Rows[1];
            Assert.Equal("'x'|False|10", drS["F_DEF"] + "|" + drS["F_NULL"] + "|" + drS["F_SIZE"]);
            // Row 2 is e, added with size 0, which is reported as 255.
            Assert.Equal("255", dtF.Rows[2]["F_SIZE"]);

            bool bRet = true;
            // Column a already exists, so the add fails.
            Assert.Equal("ExecuteNonQuery Error", BoxCaption(() => bRet = m_DB.AddColumn("t", "a", mjDBBase.enmFieldType.eInteger, 0, null, "UPDATE t SET n = 6")));
            Assert.False(bRet);
            // n is still 5, so the backfill update does not run after the failed add.
            Assert.Equal(5L, Scalar("SELECT n FROM t"));

            bRet = true;
            // 99 is outside enmFieldType, so AddColumn reports an error and returns false.
            Assert.NotNull(BoxCaption(() => bRet = m_DB.AddColumn("t", "z", (mjDBBase.enmFieldType)99)));
            Assert.False(bRet);
        }

        [Fact]
        public void GetSchema_Tables_ListsTablesByName_WithoutViews()
        {
            Exec("CREATE TABLE b (x INTEGER)", "CREATE TABLE a (x INTEGER)", "CREATE VIEW v AS SELECT x FROM a");
            DataTable dt = m_DB.GetSchema_Tables();
            // Two rows, so view v is left out.
            Assert.Equal(2, dt.Rows.Count);
            // b was created first but a comes first, so rows are sorted by name; TABLE_NUM is text
            // here.
            Assert.Equal(new object[] { "1", "a", "" }, dt.Rows[0].ItemArray);
            Assert.Equal(new object[] { "2", "b", "" }, dt.Rows[1].ItemArray);
        }

        [Fact]
        public void GetSchema_Fields_MarksKeysSizesAndDefaults()
        {
            Exec("CREATE TABLE p (id INTEGER PRIMARY KEY AUTOINCREMENT)",
                 "CREATE TABLE c (id INTEGER PRIMARY KEY, pid INTEGER REFERENCES p(id), name VARCHAR(20), made DATETIME DEFAULT (datetime('now', 'localtime')))",
                 "CREATE INDEX ix_c_name ON c(name)");

            DataRow drP = m_DB.GetSchema_Fields("p").Rows[0];
            Assert.Equal("P", drP["F_KEY"]);
            Assert.Equal("integer(Auto)", drP["F_TYPE"]);

            DataTable dt = m_DB.GetSchema_Fields("c");
            // F_ORD holds integers, unlike the text TABLE_NUM.
            Assert.Equal(new object[] { 1, 2, 3, 4 }, new[] { dt.Rows[0]["F_ORD"], dt.Rows[1]["F_ORD"], dt.Rows[2]["F_ORD"], dt.Rows[3]["F_ORD"] });
            Assert.Equal("F", dt.Rows[1]["F_KEY"]);
            Assert.Equal("[p.id]", dt.Rows[1]["F_DESC"]);
            Assert.Equal("I", dt.Rows[2]["F_KEY"]);
            Assert.Equal("20", dt.Rows[2]["F_SIZE"]);
            Assert.Equal("(x)", dt.Rows[2]["F_DEF"]);
            // The default datetime('now', 'localtime') is reported as "now".
            Assert.Equal("now", dt.Rows[3]["F_DEF"]);
        }

        [Fact]
        public void GetSchema_Indexes_GivesTheIndexColumns()
        {
            Exec("CREATE TABLE t (a INTEGER, b INTEGER, c INTEGER)", "CREATE INDEX ix_t ON t(c, a)");
            DataTable dt = m_DB.GetSchema_Indexes("t");
            Assert.Equal(2, dt.Rows.Count);
            // Rows follow the index order (c, a), not the table order (a, c).
            Assert.Equal("c", dt.Rows[0]["COLUMN_NAME"]);
            Assert.Equal("a", dt.Rows[1]["COLUMN_NAME"]);
        }

        [Fact]
        public void GetNextCodeNum_SkipsAlphanumericCodes_AndStopsAtTheLimit()
        {
            Exec("CREATE TABLE t (code TEXT, kind INTEGER)");
            // With no rows, the first code is 1, padded to four digits.
            Assert.Equal("0001", m_DB.GetNextCodeNum("t", "code", 4));

            Exec("INSERT INTO t VALUES ('0041', 1), ('0007', 2), ('A999', 1), ('00099', 1)");
            // 'A999' is not numeric, and '00099' would give 0100 if it counted, so only 0041 and
            // 0007 count and the result is 0042.
            Assert.Equal("0042", m_DB.GetNextCodeNum("t", "code", 4));
            // The WHERE text restricts the search to '0007'.
            Assert.Equal("0008", m_DB.GetNextCodeNum("t", "code", 4, "kind = 2"));

            Exec("INSERT INTO t VALUES ('99', 1)");
            string S = null;
            // The next code after 99 is 100, which does not fit in two digits, so a box is shown
            // and the result is empty.
            Assert.NotNull(BoxCaption(() => S = m_DB.GetNextCodeNum("t", "code", 2)));
            Assert.Equal("", S);

            Assert.Equal("GetNextCodeNum Error", BoxCaption(() => m_DB.GetNextCodeNum("nothere", "code", 4)));
        }

        [Fact]
        public void CnvSQLData_DoublesQuotes_CutsAtNul()
        {
            // Single quotes are doubled for use inside SQL string literals.
            Assert.Equal("it''s", m_DB.CnvSQLData("it's"));
            // The text is cut at the first NUL character.
            Assert.Equal("ab", m_DB.CnvSQLData("ab\0cd"));
            Assert.Equal("", m_DB.CnvSQLData(""));
        }

        [Fact]
        public void GetSQL_Limit_And_ParameterizedDataAdapter()
        {
            Exec("CREATE TABLE t (a INTEGER)", "INSERT INTO t VALUES (1), (2), (3), (4)");
            var da = m_DB.CreateDataAdapter(m_DB.GetSQL_Limit("SELECT a FROM t WHERE a > @a ORDER BY a", 2));
            da.SelectCommand.Parameters.Add(m_DB.CreateDbParameter("@a", 1));
            DataTable dt = new DataTable();
            da.Fill(dt);
            // Of 2, 3 and 4 (the rows where a > 1), the limit keeps 2 and 3; SQLite integers come
            // back as long.
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(2L, dt.Rows[0]["a"]);
            Assert.Equal(3L, dt.Rows[1]["a"]);
        }

        [Fact]
        public void GetInsertid_Vaccum_AndKeepDbConn()
        {
            Exec("CREATE TABLE t (id INTEGER PRIMARY KEY, s TEXT)", "INSERT INTO t (s) VALUES ('a'), ('b')");
            // Both rows come from one statement, and the id of the last one is 2.
            Assert.Equal(2L, m_DB.GetInsertid());

            // Joining t's two rows three times gives 8 rows of 4000 hex characters; deleting them
            // leaves free pages.
            Exec("INSERT INTO t (s) SELECT hex(randomblob(2000)) FROM t, t t2, t t3", "DELETE FROM t");
            Assert.NotEqual(0L, Scalar("PRAGMA freelist_count"));
            m_DB.Vaccum();
            Assert.Equal(0L, Scalar("PRAGMA freelist_count"));

            m_DB.DBClose();
            // After DBClose the connection is closed, so queries throw.
            Assert.Throws<InvalidOperationException>(() => m_DB.GetSchema_Tables());
            // KeepDbConn opens the closed connection again, and t is still there.
            Assert.True(m_DB.KeepDbConn(false));
            Assert.Single(m_DB.GetSchema_Tables().Rows);
        }
    }
}
