// Stand-in for the user's mouse and keyboard in the Rhino host: standard-input commands run on the
// Eto UI thread, each answered by `-- ok <word>` or `-- error <message>`.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Eto.Forms;
using Grasshopper2.UI;

namespace Rhino.Host
{
    static class Commands
    {
        public static void StartReader(Application app)
        {
            var t = new Thread(() => ReadLoop(app)) { IsBackground = true, Name = "stdin commands" };
            t.Start();
        }

        static void ReadLoop(Application app)
        {
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                int sp = line.IndexOf(' ');
                string word = sp < 0 ? line : line.Substring(0, sp);
                string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                if (word == "quit") { Console.WriteLine("-- ok quit"); break; }
                if (word == "wait")
                {
                    int ms;
                    if (int.TryParse(rest, out ms)) { Thread.Sleep(ms); Console.WriteLine("-- ok wait"); }
                    else Console.WriteLine("-- error wait needs milliseconds");
                    continue;
                }
                RunOnUi(word, rest);
            }
            app.AsyncInvoke(app.Quit);
        }

        /// <summary>
        /// Runs one command on the UI thread. If the command opens a modal dialog, the reader stops
        /// waiting (the dialog's loop runs the following commands) and reports ok.
        /// </summary>
        static void RunOnUi(string word, string rest)
        {
            string output = null;
            Exception error = null;
            int modals = HeadlessPlatform.ModalsStarted;
            var done = new ManualResetEventSlim();
            HeadlessPlatform.Post(() =>
            {
                try { output = Execute(word, rest); }
                catch (Exception e) { error = Program.Inner(e); }
                finally { done.Set(); }
            });
            while (!done.Wait(20))
                if (HeadlessPlatform.ModalsStarted != modals) { Console.WriteLine("-- ok " + word + " (a modal dialog is open)"); return; }
            if (!string.IsNullOrEmpty(output)) Console.WriteLine(output.TrimEnd('\r', '\n'));
            Console.WriteLine(error == null ? "-- ok " + word : "-- error " + OneLine(error.Message));
        }

        static string OneLine(string s) => (s ?? "").Replace("\r", " ").Replace("\n", " ");

        static string Execute(string word, string rest)
        {
            switch (word)
            {
                case "menu": return ClickMenu(rest);
                case "type": return Type(rest);
                case "press": return Press(rest);
                case "rclick": EditorOrThrow().Canvas.RightClick(rest); return null;
                case "meta": EditorOrThrow().ShowMetaData(rest); return null;
                case "search": EditorOrThrow().ShowSearch(rest); return null;
                case "functions": EditorOrThrow().ShowFunctionLibrary(); return null;
                case "help": return Grasshopper2.Documentation.Docs.OpenPage(rest);
                case "open": Grasshopper2.Doc.Document.Open(rest); return null;
                case "close": return CloseWindow(rest);
                case "print": return Print(rest);
                default: throw new InvalidOperationException("unknown command '" + word + "'");
            }
        }

        static Editor EditorOrThrow()
        {
            var ed = Editor.Instance;
            if (ed == null) throw new InvalidOperationException("no editor");
            return ed;
        }

        // ---- menu ----

        /// <summary>Menu text as shown: "&amp;" mnemonics and a trailing "(&amp;X)" removed.</summary>
        static string Plain(string text)
        {
            if (text == null) return "";
            var t = Regex.Replace(text.Trim(), @"\(&.\)$", "");
            return t.Replace("&&", "\u0001").Replace("&", "").Replace("\u0001", "&").Trim();
        }

        static MenuItem Find(IEnumerable<MenuItem> items, string segment)
        {
            var list = items.Where(i => i != null && !(i is SeparatorMenuItem)).ToList();
            string want = Plain(segment);
            return list.FirstOrDefault(i => Plain(i.Text) == want)
                ?? list.FirstOrDefault(i => Plain(i.Text).TrimEnd('…', '.') == want.TrimEnd('…', '.'))
                ?? list.FirstOrDefault(i => string.Equals(Plain(i.Text), want, StringComparison.OrdinalIgnoreCase));
        }

        static void RaiseOpening(SubMenuItem sub)
        {
            var cb = ((Eto.ICallbackSource)sub).Callback as SubMenuItem.ICallback;
            cb?.OnOpening(sub, EventArgs.Empty);
        }

        static string ClickMenu(string path)
        {
            var bar = EditorOrThrow().Menu ?? throw new InvalidOperationException("the editor has no menu bar");
            var segments = path.Split('/').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            if (segments.Length == 0) throw new InvalidOperationException("menu needs a path");
            IEnumerable<MenuItem> items = bar.Items;
            for (int i = 0; i < segments.Length; i++)
            {
                var item = Find(items, segments[i]);
                if (item == null)
                    throw new InvalidOperationException("no menu item '" + segments[i] + "' (have: "
                        + string.Join(", ", items.Where(x => x != null && !(x is SeparatorMenuItem)).Select(x => x.Text)) + ")");
                bool leaf = i == segments.Length - 1;
                if (item is SubMenuItem sub)
                {
                    RaiseOpening(sub);
                    if (leaf) return string.Join("\n", sub.Items.Select(x => "  " + (x is SeparatorMenuItem ? "----" : x.Text)));
                    items = sub.Items;
                    continue;
                }
                if (!leaf) throw new InvalidOperationException("'" + segments[i] + "' is not a submenu");
                if (!item.Enabled) throw new InvalidOperationException("menu item '" + segments[i] + "' is disabled");
                item.PerformClick(); // a CheckMenuItem flips Checked (raising CheckedChanged) and clicks
                return item is CheckMenuItem c ? (c.Checked ? "checked" : "unchecked") : null;
            }
            return null;
        }

