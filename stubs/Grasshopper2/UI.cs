// Stand-in for Grasshopper 2's editor window and canvas (Grasshopper2.UI, Grasshopper2.UI.Canvas,
// Grasshopper2.UI.Flex, Grasshopper2.UI.EntryGrid, Grasshopper2.Eto.* in Grasshopper2.dll): a small working
// editor with a menu bar, component tabs, a canvas with right-click menus and input panels, and pop-ups.
using System;
using System.Linq;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.Documentation;
using Grasshopper2.Framework;
using Grasshopper2.Parameters;
using Grasshopper2.UI.EntryGrid;
using Grasshopper2.UI.TabbedPanel;
using Grasshopper2.UI.Toolbar;
using CanvasControl = Grasshopper2.UI.Canvas.Canvas;
using ED = Eto.Drawing;
using EF = Eto.Forms;
using PanelTabs = Grasshopper2.UI.TabbedPanel.TabControl;

namespace Grasshopper2.UI
{
    /// <summary>The editor's menu bar, with plain English menus.</summary>
    public sealed class EditorMainMenu : EF.MenuBar
    {
        internal EditorMainMenu()
        {
            // Open…, Save, Undo, Redo, Select All…, Preferences… and Plug-ins… get no click
            // handler in this stub, so choosing them does nothing, whereas the real editor acts on
            // each of them.
            var file = Sub("File",
                Item("New", "Create a new empty document", () => Document.Add(new Document())),
                Item("Open…", "Open a document from a file", null),
                Item("Save", "Save the current document", null));
            var edit = Sub("Edit",
                Item("Undo", "Undo the last change", null),
                Item("Redo", "Redo the last undone change", null),
                Item("Select All…", "Select every object on the canvas", null));
            App = Sub("App",
                Item("Preferences…", "Change the editor preferences", null),
                Item("Plug-ins…", "Show the loaded plug-ins", null),
                Item("Documentation…", "Open the documentation portal", () => Docs.OpenPage(Docs.PortalName)));
            var help = Sub("Help",
                Item("About…", "About Grasshopper 2", () => EF.MessageBox.Show("Grasshopper 2 (stand-in)", "About")),
                Item("Documentation…", "Open the documentation portal", () => Docs.OpenPage(Docs.PortalName)));
            Items.Add(file);
            Items.Add(edit);
            Items.Add(App);
            Items.Add(help);
        }

        /// <summary>The App submenu.</summary>
        public EF.SubMenuItem App { get; }

        static EF.SubMenuItem Sub(string text, params EF.MenuItem[] items)
        {
            var sub = new EF.SubMenuItem { Text = text };
            foreach (var i in items) sub.Items.Add(i);
            return sub;
        }

        static EF.MenuItem Item(string text, string tooltip, Action click)
        {
            var item = new EF.ButtonMenuItem { Text = text, ToolTip = tooltip };
            if (click != null) item.Click += (s, e) => click();
            return item;
        }
    }

    /// <summary>The GH2 editor window.</summary>
    public sealed class Editor : EF.Form
    {
        /// <summary>The user's saved chapter order of the component tabs.</summary>
        internal static readonly Rules SavedTabRules = new Rules("Params", "Maths", "Vector", "Curve");

        EF.Form _inputPanel, _metaData, _search, _functions, _help;

        public Editor()
        {
            Title = "Grasshopper 2";
            ClientSize = new ED.Size(1200, 800);
            Menu = new EditorMainMenu();
            Tabs = new PanelTabs(CreateCurrentLayout) { LoadedRules = SavedTabRules };
            Tabs.ApplyLoadedRules();
            Canvas = new CanvasControl { Size = new ED.Size(1200, 700), Document = Document.AllDocuments.LastOrDefault() };
            Content = new EF.StackLayout
            {
                HorizontalContentAlignment = EF.HorizontalAlignment.Stretch,
                Items = { Tabs, new EF.StackLayoutItem(Canvas, true) }
            };
            Instance = this;
        }

