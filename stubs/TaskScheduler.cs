// Stand-in for the TaskScheduler library, which drives the Windows Task Scheduler service that these machines lack:
// it keeps each registered task as one text file in TaskService.StoreFolder.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskService : IDisposable
    {
        public static readonly string StoreFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TaskScheduler");

        public TaskFolder RootFolder
        {
            get { return new TaskFolder(); }
        }

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        public void Dispose()
        {
        }
    }

    public class TaskFolder
    {
        public void RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            Directory.CreateDirectory(TaskService.StoreFolder);
            List<string> lines = new List<string>();
            lines.Add(string.Format("Description={0}", definition.RegistrationInfo.Description));
            foreach (DailyTrigger trigger in definition.Triggers)
            {
                lines.Add(string.Format("DailyTrigger={0:s};DaysInterval={1}", trigger.StartBoundary, trigger.DaysInterval));
            }
            foreach (ExecAction action in definition.Actions)
            {
                lines.Add(string.Format("ExecAction={0};WorkingDirectory={1}", action.Path, action.WorkingDirectory));
            }
            File.WriteAllLines(Path.Combine(TaskService.StoreFolder, path), lines);
        }

        public void DeleteTask(string name)
        {
            string file = Path.Combine(TaskService.StoreFolder, name);
            if (File.Exists(file) == false)
            {
                throw new FileNotFoundException(string.Format("Task {0} does not exist", name), file);
            }
            File.Delete(file);
        }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo = new RegistrationInfo();
        public List<DailyTrigger> Triggers = new List<DailyTrigger>();
        public List<ExecAction> Actions = new List<ExecAction>();
    }

    public class RegistrationInfo
    {
        public string Description;
    }

    public class DailyTrigger
    {
        public short DaysInterval;
        public DateTime StartBoundary;
    }

    public class ExecAction
    {
        public string Path;
        public string WorkingDirectory;

        /// <summary>
        /// The arguments are dropped and never reach the store file in this stub, unlike the
        /// library's ExecAction, which keeps them in its Arguments property.
        /// </summary>
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            WorkingDirectory = workingDirectory;
        }
    }
}
