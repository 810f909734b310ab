/*
 * Manages two Windows Task Scheduler tasks that run once a day. A stop task runs a batch file in
 * the application folder, and a start task launches the application executable ten seconds later.
 * ChangeSchedule either replaces both tasks with ones for the given time or deletes them, and
 * Created reports whether both exist.
 */
using System;
using System.IO;
using Microsoft.Win32.TaskScheduler;
using ObdeDex.Helpers;

namespace ObdeDex.Services
{
    /// <summary>
    /// Tasks scheduler service
    /// </summary>
    public class WindowsSchedulerService
    {
        private const string StartTask = "LanleTroLANLicenseServerStartTask";
        private const string StopTask = "LanleTroLANLicenseServerStopTask";

        /// <summary>
        /// The instance is created on the first read of Instance. The class holds no other state,
        /// and each method opens its own TaskService.
        /// </summary>
        private static WindowsSchedulerService _instance;

        /// <summary>
        /// Instance of this class
        /// </summary>
        public static WindowsSchedulerService Instance => _instance ?? (_instance = new WindowsSchedulerService());

        /// <summary>
        /// Добавляет или удаляет задачи перезагрузки
        /// </summary>
        /// <param name="isOn">True, если задача на перезагрузку включена</param>
        /// <param name="hour">Час</param>
        /// <param name="minutes">Минуты</param>
        public void ChangeSchedule(bool isOn, int hour, int minutes)
        {
            if (isOn)
            {
                AddOrUpdateTask(hour, minutes);
            }
            else
            {
                RemoveTasks();
            }
        }

        /// <summary>
        /// True, if tasks were created
        /// </summary>
        public bool Created()
        {
            using (var ts = new TaskService())
            {
                // Returns true only when both named tasks are registered; if either one is
                // missing, the result is false.
                var task = ts.GetTask(StartTask);
                if (task == null) return false;
                task = ts.GetTask(StopTask);
                if (task == null) return false;
            }

            return true;
        }

        private static void AddOrUpdateTask(int hour, int minutes)
        {
            using (TaskService ts = new TaskService())
            {
                // Only the start task is checked here, but RemoveTasks deletes whichever of the
                // two exists, using its own TaskService.
                var task = ts.GetTask(StartTask);
                if (task != null)
                {
                    RemoveTasks();
                }

                // The stop task is registered before the start task. Both fire daily at the same
                // hour and minute, with the start task 10 seconds after the stop task.
                CreateStopTask(ts, hour, minutes);
                CreateStartTask(ts, hour, minutes);
            }
        }

        /// <summary>
        /// Создает задачу для команды перезагрузки сервера - ОТКЛЮЧЕНИЕ
        /// </summary>
        private static void CreateStopTask(TaskService ts, int hour, int minutes)
        {
            // Create a new task definition and assign properties
            var td = ts.NewTask();
            td.RegistrationInfo.Description = Localization.GetItem("tsd1");

            td.Principal.RunLevel = TaskRunLevel.Highest;

            // The time is built as text and parsed with the current culture. For example, hour 3
            // and minutes 5 give today's short date followed by "3:5:00".
            DailyTrigger dailyTrigger = new DailyTrigger
            {
                StartBoundary = Convert.ToDateTime(
                    $"{DateTime.Today.ToShortDateString()} {hour}:{minutes}:00"),
                DaysInterval = 1
            };
            td.Triggers.Add(dailyTrigger);

            string actionPath = Path.Combine(Constants.ApplicationFolder, "KillServerProcess.bat");
            // The batch file is run with no arguments, at the highest run level set above.
            td.Actions.Add(new ExecAction(actionPath, null));

            ts.RootFolder.RegisterTaskDefinition(StopTask, td);
        }

        /// <summary>
        /// Создает задачу для команды перезагрузки сервера - ВКЛЮЧЕНИЕ
        /// </summary>
        private static void CreateStartTask(TaskService ts, int hour, int minutes)
        {
            // Create a new task definition and assign properties
            var td = ts.NewTask();
            td.RegistrationInfo.Description = Localization.GetItem("tsd1");

            td.Principal.RunLevel = TaskRunLevel.Highest;

            DailyTrigger dailyTrigger = new DailyTrigger
            {
                StartBoundary = Convert.ToDateTime(
                    $"{DateTime.Today.ToShortDateString()} {hour}:{minutes}:10"),
                DaysInterval = 1
            };
            td.Triggers.Add(dailyTrigger);

            // The full path is fixed into the task when it is registered, so the task keeps
            // pointing at the folder that was current at that moment.
            string actionPath = Path.Combine(Constants.ApplicationFolder, "ObdeDex.exe");
            td.Actions.Add(new ExecAction(actionPath, null));

            ts.RootFolder.RegisterTaskDefinition(StartTask, td);
        }

        /// <summary>
        /// Удаление задач из планировщика
        /// </summary>
        private static void RemoveTasks()
        {
            using (TaskService ts = new TaskService())
            {
                // Each task is deleted only if it is found, so calling this when neither exists
                // does nothing.
                var task = ts.GetTask(StartTask);
                if (task != null)
                    ts.RootFolder.DeleteTask(StartTask, true);

                task = ts.GetTask(StopTask);
                if (task != null)
                    ts.RootFolder.DeleteTask(StopTask, true);
            }
        }
    }
}
