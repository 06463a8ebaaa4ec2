using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using TordaVel.GUI.Forms;
using Xunit;

namespace TordaVel.Tests
{
    /// <summary>
    /// The pages, popups and toasters: the jobs run through the program (fixture), then the rules
    /// they rest on, then what the HTML views must hold for the C# that calls them.
    /// </summary>
    public class PagesTests
    {
        #region Rules

        /// <summary>
        /// A dismissed driver is known again in the next scan's new Driver object by its hardware
        /// id, once only, in the stored settings; other drivers are still offered.
        /// </summary>
        [Fact]
        public void DismissedDriverIsKnownByItsHardwareIdAndStored()
        {
            var stored = UserSettings.GeneralSettings.GetInstance().DismissedDrivers;
            string before = stored.Value;
            try
            {
                stored.Value = "";
                Toasters.Dismissed.Instance.Dismiss(new Scanner.Driver { Name = "Webcam", WindowsHardwareIdentifier = @"USB\VID_046D&PID_0825" });
                Toasters.Dismissed.Instance.Dismiss(new Scanner.Driver { Name = "Webcam", WindowsHardwareIdentifier = @"USB\VID_046D&PID_0825" });

                Assert.True(Toasters.Dismissed.Instance.IsDismissed(new Scanner.Driver { Name = "Webcam", WindowsHardwareIdentifier = @"USB\VID_046D&PID_0825" }));
                Assert.False(Toasters.Dismissed.Instance.IsDismissed(new Scanner.Driver { Name = "Webcam", WindowsHardwareIdentifier = @"USB\VID_046D&PID_0826" }));
                Assert.Equal("[\"USB\\\\VID_046D&PID_0825\"]", stored.Value);
            }
            finally
            {
                stored.Value = before;
            }
        }

        #endregion

        #region The views

        static readonly string WebUI = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebUI", "en");

        static string Read(string page) { return File.ReadAllText(Path.Combine(WebUI, page)); }

        /// <summary>Each page, the class its window.external is, and the models the C# sets on it.</summary>
        public static IEnumerable<object[]> Views()
        {
            yield return new object[] { "main.html", typeof(WebForm), "Main:MainModel Popups:RegisterNow Popups:RegistrationFlowModel Popups:ActivationLightboxModel Popups:UpdateDriversModel Update:UpdateModel" };
            yield return new object[] { "system_scan.html", typeof(WebForm), "SystemScan:SystemInfoModel SystemScan:ProgressModel SystemScan:DriversCategoryModel SystemScan:ScanSummaryModel" };
            yield return new object[] { "overview.html", typeof(WebForm), "Overview:OverviewModel" };
            yield return new object[] { "about.html", typeof(WebForm), "About:AboutModel" };
            yield return new object[] { "settings.html", typeof(WebForm), "" };
            yield return new object[] { "toasters/installavailable.html", typeof(TrayNotificationForm), "Toasters:InstallAvailableModel" };
            yield return new object[] { "toasters/UpdatesAvailable.html", typeof(TrayNotificationForm), "Toasters:UpdatesAvailableModel" };
            yield return new object[] { "toasters/updatefromweb.html", typeof(UpdateDriverFromWeb), "Toasters:UpdateFromWebModel" };
        }

        /// <summary>
        /// Every window.external call names a public method of the page's scripting class with as
        /// many parameters, a number given for an enum parameter is one of its values, the page
        /// reports its loading, and the models the C# sets are registered under their domain.
        /// </summary>
        [Theory]
        [MemberData(nameof(Views))]
        public void PageCallsWhatItsWindowHasAndHoldsItsModels(string page, Type external, string models)
        {
            string html = Read(page);
            Assert.Contains("window.external.OnCompleteLoading(location.href)", html);
            Assert.Contains("common.js\"></script>", html);
            foreach (Match call in Regex.Matches(html, @"window\.external\.(\w+)\("))
            {
                List<string> args = Arguments(html, call.Index + call.Length);
                string name = call.Groups[1].Value;
                MethodInfo method = external.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Count);
                Assert.True(method != null, page + ": " + external.Name + " has no " + name + " with " + args.Count + " parameters");
                ParameterInfo[] parameters = method.GetParameters();
                for (int i = 0; i < args.Count; i++)
                {
                    if (parameters[i].ParameterType.IsEnum && Regex.IsMatch(args[i], @"^\d+$"))
                        Assert.True(Enum.IsDefined(parameters[i].ParameterType, int.Parse(args[i])), page + ": " + name + "(" + args[i] + ")");
                }
            }
            foreach (string model in models.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = model.Split(':');
                Assert.Matches(@"Domains\." + parts[0] + @" = \{[\s\S]*\b" + parts[1] + @": \{", html);
            }
        }

        /// <summary>The script functions the forms invoke by name (WebForm, the toaster forms).</summary>
        [Fact]
        public void PagesHoldTheFunctionsTheFormsInvoke()
        {
            string common = Read("common.js");
            foreach (string function in new[] { "callObjectMethodOnDomain", "SetElementInnerHtml", "SetElementProperty", "SetElementPropertyByClassName", "setSprite", "HideAllPopups" })
                Assert.Contains("function " + function + "(", common);
            string main = Read("main.html");
            foreach (string function in new[] { "navigateToTab", "callObjectMethodInIframeDomain" })
                Assert.Contains("function " + function + "(", main);
            foreach (string tab in new[] { MVP.Tabs.SystemScan, MVP.Tabs.Overview, MVP.Tabs.Settings, MVP.Tabs.About, "nav_update", "register_now_nav", "register_now_naw" })
                Assert.Contains("id=\"" + tab + "\"", main);
        }

        /// <summary>The arguments of a call whose '(' ends just before start, split at depth 0.</summary>
        static List<string> Arguments(string text, int start)
        {
            var args = new List<string>();
            int depth = 0, from = start;
            char quote = '\0';
            for (int i = start; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0') { if (c == '\\') i++; else if (c == quote) quote = '\0'; continue; }
                if (c == '\'' || c == '"') quote = c;
                else if (c == '(' || c == '[' || c == '{') depth++;
                else if ((c == ',' && depth == 0) || ((c == ')' || c == ']' || c == '}') && depth-- == 0))
                {
                    string arg = text.Substring(from, i - from).Trim();
                    if (arg.Length > 0 || c == ',') args.Add(arg);
                    if (c != ',') return args;
                    from = i + 1;
                }
            }
            throw new FormatException("unclosed call at " + start);
        }

        #endregion
    }
}
