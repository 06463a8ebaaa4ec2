using System;
using Microsoft.Win32.TaskScheduler;

namespace TordaVel.Utils.TaskScheduler
{
    /// <summary>
    /// Both: the task runs the program with the highest rights its user has (the scans).
    /// External: the task starts the program with the user's plain rights (the launch at logon).
    /// </summary>
    public enum TaskType { Both = 0, External }

    /// <summary>
    /// Registers and removes the program's tasks in the root folder of the Windows Task Scheduler.
    /// </summary>
    public static class Scheduler
    {
        /// <summary>
        /// Sunday is bit 0, as DaysOfTheWeek.GetFlags builds them and as the Task Scheduler's
        /// DaysOfTheWeek reads them.
        /// </summary>
        [Flags]
        public enum Days
        {
            None = 0,
            Sunday = 1,
            Monday = 2,
            Tuesday = 4,
            Wednesday = 8,
            Thursday = 16,
            Friday = 32,
            Saturday = 64
        }

        #region publics
        /// <summary>
        /// One trigger starts the executable with the arguments. With overwrite a task of the same
        /// name is replaced; without it, registering a name already there fails.
        /// </summary>
        public static void CreateTask(string name, string executable, string arguments, string description, Trigger trigger, TaskType type, bool overwrite)
        {
            try
            {
                using (TaskService taskService = new TaskService())
                {
                    TaskDefinition definition = taskService.NewTask();
                    definition.RegistrationInfo.Description = description;
                    definition.Principal.RunLevel = type == TaskType.Both ? TaskRunLevel.Highest : TaskRunLevel.LUA;
                    definition.Triggers.Add(trigger);
                    definition.Actions.Add(new ExecAction(executable, arguments, null));
                    taskService.RootFolder.RegisterTaskDefinition(name, definition, overwrite ? TaskCreation.CreateOrUpdate : TaskCreation.Create,
                                                                  null, null, TaskLogonType.InteractiveToken, null);
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scheduler.CreateTask");
            }
        }

        /// <summary>
        /// Removing a task that is not there does nothing.
        /// </summary>
        public static void RemoveTask(string name)
        {
            try
            {
                using (TaskService taskService = new TaskService())
                {
                    taskService.RootFolder.DeleteTask(name, false);
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Scheduler.RemoveTask");
            }
        }
        #endregion
    }
}
