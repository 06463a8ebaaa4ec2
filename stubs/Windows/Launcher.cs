// Stand-in for Windows starting the program (not part of the program): seeds the machine's
// devices, installs the Windows stand-in (StandIn.cs), reads commands from standard input
// (Commands.cs), then starts the real Program.Main(args) on an STA thread.
using System;
using System.Threading;

namespace TordaVel.StandIns
{
    public static class Launcher
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Devices.Seed();
            StandIn.Install(Console.Out, true);
            new Thread(Commands.ReadStandardInput) { IsBackground = true, Name = "stdin" }.Start();

            var main = new Thread(() => typeof(TordaVel.MVP.Presenter).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            main.Join();
        }
    }
}