        public static Editor Instance { get; private set; }
        public CanvasControl Canvas { get; }
        public PanelTabs Tabs { get; }

        /// <summary>A fresh organisation of the component library from the proxies' current Nomen.</summary>
        Composition CreateCurrentLayout() =>
            Composition.FromItems(ObjectProxies.Proxies, p => p.Nomen, p => p.Icon, p => p.Id);

        /// <summary>Shows an owned pop-up, closing the previous pop-up of the same kind.</summary>
        void Popup(ref EF.Form slot, EF.Form form)
        {
            var old = slot;
            slot = null;
            if (old != null) { try { old.Close(); } catch { } }
            form.Owner = this;
            slot = form;
            form.Show();
        }

        internal void CloseInputPanel()
        {
            var old = _inputPanel;
            _inputPanel = null;
            if (old != null) { try { old.Close(); } catch { } }
        }

        /// <summary>The borderless input panel of a parameter.</summary>
        internal void ShowInputPanel(IParameter p)
        {
            // Copy, Paste, Clear, the toggle and the text field have no action attached here, so
            // the input panel's toolbar only displays them; in Grasshopper 2 these items act on
            // the parameter's data.
            var bar = new Bar(new[]
            {
                new BarItem(new Nomen("Copy", "Copy the data to the clipboard", "Edit"), new KeyCode(EF.Keys.Control | EF.Keys.C)),
                new BarItem(new Nomen("Paste", "Paste data from the clipboard", "Edit"), new KeyCode(EF.Keys.Control | EF.Keys.V)),
                new BarItem(new Nomen("Clear", "Remove all data", "Edit"), new KeyCode('X')),
                new RadioToggle(new Nomen("Wire display", "How wires into this parameter are drawn", "Display"), "Visible", "Hidden"),
                new TextField(new Nomen("Expression", "An expression applied to every value", "Data"), "Expression"),
            });
            // The Data frame always shows a fixed "Empty" label rather than the parameter's data,
            // unlike the real input panel.
            var form = new EF.Form
            {
                Title = p.Nomen.Name,
                Resizable = false,
                ShowInTaskbar = false,
                Maximizable = false,
                Minimizable = false,
                WindowStyle = EF.WindowStyle.None,
                Content = new EF.StackLayout
                {
                    Items =
                    {
                        new EF.TableLayout(
                            new EF.TableRow(new EF.Label { Text = "Name" }, new EF.TextBox { Text = p.Nomen.Name }),
                            new EF.TableRow(new EF.Label { Text = "Description" }, new EF.TextBox { Text = p.Nomen.Info })),
                        new BarControl(bar),
                        new Grasshopper2.Eto.Forms.NamedFrame("Data", new EF.Label { Text = "Empty" }),
                    }
                }
            };
            Popup(ref _inputPanel, form);
        }

        /// <summary>The meta data window of an object on the canvas.</summary>
        public void ShowMetaData(string objectName)
        {
            var obj = Canvas.Find(objectName) ?? throw new ArgumentException("No object named '" + objectName + "' on the canvas.");
            var grid = new GridControl();
            grid.SetTitle("Entries", "All the meta data entries");
            var tabs = new EF.TabControl();
            // The counts in both tab titles are fixed and the grid is given no entries, whatever
            // meta data the object holds; the real window lists and counts the object's own
            // entries.
            tabs.Pages.Add(new EF.TabPage { Text = "Strong Data (2)", ToolTip = "Data that persists in the file", Content = grid });
            tabs.Pages.Add(new EF.TabPage
            {
                Text = "Weak Data (0)",
                ToolTip = "Data that is lost when the file closes",
                Content = new EF.Label { Text = "No entries" }
            });
            var close = new EF.Button { Text = "Close" };
            var form = new EF.Form
            {
                Title = "Meta data in '" + obj.Nomen.Name + "'",
                Content = new EF.StackLayout
                {
                    HorizontalContentAlignment = EF.HorizontalAlignment.Stretch,
                    Items =
                    {
                        new EF.TableLayout(new EF.TableRow(new EF.Label { Text = "Name" }, new EF.TextBox { Text = obj.Nomen.Name },
                            new EF.CheckBox { Text = "Locked" })),
                        new EF.TextBox { PlaceholderText = "Filter" },
                        tabs,
                        close,
                    }
                }
            };
            close.Click += (s, e) => form.Close();
            Popup(ref _metaData, form);
        }

