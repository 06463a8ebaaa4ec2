namespace TordaVel.AppMutex
{
    // SKELETON: the scheduling issue writes this class for real.
    public static class SingleInstance
    {
        public static readonly int WM_SHOWFIRSTINSTANCE = 0x8001;
        public static readonly int WM_SCHEDULEDSCAN = 0x8002;
        public static readonly int WM_DAILYSECRETSCAN = 0x8003;

        public static bool Start() { return true; }
        public static void Stop() { }
        public static void ShowFirstInstance(bool isScheduled, bool isDailyScan) { }
    }
}
