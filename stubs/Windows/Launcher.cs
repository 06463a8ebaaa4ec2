// Stand-in for Windows starting the program (not part of the program): seeds the machine's
// devices, installs the Windows stand-in (StandIn.cs), reads commands from standard input
// (Commands.cs; not with /DumpConstants, which reads Enter itself), then starts the real
// Program.Main(args) on an STA thread, and ends the process once it has returned.
using System;
using System.Runtime.InteropServices;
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
            // With /DumpConstants the program reads its own console (Enter ends it); nothing to command.
            if (Array.IndexOf(args, "/DumpConstants") < 0)
                new Thread(Commands.ReadStandardInput) { IsBackground = true, Name = "stdin" }.Start();

            var main = new Thread(() => typeof(TordaVel.MVP.Presenter).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            main.Join();

            // Windows ends the process once Program.Main has returned (the program's tray context
            // kills it when finalized). Mono runs that finalizer late, or after the X connection is
            // closed, so the process ends here at once, running no finalizer.
            Console.Out.Flush();
            Console.Error.Flush();
            _exit(0);
        }

        [DllImport("libc")]
        static extern void _exit(int status);
    }
}
