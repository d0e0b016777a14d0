// Stand-in only: the host-facing entry points of the Grasshopper 2 stand-in (no real GH2 counterpart).
// The Rhino host program calls Start, OpenEditor and Describe from its command loop on the Eto UI thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.Documentation;
using Grasshopper2.Framework;
using Grasshopper2.UI;
using Grasshopper2.UI.EntryGrid;
using Grasshopper2.UI.TabbedPanel;
using Grasshopper2.UI.Toolbar;
using EF = Eto.Forms;

namespace Grasshopper2
{
    public static class Host
    {
        /// <summary>Loads the library, function and documentation data from a data folder.</summary>
        public static void Start(string dataFolder)
        {
            ObjectProxies.Load(Path.Combine(dataFolder, "library.txt"));
            FunctionProxies.Load(Path.Combine(dataFolder, "functions.txt"));
            string docs = Path.Combine(Folders.AppFolder, "Documentation");
            if (!Directory.Exists(docs)) CopyFolder(Path.Combine(dataFolder, "Documentation"), docs);
            Folders.DocumentationFolder = docs;
            Docs.Load(docs);
        }

        /// <summary>Creates and shows the editor window (or returns the open one).</summary>
        public static Editor OpenEditor()
        {
            var editor = Editor.Instance;
            if (editor == null || editor.IsDisposed)
            {
                editor = new Editor();
                editor.Show();
            }
            return editor;
        }

        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            if (!Directory.Exists(from)) return;
            foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from)) CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        /// <summary>Text describing the live state: menu, tabs, docs, windows, context, settings, library,
        /// functions or editor.</summary>
        public static string Describe(string what)
        {
            var sb = new StringBuilder();
            var editor = Editor.Instance;
            switch ((what ?? "").Trim().ToLowerInvariant())
            {
                case "menu":
                    if (editor?.Menu == null) return "(no editor menu)\n";
                    foreach (var item in editor.Menu.Items) MenuItem(sb, item, 0);
                    break;
                case "tabs":
                    if (editor == null) return "(no editor)\n";
                    Organisation(sb, editor.Tabs.Organisation, 0, true);
                    break;
                case "docs":
                    foreach (var doc in Document.AllDocuments)
                    {
                        sb.AppendLine(doc.Name);
                        foreach (var obj in doc.Objects.Forwards)
                        {
                            sb.AppendLine("  " + obj.Nomen?.Name + " | " + obj.Nomen?.Info);
                            if (obj is Component c)
                            {
                                foreach (var p in c.Inputs) sb.AppendLine("    in  " + p.Nomen?.Name + " | " + p.Nomen?.Info);
                                foreach (var p in c.Outputs) sb.AppendLine("    out " + p.Nomen?.Name + " | " + p.Nomen?.Info);
                            }
                        }
                    }
                    break;
                case "windows":
                    foreach (var w in EF.Application.Instance?.Windows.ToList() ?? new List<EF.Window>())
                    {
                        if (!w.Visible) continue;
                        sb.AppendLine("Window \"" + w.Title + "\"" + (w.Owner != null ? " (owned by \"" + w.Owner.Title + "\")" : ""));
                        Control(sb, w.Content, 1);
                    }
                    break;
                case "context":
                    var menu = editor?.Canvas.LastContextMenu;
                    if (menu == null) return "(no context menu)\n";
                    if (menu.Items.Count == 0) return "(empty context menu)\n";
                    foreach (var item in menu.Items) MenuItem(sb, item, 0);
                    break;
                case "settings":
                    foreach (var s in Settings.All) sb.AppendLine(s.ToString());
                    break;
                case "library":
                    foreach (var p in ObjectProxies.Proxies) sb.AppendLine(Line(p.Nomen));
                    break;
                case "functions":
                    foreach (var p in FunctionProxies.Proxies) sb.AppendLine(Line(p.Nomen));
                    break;
                case "editor":
                    if (editor == null) return "(no editor)\n";
                    sb.AppendLine("WindowState=" + editor.WindowState + " Visible=" + editor.Visible);
                    break;
                default:
                    throw new ArgumentException("Describe what? menu, tabs, docs, windows, context, settings, library, functions or editor.");
            }
            return sb.ToString();
        }

        static string Line(Nomen n) => n.Name + " | " + n.Info + " | " + n.Chapter + " | " + n.Section;

        static string Indent(int depth) => new string(' ', depth * 2);

        static string Tip(string tooltip) => string.IsNullOrEmpty(tooltip) ? "" : " (" + tooltip + ")";

        static void MenuItem(StringBuilder sb, EF.MenuItem item, int depth)
        {
            if (item is EF.SeparatorMenuItem) { sb.AppendLine(Indent(depth) + "---"); return; }
            string check = item is EF.CheckMenuItem c ? (c.Checked ? "[x] " : "[ ] ") : "";
            sb.AppendLine(Indent(depth) + check + item.Text + Tip(item.ToolTip));
            if (item is EF.SubMenuItem sub)
                foreach (var child in sub.Items) MenuItem(sb, child, depth + 1);
        }

        static void Organisation(StringBuilder sb, Composition org, int depth, bool items)
        {
            foreach (var ch in org?.Chapters ?? new CompositionChapter[0])
            {
                if (!items)
                {
                    sb.AppendLine(Indent(depth) + ch.Name + ": " + string.Join(", ", ch.Sections.Select(s => s.Name)));
                    continue;
                }
                sb.AppendLine(Indent(depth) + ch.Name);
                foreach (var s in ch.Sections)
                    sb.AppendLine(Indent(depth + 1) + s.Name + ": " + string.Join(", ", s.Items.Select(i => i.Nomen.Name)));
            }
        }

        static void Control(StringBuilder sb, EF.Control c, int depth)
        {
            if (c == null) return;
            string pad = Indent(depth);
            string line = null;
            switch (c)
            {
                case EF.Label l: line = "Label \"" + l.Text + "\""; break;
                case EF.Button b: line = "Button \"" + b.Text + "\""; break;
                case EF.CheckBox cb: line = "CheckBox " + (cb.Checked == true ? "[x]" : "[ ]") + " \"" + cb.Text + "\""; break;
                case EF.TextBox tb: line = "TextBox \"" + tb.Text + "\" placeholder \"" + tb.PlaceholderText + "\""; break;
                case EF.TabPage tp: line = "TabPage \"" + tp.Text + "\""; break;
                case EF.TabControl _: line = "TabControl"; break;
                case GridControl g: line = "Grid \"" + g.TitleText + "\"" + Tip(g.TitleTooltip); break;
                case Grasshopper2.Eto.Forms.NamedFrame f: line = "Frame \"" + f.LabelText + "\""; break;
                case Grasshopper2.UI.Canvas.Canvas cv:
                    line = "Canvas \"" + (cv.Document?.Name ?? "(no document)") + "\" " + (cv.Document?.Objects.Count ?? 0) + " objects";
                    break;
                case EF.ListBox lb:
                    sb.AppendLine(pad + "ListBox" + Tip(c.ToolTip));
                    foreach (var item in lb.Items) sb.AppendLine(pad + "  - " + item.Text);
                    return;
                case BarControl bc:
                    sb.AppendLine(pad + "Bar");
                    foreach (var item in bc.Bar.Elements) sb.AppendLine(pad + "  " + BarItemLine(bc.Bar, item));
                    return;
                case Grasshopper2.UI.TabbedPanel.TabControl tabs:
                    sb.AppendLine(pad + "Tabs");
                    Organisation(sb, tabs.Organisation, depth + 1, false);
                    return;
            }
            if (line != null)
            {
                sb.AppendLine(pad + (line + Tip(c.ToolTip)).Replace("\n", "\n" + pad + "  "));
                depth++;
            }
            if (c is EF.Container container)
                foreach (var child in container.Controls) Control(sb, child, depth);
        }

        static string BarItemLine(Bar bar, BarItem item)
        {
            string s;
            if (item is RadioToggle rt) s = "RadioToggle \"" + item.Nomen.Name + "\" on \"" + rt.OnText + "\" off \"" + rt.OffText + "\"";
            else if (item is TextField tf) s = "TextField \"" + item.Nomen.Name + "\" placeholder \"" + tf.Placeholder + "\"";
            else s = "BarItem \"" + item.Nomen.Name + "\"";
            s += Tip(item.Nomen.Info);
            if (item.KeyCode != null)
            {
                s += " [" + item.KeyCode + "]";
                var tip = bar.Tooltip(item);
                if (tip.Painter != null) s += " tooltip painter " + tip.PainterSize.Width + "x" + tip.PainterSize.Height;
            }
            return s;
        }
    }
}
