// Stand-in for Windows itself (not part of the program): the launcher's standard input plays the
// user and Windows. One command a line:
//   external METHOD ARG...  calls that method of the page's window.external (ObjectForScripting)
//                           on the page's UI thread, as the page's buttons do; arguments are
//                           "quoted strings" (JSON escapes), numbers (also for enums), true/false
//   device NAME             a USB device arrives (WM_DEVICECHANGE / DBT_DEVICEARRIVAL to the main window)
//   power resume            the machine resumes (WM_POWERBROADCAST / PBT_APMRESUMEAUTOMATIC)
//   answer RESULT           closes the open message box with OK, Yes, No or Cancel
//   tray ITEM               clicks that item of the tray icon's menu (e.g. tray Update Now)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using TordaVel.GUI.Forms;

namespace TordaVel.StandIns
{
    public static class Commands
    {
        const int WM_DEVICECHANGE = 0x0219;
        const int DBT_DEVICEARRIVAL = 0x8000;
        const int WM_POWERBROADCAST = 0x0218;
        const int PBT_APMRESUMEAUTOMATIC = 0x0012;
        static readonly Guid UsbInterfaceClass = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");

        /// <summary>Reads commands from standard input until it ends.</summary>
        public static void ReadStandardInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                try
                {
                    Run(line.Trim());
                }
                catch (Exception ex)
                {
                    StandIn.WriteLine("error: " + ex.Message);
                }
            }
        }

        public static void Run(string line)
        {
            if (line.Length == 0) return;
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (command)
            {
                case "external": External(rest); break;
                case "device": Device(rest); break;
                case "power":
                    if (rest != "resume") throw new ArgumentException("power: only 'power resume'");
                    PowerResume();
                    break;
                case "answer":
                    StandIn.Answer((DialogResult)Enum.Parse(typeof(DialogResult), rest, true));
                    break;
                case "tray": Tray(rest); break;
                default: throw new ArgumentException("unknown command '" + command + "' (external, device, power, answer, tray)");
            }
        }

        static void External(string rest)
        {
            var words = Split(rest);
            if (words.Count == 0) throw new ArgumentException("external METHOD ARG...");
            string name = (string)words[0];
            var args = words.Skip(1).ToArray();
            foreach (var browser in StandIn.LiveBrowsers())
            {
                object target = browser.ObjectForScripting;
                // Browsers are tried newest first, and on each the first public method with this
                // name and argument count is taken, so overloads with the same count are not told
                // apart.
                var method = target?.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
                if (method == null) continue;
                var parameters = method.GetParameters();
                var values = args.Select((a, i) => ConvertTo(a, parameters[i].ParameterType)).ToArray();
                string page = StandIn.PageName(browser);
                // The call is queued on the browser's UI thread, so Run returns before it runs; a
                // non-void result or an exception is printed once it has run.
                browser.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        object result = method.Invoke(target, values);
                        if (method.ReturnType != typeof(void))
                            StandIn.WriteLine(page + " -> " + name + " = " + StandIn.Json(result));
                    }
                    catch (Exception ex)
                    {
                        StandIn.WriteLine("error: " + (ex.InnerException ?? ex));
                    }
                }));
                return;
            }
            throw new ArgumentException("no page's window.external has " + name + " with " + args.Length + " argument(s)");
        }

        static object ConvertTo(object value, Type type)
        {
            if (value == null) return null;
            if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            if (type == typeof(object)) return value;
            return Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
        }

        /// <summary>Splits "quoted strings" (JSON escapes), numbers, true/false and null.</summary>
        static List<object> Split(string text)
        {
            var words = new List<object>();
            int i = 0;
            while (i < text.Length)
            {
                if (char.IsWhiteSpace(text[i])) { i++; continue; }
                int start = i;
                if (text[i] == '"')
                {
                    i++;
                    while (i < text.Length && text[i] != '"') i += text[i] == '\\' ? 2 : 1;
                    i++;
                    words.Add(JsonConvert.DeserializeObject<string>(text.Substring(start, Math.Min(i, text.Length) - start)));
                    continue;
                }
                while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
                string word = text.Substring(start, i - start);
                // The first word stays the method name; later bare words become bool, null, a long
                // when they parse as an integer, or else a double (a bad number throws), e.g. 3
                // gives 3L and 1.5 gives 1.5, which ConvertTo then changes to the parameter's
                // type.
                if (words.Count == 0) words.Add(word);
                else if (word == "true" || word == "false") words.Add(word == "true");
                else if (word == "null") words.Add(null);
                else if (long.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n)) words.Add(n);
                else words.Add(double.Parse(word, CultureInfo.InvariantCulture));
            }
            return words;
        }

        static void Device(string name)
        {
            var form = StandIn.MainForm;
            if (form == null) throw new InvalidOperationException("the main window is not made yet");
            var dbi = new WebForm.DEV_BROADCAST_DEVICEINTERFACE
            {
                DeviceType = 5,
                ClassGuid = UsbInterfaceClass,
                Name = name
            };
            dbi.Size = Marshal.SizeOf(dbi);
            IntPtr buffer = Marshal.AllocHGlobal(dbi.Size);
            Marshal.StructureToPtr(dbi, buffer, false);
            // The memory is freed once WndProc has returned, so the program can read lParam only
            // during that call.
            Deliver(form, WM_DEVICECHANGE, (IntPtr)DBT_DEVICEARRIVAL, buffer, () => Marshal.FreeHGlobal(buffer));
        }

        static void PowerResume()
        {
            var form = (Form)typeof(TordaVel.Utils.SystemEvents).GetField("_this", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            if (form == null) throw new InvalidOperationException("the program's SystemEvents window is not made yet");
            Deliver(form, WM_POWERBROADCAST, (IntPtr)PBT_APMRESUMEAUTOMATIC, IntPtr.Zero, null);
        }

        static void Tray(string text)
        {
            var context = StandIn.TrayContext;
            if (context == null) throw new InvalidOperationException("the tray icon is not made yet");
            var icon = (NotifyIcon)context.GetType().GetField("notifyIcon", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(context);
            var item = icon.ContextMenuStrip.Items.Cast<ToolStripItem>().FirstOrDefault(i => i.Text == text);
            if (item == null) throw new ArgumentException("no tray menu item '" + text + "'");
            StandIn.MainForm.BeginInvoke(new Action(item.PerformClick));
        }

        /// <summary>Calls the window's WndProc with the message on its UI thread, as Windows does.</summary>
        public static void Deliver(Form form, int msg, IntPtr wParam, IntPtr lParam, Action done)
        {
            var wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
            form.BeginInvoke(new Action(() =>
            {
                try
                {
                    var args = new object[] { Message.Create(form.Handle, msg, wParam, lParam) };
                    wndProc.Invoke(form, args);
                }
                finally
                {
                    done?.Invoke();
                }
            }));
        }
    }
}
