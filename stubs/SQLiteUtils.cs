// Stand-in for the maker's SQLiteUtils library, which can't be had here: a SQLite database read
// through Mono's SQLite provider, with the members that Utils calls.
namespace SQLiteUtils
{
    using Mono.Data.Sqlite;
    using System;
    using System.Data;
    using System.IO;

    public class cSQLiteDatabase
    {
        protected SqliteConnection sysConnection;
        protected string strErrorMsg = "";

        /// <summary>
        /// Opens the file, closing what was open before: iMode 1 read-only, 2 read-write. False,
        /// with the error kept, when it can't be opened; a missing file is never created.
        /// </summary>
        public bool OpenDatabase(string sPath, int iMode)
        {
            try
            {
                if (sysConnection != null)
                {
                    sysConnection.Close();
                    sysConnection = null;
                }
                // Utils joins paths with backslashes; SQLite opens the file itself, with this
                // system's separators.
                SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
                builder.DataSource = sPath.Replace('\\', Path.DirectorySeparatorChar);
                builder.FailIfMissing = true;
                builder.ReadOnly = (iMode == 1);
                SqliteConnection connection = new SqliteConnection(builder.ToString());
                connection.Open();
                sysConnection = connection;
                return true;
            }
            catch (Exception exception)
            {
                strErrorMsg = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Replaces table with the rows of the query. False, with the error kept, on failure.
        /// </summary>
        public bool ExecuteQuery(string sSQL, ref DataTable table)
        {
            try
            {
                DataTable tResult = new DataTable();
                using (SqliteDataAdapter adapter = new SqliteDataAdapter(sSQL, sysConnection))
                {
                    adapter.Fill(tResult);
                }
                table = tResult;
                return true;
            }
            catch (Exception exception)
            {
                strErrorMsg = exception.Message;
                return false;
            }
        }
    }
}
