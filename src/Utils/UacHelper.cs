namespace TordaVel.UacHelper
{
    // SKELETON: the scheduling issue writes this class for real.
    public static class UAC
    {
        public static void KillProcess(string processName, bool exceptCurrent) { }
    }
}
