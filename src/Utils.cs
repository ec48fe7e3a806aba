/*
 * Holds the shared static state of a conversion run and sends back-office database work to one of
 * three back ends, chosen by the string BackType. "", "0" or "1" selects a local SQLite file, "2"
 * selects an ODBC DSN, and any other value selects an OLE DB SQL Server connection.
 * pConnectAndLoadConfigurations is the entry point: it reads BackType, paths and credentials from
 * MSSBO.INI under IniPath, calls BO_Connect, and opens the driver database only for the driver
 * conversion. The query and transaction methods branch on BackType again, so it must stay
 * unchanged between connect and disconnect. Most connect, query and transaction methods catch
 * exceptions and report failure as false or null, with the message in an out string.
 */
namespace ConvertUtils
{
    using MSSDUtils;
    using SQLiteDrvUtils;
    using SQLiteUtils;
    using System;
    using System.Data;
    using System.Data.OleDb;
    using System.Data.Odbc;
    using System.IO;
    using System.Reflection;

    public class Utils
    {
        /// <summary>
        /// Every BO_ method compares this value to pick its branch, so it must be set before the
        /// first connect.
        /// </summary>
        public static string BackType;
        public static string BackServer;
        public static string BackDatabase;
        public static string BackUser;
        /// <summary>
        /// After pConnectAndLoadConfigurations this holds the output of fnSimplePassEncode, not the
        /// raw INI text, and that output is what goes into both server connection strings.
        /// </summary>
        public static string BackPass;
        public static string MSSVersion;
        /// <summary>
        /// Base folder for MSSBO.INI, ConvertError.txt and the Empty_Files template database.
        /// </summary>
        public static string IniPath;
        /// <summary>
        /// Folder that holds MSS_DataBase.sdf. It is read from the FilesPath key.
        /// </summary>
        public static string DatabasePath;
        public static string TerminalID;
        /// <summary>
        /// Kept as text and turned into a number with sysStringToInt before it is compared with
        /// enumConvertType.
        /// </summary>
        public static string ConvertType;
        public static int DatabaseVersion = 0;
        public static char sMSSSEPACL = '\a';

        /// <summary>
        /// Drv_Connect uses this as the folder that contains Driver.sdf.
        /// </summary>
        public static string ParameterExtra1;
        public static string ParameterExtra2;
        public static string ParameterExtra3;
        public static string ParameterExtra4;

        /// <summary>
        /// Drv_Connect takes a parameter with the same name, which hides this field inside that
        /// method.
        /// </summary>
        public static cSQLiteDrvDatabase Drv_Database = new cSQLiteDrvDatabase();
        public static DataRow drCurrentSalesman;
        public static DataRowView drCurrentVersion;
        public static DataView dvFieldsFromTable;
        public static DataTable tConfigs = new DataTable();
        public static DataTable tDriverConfigs = new DataTable();
        public static DataTable tFieldMaps = new DataTable();
        public static DataTable tTableDefs = new DataTable();
        public static DataTable tVendSync = new DataTable();
        public static DataTable tVendTables = new DataTable();
        public static DataTable tVendLogs = new DataTable();
        public static DataTable tVendDocs = new DataTable();
        public static DataTable tSalesman = new DataTable();
        public static DataTable tDocuments = new DataTable();
        /// <summary>
        /// Drv_GetLogs fills this table through a ref argument, so its contents are replaced on
        /// each successful call.
        /// </summary>
        public static DataTable tLogs = new DataTable();

        public static cSQLiteDatabase Def_Database = new cSQLiteDatabase();

        public static cSQLiteDrvDatabase BO_Database = new cSQLiteDrvDatabase();
        public static OdbcConnection BO_OdbcDatabase;
        /// <summary>
        /// BO_BeginTransaction sets this when BackType is "2". While it is non-null, each ODBC
        /// command built here is enlisted in it.
        /// </summary>
        private static OdbcTransaction BO_OdbcTransaction;

