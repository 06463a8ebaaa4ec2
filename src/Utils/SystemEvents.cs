/*
 * A hidden single-instance form that turns three Windows signals into events. Power broadcast
 * messages arrive at its window procedure, session lock and unlock come from
 * Microsoft.Win32.SystemEvents, and an idle check runs once a minute on a background thread. Get
 * creates the form and forces its window handle into existence, which the power messages need. The
 * constructor subscribes to session switches and starts the idle thread, so all three events can
 * fire as soon as Get returns.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;

using Microsoft.Win32;

namespace TordaVel.Utils
{
    class SystemEvents : Form
    {
        /// <summary>
        /// WM_POWERBROADCAST and the PBT_ event codes it carries in wParam, as defined by the Win32
        /// API.
        /// </summary>
        const int WM_POWERBROADCAST = 0x00000218;
        const int PBT_APMQUERYSUSPEND = 0x0000;
        const int PBT_APMQUERYSTANDBY = 0x0001;
        const int PBT_APMQUERYSUSPENDFAILED = 0x0002;
        const int PBT_APMQUERYSTANDBYFAILED = 0x0003;
        const int PBT_APMSUSPEND = 0x0004;
        const int PBT_APMSTANDBY = 0x0005;
        const int PBT_APMRESUMECRITICAL = 0x0006;
        const int PBT_APMRESUMESUSPEND = 0x0007;
        const int PBT_APMRESUMESTANDBY = 0x0008;
        const int PBT_APMBATTERYLOW = 0x0009;
        const int PBT_APMPOWERSTATUSCHANGE = 0x000A;
        const int PBT_APMOEMEVENT = 0x000B;
        const int PBT_APMRESUMEAUTOMATIC = 0x0012;

        /// <summary>
        /// Each event is raised by direct invocation with no null check, so it needs a handler
        /// before its signal can arrive. Idle is raised on the background worker thread, not the UI
        /// thread.
        /// </summary>
        public event SystemIdleEventHandler Idle = null;
        public event SystemPowerModeEventHandler PowerMode = null;
        public event LockScreenEventHandler LockState = null;

        private static SystemEvents _this = null;
        /// <summary>
        /// Written under _lockMutex in the session handler. The IsLocked getter reads it without
        /// taking the lock.
        /// </summary>
        private bool _isLocked;

        public bool IsLocked { get { return _isLocked; } }

        /// <summary>
        /// Mirrors the Win32 LASTINPUTINFO layout. cbSize must hold the struct size before
        /// GetLastInputInfo is called, which GetIdleTime sets from SizeOf.
        /// </summary>
        struct LASTINPUTINFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public int cbSize;
            [MarshalAs(UnmanagedType.U4)]
            public uint dwTime;

            public static readonly int SizeOf = Marshal.SizeOf(typeof(LASTINPUTINFO));
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
        [DllImport("kernel32.dll")]
        private static extern int GetTickCount();

        private object _lockMutex = new object();

        SystemEvents()
        {
            Microsoft.Win32.SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            CheckSystemIsIdle_Worker();
        }

        public static SystemEvents Get()
        {
            if (_this == null)
            {
                _this = new SystemEvents();
                _this.ShowInTaskbar = false;
                _this.WindowState = FormWindowState.Minimized;
                // Showing and then hiding the minimized, taskbar-less form creates its window
                // handle without leaving anything on screen, so WndProc can receive power
                // messages.
                _this.Visible = true;
                _this.Visible = false;
            }

            return _this;
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            try
            {
                base.WndProc(ref m);

                if (m.Msg == WM_POWERBROADCAST)
                {
                    string description = "";
                    // Only suspend, standby and the four resume codes raise PowerMode. The query,
                    // battery, power-status and OEM codes only set a description.
                    switch ((int)m.WParam)
                    {
                        case PBT_APMQUERYSUSPEND:
                            description = "Request Permission to Suspend.";
                            break;
                        case PBT_APMQUERYSTANDBY:
                            description = "Request Permission to Sleep.";
                            break;
                        case PBT_APMQUERYSUSPENDFAILED:
                            description = "Suspension Request Denied. ";
                            break;
                        case PBT_APMQUERYSTANDBYFAILED:
                            description = "Sleep Request Denied.";
                            break;
                        case PBT_APMSUSPEND:
                            description = "Suspending Operation. ";
                            PowerMode(new SystemPowerModeEventArg(SystemPowerMode.Suspend, description));
                            break;
                        case PBT_APMSTANDBY:
                            PowerMode(new SystemPowerModeEventArg(SystemPowerMode.Suspend, description));
                            break;
                        case PBT_APMRESUMECRITICAL:
                            description = "Resuming After Critical Suspension.";
                            PowerMode(new SystemPowerModeEventArg(SystemPowerMode.Resumed, description));
                            break;
                        case PBT_APMRESUMESUSPEND:
                            description = "Resuming After Suspension.";
                            PowerMode(new SystemPowerModeEventArg(SystemPowerMode.Resumed, description));
                            break;
                        case PBT_APMRESUMESTANDBY:
                            description = "Resuming After Sleep.";
                            PowerMode(new SystemPowerModeEventArg(SystemPowerMode.Resumed, description));
                            break;
                        case PBT_APMBATTERYLOW:
                            description = "Battery Power Low.";
                            break;
                        case PBT_APMPOWERSTATUSCHANGE:
                            description = "Power Status Changed.";
                            break;
                        case PBT_APMOEMEVENT:
                            description = "OEM-Defined Event Occurred.";
                            break;
                        case PBT_APMRESUMEAUTOMATIC:
                            description = "Operation Resuming Automatically.";
                            PowerMode(new SystemPowerModeEventArg(SystemPowerMode.Resumed, description));
                            break;
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                // An exception from the base procedure or from a PowerMode handler is logged and
                // not rethrown to the message loop.
                Logger.Report_Error(ex, "SystemEvents\nWndProc");
            }
        }

        private void CheckSystemIsIdle_Worker()
        {
            try
            {
                ThreadStart ts = () =>
                {
                    // The limit is 60 minutes. isIdle makes Start fire once when idle time passes
                    // the limit, and End fire once when input brings it back under. For example,
                    // readings of 59, 61, 62 and then 0 minutes give nothing, Start, nothing, End.
                    TimeSpan limit = new TimeSpan(0, 60, 0);
                    Boolean isIdle = false;

                    while (true)
                    {
                        TimeSpan idleTime = GetIdleTime();

                        if (idleTime > limit && isIdle == false)
                        {
                            Idle(new SystemIdleEventArg(SystemIdleMode.Start));
                            isIdle = true;
                        }
                        else if (idleTime < limit)
                        {
                            if (isIdle)
                            {
                                Idle(new SystemIdleEventArg(SystemIdleMode.End));
                                isIdle = false;
                            }
                        }
                        // Checks once a minute, so Start and End can lag the real change by up to
                        // a minute.
                        Thread.Sleep(60000);
                    }
                };
                // A background thread does not keep the process alive. The loop has no exit of its
                // own.
                new Thread(ts) { IsBackground = true }.Start();
            }
            catch (Exception ex)
            {
                // This catch covers only creating and starting the thread, not exceptions thrown
                // inside the loop.
                Logger.Report_Error(ex, "SystemEvents\nCheckSystemIsIdle_Worker");
            }
        }

        /// <summary>
        /// Idle time is the current tick count minus the tick of the last input, both in
        /// milliseconds. The subtraction is unsigned 32-bit, so it stays correct when the counter
        /// wraps after about 49.7 days: 100 minus 4294967196 wraps to 200 ms. If GetLastInputInfo
        /// fails, zero is returned, which the idle loop counts as recent input.
        /// </summary>
        static TimeSpan GetIdleTime()
        {
            TimeSpan ts = TimeSpan.FromMilliseconds(0);
            LASTINPUTINFO lastInput = new LASTINPUTINFO();
            lastInput.cbSize = LASTINPUTINFO.SizeOf;
            lastInput.dwTime = 0;

            if (GetLastInputInfo(ref lastInput))
            {
                ts = TimeSpan.FromMilliseconds(unchecked((uint)GetTickCount() - lastInput.dwTime));
            }

            return ts;
        }

        /// <summary>
        /// Other session-switch reasons are ignored. The flag change and its event are made inside
        /// the same lock, so a lock and an unlock cannot interleave their updates.
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                lock (_lockMutex)
                {
                    _isLocked = true;
                    LockState(new SystemLockEventArg(SystemLockState.Locked));
                }
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                lock (_lockMutex)
                {
                    _isLocked = false;
                    LockState(new SystemLockEventArg(SystemLockState.Unlocked));
                }
            }
        }
    }

    /// <summary>
    /// Constructor-only carriers: their properties have private setters and are set once at
    /// construction.
    /// </summary>
    public class SystemIdleEventArg
    {
        public SystemIdleMode Mode { get; private set; }

        public SystemIdleEventArg(SystemIdleMode _mode)
        {
            Mode = _mode;
        }
    }

    public class SystemPowerModeEventArg
    {
        public SystemPowerMode Mode { get; private set; }
        public string Description { get; private set; }

        public SystemPowerModeEventArg(SystemPowerMode _mode, string _description)
        {
            Mode = _mode;
            Description = _description;
        }
    }

    public class SystemLockEventArg
    {
        public SystemLockState State { get; private set; }
        public SystemLockEventArg(SystemLockState _state)
        {
            State = _state;
        }
    }
}
