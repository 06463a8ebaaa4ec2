using System;
using Microsoft.Win32.TaskScheduler;

namespace TordaVel.Utils.TaskScheduler
{
    public enum TaskType { Both = 0, External }

    // SKELETON: the scheduling issue writes this class for real.
    public static class Scheduler
    {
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

        public static void CreateTask(string name, string executable, string arguments, string description, Trigger trigger, TaskType type, bool overwrite) { }
        public static void RemoveTask(string name) { }
    }
}
