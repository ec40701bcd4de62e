/*
 * Chooses the run from the command line: schedule with a start time, unschedule, or a backup that
 * scripts, packs each user database and uploads. A failure in any backup step is logged and skips
 * the steps after it.
 */
using System;
using System.Data;

namespace BLL
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "schedule")
            {
                // A time that DateTime.Parse rejects throws here, outside the try, so it is not
                // logged.
                Scheduler.AddWindowsSchedule(DateTime.Parse(args[1]));
            }
            else if (args.Length == 1 && args[0] == "unschedule")
            {
                Scheduler.RemoveWindowsSchedule();
            }
            else
            {
                try
                {
                    SMOUtil.ScriptDBs();
                    SMOUtil.ScriptTableData();
                    using (DataTable tableDBName = Common.GetDBNames())
                    {
                        foreach (DataRow rowDBName in tableDBName.Rows)
                        {
                            Common.Compress(rowDBName[0].ToString());
                        }
                    }
                    ClientFTP.PutFiles();
                }
                catch (Exception ex)
                {
                    Log.Msg(ex.ToString(), true);
                }
            }
        }
    }
}
