/*
 * Lists the user databases on the server named by the ApplicationServices connection string and
 * packs one database's folder under the temp directory into a 7z archive. Compress rebuilds the
 * folder name from GetTempDir, the database name and GetTimeStamp, so it finds only folders named
 * with this process's timestamp. It throws when 7za exits non-zero and logs success only after a
 * clean exit.
 */
using System;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using Microsoft.Data.SqlClient;

namespace BLL
{
    public static class Common
    {
        /// <summary>
        /// Set once, on first use of the class, and shared by every caller, so paths built from it
        /// anywhere in the process agree.
        /// </summary>
        private static readonly string TimeStamp = DateTime.Now.ToString("_yyyyMMdd_HHmmss");

        public static DataTable GetDBNames()
        {
            DataTable tableDBName = new DataTable();
            // Ids 1 to 4 are SQL Server's system databases, so only user database names come back,
            // one per row in column 0.
            using (SqlDataAdapter adapter = new SqlDataAdapter("SELECT name FROM sys.databases WHERE database_id > 4", ConfigurationManager.ConnectionStrings["ApplicationServices"].ToString()))
            {
                adapter.Fill(tableDBName);
            }
            return tableDBName;
        }

        public static string GetTimeStamp()
        {
            return TimeStamp;
        }

        public static string GetTempDir()
        {
            return Path.GetTempPath();
        }

        public static int GetFTPTimeOut()
        {
            // Throws if the setting is missing or is not an integer.
            return Int32.Parse(ConfigurationManager.AppSettings["FTPTimeOut"]);
        }

        public static void ShowProgress(bool show)
        {
            Console.WriteLine(show ? "Transfer begun ..." : "Transfer ended");
        }

        public static void Compress(string DBName)
        {
            string folder = GetTempDir() + DBName + GetTimeStamp();
            ProcessStartInfo info = new ProcessStartInfo("7za", string.Format("a -y \"{0}.7z\" \"{0}\"", folder));
            info.UseShellExecute = false;
            using (Process zip = Process.Start(info))
            {
                zip.WaitForExit();
                if (zip.ExitCode != 0)
                {
                    throw new InvalidOperationException(string.Format("7za failed to pack {0} with exit code {1}", folder, zip.ExitCode));
                }
            }
            Log.Msg(string.Format("Compress {0} success", DBName), false);
        }
    }
}