        // ---- dialogs and windows ----

        static List<Window> OpenWindows() =>
            (Application.Instance?.Windows ?? Enumerable.Empty<Window>()).Where(w => w != null && w.Visible).ToList();

        static Window TopDialog() => OpenWindows().OfType<Dialog>().LastOrDefault();

        static Window Target()
        {
            var w = TopDialog() ?? OpenWindows().LastOrDefault();
            if (w == null) throw new InvalidOperationException("no open window");
            return w;
        }

        static IEnumerable<Control> Walk(Control c)
        {
            if (c == null) yield break;
            yield return c;
            if (c is Container ct)
                foreach (var ch in ct.Controls.ToList())
                    foreach (var d in Walk(ch)) yield return d;
        }

        static string Type(string rest)
        {
            int sp = rest.IndexOf(' ');
            int n;
            if (!int.TryParse(sp < 0 ? rest : rest.Substring(0, sp), out n) || n < 1)
                throw new InvalidOperationException("type needs <n> <text>");
            string text = sp < 0 ? "" : rest.Substring(sp + 1);
            var w = Target();
            var boxes = Walk(w).Where(c => c is TextBox || c is PasswordBox).ToList();
            if (n > boxes.Count) throw new InvalidOperationException("'" + w.Title + "' has " + boxes.Count + " text box(es)");
            // The text is set outright, so none of the key events that a user typing into an Eto
            // text box would cause are raised. Only the change of Text itself is reported.
            if (boxes[n - 1] is TextBox tb) tb.Text = text; else ((PasswordBox)boxes[n - 1]).Text = text;
            return null;
        }

        static string Press(string text)
        {
            var w = Target();
            var btn = Walk(w).OfType<Button>().FirstOrDefault(b => b.Text == text)
                      ?? Walk(w).OfType<Button>().FirstOrDefault(b => Plain(b.Text) == Plain(text));
            if (btn == null) throw new InvalidOperationException("no button '" + text + "' in '" + w.Title + "'");
            if (!btn.Enabled) throw new InvalidOperationException("button '" + text + "' is disabled");
            btn.PerformClick();
            return null;
        }

        static string CloseWindow(string title)
        {
            var w = OpenWindows().LastOrDefault(x => x.Title == title)
                    ?? throw new InvalidOperationException("no open window '" + title + "'");
            w.Close();
            return null;
        }

        // ---- print ----

        static string Print(string what)
        {
            switch (what)
            {
                case "view":
                    var v = RhinoDoc.ActiveDoc?.Views?.ActiveView ?? throw new InvalidOperationException("no active view");
                    return "Maximized=" + v.Maximized + " Floating=" + v.Floating;
                case "plugins":
                    if (Program.Gh2Plugins.Count == 0) return "(no GH2 plug-ins)";
                    return string.Join("\n", Program.Gh2Plugins.Select(p =>
                    {
                        var icon = p.Icon;
                        return p.Name + " | " + p.Info + " | " + p.Version + " | " + (icon == null ? "none" : "icon " + icon.Width + "x" + icon.Height);
                    }));
                case "dialog":
                    var d = TopDialog() ?? throw new InvalidOperationException("no open dialog");
                    var sb = new StringBuilder("Dialog: " + d.Title);
                    foreach (var c in Walk(d.Content)) { var s = DescribeControl(c); if (s != null) sb.Append("\n  ").Append(s); }
                    return sb.ToString();
                default:
                    return Grasshopper2.Host.Describe(what);
            }
        }

        static string DescribeControl(Control c)
        {
            string state = c.Enabled ? "" : " (disabled)";
            switch (c)
            {
                case Label l: return "Label: " + l.Text;
                case Button b: return "Button: " + b.Text + state;
                case CheckBox cb: return "CheckBox: [" + (cb.Checked == true ? "x" : " ") + "] " + cb.Text + state;
                case TextBox t: return "TextBox: " + t.Text + (string.IsNullOrEmpty(t.PlaceholderText) ? "" : " (placeholder " + t.PlaceholderText + ")") + state;
                case PasswordBox p: return "PasswordBox: " + new string('*', (p.Text ?? "").Length) + state;
                case TabPage tp: return "TabPage: " + tp.Text + (string.IsNullOrEmpty(tp.ToolTip) ? "" : " (" + tp.ToolTip + ")");
                case ListBox lb: return "ListBox: " + string.Join(", ", lb.Items.Select(i => i.Text));
                default: return null;
            }
        }
    }
}
