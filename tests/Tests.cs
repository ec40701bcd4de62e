/*
 * Runs two xunit tests with parallelization off, since both redirect Console.Out and share files
 * in the working directory. The first test packs a small folder with the real Compress and sends
 * it through ClientFTP.PutFile to local FTP, FTPS and SFTP servers listed in FTPServers.xml. Three
 * of the six entries are set to fail, and the test checks that these failures are logged and that
 * each working server receives an identical archive. The second test adds and removes the schedule
 * and reads the task file that the TaskScheduler store writes.
 */
using System;
using System.IO;
using System.Xml.Linq;
using BLL;
using Microsoft.Win32.TaskScheduler;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class Tests
    {
        /// <summary>
        /// Restores the console in finally, so an action that throws leaves no later output
        /// captured; anything an action logs through Log.Msg ends up in the returned text.
        /// </summary>
        private static string Capture(Action action)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static XElement Server(string host, int port, string pass, string folder, bool ssl, bool sftp)
        {
            return new XElement("Server", new XElement("Host", host), new XElement("Port", port), new XElement("User", "ftptest"), new XElement("Pass", pass),
                new XElement("RemoteFolder", string.Format("/home/ftptest/{0}/", folder)), new XElement("SSL", ssl), new XElement("SFTP", sftp));
        }

        [Fact]
        public void PackedArchiveReachesEachServerAfterOneFails()
        {
            string DBName = "TestDB";
            string folder = Common.GetTempDir() + DBName + Common.GetTimeStamp();
            string archive = folder + ".7z";
            string[] remoteFolders = { "ftp", "ftps", "sftp" };
            Func<string, string> remoteArchive = remoteFolder => string.Format("/home/ftptest/{0}/{1}{2}.7z", remoteFolder, DBName, Common.GetTimeStamp());
            Directory.CreateDirectory(folder + "/Schema/Tables");
            File.WriteAllText(folder + "/Schema/Tables/dbo.T.sql", "CREATE TABLE T (Id int)");
            // 7za's a command adds to an archive that already exists, so removing the archive
            // keeps leftover contents out; File.Delete does nothing when the file is absent.
            File.Delete(archive);
            new XElement("XMLDocument",
                Server("127.0.0.1", 2121, "wrong", "ftp", false, false),
                // the FTPS certificate is for localhost alone
                Server("127.0.0.1", 2990, "ftptest", "ftps", true, false),
                Server("127.0.0.1", 2121, "ftptest", "ftp", false, false),
                Server("localhost", 2990, "ftptest", "ftps", true, false),
                // so is the SFTP host key in known_hosts
                Server("127.0.0.1", 2222, "ftptest", "sftp", false, true),
                Server("localhost", 2222, "ftptest", "sftp", false, true)).Save("FTPServers.xml");
            File.WriteAllText("known_hosts", "[localhost]:2222 " + File.ReadAllText("/var/lib/backup-test/ssh_host_key.pub"));
            foreach (string remoteFolder in remoteFolders)
            {
                // The server folders are paths on this machine, so old uploads are deleted here
                // and read back below.
                File.Delete(remoteArchive(remoteFolder));
            }

            string output = Capture(() =>
            {
                Common.Compress(DBName);
                ClientFTP.PutFile(DBName);
            });

            // The wrong-password entry comes first; it must fail with the FTP login-refused reply
            // 530 without stopping the entries after it.
            Assert.Contains("ERROR FTP server 127.0.0.1 file TestDB failed", output);
            Assert.Contains("530", output);
            Assert.Contains("Host key could not be verified", output);
            Assert.Equal(3, output.Split(new[] { "file TestDB end" }, StringSplitOptions.None).Length - 1);
            foreach (string remoteFolder in remoteFolders)
            {
                Assert.Equal(File.ReadAllBytes(archive), File.ReadAllBytes(remoteArchive(remoteFolder)));
            }
        }

        [Fact]
        public void ScheduleIsStoredAndRemoved()
        {
            string task = Path.Combine(TaskService.StoreFolder, "SQLBackupFTP");
            DateTime start = new DateTime(2026, 12, 15, 2, 30, 0);

            Scheduler.AddWindowsSchedule(start);
            string stored = File.ReadAllText(task);
            // The :s format in the store file gives the sortable form checked here, and the test
            // expects a daily interval of 1.
            Assert.Contains("DailyTrigger=2026-12-15T02:30:00;DaysInterval=1", stored);
            Assert.Contains(@"ExecAction=C:\Program Files (x86)\SQLBackupFTP\SQLBackupFTP.exe", stored);

            Scheduler.RemoveWindowsSchedule();
            Assert.False(File.Exists(task));
            // A second removal finds no task file. The assertion needs the resulting
            // FileNotFoundException reported on the console rather than thrown from the call,
            // since Capture would pass an exception on.
            Assert.Contains("FileNotFoundException", Capture(Scheduler.RemoveWindowsSchedule));
        }
    }
}
