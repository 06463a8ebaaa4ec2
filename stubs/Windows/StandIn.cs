// Stand-in for Windows itself (not part of the program): what Windows gives the program and Mono
// lacks here. It makes the program's own Environment.OSVersion read Windows NT 10.0, plays the
// browser engine for every WebBrowser the program makes (pages load, script calls are printed
// and recorded), plays the message boxes (shown and answered from standard input by the
// launcher, answered from a queue in the tests) and the user's default browser.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using HarmonyLib;
using Newtonsoft.Json;

namespace TordaVel.StandIns
{
    /// <summary>One script call the program made on a page.</summary>
    public class ScriptCall
    {
        public string Page;
        public string Name;
        public object[] Args;
        public override string ToString() { return Page + " <- " + Name + "(" + StandIn.Json(Args) + ")"; }
    }

    /// <summary>One message box the program showed.</summary>
    public class Box
    {
        public string Caption;
        public string Text;
        public MessageBoxButtons Buttons;
    }

    /// <summary>Thrown in place of Environment.Exit in the tests.</summary>
    public class ProgramExitException : Exception
    {
        public ProgramExitException(int code) : base("The program called Environment.Exit(" + code + ")") { }
    }

    public static class StandIn
    {
        static TextWriter _output;
        static readonly object OutputLock = new object();
        static bool _interactive;
        static Harmony _harmony;

        public static readonly List<ScriptCall> ScriptCalls = new List<ScriptCall>();
        public static readonly List<Box> Boxes = new List<Box>();
        public static readonly List<Uri> Loads = new List<Uri>();
        public static readonly Queue<DialogResult> Answers = new Queue<DialogResult>();
        public static TordaVel.GUI.Forms.WebForm MainForm;
        public static ApplicationContext TrayContext;

        static readonly List<WeakReference<WebBrowser>> Browsers = new List<WeakReference<WebBrowser>>();
        static readonly ConditionalWeakTable<WebBrowser, Page> Pages = new ConditionalWeakTable<WebBrowser, Page>();
        static readonly ConditionalWeakTable<HtmlDocument, Page> PageOfDocument = new ConditionalWeakTable<HtmlDocument, Page>();
        static Form _openBox;

        /// <summary>What the stand-in engine keeps for one WebBrowser.</summary>
        class Page
        {
            public WebBrowser Browser;
            public Uri Url;
            public string Name = "about:blank";
            public WebBrowserReadyState State = WebBrowserReadyState.Uninitialized;
            public HtmlDocument Document;
        }

        public static void Install(TextWriter output, bool interactive)
        {
            if (_harmony != null) return;
            _output = output;
            _interactive = interactive;
            _harmony = new Harmony("TordaVel.StandIns");

            // The program's own calls of Environment.OSVersion (and in the tests Environment.Exit).
            var transpiler = new HarmonyMethod(typeof(StandIn), nameof(ProgramCallsTranspiler));
            // Only methods of the program's assembly are rewritten, so libraries reading
            // Environment.OSVersion still get the host's value.
            foreach (var method in ProgramMethodsCalling(typeof(TordaVel.MVP.Presenter).Assembly))
                _harmony.Patch(method, transpiler: transpiler);

            // Windows starts TordaVel.exe itself: Application's product name, version and executable
            // path are those of the program, not of the launcher or the test runner.
            Prefix(typeof(Application).GetProperty("ProductName").GetGetMethod(), nameof(ProductName));
            Prefix(typeof(Application).GetProperty("ProductVersion").GetGetMethod(), nameof(ProductVersion));
            Prefix(typeof(Application).GetProperty("ExecutablePath").GetGetMethod(), nameof(ExecutablePath));

            // The browser engine.
            var wb = typeof(WebBrowser);
            Prefix(wb.GetMethod("Navigate", new[] { typeof(string) }), nameof(NavigateString));
            Prefix(wb.GetMethod("Navigate", new[] { typeof(Uri) }), nameof(NavigateUri));
            Prefix(wb.GetProperty("Url").GetGetMethod(), nameof(GetUrl));
            Prefix(wb.GetProperty("ReadyState").GetGetMethod(), nameof(GetReadyState));
            Prefix(wb.GetProperty("Document").GetGetMethod(), nameof(GetDocument));
            var doc = typeof(HtmlDocument);
            Prefix(doc.GetMethod("InvokeScript", new[] { typeof(string) }), nameof(InvokeScriptNoArgs));
            Prefix(doc.GetMethod("InvokeScript", new[] { typeof(string), typeof(object[]) }), nameof(InvokeScript));
            Prefix(doc.GetMethod("ExecCommand", new[] { typeof(string), typeof(bool), typeof(object) }), nameof(ExecCommand));

            // The user's default browser, which takes the http(s) addresses started through the shell.
            _harmony.Patch(typeof(System.Diagnostics.Process).GetMethod("Start", Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(StandIn), nameof(ProcessStart)));

            // Message boxes.
            foreach (var show in typeof(MessageBox).GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => m.Name == "Show"))
                _harmony.Patch(show, prefix: new HarmonyMethod(typeof(StandIn), nameof(MessageBoxShow)),
                    postfix: new HarmonyMethod(typeof(StandIn), nameof(MessageBoxShown)));
            var boxForm = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic);
            if (boxForm != null)
                foreach (var ctor in boxForm.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    _harmony.Patch(ctor, postfix: new HarmonyMethod(typeof(StandIn), nameof(BoxFormMade)));

            _harmony.Patch(typeof(TordaVel.SystemTray.CustomApplicationContext).GetConstructors()[0],
                prefix: new HarmonyMethod(typeof(StandIn), nameof(TrayContextMade)));
            // What the program reports before it ends (Logger.Report_Error shows a box, then exits).
            Prefix(typeof(TordaVel.Utils.Logger).GetMethod("Report_Error", new[] { typeof(Exception), typeof(string), typeof(object) }), nameof(ErrorReported));
            _harmony.Patch(typeof(TordaVel.GUI.Forms.WebForm).GetConstructor(Type.EmptyTypes),
                postfix: new HarmonyMethod(typeof(StandIn), nameof(WebFormMade)));
        }

