/*
 * Checks command-line parsing and the settings file without the running program, and a silent
 * start with it. Parse calls the private static Program.ProcessCommandLineArgs by reflection, and
 * the test using it puts back in finally the four general settings that parsing overwrites. The
 * settings test writes a PersistentValue, then reads it back both through XmlHelper on
 * settings.xml and through a new PersistentValue. SilentStartTests joins the "Program" collection
 * to share ProgramFixture's running program, and checks its window, the page it loaded and that no
 * scan is under way.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TordaVel.MVP;
using TordaVel.Scanner;
using TordaVel.Settings;
using TordaVel.UserSettings;
using TordaVel.Utils;
using Xunit;

namespace TordaVel.Tests
{
    public class StartupTests
    {
        static Program.CommandLineArgs Parse(params string[] args)
        {
            // The method is private, so it is found by reflection; wrapping args in an object[]
            // passes it as the one string[] parameter instead of spreading it.
            var parse = typeof(Program).GetMethod("ProcessCommandLineArgs", BindingFlags.NonPublic | BindingFlags.Static);
            return (Program.CommandLineArgs)parse.Invoke(null, new object[] { args });
        }

        [Fact]
        public void CommandLineOptionsReachTheirSettings()
        {
            var settings = GeneralSettings.GetInstance();
            // Parsing writes these settings and they persist, so they are saved here and restored
            // in finally for the tests that follow.
            string uuid = settings.UUID.Value, clickId = settings.ClickID.Value, subSource = settings.SubSource.Value;
            bool lightbox = settings.ShowActivateLightbox.Value;
            try
            {
                var watch = Stopwatch.StartNew();
                // The known options are mixed with ones the parser must pass over: an unknown flag
                // and -delay values of 0, 7201 and a non-number.
                var flags = Parse("-UID={ab-12}", "-ClickID=777", "-SubSource=mail", "-unknown", "-delay=0", "-delay=7201",
                                  "-delay=soon", "-silent", "-boot", "-showActvLighbox=1");
                // Less than a second elapsed shows that none of the -delay values made the parse
                // wait.
                Assert.True(watch.ElapsedMilliseconds < 1000);
                // The braces around the -UID value are not kept in UUID.
                Assert.Equal("ab-12", settings.UUID.Value);
                Assert.Equal("777", settings.ClickID.Value);
                Assert.Equal("mail", settings.SubSource.Value);
                Assert.True(settings.ShowActivateLightbox.Value);
                Assert.True(flags.SilentMode && flags.IsLaunchOnBoot);
                Assert.False(flags.IsScheduled || flags.IsDailyScan || flags.IsUninstall);

                // The lightbox option is read from every argument, also one that set another
                // option: its value is then the rest of that argument, so not "1".
                Parse("-ClickID=9-showActvLighbox=1");
                Assert.Equal("9-showActvLighbox=1", settings.ClickID.Value);
                Assert.False(settings.ShowActivateLightbox.Value);

                // A null argument array gives the type's default value.
                Assert.Equal(default(Program.CommandLineArgs), Parse(null));
            }
            finally
            {
                settings.UUID.Value = uuid;
                settings.ClickID.Value = clickId;
                settings.SubSource.Value = subSource;
                settings.ShowActivateLightbox.Value = lightbox;
            }
        }

        [Fact]
        public void SettingWrittenIsReadBackFromTheSettingsFile()
        {
            // Name, section and default value; setting Value is expected to write through to
            // settings.xml at once.
            var setting = new PersistentValue("StartupTestValue", "StartupTests", "first");
            setting.Value = "a <b> & \"c\"";

            var file = new XmlHelper(Application.StartupPath + @"\settings.xml");
            // The stored text holds XML-special characters, so this shows they are escaped on
            // writing and given back unchanged on reading.
            Assert.Equal("a <b> & \"c\"", file.GetElement("StartupTestValue", "StartupTests"));
            Assert.Equal("en", file.GetElement("Language", "GeneralSettings"));
            // A name with no element in the file reads as null.
            Assert.Null(file.GetElement("NoSuchValue", "StartupTests"));
            // A fresh PersistentValue with the same name and section reads the stored text, not
            // its default "first".
            Assert.Equal("a <b> & \"c\"", new PersistentValue("StartupTestValue", "StartupTests", "first").Value);
        }
    }

    [Collection("Program")]
    public class SilentStartTests
    {
        readonly ProgramFixture _program;

        public SilentStartTests(ProgramFixture program)
        {
            _program = program;
        }

        [Fact]
        public void SilentStartMakesTheMainWindowOnMainPageAndStartsNoScan()
        {
            Assert.NotNull(_program.Form);
            // StandIn.Loads records each URL the window loaded.
            Assert.Contains(TordaVel.StandIns.StandIn.Loads.ToList(), url => url.AbsolutePath.EndsWith("/WebUI/en/main.html"));
            // Scanner is a private static property of Presenter, reached by reflection.
            var scanner = (DriversScanner)typeof(Presenter).GetProperty("Scanner", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.NotNull(scanner);
            Assert.True(TordaVel.UI.Pages.SystemScan.IsInitialized && TordaVel.UI.Pages.Update.IsInitialized && TordaVel.UI.Pages.AboutPage.IsInitialized);
            // Gives a scan begun at start time a second to show in the status before it is
            // checked.
            System.Threading.Thread.Sleep(1000);
            Assert.NotEqual(ScannerStatus.ScanningInProgress, scanner.ScannerStatus);
            Assert.Empty(_program.Boxes.Where(b => b.Text.Contains("critical error")));
        }
    }
}
