/*
 * Shows a message box for an error or a warning and then ends the process with exit code 1, so no
 * Show path returns to its caller. A single lock makes concurrent callers wait, so only the first
 * caller's box appears before the exit. For exceptions the exception text itself is never shown. A
 * few known exception types get a translated database-connection message, and any other exception
 * gets a translated critical-error message.
 */
using System;
using System.Windows.Forms;
using TordaVel.Scanner;
using System.Net;

namespace TordaVel.Utils
{
    public static class Notifier
    {
        /// <summary>
        /// Held while the box is open and through Environment.Exit, so other threads calling Show
        /// block and the process ends before their turn.
        /// </summary>
        private static readonly object ShowMutex = new object();

        public static void DebugError(Exception ex)
        {
            Show(ex, MessageBoxIcon.Error);
        }
        public static void DebugError(string message)
        {
            Show(message, MessageBoxIcon.Error);
        }
        public static void Warn(string message)
        {
            Show(message, MessageBoxIcon.Warning);
        }
        public static void Error(Exception ex)
        {
            Show(ex, MessageBoxIcon.Error);
        }
        public static void Error(string message)
        {
            Show(message, MessageBoxIcon.Error);
        }
        private const string KnownException = "Driver Whiz is currently unable to connect to the database. We are sorry for the inconvenience.\nPlease retry again later.";
        private const string UnknownException = "Driver Whiz has encountered a critical error and will need to close. We are sorry for the inconvenience.";
        private const string ApplicationName = "Driver Whiz";

        /// <summary>
        /// The language setting is read before the lock is taken. For a known exception, two
        /// separately translated sentences are joined with a newline; any other exception shows the
        /// translated UnknownException text.
        /// </summary>
        private static void Show(Exception ex, MessageBoxIcon icon)
        {
            var language = UserSettings.GeneralSettings.GetInstance().Language.Value.ToString();

            lock (ShowMutex)
            {
                if (IsKnownScannerException(ex))
                {
                    MessageBox.Show(Language.translate.getLangString("Driver Whiz is currently unable to connect to the database. We are sorry for the inconvenience.", language)+ System.Environment.NewLine + Language.translate.getLangString("Please retry again later.", language), ApplicationName);
                }
                else 
                {
                    MessageBox.Show(Language.translate.getLangString(UnknownException, language), ApplicationName);
                }
                Environment.Exit(1);
            }
        }

        private static void Show(string message, MessageBoxIcon icon)
        {
            lock (ShowMutex)
            {
                MessageBox.Show(message, System.Windows.Forms.Application.ProductName, MessageBoxButtons.OK, icon);
                Environment.Exit(1);
            }
        }
        /// <summary>
        /// Compares exact runtime types, so a subclass of any listed exception counts as unknown. A
        /// null ex throws on GetType.
        /// </summary>
        public static bool IsKnownScannerException(Exception ex)
        {
            var type = ex.GetType();
            return type == typeof(HTTPException) ||
                   type == typeof(APIException) ||
                   type == typeof(FileIOException) ||
                   type == typeof(DRException) ||
                   type == typeof(WebException);
        }
    }
}
