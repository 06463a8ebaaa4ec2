/*
 * Starts the tray application. It checks the Windows version, reads the command-line switches, and
 * makes sure only one copy runs (or does uninstall cleanup). It then runs a
 * CustomApplicationContext until its message loop ends. Switches are parsed before the
 * single-instance check, so switches that write settings, validate a key or sleep take effect even
 * in a launch that then exits as a duplicate. Any exception from startup or the message loop is
 * logged and swallowed, and SingleInstance.Stop runs afterwards. Paths that call Environment.Exit
 * end the process without reaching it.
 */
using TordaVel.AppMutex;
using TordaVel.Language;
using TordaVel.Licensing;
using TordaVel.Scheduling;
using TordaVel.SystemTray;
using TordaVel.UserSettings;
using TordaVel.Utils;
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TordaVel.UI.Pages;

namespace TordaVel
{
    internal static class Program // MAIN ENTRY POINT TO APPLICATION
    {
        /// <summary>
        /// This is a static field initializer, so the language is read from GeneralSettings once,
        /// before Main runs. Later changes to the setting do not update this field.
        /// </summary>
        public static string AppLanguage = GeneralSettings.GetInstance().Language.Value;
        #region Main App Startup
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // This check runs before any argument is parsed, so on an older system nothing
                // else happens. The message is translated with AppLanguage.
                if (IsWinXPOrHigher() == false)
                {
                    MessageBox.Show(translate.getLangString("This application runs on WindowsXP or higher.", AppLanguage));
                    return;
                }

                CommandLineArgs commandLineArgs = ProcessCommandLineArgs(args);
                Logger.Report("Main", "Application Launched", true);

                // This must follow argument parsing because it needs the IsUninstall, IsScheduled
                // and IsDailyScan flags. It may end the process here.
                ExitIfDuplicateOrUninstalling(commandLineArgs);
                Optimization.SetIE8EmulationMode();

                CustomApplicationContext context = new CustomApplicationContext(commandLineArgs.SilentMode, commandLineArgs.IsLaunchOnBoot
                                                                                , commandLineArgs.IsScheduled, commandLineArgs.IsDailyScan);
                Application.Run(context);
            }
            catch (Exception ex)
            {
                // The exception is only logged; execution falls through to SingleInstance.Stop.
                Logger.Report_Error(ex, "Main");
            }
            SingleInstance.Stop();
        }
        #endregion

        /// <summary>
        /// SingleInstance.Start is always called first. A duplicate launch that is not uninstalling
        /// passes the scheduled and daily-scan flags to the running instance and exits. Any launch
        /// with -uninstall removes all scheduled scans, kills the named process and exits, whether
        /// or not Start succeeded. Otherwise the method returns and startup continues.
        /// </summary>
        private static void ExitIfDuplicateOrUninstalling(CommandLineArgs commandLineArgs)
        {
            if (SingleInstance.Start() == false && commandLineArgs.IsUninstall == false)
            {
                SingleInstance.ShowFirstInstance(commandLineArgs.IsScheduled, commandLineArgs.IsDailyScan);
                Environment.Exit(0);
            }
            else if (commandLineArgs.IsUninstall)
            {
                ScanScheduler.GetInstance().RemoveAll();
                UacHelper.UAC.KillProcess("DriverWhiz", true);
                Environment.Exit(0);
            }
        }

        #region Util Methods
        /// <summary>
        /// Each argument goes through one if/else chain, so only the first matching branch applies.
        /// Bare switches must match exactly, while key=value switches match by substring and strip
        /// their prefix with Replace; for example "-UID={ab-12}" stores "ab-12" in settings. The
        /// -showActvLighbox check sits outside the chain, so it runs for every argument. Null or
        /// empty args yield all-false flags.
        /// </summary>
        private static CommandLineArgs ProcessCommandLineArgs(string[] args)
        {
            CommandLineArgs commandLineArgs = new CommandLineArgs();
    
            if (args != null && args.Length > 0)
            {
                foreach (string arg in args)
                {
                    if (arg == "-silent")
                    {                                               
                        commandLineArgs.SilentMode = true;                        
                    }

                    else if (arg == "-uninstall")
                    {
                        commandLineArgs.IsUninstall = true;                        
                    }

                    else if (arg == "-boot")
                    {
                        commandLineArgs.IsLaunchOnBoot = true;
                    }

                    else if (arg == "-scheduled")
                    {
                        commandLineArgs.IsScheduled = true;
                    }
                    else if (arg == "-dailyScan")
                    {
                        commandLineArgs.IsDailyScan = true;                        
                    }

                    else if (arg == "/DumpConstants")
                    {
                        var updater = new TordaVel.Updates.AppUpdate();
                        updater.DumpConstants();
                        Environment.Exit(0);
                    }

                    else if (arg.Contains("-UID="))
                    {
                        GeneralSettings.GetInstance().UUID.Value = arg.Replace("-UID=", "").Replace("{", "").Replace("}", "");
                    }
                    else if (arg.Contains("-ClickID="))
                    {
                        GeneralSettings.GetInstance().ClickID.Value = arg.Replace("-ClickID=", "");
                    }
                    else if (arg.Contains("-SubSource="))
                    {
                        GeneralSettings.GetInstance().SubSource.Value = arg.Replace("-SubSource=", "");
                    }

                    else if (arg.Contains("-delay="))
                    {
                        try
                        {
                            // A non-numeric value makes Convert.ToInt32 throw, and the catch
                            // ignores it. Only values from 1 to 7200 seconds cause a sleep;
                            // "-delay=30" blocks this thread for 30000 ms before any window
                            // exists.
                            int delaySec = Convert.ToInt32(arg.Replace("-delay=", ""));
                            if (delaySec > 0 && delaySec <= 7200)// reasonable delay
                            {
                                Thread.Sleep(delaySec * 1000);
                            }
                        }
                        catch
                        {
                            // ignore any argument errors
                        }
                    }
                    else if (arg.Contains("-registrationKey=") && arg.Replace("-registrationKey=", "").Length > 0)
                    {
                        string registrationKey = arg.Replace("-registrationKey=", "");
                        // When the key is valid, the callback initializes the settings page and
                        // applies registered-user settings. An invalid key changes nothing here.
                        License.GetInstance()
                            .Validate(registrationKey, false, isValid =>
                            {
                                if (isValid)
                                {
                                    SettingsPage.InitializeSettings();
                                    GeneralSettings.ApplyRegisteredUserSettings(); 
                                }
                            });
                    }

                    if (arg.Contains("-showActvLighbox="))
                    {
                        // This is true only when the text after the prefix is exactly "1"; any
                        // other value stores false.
                        GeneralSettings.GetInstance().ShowActivateLightbox.Value = (arg.Replace("-showActvLighbox=", "") == "1");
                    }
                }
            }

            return commandLineArgs;
        }       

        private static bool IsWinXPOrHigher()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            // This requires the NT platform and version 5.1 or later: 5.0 gives false, while 5.1
            // and 6.1 give true.
            return osInfo.Platform == PlatformID.Win32NT && (osInfo.Version.Major > 5 || (osInfo.Version.Major == 5 && osInfo.Version.Minor >= 1));
        }
        #endregion

        public struct CommandLineArgs
        {
            public bool SilentMode;
            public bool IsUninstall;
            public bool IsLaunchOnBoot;
            public bool IsScheduled;
            public bool IsDailyScan;
        }
    }
}