        static void Prefix(MethodBase method, string name)
        {
            _harmony.Patch(method, prefix: new HarmonyMethod(typeof(StandIn), name));
        }

        public static void WriteLine(string line)
        {
            lock (OutputLock)
            {
                _output.WriteLine(line);
                _output.Flush();
            }
        }

        public static string Json(object value)
        {
            try { return JsonConvert.SerializeObject(value, Formatting.None); }
            catch (Exception) { return Convert.ToString(value); }
        }

        #region Environment

        static readonly MethodInfo OSVersionGetter = typeof(Environment).GetProperty("OSVersion").GetGetMethod();
        static readonly MethodInfo ExitMethod = typeof(Environment).GetMethod("Exit", new[] { typeof(int) });

        static IEnumerable<MethodBase> ProgramMethodsCalling(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes())
            {
                var flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                foreach (MethodBase method in type.GetMethods(flags).Cast<MethodBase>().Concat(type.GetConstructors(flags)))
                {
                    if (method.IsAbstract || method.ContainsGenericParameters || method.GetMethodBody() == null) continue;
                    bool calls;
                    try
                    {
                        calls = PatchProcessor.ReadMethodBody(method).Any(i => Equals(i.Value, OSVersionGetter) || (!_interactive && Equals(i.Value, ExitMethod)));
                    }
                    catch (Exception) { continue; }
                    if (calls) yield return method;
                }
            }
        }

        static IEnumerable<CodeInstruction> ProgramCallsTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(OSVersionGetter))
                    instruction.operand = typeof(StandIn).GetMethod(nameof(WindowsVersion));
                else if (!_interactive && instruction.Calls(ExitMethod))
                    instruction.operand = typeof(StandIn).GetMethod(nameof(Exit));
                yield return instruction;
            }
        }

        static readonly Assembly ProgramAssembly = typeof(TordaVel.MVP.Presenter).Assembly;

        static bool ProductName(ref string __result)
        {
            __result = ProgramAssembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
            return false;
        }

        static bool ProductVersion(ref string __result)
        {
            __result = ProgramAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            return false;
        }

        static bool ExecutablePath(ref string __result)
        {
            __result = ProgramAssembly.Location;
            return false;
        }

        public static OperatingSystem WindowsVersion()
        {
            return new OperatingSystem(PlatformID.Win32NT, new Version(10, 0, 19045, 0));
        }

        public static readonly List<int> Exits = new List<int>();

        public static void Exit(int code)
        {
            lock (Exits) Exits.Add(code);
            WriteLine("exit <- " + code);
            // Unlike Environment.Exit, this does not end the process: the exception unwinds
            // through the program, and any of its catch blocks for Exception catch it too.
            throw new ProgramExitException(code);
        }

        #endregion

        #region Browser engine

        static Page PageOf(WebBrowser browser)
        {
            return Pages.GetValue(browser, b =>
            {
                lock (Browsers) Browsers.Add(new WeakReference<WebBrowser>(b));
                var page = new Page { Browser = b };
                // The document is made without running a constructor, so all its fields keep
                // default values. It wraps no DOM, unlike WinForms, and stands for its page only
                // through PageOfDocument.
                page.Document = (HtmlDocument)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(HtmlDocument));
                PageOfDocument.Add(page.Document, page);
                return page;
            });
        }

        /// <summary>The live browsers, newest first.</summary>
        public static List<WebBrowser> LiveBrowsers()
        {
            lock (Browsers)
            {
                var list = new List<WebBrowser>();
                foreach (var r in Browsers)
                    if (r.TryGetTarget(out var b) && !b.IsDisposed) list.Add(b);
                list.Reverse();
                return list;
            }
        }

        /// <summary>The file name of the page the browser shows.</summary>
        public static string PageName(WebBrowser browser)
        {
            return PageOf(browser).Name;
        }

        static bool NavigateString(WebBrowser __instance, string __0)
        {
            Navigate(__instance, __0);
            return false;
        }

        static bool NavigateUri(WebBrowser __instance, Uri __0)
        {
            Navigate(__instance, __0.IsAbsoluteUri && __0.IsFile ? __0.LocalPath + __0.Query : __0.OriginalString);
            return false;
        }

        /// <summary>
        /// Reads the page file (backslashes are folder separators), then on the browser's thread
        /// raises DocumentCompleted and calls window.external.OnCompleteLoading(location.href), as
        /// each page does when loaded. A missing file loads an error page, as a browser does.
        /// </summary>
        static void Navigate(WebBrowser browser, string target)
        {
            var page = PageOf(browser);
            string path = target.Replace('\\', '/');
            string query = "";
            int q = path.IndexOfAny(new[] { '?', '#' });
            if (q >= 0) { query = path.Substring(q); path = path.Substring(0, q); }
            if (path.StartsWith("file://")) path = new Uri(path).LocalPath;
            var url = new Uri(new Uri(path).AbsoluteUri + query);
            if (!url.IsFile) path = url.AbsolutePath;
            bool web = url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps;
            // http and https addresses are never fetched; they count as loaded. Other addresses
            // load only when the file exists, and an absent file still completes, as a browser
            // showing its error page does.
            bool found = !web && File.Exists(path);
            if (found) File.ReadAllText(path);
            page.Url = url;
            page.Name = Path.GetFileName(path);
            page.State = WebBrowserReadyState.Loading;

            Action complete = () =>
            {
                if (browser.IsDisposed) return;
                page.State = WebBrowserReadyState.Complete;
                lock (Loads) Loads.Add(url);
                WriteLine(page.Name + " loaded " + url + (found || web ? "" : " (no such file: error page)"));
                try
                {
                    typeof(WebBrowser).GetMethod("OnDocumentCompleted", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(browser, new object[] { new WebBrowserDocumentCompletedEventArgs(url) });
                    var external = browser.ObjectForScripting;
                    // OnCompleteLoading runs only for a file that was found; web addresses and
                    // error pages get DocumentCompleted alone.
                    var onLoad = found && external != null ? external.GetType().GetMethod("OnCompleteLoading", new[] { typeof(string) }) : null;
                    if (onLoad != null) onLoad.Invoke(external, new object[] { url.ToString() });
                }
                catch (TargetInvocationException e)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            };
            var context = SynchronizationContext.Current;
            // The completion is posted to a Windows Forms context or queued on a created handle;
            // only when neither exists does it run before Navigate returns, unlike a real
            // WebBrowser, which raises DocumentCompleted later from its message loop.
            if (context is WindowsFormsSynchronizationContext)
                context.Post(_ => complete(), null);
            else if (browser.IsHandleCreated)
                browser.BeginInvoke(complete);
            else
                complete();
        }

        static bool GetUrl(WebBrowser __instance, ref Uri __result)
        {
            __result = PageOf(__instance).Url;
            return false;
        }

        static bool GetReadyState(WebBrowser __instance, ref WebBrowserReadyState __result)
        {
            __result = PageOf(__instance).State;
            return false;
        }

        static bool GetDocument(WebBrowser __instance, ref HtmlDocument __result)
        {
            __result = PageOf(__instance).Document;
            return false;
        }

        static bool InvokeScriptNoArgs(HtmlDocument __instance, string __0, ref object __result)
        {
            __result = Script(__instance, __0, null);
            return false;
        }

        static bool InvokeScript(HtmlDocument __instance, string __0, object[] __1, ref object __result)
        {
            __result = Script(__instance, __0, __1);
            return false;
        }

        static bool ExecCommand(HtmlDocument __instance, string __0, bool __1, object __2)
        {
            Script(__instance, "execCommand", new[] { __0, __1, __2 });
            return false;
        }

        /// <summary>Prints and records one script call; the stand-in pages return nothing.</summary>
        static object Script(HtmlDocument document, string name, object[] args)
        {
            PageOfDocument.TryGetValue(document, out var page);
            var call = new ScriptCall { Page = page != null ? page.Name : "?", Name = name, Args = args ?? new object[0] };
            lock (ScriptCalls) ScriptCalls.Add(call);
            WriteLine(call.ToString());
            // Unlike a real page, whose functions can return values, every script call and
            // execCommand gives null here.
            return null;
        }

        #endregion

        #region Default browser

        public static readonly List<string> BrowserAddresses = new List<string>();

        /// <summary>
        /// Plays the user's default browser: an http(s) address started through the shell is printed
        /// as "browser &lt;- ADDRESS" and recorded, and Start returns as on Windows when the browser
        /// takes the address (no process of its own: Process.Start gives null). Anything else starts
        /// as usual.
        /// </summary>
        static bool ProcessStart(System.Diagnostics.Process __instance, ref bool __result)
        {
            var info = __instance.StartInfo;
            if (!info.UseShellExecute || !Uri.TryCreate(info.FileName, UriKind.Absolute, out var address)
                || (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps))
                return true;
            lock (BrowserAddresses) BrowserAddresses.Add(info.FileName);
            WriteLine("browser <- " + info.FileName);
            // The original Start is skipped and false is returned, as Windows does when the shell
            // hands the address to a browser; Process.Start(ProcessStartInfo) then gives null.
            __result = false;
            return false;
        }

        #endregion

        #region Message boxes

        static void WebFormMade(TordaVel.GUI.Forms.WebForm __instance)
        {
            MainForm = __instance;
        }

        static void TrayContextMade(ApplicationContext __instance)
        {
            TrayContext = __instance;
        }

        static void ErrorReported(Exception __0, string __1)
        {
            if (__0 != null && !(__0 is ThreadAbortException))
                WriteLine("report_error <- " + __1?.Replace("\n", " ") + ": " + __0);
        }

        static void BoxFormMade(Form __instance)
        {
            _openBox = __instance;
        }

        static bool MessageBoxShow(MethodBase __originalMethod, object[] __args, ref DialogResult __result)
        {
            var parameters = __originalMethod.GetParameters();
            object Arg(string name)
            {
                // Show overloads differ in their parameters, so arguments are looked up by
                // parameter name; an overload without buttons counts as OK.
                int i = Array.FindIndex(parameters, p => p.Name == name);
                return i >= 0 ? __args[i] : null;
            }
            var box = new Box
            {
                Caption = (string)Arg("caption") ?? "",
                Text = (string)Arg("text") ?? "",
                Buttons = (MessageBoxButtons)(Arg("buttons") ?? MessageBoxButtons.OK)
            };
            lock (Boxes) Boxes.Add(box);
            WriteLine("box <- " + box.Caption + ": " + box.Text.Replace("\r", "").Replace("\n", "\\n"));
            // When interactive, the real box is shown and waits for an answer command; in the
            // tests no box is shown.
            if (_interactive) return true;

            lock (Answers)
            {
                if (Answers.Count > 0)
                    __result = Answers.Dequeue();
                else
                    __result = box.Buttons == MessageBoxButtons.YesNo || box.Buttons == MessageBoxButtons.YesNoCancel ? DialogResult.Yes
                             : box.Buttons == MessageBoxButtons.RetryCancel ? DialogResult.Retry
                             : box.Buttons == MessageBoxButtons.AbortRetryIgnore ? DialogResult.Abort : DialogResult.OK;
            }
            return false;
        }

        static void MessageBoxShown(DialogResult __result)
        {
            WriteLine("box -> " + __result);
        }

        /// <summary>Closes the open message box with the given result, as its button does.</summary>
        public static void Answer(DialogResult result)
        {
            // _openBox is the last MessageBoxForm made, so only the newest box can be answered;
            // the result is set and the box is closed later on its UI thread.
            var box = _openBox;
            if (box == null || box.IsDisposed || !box.Visible)
            {
                WriteLine("error: no message box is open");
                return;
            }
            box.BeginInvoke(new Action(() =>
            {
                box.DialogResult = result;
                box.Close();
            }));
        }

        #endregion
    }
}
