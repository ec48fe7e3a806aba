// Stand-in for the maker's SQLiteDrvUtils library, which can't be had here: the read-write SQLite
// database, with statements and transactions, that Utils calls.
namespace SQLiteDrvUtils
{
    using Mono.Data.Sqlite;
    using SQLiteUtils;
    using System;

    public class cSQLiteDrvDatabase : cSQLiteDatabase
    {
        /// <summary>
        /// Runs a statement, inside the transaction when one is begun. False, with the error
        /// kept, on failure.
        /// </summary>
        public bool ExecuteNonQuery(string sSQL)
        {
            try
            {
                using (SqliteCommand command = new SqliteCommand(sSQL, sysConnection))
                {
                    command.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception exception)
            {
                strErrorMsg = exception.Message;
                return false;
            }
        }

        public string GetErrorMsg()
        {
            return strErrorMsg;
        }

        public void BeginTransaction()
        {
            pRunOrThrow("BEGIN");
        }

        /// <summary>
        /// Throws when no transaction was begun.
        /// </summary>
        public void CommitTransaction()
        {
            pRunOrThrow("COMMIT");
        }

        public void RollbackTransaction()
        {
            pRunOrThrow("ROLLBACK");
        }

        private void pRunOrThrow(string sSQL)
        {
            if (!ExecuteNonQuery(sSQL))
            {
                throw new Exception(strErrorMsg);
            }
        }
    }
}
