/*
 * Tests Utils against SQLite files that each test creates in a fresh temporary folder. The
 * constructor points Utils' static paths at that folder and clears ConvertType, the helpers write
 * MSSBO.INI and empty database files, and Dispose deletes the folder. Most tests connect the back
 * office through pConnectAndLoadConfigurations first, then run statements and queries through the
 * BO_ methods. pCheckTransactions is shared, so the same transaction checks run on a local back
 * office and on one reached through an ODBC DSN.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ConvertUtils.Tests
{
    using System;
    using System.Data;
    using System.IO;
    using Xunit;

    /// <summary>
    /// One test a job of ConvertUtils.Utils, with its error path, each in a folder of its own.
    /// Utils keeps its state in static fields, so the tests run one at a time.
    /// </summary>
    public class UtilsTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens. xUnit builds one instance per test,
        /// so each test gets its own folder.
        /// </summary>
        private readonly string strDir = Path.Combine(Path.GetTempPath(), "ConvertUtils-" + Guid.NewGuid().ToString("N"));

        public UtilsTests()
        {
            Directory.CreateDirectory(strDir);
            // These static fields outlive a test, so each test resets them. IniPath and
            // ParameterExtra1 both point at the folder where the tests put every file Utils must
            // open or write.
            Utils.IniPath = strDir;
            Utils.ParameterExtra1 = strDir;
            // A ConvertType of "1" makes connecting also open the driver database; clearing it
            // means only the first test needs Driver.sdf.
            Utils.ConvertType = "";
        }

        public void Dispose()
        {
            // The recursive delete removes the databases and the error log that the test wrote.
            Directory.Delete(strDir, true);
        }

        private void pWriteIni(string sConfig)
        {
            // The lines of sConfig follow FilesPath, so they fall inside the same [Config]
            // section.
            File.WriteAllText(Path.Combine(strDir, "MSSBO.INI"), "[Config]\nFilesPath=" + strDir + "\n" + sConfig + "\n");
        }

        // An empty file is an empty SQLite database.
        private void pEmptyFile(string sName)
        {
            string sPath = Path.Combine(strDir, sName);
            // Needed for names with a folder, such as Empty_Files plus MSS_DataBase.sdf.
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            File.WriteAllText(sPath, "");
        }

        private void pConnectLocal()
        {
            // A local back office needs no ODBC keys.
            pWriteIni("DB_Type=1");
            // Opening never creates a missing file, so the back office database must already
            // exist.
            pEmptyFile("MSS_DataBase.sdf");
            string sMsg;
            Assert.True(Utils.pConnectAndLoadConfigurations(Utils.BO_Database, Utils.Drv_Database, out sMsg), sMsg);
        }

        private long iCount(string sSQL)
        {
            string sMsg;
            DataTable table = Utils.BO_RunQryWithResult(Utils.BO_Database, sSQL, out sMsg);
            Assert.True(table != null, sMsg);
            // The count is the first column of the first row. Convert.ToInt64 accepts whatever
            // numeric type the provider returns for COUNT(*).
            return Convert.ToInt64(table.Rows[0][0]);
        }

        [Fact]
        public void LoadConfigurationsReadsIniConnectsAndOpensDriver()
        {
            string sMsg;
            pWriteIni("ODBC_Name=dsn\nODBC_DB_Name=db\nODBC_User=user\nODBC_Pass=072105");
            // MSS_DataBase.sdf is not written yet, so the back office connection fails before
            // anything else is checked.
            Assert.False(Utils.pConnectAndLoadConfigurations(Utils.BO_Database, Utils.Drv_Database, out sMsg));
            Assert.Equal("Ligação ao backoffice - Base de dados não existe", sMsg);

            pEmptyFile("MSS_DataBase.sdf");
            Utils.ConvertType = "1";
            // With ConvertType "1" the connection also needs Driver.sdf, so it fails now on the
            // driver.
            Assert.False(Utils.pConnectAndLoadConfigurations(Utils.BO_Database, Utils.Drv_Database, out sMsg));
            Assert.Equal("Erro a ligar à base de dados do driver", sMsg);

            pEmptyFile("Driver.sdf");
            Assert.True(Utils.pConnectAndLoadConfigurations(Utils.BO_Database, Utils.Drv_Database, out sMsg), sMsg);
            // The INI has no DB_Type, yet BackType is expected to be "1". The ODBC keys are copied
            // as they stand, and BackPass holds the decoded ODBC_Pass, the same pair the
            // SimplePassEncode test checks.
            Assert.Equal(new[] { "1", strDir, "dsn", "db", "user", "Hi" }, new[] { Utils.BackType, Utils.DatabasePath, Utils.BackServer, Utils.BackDatabase, Utils.BackUser, Utils.BackPass });
            Assert.True(Utils.BO_RunQryNoResult("CREATE TABLE t (x)", Utils.BO_Database, out sMsg), sMsg);
            // Creating a table proves the driver database was opened read-write.
            Assert.True(Utils.Drv_Database.ExecuteNonQuery("CREATE TABLE d (x)"), Utils.Drv_Database.GetErrorMsg());
        }

        [Fact]
        public void StatementTakesEffectAndBadSqlFails()
        {
            string sMsg;
            pConnectLocal();
            Assert.True(Utils.BO_RunQryNoResult("CREATE TABLE t (x)", Utils.BO_Database, out sMsg), sMsg);
            Assert.True(Utils.BO_RunQryNoResult("INSERT INTO t VALUES (1)", Utils.BO_Database, out sMsg), sMsg);
            Assert.Equal(1, iCount("SELECT COUNT(*) FROM t"));
            // A failing statement returns false, and the provider's message names the missing
            // table.
            Assert.False(Utils.BO_RunQryNoResult("INSERT INTO missing VALUES (1)", Utils.BO_Database, out sMsg));
            Assert.Contains("missing", sMsg);
        }

        [Fact]
        public void QueryReturnsRowsOrNullWithMessage()
        {
            string sMsg;
            pConnectLocal();
            Utils.BO_RunQryNoResult("CREATE TABLE t (x, y)", Utils.BO_Database, out sMsg);
            Utils.BO_RunQryNoResult("INSERT INTO t VALUES (1, 'a'), (2, 'b')", Utils.BO_Database, out sMsg);
            DataTable table = Utils.BO_RunQryWithResult(Utils.BO_Database, "SELECT y FROM t ORDER BY x", out sMsg);
            Assert.Equal(new object[] { "a", "b" }, new[] { table.Rows[0][0], table.Rows[1][0] });
            // A failed query gives null, not an empty table.
            Assert.Null(Utils.BO_RunQryWithResult(Utils.BO_Database, "SELECT * FROM missing", out sMsg));
            Assert.Contains("missing", sMsg);
        }

        // Commit with no transaction begun fails; then commit keeps what ran since begin and
        // rollback drops it.
        private void pCheckTransactions()
        {
            string sMsg;
            // SQLite rejects COMMIT when no transaction is open, so this fails with a message that
            // is not empty.
            Assert.False(Utils.BO_Commit(Utils.BO_Database, out sMsg));
            Assert.NotEqual("", sMsg);
            // The table is created outside any transaction so that it survives the rollback below.
            // A count of 1 then shows that the commit kept row 1 and the rollback dropped row 2.
            Assert.True(Utils.BO_RunQryNoResult("CREATE TABLE t (x)", Utils.BO_Database, out sMsg), sMsg);
            Assert.True(Utils.BO_BeginTransaction(Utils.BO_Database, out sMsg), sMsg);
            Assert.True(Utils.BO_RunQryNoResult("INSERT INTO t VALUES (1)", Utils.BO_Database, out sMsg), sMsg);
            Assert.True(Utils.BO_Commit(Utils.BO_Database, out sMsg), sMsg);
            Assert.True(Utils.BO_BeginTransaction(Utils.BO_Database, out sMsg), sMsg);
            Assert.True(Utils.BO_RunQryNoResult("INSERT INTO t VALUES (2)", Utils.BO_Database, out sMsg), sMsg);
            Assert.True(Utils.BO_Rollback(Utils.BO_Database, out sMsg), sMsg);
            Assert.Equal(1, iCount("SELECT COUNT(*) FROM t"));
        }

        [Fact]
        public void LocalCommitKeepsRollbackDropsAndCommitWithoutBeginFails()
        {
            pConnectLocal();
            pCheckTransactions();
        }

        [Fact]
        public void OdbcBackOfficeRunsThroughDsn()
        {
            string sMsg;
            string sOdbcIni = Path.Combine(strDir, "odbc.ini");
            File.WriteAllText(sOdbcIni, "[ConvertTest]\nDriver=SQLite3\nDatabase=" + Path.Combine(strDir, "server.db") + "\n");
            // The driver manager reads the ConvertTest DSN from the file that ODBCINI names. The
            // test relies on an ODBC driver registered as SQLite3.
            Environment.SetEnvironmentVariable("ODBCINI", sOdbcIni);
            pWriteIni("DB_Type=2\nODBC_Name=ConvertTest\nODBC_User=user\nODBC_Pass=072105");
            pEmptyFile("MSS_DataBase.sdf");
            Assert.True(Utils.pConnectAndLoadConfigurations(Utils.BO_Database, Utils.Drv_Database, out sMsg), sMsg);
            Assert.True(Utils.BO_Connected);
            pCheckTransactions();
            Assert.Null(Utils.BO_RunQryWithResult(Utils.BO_Database, "SELECT * FROM missing", out sMsg));
            Assert.True(Utils.BO_Disconnect(out sMsg), sMsg);
            Assert.False(Utils.BO_Connected);
            // server.db exists afterwards, which shows that the statements reached the DSN's
            // database.
            Assert.True(File.Exists(Path.Combine(strDir, "server.db")));
        }

        [Fact]
        public void DisconnectOfLocalBackOfficeSucceeds()
        {
            string sMsg;
            pConnectLocal();
            Assert.True(Utils.BO_Disconnect(out sMsg));
            // A local disconnect leaves an empty message.
            Assert.Equal("", sMsg);
            Assert.False(Utils.BO_Connected);
        }

        [Fact]
        public void BaseBOConnectOpensTemplateOrFails()
        {
            string sMsg;
            // Without the Empty_Files template, the connection fails with this message.
            Assert.False(Utils.BaseBO_Connect(out sMsg));
            Assert.Equal("Base de dados não existe", sMsg);
            pEmptyFile(Path.Combine("Empty_Files", "MSS_DataBase.sdf"));
            Assert.True(Utils.BaseBO_Connect(out sMsg), sMsg);
        }

        [Fact]
        public void DriverLogsOfVendorAndStamp()
        {
            // Driver.sdf does not exist yet, so this fails.
            Assert.False(Utils.Drv_Connect(Utils.Drv_Database));
            pEmptyFile("Driver.sdf");
            Assert.True(Utils.Drv_Connect(Utils.Drv_Database));
            // Two statements run in one call, split by ';'. One row matches both the vendor and
            // the stamp, while the others differ in only one of them. This shows that the quote in
            // O'Neil is escaped rather than ending the literal at 'O'.
            Assert.True(Utils.Drv_Database.ExecuteNonQuery("CREATE TABLE Logs (LOGVendIdx INTEGER, LOGStamp TEXT, LOGText TEXT);"
                + "INSERT INTO Logs VALUES (3, 'O''Neil', 'kept'), (4, 'O''Neil', 'other vendor'), (3, 'O', 'other stamp')"), Utils.Drv_Database.GetErrorMsg());
            Assert.True(Utils.Drv_GetLogs(3, "O'Neil", Utils.Drv_Database));
            Assert.Single(Utils.tLogs.Rows);
            Assert.Equal("kept", Utils.tLogs.Rows[0]["LOGText"]);
        }

        [Fact]
        public void DefinitionsOpenBesideAssemblyOrFail()
        {
            // Definitions.sdf is looked for beside the assembly, not in the test folder. The
            // finally block removes it so that later runs start without it.
            string sDefPath = Path.Combine(Path.GetDirectoryName(typeof(Utils).Assembly.Location), "Definitions.sdf");
            Assert.False(Utils.Def_Connect());
            File.WriteAllText(sDefPath, "");
            try
            {
                Assert.True(Utils.Def_Connect());
            }
            finally
            {
                File.Delete(sDefPath);
            }
        }

        [Fact]
        public void LogErrorAppendsOneLineEachCall()
        {
            Utils.pWriteLogError("first");
            Utils.pWriteLogError("second");
            // Each call appends one line to ConvertError.txt in the test folder, in call order.
            Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(Path.Combine(strDir, "ConvertError.txt")));
        }

        [Fact]
        public void SimplePassEncodeReadsThreeDigitCodes()
        {
            Assert.Equal("Hi", Utils.fnSimplePassEncode("072105"));
            // Empty input gives empty output.
            Assert.Equal("", Utils.fnSimplePassEncode(""));
        }
    }
}
