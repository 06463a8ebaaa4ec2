using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TordaVel.GUI.Forms;
using TordaVel.MVP;
using TordaVel.StandIns;
using Xunit;

// The tests share one process with the program's singletons: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TordaVel.Tests
{
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture> { }

    /// <summary>
    /// The program started once for the tests of the "Program" collection, as Windows starts it
    /// with -silent: the Windows stand-in (stubs/Windows) plays the browser and the message boxes;
    /// what it prints goes to standin.log in the test folder.
    /// </summary>
    public class ProgramFixture
    {
        /// <summary>What the program threw out of Program.Main or on its UI thread.</summary>
        public readonly List<Exception> Errors = new List<Exception>();
        readonly Thread _ui;

        public ProgramFixture()
        {
            Devices.Seed();
            var log = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standin.log"), false) { AutoFlush = true };
            StandIn.Install(log, false);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => StandIn.WriteLine("error: unhandled on a thread of the program: " + e.ExceptionObject);
            _ui = new Thread(() =>
            {
                Application.ThreadException += (s, e) => { lock (Errors) Errors.Add(e.Exception); StandIn.WriteLine("error: " + e.Exception); };
                try
                {
                    typeof(Presenter).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "-silent" } });
                }
                catch (Exception ex)
                {
                    lock (Errors) Errors.Add(ex.InnerException ?? ex);
                    StandIn.WriteLine("error: " + (ex.InnerException ?? ex));
                }
            }) { IsBackground = true, Name = "program UI" };
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.Start();
            if (!WaitFor(() => Errors.Count > 0 || (Form != null && Form.IsHandleCreated && Form.Presenter != null && StandIn.Loads.Count > 0), 60000))
                throw new TimeoutException("The program did not start within a minute (see standin.log).");
            // The program's tray context kills the process when finalized, and Mono finalizes
            // everything when the runner exits: that is kept from ending the runner early.
            if (StandIn.TrayContext != null) GC.SuppressFinalize(StandIn.TrayContext);
            if (Errors.Count > 0)
                throw new Exception("The program did not start (see standin.log): " + Errors[0].Message + " after "
                    + string.Join(" | ", Boxes.Select(b => b.Caption + ": " + b.Text)), Errors[0]);
        }

        public WebForm Form { get { return StandIn.MainForm; } }
        public IPresenter Presenter { get { return Form.Presenter; } }

        /// <summary>The script calls the program made on its pages, oldest first.</summary>
        public List<ScriptCall> Calls { get { lock (StandIn.ScriptCalls) return StandIn.ScriptCalls.ToList(); } }
        public List<ScriptCall> CallsNamed(string name) { return Calls.Where(c => c.Name == name).ToList(); }
        public void ClearCalls() { lock (StandIn.ScriptCalls) StandIn.ScriptCalls.Clear(); }

        /// <summary>The message boxes shown, and the answers the next ones get (else OK, or Yes).</summary>
        public List<Box> Boxes { get { lock (StandIn.Boxes) return StandIn.Boxes.ToList(); } }
        public void ClearBoxes() { lock (StandIn.Boxes) StandIn.Boxes.Clear(); }
        public void Answer(DialogResult result) { lock (StandIn.Answers) StandIn.Answers.Enqueue(result); }

        /// <summary>The addresses the program opened in the user's default browser, oldest first.</summary>
        public List<string> Browsed { get { lock (StandIn.BrowserAddresses) return StandIn.BrowserAddresses.ToList(); } }

        /// <summary>The exit codes the program ended with (Environment.Exit throws in the tests).</summary>
        public List<int> Exits { get { lock (StandIn.Exits) return StandIn.Exits.ToList(); } }

        /// <summary>Runs code on the program's UI thread and waits for it.</summary>
        public void Ui(Action action) { Form.Invoke(action); }
        public T Ui<T>(Func<T> func) { return (T)Form.Invoke(func); }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
