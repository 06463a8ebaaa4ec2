using System;
using System.Runtime.InteropServices;
using System.Threading;
using TordaVel.Utils;

namespace TordaVel.AppMutex
{
    /// <summary>
    /// Keeps one copy of the program running: the first copy holds a named mutex, a later copy
    /// finds it taken and hands its launch over to the first copy's main window (WebForm.WndProc)
    /// by a broadcast window message.
    /// </summary>
    public static class SingleInstance
    {
        public static readonly int WM_SHOWFIRSTINSTANCE = 0x8001;
        public static readonly int WM_SCHEDULEDSCAN = 0x8002;
        public static readonly int WM_DAILYSECRETSCAN = 0x8003;

        #region fields
        private const string MutexName = "Local\\DriverWhiz_SingleInstance";
        private static readonly IntPtr HWND_BROADCAST = (IntPtr)0xffff;
        private static Mutex _mutex;
        #endregion

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        #region publics
        /// <summary>
        /// True for the first copy, which then holds the mutex until Stop; false when another
        /// copy holds it.
        /// </summary>
        public static bool Start()
        {
            try
            {
                bool onlyInstance;
                Mutex mutex = new Mutex(true, MutexName, out onlyInstance);
                if (onlyInstance)
                {
                    _mutex = mutex;
                }
                else
                {
                    mutex.Close();
                }
                return onlyInstance;
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "SingleInstance.Start");
            }
            return false;
        }

        /// <summary>
        /// Releases the mutex on the thread that took it, so a next copy can start.
        /// </summary>
        public static void Stop()
        {
            try
            {
                _mutex.ReleaseMutex();
                _mutex.Close();
                _mutex = null;
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "SingleInstance.Stop");
            }
        }

        /// <summary>
        /// Asks the first copy to start the scheduled scan, or the daily scan, or else to show
        /// its window.
        /// </summary>
        public static void ShowFirstInstance(bool isScheduled, bool isDailyScan)
        {
            try
            {
                int message = WM_SHOWFIRSTINSTANCE;
                if (isScheduled)
                {
                    message = WM_SCHEDULEDSCAN;
                }
                else if (isDailyScan)
                {
                    message = WM_DAILYSECRETSCAN;
                }
                PostMessage(HWND_BROADCAST, message, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "SingleInstance.ShowFirstInstance");
            }
        }
        #endregion
    }
}