        /// <summary>The search pop-up: every library component whose name or info contains the text.</summary>
        public void ShowSearch(string text)
        {
            var box = new EF.TextBox { PlaceholderText = "Search…", Text = text ?? "" };
            var list = new EF.ListBox();
            void Fill()
            {
                list.Items.Clear();
                foreach (var p in ObjectProxies.Proxies)
                    if ((p.SearchableNomen ?? p.Nomen.MakeSearchable()).Matches(box.Text))
                        list.Items.Add(p.Nomen.Name);
            }
            Fill();
            box.TextChanged += (s, e) => Fill();
            var form = new EF.Form
            {
                Title = "Search",
                Content = new EF.StackLayout { HorizontalContentAlignment = EF.HorizontalAlignment.Stretch, Items = { box, list } }
            };
            Popup(ref _search, form);
        }

        /// <summary>The function library window.</summary>
        public void ShowFunctionLibrary()
        {
            var tabs = new PanelTabs(() => Composition.FromItems(FunctionProxies.Proxies, p => p.Nomen, p => p.Icon, p => p.Id));
            tabs.ApplyLoadedRules();
            Popup(ref _functions, new EF.Form { Title = "Function Library", Content = tabs });
        }

        /// <summary>A help page window.</summary>
        internal void ShowHelp(string name, string content)
        {
            Popup(ref _help, new EF.Form { Title = name, Content = new EF.Label { Text = (content ?? "").TrimEnd() } });
        }
    }
}

namespace Grasshopper2.UI.Canvas
{
    public sealed class PopulateContextMenuEventArgs : EventArgs
    {
        public PopulateContextMenuEventArgs(EF.ContextMenu menu) { Menu = menu; }
        public EF.ContextMenu Menu { get; }
    }

    public sealed class CanvasPaintEventArgs : EventArgs
    {
        public CanvasPaintEventArgs(Canvas canvas, Grasshopper2.UI.Flex.ControlGraphics graphics) { Canvas = canvas; Graphics = graphics; }
        public Canvas Canvas { get; }
        public Grasshopper2.UI.Flex.ControlGraphics Graphics { get; }
    }

    /// <summary>The canvas showing one document.</summary>
    public sealed class Canvas : EF.Drawable
    {
        public Canvas()
        {
            Paint += (s, e) => AfterPaintObjects?.Invoke(this,
                new CanvasPaintEventArgs(this, new Grasshopper2.UI.Flex.ControlGraphics(e.Graphics)));
        }

        public event EventHandler<PopulateContextMenuEventArgs> PopulateContextMenu;
        public event EventHandler<CanvasPaintEventArgs> AfterPaintObjects;

        public Document Document { get; set; }
        /// <summary>The context menu the last right-click showed.</summary>
        public EF.ContextMenu LastContextMenu { get; private set; }

        /// <summary>An object (or a component's port) by its current or original name.</summary>
        internal IDocumentObject Find(string name)
        {
            var objects = Document?.Objects;
            if (objects == null) return null;
            return objects.Forwards.OfType<DocumentObject>().FirstOrDefault(o => o.IsNamed(name))
                ?? objects.PrimaryAndSecondary.OfType<DocumentObject>().FirstOrDefault(o => o.IsNamed(name));
        }