        public static OleDbConnection BO_OleDBDatabase;
        private static OleDbTransaction BO_OleDBTransaction;

        /// <summary>
        /// Opened by BaseBO_Connect from the Empty_Files template, separate from the live database
        /// in DatabasePath.
        /// </summary>
        public static cSQLiteDrvDatabase BaseBO_Database = new cSQLiteDrvDatabase();
        /// <summary>
        /// Only the two server branches of BO_Connect set this to true. A local-file connect leaves
        /// it unchanged.
        /// </summary>
        public static bool BO_Connected = false;

        /// <summary>
        /// The local SQLite file that BO_Connect opens alongside a server connection.
        /// </summary>
        public static cSQLiteDrvDatabase SQLiteDB = new cSQLiteDrvDatabase();

        public static DataTable BOdtConfigs = new DataTable();

        /// <summary>
        /// ConvertType is compared with these numbers. Only ConvertDriver (1) changes behaviour in
        /// this class.
        /// </summary>
        public enum enumConvertType
        {
            ConvertDriver = 1,
            ConvertToPDA = 2,
            ConvertToPC = 3,
            UpdateBackofficeDB = 4,
            ConvertDashBoard = 5,
            NormalizeFieldsV7 = 6
        }

        /// <summary>
        /// Opens ParameterExtra1 + "\Driver.sdf" into the database object passed in. A null
        /// ParameterExtra1 concatenates as empty, which gives "\Driver.sdf". Exceptions and open
        /// failures both return false, with no message.
        /// </summary>
        public static bool Drv_Connect(cSQLiteDrvDatabase Drv_Database)
        {
            try
            {
                string strDBPath = ParameterExtra1 + "\\Driver.sdf";
                if (!Drv_Database.OpenDatabase(strDBPath, 2))
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool Drv_GetLogs(int iVendIdx, string sLogStamp, cSQLiteDatabase Drv_Database)
        {
            try
            {
                // For iVendIdx 5 the filter reads "LOGVendIdx = 5 AND LOGStamp = " followed by
                // sLogStamp as quoted by sysQuotedStr.
                if (!Drv_Database.ExecuteQuery("SELECT * FROM Logs WHERE LOGVendIdx = " + iVendIdx.ToString() + " AND LOGStamp = " + cStrings.sysQuotedStr(sLogStamp), ref tLogs))
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool Def_Connect()
        {
            try
            {
                // Definitions.sdf is found next to the running assembly, not under IniPath or
                // DatabasePath.
                string strDBPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Definitions.sdf";
                if (!Def_Database.OpenDatabase(strDBPath, 1))
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool BO_Connect(cSQLiteDrvDatabase BO_Database, out string sMsg)
        {
            sMsg = "";
            string sBODBPath = DatabasePath + @"\MSS_DataBase.sdf";
            try
            {
                // The file-existence check runs before the open, so a missing file reports its own
                // message rather than the generic read error.
                if (BackType == "" || BackType == "0" || BackType == "1")
                {
                    if (!File.Exists(DatabasePath + @"\MSS_DataBase.sdf"))
                    {
                        throw new Exception("Base de dados não existe");
                    }
                    if (!BO_Database.OpenDatabase(sBODBPath, 2))
                    {
                        throw new Exception("Erro a ler a base de dados do backoffice");
                    }
                }
                else if (BackType == "2")
                {
                    // In this branch BackServer is used as the DSN name, and BackDatabase is not
                    // read.
                    BO_OdbcDatabase = new OdbcConnection("Dsn=" + BackServer + "; Uid=" + BackUser + ";Pwd=" + BackPass + ";");
                    BO_OdbcDatabase.Open();
                    // Server back offices still open the local SQLite file, through SQLiteDB
                    // rather than through the BO_Database parameter. If that open fails, the
                    // server connection is closed and BO_Connected is not set.
                    if (!SQLiteDB.OpenDatabase(sBODBPath, 2))
                    {
                        BO_OdbcDatabase.Close();
                        throw new Exception("Erro a ler a base de dados SQLite do backoffice");
                    }
                    BO_Connected = true;
                }
                else
                {
                    // Every BackType other than "", "0", "1" and "2" reaches this branch, a null
                    // one included. Here BackServer is the server name and BackDatabase the
                    // catalog.
                    BO_OleDBDatabase = new OleDbConnection("Provider=SQLOLEDB; Data Source = " + BackServer + "; Initial Catalog=" + BackDatabase + "; User Id=" + BackUser + ";Password=" + BackPass + ";");
                    BO_OleDBDatabase.Open();
                    if (!SQLiteDB.OpenDatabase(sBODBPath, 2))
                    {
                        BO_OleDBDatabase.Close();
                        throw new Exception("Erro a ler a base de dados SQLite do backoffice");
                    }
                    BO_Connected = true;
                }
                return true;
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Only server connections are closed here. A local-file BackType has none to close, and
        /// the method returns true.
        /// </summary>
        public static bool BO_Disconnect(out string sMsg)
        {
            sMsg = "";
            try
            {
                if (BackType == "2")
                {
                    BO_OdbcDatabase.Close();
                }
                else if (BackType != "" && BackType != "0" && BackType != "1")
                {
                    BO_OleDBDatabase.Close();
                }
                // BO_Connected is reset only when Close did not throw. If Close threw, the catch
                // records the message and the flag keeps its old value.
                BO_Connected = false;
            }
            catch (Exception exception)
            {
                sMsg = exception.Message;
            }
            finally
            {
                // The finally block drops both connection references even when Close threw, so the
                // next BO_Connect always builds new connection objects.
                if (BO_OdbcDatabase != null)
                {
                    BO_OdbcDatabase = null;
                }
                if (BO_OleDBDatabase != null)
                {
                    BO_OleDBDatabase = null;
                }
            }
            // Success is judged from sMsg, which only the catch block fills.
            return (sMsg == "");
        }

        /// <summary>
        /// The BO_Database argument is used only in the local-file branch. The server branches use
        /// the static connections that BO_Connect opened.
        /// </summary>
        public static bool BO_RunQryNoResult(string sSQL, cSQLiteDrvDatabase BO_Database, out string sMsg)
        {
            sMsg = "";
            try
            {
                if (BackType == "" || BackType == "0" || BackType == "1")
                {
                    if (!BO_Database.ExecuteNonQuery(sSQL))
                    {
                        // The driver reports failure as false, so its error text is raised as an
                        // exception to reach sMsg through the shared catch.
                        throw new Exception(BO_Database.GetErrorMsg());
                    }
                }
                else if (BackType == "2")
                {
                    OdbcCommand command = BO_OdbcDatabase.CreateCommand();
                    // Enlisting the command keeps the statement inside a transaction opened by
                    // BO_BeginTransaction, so a later rollback also undoes it.
                    if (BO_OdbcTransaction != null)
                    {
                        command.Transaction = BO_OdbcTransaction;
                    }
                    // 1800 seconds is 30 minutes. The server branches all use it.
                    command.CommandTimeout = 1800;
                    command.CommandText = sSQL;
                    command.ExecuteNonQuery();
                }
                else
                {
                    OleDbCommand command = BO_OleDBDatabase.CreateCommand();
                    if (BO_OleDBTransaction != null)
                    {
                        command.Transaction = BO_OleDBTransaction;
                    }
                    command.CommandText = sSQL;
                    command.CommandTimeout = 1800;
                    command.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception exception)
            {
                sMsg = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns null on failure, with the error in sMsg. On success it returns a filled table,
        /// which may have no rows.
        /// </summary>
        public static DataTable BO_RunQryWithResult(cSQLiteDrvDatabase BO_Database, string sSQL, out string sMsg)
        {
            sMsg = "";
            // The table is created before the branch. The local branch fills it through the ref
            // argument, and the server branches fill it with Load.
            DataTable table = new DataTable();
            try
            {
                if (BackType == "" || BackType == "0" || BackType == "1")
                {
                    if (!BO_Database.ExecuteQuery(sSQL, ref table))
                    {
                        throw new Exception(BO_Database.GetErrorMsg());
                    }
                }
                else if (BackType == "2")
                {
                    OdbcCommand command = BO_OdbcDatabase.CreateCommand();
                    command.CommandText = sSQL;
                    command.CommandTimeout = 1800;
                    if (BO_OdbcTransaction != null)
                    {
                        command.Transaction = BO_OdbcTransaction;
                    }
                    OdbcDataReader reader = command.ExecuteReader();
                    // Load reads the schema and every row from the reader before it is closed, so
                    // the table stays usable after the reader is gone.
                    table.Load(reader);
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
                else
                {
                    OleDbCommand command = BO_OleDBDatabase.CreateCommand();
                    command.CommandText = sSQL;
                    command.CommandTimeout = 1800;
                    if (BO_OleDBTransaction != null)
                    {
                        command.Transaction = BO_OleDBTransaction;
                    }
                    OleDbDataReader reader = command.ExecuteReader();
                    table.Load(reader);
                    reader.Close();
                    command.Dispose();
                    command = null;
                }
                return table;
            }
            catch (Exception exception)
            {
                sMsg = exception.Message;
                return null;
            }
        }

        /// <summary>
        /// For server types the new transaction is kept in a private static field that the query
        /// methods and BO_Commit or BO_Rollback pick up. A second call replaces the stored
        /// transaction.
        /// </summary>
        public static bool BO_BeginTransaction(cSQLiteDrvDatabase BO_Database, out string sMsg)
        {
            sMsg = "";
            try
            {
                // A null BackType counts as a local-file type here.
                if (BackType == "0" || BackType == "" || BackType == null || BackType == "1")
                {
                    BO_Database.BeginTransaction();
                }
                else if (BackType == "2")
                {
                    BO_OdbcTransaction = BO_OdbcDatabase.BeginTransaction();
                }
                else
                {
                    BO_OleDBTransaction = BO_OleDBDatabase.BeginTransaction();
                }
                return true;
            }
            catch (Exception exception)
            {
                sMsg = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// For server types this needs an earlier BO_BeginTransaction. Otherwise the transaction
        /// field is null, the call throws NullReferenceException, and that is caught and returned
        /// as false with its message.
        /// </summary>
        public static bool BO_Commit(cSQLiteDrvDatabase BO_Database, out string sMsg)
        {
            sMsg = "";
            try
            {
                if (BackType == "0" || BackType == "" || BackType == null || BackType == "1")
                {
                    BO_Database.CommitTransaction();
                }
                else if (BackType == "2")
                {
                    BO_OdbcTransaction.Commit();
                }
                else
                {
                    BO_OleDBTransaction.Commit();
                }
                return true;
            }
            catch (Exception exception)
            {
                sMsg = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// As with BO_Commit, a server rollback without an earlier BO_BeginTransaction fails on a
        /// null field and is reported through sMsg.
        /// </summary>
        public static bool BO_Rollback(cSQLiteDrvDatabase BO_Database, out string sMsg)
        {
            sMsg = "";
            try
            {
                if (BackType == "0" || BackType == "" || BackType == null || BackType == "1")
                {
                    BO_Database.RollbackTransaction();
                }
                else if (BackType == "2")
                {
                    BO_OdbcTransaction.Rollback();
                }
                else
                {
                    BO_OleDBTransaction.Rollback();
                }
                return true;
            }
            catch (Exception exception)
            {
                sMsg = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Opens the blank template database under IniPath\Empty_Files, not the working file under
        /// DatabasePath.
        /// </summary>
        public static bool BaseBO_Connect(out string sMsg)
        {
            sMsg = "";
            string sBODBPath = IniPath + @"\Empty_Files\MSS_DataBase.sdf";
            try
            {
                if (!File.Exists(sBODBPath))
                {
                    throw new Exception("Base de dados não existe");
                }
                if (!BaseBO_Database.OpenDatabase(sBODBPath, 2))
                {
                    throw new Exception("Erro a ler a base de dados do backoffice");
                }
                return true;
            }
            catch (Exception exception)
            {
                sMsg = exception.Message;
                return false;
            }
        }

        public static bool pConnectAndLoadConfigurations(cSQLiteDrvDatabase BO_Database, cSQLiteDrvDatabase DRV_Database, out string sMensagem)
        {
            sMensagem = "";
            try
            {
                string sMessage = "";
                // The INI keys are read first, because BO_Connect depends on BackType,
                // DatabasePath and the credentials set here.
                BackType = cIniFile.sysIniReadValue(IniPath + @"\MSSBO.INI", "Config", "DB_Type");
                DatabasePath = cIniFile.sysIniReadValue(IniPath + @"\MSSBO.INI", "Config", "FilesPath");
                // A missing DB_Type becomes "1", the local-file type. An empty value is kept, and
                // it also selects the local branch.
                if (BackType == null)
                {
                    BackType = "1";
                }
                BackServer = cIniFile.sysIniReadValue(IniPath + @"\MSSBO.INI", "Config", "ODBC_Name");
                BackDatabase = cIniFile.sysIniReadValue(IniPath + @"\MSSBO.INI", "Config", "ODBC_DB_Name");
                BackUser = cIniFile.sysIniReadValue(IniPath + @"\MSSBO.INI", "Config", "ODBC_User");
                BackPass = cIniFile.sysIniReadValue(IniPath + @"\MSSBO.INI", "Config", "ODBC_Pass");
                // An empty or missing password is kept as it is. Decoding is skipped for it.
                if (!string.IsNullOrEmpty(BackPass))
                {
                    BackPass = fnSimplePassEncode(BackPass);
                }
                if (!BO_Connect(BO_Database, out sMessage))
                {
                    throw new Exception("Ligação ao backoffice - " + sMessage);
                }
                // The driver database is opened only when ConvertType converts to 1. A Drv_Connect
                // failure gives a fixed message with no detail.
                if ((cConversions.sysStringToInt(ConvertType) == (int)enumConvertType.ConvertDriver) && !Drv_Connect(DRV_Database))
                {
                    throw new Exception("Erro a ligar à base de dados do driver");
                }
                return true;
            }
            catch (Exception exception)
            {
                sMensagem = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Appends sError as one line to ConvertError.txt under IniPath and creates the file on the
        /// first call. IO exceptions are not caught here and reach the caller.
        /// </summary>
        public static void pWriteLogError(string sError)
        {
            string sFilePath = IniPath + @"\ConvertError.txt";
            if (!File.Exists(sFilePath))
            {
                using (StreamWriter w = File.CreateText(sFilePath))
                {
                    w.WriteLine(sError);
                    w.Close();
                }
            }
            else
            {
                using (StreamWriter w = File.AppendText(sFilePath))
                {
                    w.WriteLine(sError);
                    w.Close();
                }
            }
        }

        /// <summary>
        /// Works through spass three characters at a time: sysLeft takes the next chunk, int.Parse
        /// turns it into a number, and that number becomes one char. sysMiddle moves to the rest of
        /// the string, and the loop stops when the rest is empty. For "072105" the chunks 072 and
        /// 105 give the chars with codes 72 and 105. A chunk that is not a number makes int.Parse
        /// throw. In pConnectAndLoadConfigurations that exception becomes the returned message.
        /// </summary>
        public static string fnSimplePassEncode(string spass)
        {
            string sRet = "";
            for (string sOut = spass; sOut != ""; sOut = cStrings.sysMiddle(sOut, 3))
            {
                sRet = sRet + ((char)int.Parse(cStrings.sysLeft(sOut, 3))).ToString();
            }
            return sRet;
        }
    }
}
