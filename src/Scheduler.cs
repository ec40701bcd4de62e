/*
 * Registers and removes a Windows Task Scheduler task named SQLBackupFTP that launches the
 * program's executable daily from a fixed install path. Both methods open a TaskService, work on
 * the root task folder and log any exception instead of throwing, so callers get no failure
 * signal.
 */
using System;
using Microsoft.Win32.TaskScheduler;
using System.Windows.Forms;

namespace BLL
{
    public static class Scheduler
    {
        public static void AddWindowsSchedule(DateTime start)
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    // Create a new task definition and assign properties
                    TaskDefinition td = ts.NewTask();
                    td.RegistrationInfo.Description = "SQLBackupFTP http://sqlbackupftp.example Copyright © 2012 Jane Doe - jane.doe@mail.example";

                    // Create a trigger that will fire the task daily                   
                    DailyTrigger dt = new DailyTrigger();
                    // Runs every day starting at start; the time-of-day part of start sets the
                    // daily run time.
                    dt.DaysInterval = 1;
                    dt.StartBoundary = start;
                    td.Triggers.Add(dt);

                    // Create an action that will launch SQLBackupFTP whenever the trigger fires
                    td.Actions.Add(new ExecAction(@"C:\Program Files (x86)\SQLBackupFTP\SQLBackupFTP.exe", null, @"C:\Program Files (x86)\SQLBackupFTP\"));

                    // Register the task in the root folder
                    ts.RootFolder.RegisterTaskDefinition(@"SQLBackupFTP", td);

                    Console.WriteLine("Scheduled SQLBackupFTP Task To Run Daily Starting " + start);
                }
            }
            catch (Exception ex)
            {
                Log.Msg(ex.ToString(), true);
            }
        }

        public static void RemoveWindowsSchedule()
        {
            try
            {
                using (TaskService ts = new TaskService())
                {                    
                    // The name must match the one AddWindowsSchedule registers, so the two have to
                    // change together.
                    ts.RootFolder.DeleteTask("SQLBackupFTP");
                    Console.WriteLine("SQLBackupFTP Task Removed");
                }
            }
            catch (Exception ex)
            {
                Log.Msg(ex.ToString(), true);
            }
        }
    }
}
