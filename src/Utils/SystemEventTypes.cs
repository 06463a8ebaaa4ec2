namespace TordaVel.Utils
{
    public delegate void SystemIdleEventHandler(SystemIdleEventArg arg);
    public delegate void SystemPowerModeEventHandler(SystemPowerModeEventArg arg);
    public delegate void LockScreenEventHandler(SystemLockEventArg arg);

    public enum SystemIdleMode { Start, End }
    public enum SystemPowerMode { Suspend, Resumed }
    public enum SystemLockState { Locked, Unlocked }
}
