using System.Reflection;

namespace TordaVel.StandIns
{
    /// <summary>
    /// Stand-in for Windows starting the program: starts the real Program.Main(args).
    /// </summary>
    public static class Launcher
    {
        [System.STAThread]
        public static void Main(string[] args)
        {
            Devices.Seed();
            typeof(TordaVel.MVP.Presenter).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }
    }
}
