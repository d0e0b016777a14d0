// Stand-in for Grasshopper 2's toolbar widgets (Grasshopper2.UI.Toolbar and Grasshopper2.UI.Tooltip in
// Grasshopper2.dll): a bar of items drawn by a BarControl, with tooltip details and shortcut painters.
using System;
using System.Collections.Generic;
using Grasshopper2.Eto.Drawing;
using ED = Eto.Drawing;
using EF = Eto.Forms;

namespace Grasshopper2.UI.Toolbar
{
    /// <summary>A keyboard shortcut: a key combination or a single character.</summary>
    public sealed class KeyCode
    {
        public KeyCode(EF.Keys keys) { Keys = keys; }
        public KeyCode(char c) { Char = c; }
        public EF.Keys Keys { get; }
        public char Char { get; }

        /// <summary>"Ctrl+Shift+C" style text.</summary>
        public override string ToString()
        {
            if (Keys == EF.Keys.None) return Char != '\0' ? Char.ToString() : "";
            string s = "";
            if ((Keys & EF.Keys.Control) != 0) s += "Ctrl+";
            if ((Keys & EF.Keys.Alt) != 0) s += "Alt+";
            if ((Keys & EF.Keys.Shift) != 0) s += "Shift+";
            return s + (Keys & EF.Keys.KeyMask);
        }
    }

    public class BarItem
    {
        public BarItem(Nomen nomen, KeyCode keyCode = null) { Nomen = nomen; KeyCode = keyCode; }

        public Nomen Nomen { get; private set; }
        public KeyCode KeyCode { get; }

        public void OverrideText(string text) { Nomen = Nomen.WithName(text); }
        public void OverrideInfo(string info) { Nomen = Nomen.WithInfo(info); }
    }

    /// <summary>A two-state item showing OnText or OffText.</summary>
    public sealed class RadioToggle : BarItem
    {
        public RadioToggle(Nomen nomen, string onText, string offText, bool state = true) : base(nomen)
        {
            OnText = onText;
            OffText = offText;
            State = state;
        }

        public string OnText { get; set; }
        public string OffText { get; set; }
        public bool State { get; set; }
    }

    /// <summary>A text entry item with a placeholder.</summary>
    public sealed class TextField : BarItem
    {
        public TextField(Nomen nomen, string placeholder) : base(nomen) { Placeholder = placeholder; }
        public string Placeholder { get; set; }
        public string Text { get; set; } = "";
    }

    public sealed class ToolbarTooltipEventArgs : EventArgs
    {
        public ToolbarTooltipEventArgs(BarItem item) { Item = item; }
        public BarItem Item { get; }
        public string[] Strings { get; set; }
        public Action<Context, ED.Rectangle> Painter { get; set; }
        public ED.Size PainterSize { get; set; }
    }

    public sealed class Bar
    {
        public Bar(IEnumerable<BarItem> elements) { Elements = new List<BarItem>(elements); }

        public List<BarItem> Elements { get; }
        internal BarControl Control { get; set; }

        public event EventHandler<ToolbarTooltipEventArgs> TooltipDetails;

        public void Invalidate() { Control?.Invalidate(); }

        /// <summary>Asks the handlers for the tooltip details of an item (as hovering does).</summary>
        internal ToolbarTooltipEventArgs Tooltip(BarItem item)
        {
            var e = new ToolbarTooltipEventArgs(item);
            TooltipDetails?.Invoke(this, e);
            return e;
        }
    }

    public sealed class BarControl : EF.Drawable
    {
        public BarControl(Bar bar)
        {
            Bar = bar;
            bar.Control = this;
        }

        public Bar Bar { get; }
    }
}

namespace Grasshopper2.UI.Tooltip
{
    public static class Frame
    {
        public static Tuple<Action<Context, ED.Rectangle>, ED.Size> CreateShortcutPainter(string prefix, EF.Keys keys, string suffix) =>
            Painter(prefix + new Grasshopper2.UI.Toolbar.KeyCode(keys) + suffix);

        public static Tuple<Action<Context, ED.Rectangle>, ED.Size> CreateShortcutPainter(string prefix, char key, string suffix) =>
            Painter(prefix + key + suffix);

        /// <summary>Draws one line of text; the size is estimated (7×16 pixels per character).</summary>
        static Tuple<Action<Context, ED.Rectangle>, ED.Size> Painter(string text)
        {
            Action<Context, ED.Rectangle> paint = (context, rect) =>
            {
                var g = context?.Graphics;
                if (g == null) return;
                using (var font = new ED.Font(ED.SystemFont.Default))
                    g.DrawText(font, ED.Colors.Black, rect.X, rect.Y, text);
            };
            return Tuple.Create(paint, new ED.Size(text.Length * 7 + 8, 16));
        }
    }
}
