/*
 * Runs the SQL statements given on the command line against one back office inside a single
 * transaction. Main checks the arguments and sets where the configuration is read from, then fnRun
 * connects, begins the transaction, runs each statement in order and commits and disconnects. Any
 * step that returns false ends fnRun at once, with that step's message in sMsg, and Main then
 * rolls back, logs and prints it.
 */
namespace ConvertExample
{
    using ConvertUtils;
    using System;
    using System.Data;

    /// <summary>
    /// ConvertExample.exe INIPATH "SQL" ["SQL" ...]: connects the back office that
    /// INIPATH\MSSBO.INI names and runs the statements in one transaction, printing the rows of
    /// each SELECT. On a failure it rolls back, logs and prints the message, and exits with 1.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            string sMsg;
            if (args.Length < 2)
            {
                Console.WriteLine("ConvertExample.exe INIPATH \"SQL\" [\"SQL\" ...]");
                return 1;
            }
            // This must be set before fnRun, because connecting reads MSSBO.INI from this folder.
            Utils.IniPath = args[0];
            if (fnRun(args, out sMsg))
            {
                return 0;
            }
            string sRollbackMsg;
            // The rollback's own message is discarded, so sMsg keeps the message of the step that
            // failed.
            Utils.BO_Rollback(Utils.BO_Database, out sRollbackMsg);
            Utils.pWriteLogError(sMsg);
            Console.WriteLine(sMsg);
            return 1;
        }

        private static bool fnRun(string[] args, out string sMsg)
        {
            if (!Utils.pConnectAndLoadConfigurations(Utils.BO_Database, Utils.Drv_Database, out sMsg)
                || !Utils.BO_BeginTransaction(Utils.BO_Database, out sMsg))
            {
                return false;
            }
            for (int i = 1; i < args.Length; i++)
            {
                // A statement counts as a query only when its first non-blank text is SELECT, in
                // any case; "  select 1" prints 1, and every other statement runs without reading
                // rows.
                if (args[i].TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                {
                    DataTable table = Utils.BO_RunQryWithResult(Utils.BO_Database, args[i], out sMsg);
                    if (table == null)
                    {
                        return false;
                    }
                    foreach (DataRow row in table.Rows)
                    {
                        // Each row is printed as its values joined by tabs.
                        Console.WriteLine(string.Join("\t", row.ItemArray));
                    }
                }
                else if (!Utils.BO_RunQryNoResult(args[i], Utils.BO_Database, out sMsg))
                {
                    return false;
                }
            }
            // Because of &&, Disconnect runs only after a successful commit; a failed commit
            // reaches Main's rollback instead.
            return Utils.BO_Commit(Utils.BO_Database, out sMsg) && Utils.BO_Disconnect(out sMsg);
        }
    }
}