        /// <summary>Right-clicks an object: a context menu for a component, an input panel for a parameter.</summary>
        public void RightClick(string objectName)
        {
            var obj = Find(objectName) ?? throw new ArgumentException("No object named '" + objectName + "' on the canvas.");
            var editor = Editor.Instance;
            editor?.CloseInputPanel();
            var menu = new EF.ContextMenu();
            if (obj is Component c) AddComponentItems(menu, c);
            PopulateContextMenu?.Invoke(this, new PopulateContextMenuEventArgs(menu));
            LastContextMenu = menu;
            if (menu.Items.Count == 0 && obj is IParameter p) editor?.ShowInputPanel(p);
        }

        static void AddComponentItems(EF.ContextMenu menu, Component c)
        {
            // Preview, Enabled and Bake… have no handlers in this stub: ticking the checks or
            // clicking Bake… changes nothing on the component or in the Rhino document, unlike the
            // real context menu.
            menu.Items.Add(new EF.CheckMenuItem { Text = "&Preview", ToolTip = "Draw the geometry of this component", Checked = true });
            menu.Items.Add(new EF.CheckMenuItem { Text = "Enabled", ToolTip = "Enable or disable this component", Checked = true });
            menu.Items.Add(new EF.ButtonMenuItem { Text = "&Bake…", ToolTip = "Add the geometry to the Rhino document" });
            menu.Items.Add(new EF.SeparatorMenuItem());
            var output = new EF.SubMenuItem { Text = "Output", ToolTip = "The output parameters of this component" };
            foreach (var o in c.Outputs)
                output.Items.Add(new EF.ButtonMenuItem { Text = o.Nomen.Name, ToolTip = o.Nomen.Info });
            menu.Items.Add(output);
            menu.Items.Add(new EF.SeparatorMenuItem());
            var help = new EF.ButtonMenuItem { Text = "Help…", ToolTip = "Show the help page of this component" };
            help.Click += (s, e) => Docs.OpenPage(c.OriginalName);
            menu.Items.Add(help);
        }
    }
}

namespace Grasshopper2.UI.Flex
{
    /// <summary>The graphics a control paints with.</summary>
    public sealed class ControlGraphics
    {
        public ControlGraphics(ED.Graphics content) { Content = content; }
        public ED.Graphics Content { get; }
    }
}

namespace Grasshopper2.UI.EntryGrid
{
    /// <summary>A titled grid of entries.</summary>
    public sealed class GridControl : EF.Drawable
    {
        public string TitleText { get; private set; }
        public string TitleTooltip { get; private set; }

        public void SetTitle(string title, string tooltip)
        {
            TitleText = title;
            TitleTooltip = tooltip;
            Invalidate();
        }
    }
}

namespace Grasshopper2.Eto.Drawing
{
    /// <summary>A drawing context wrapping Eto graphics.</summary>
    public sealed class Context
    {
        public Context(ED.Graphics graphics) { Graphics = graphics; }
        public ED.Graphics Graphics { get; }
    }
}

namespace Grasshopper2.Eto.Forms
{
    /// <summary>A frame with a title label around a content control.</summary>
    public sealed class NamedFrame : EF.Drawable
    {
        static ED.Font _font;
        static bool _fontTried;

        /// <summary>The label font, created on first use; null when no font can be made.</summary>
        static ED.Font Font
        {
            get
            {
                if (!_fontTried)
                {
                    _fontTried = true;
                    try { _font = new ED.Font(ED.SystemFont.Label); } catch { _font = null; }
                }
                return _font;
            }
        }

        public NamedFrame(string labelText, EF.Control content)
        {
            LabelText = labelText ?? "";
            LabelWidth = Measure(LabelText);
            Content = content;
        }

        public string LabelText { get; private set; }
        public float LabelWidth { get; private set; }

        static float Measure(string text)
        {
            try { var f = Font; if (f != null) return f.MeasureString(text).Width + 6f; } catch { }
            return text.Length * 7f + 6f;
        }
    }

    public static class Cmd
    {
        public static EF.Command Create(string text, string tooltip, EventHandler<EventArgs> execute) =>
            new EF.Command(execute) { MenuText = text, ToolBarText = text, ToolTip = tooltip };
    }
}
