/*
 * Writes each message with a timestamp, plus an ERROR tag when isError is set, both to the console
 * and to Backup.log in the current directory.
 */
using System;
using System.IO;

namespace BLL
{
    public static class Log
    {
        private const string FileName = "Backup.log";

        public static void Msg(string message, bool isError)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, isError ? "ERROR " : "", message);
            Console.WriteLine(line);
            File.AppendAllText(FileName, line + Environment.NewLine);
        }
    }
}
