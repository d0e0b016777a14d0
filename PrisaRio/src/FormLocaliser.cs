/*
 * Translates the English text of small dialogs, meaning visible Eto forms that have an owner,
 * using the plugin's Chinese dictionary. Sweep first collects those forms. LocaliseForm then
 * renames each title, walks the content tree recursively and passes the same content on to
 * PopupLocaliser and FunctionLocaliser. Each control kind is handled through its own text
 * property, and every control also has its tooltip tried. Errors are swallowed per step and per
 * form, and the counts are summed for the log.
 */
using System;
using System.Collections.Generic;

namespace PrisaRio
{
    /// <summary>
    /// 弹窗（小 Form）汉化：窗口标题("Meta data in 'Xxx'")、字段标签、tooltip、
    /// 列表(GridControl 标题/提示)、复选框、按钮、页签都是英文。
    /// 递归遍历可见窗口控件树做短语替换——补齐 InputPanelLocaliser（主面板）的不足。
    /// </summary>
    internal static class FormLocaliser
    {
        /// <summary>扫描所有可见 Eto 窗口，汉化其中的弹窗控件。返回汉化条数。</summary>
        public static int Sweep()
        {
            if (!AutoLocaliser.Enabled) return 0;
            ChineseDictionary dict = PluginState.Dictionary;
            if (dict == null || dict.TotalEntries == 0) return 0;
            // Forms are gathered into a list first, so the window collection is enumerated only
            // inside this try. Forms with no Owner, or that are hidden, are not included.
            var forms = new List<Eto.Forms.Form>();
            try
            {
                var app = Eto.Forms.Application.Instance;
                if (app == null) return 0;
                foreach (var w in app.Windows)
                    if (w is Eto.Forms.Form f && f.Visible && f.Owner != null)
                        forms.Add(f);
            }
            catch (Exception ex) { Log.Warn("扫描弹窗失败: " + ex.Message); return 0; }

            int total = 0;
            foreach (var f in forms)
            {
                try { total += LocaliseForm(f, dict); }
                catch { }
            }
            if (total > 0) Log.Info($"[form] 弹窗汉化 {total} 条（共 {forms.Count} 个窗口）");
            return total;
        }

        static int LocaliseForm(Eto.Forms.Form f, ChineseDictionary dict)
        {
            int n = 0;
            // 窗口标题
            try
            {
                string t = f.Title;
                string nt = TranslateTitle(t, dict);
                // TranslateTitle returns null for empty or already Chinese titles, so those are
                // neither changed nor counted.
                if (nt != null && nt != t) { f.Title = nt; n++; }
            }
            catch { }
            // 控件树
            try { n += LocaliseControl(f.Content, dict); }
            catch { }
            // PatchSearchResults takes no argument, so it runs once for each form in the sweep.
            try { n += PopupLocaliser.PatchSearchResults(); }
            catch { }
            try { n += FunctionLocaliser.Sweep(f.Content, dict); }
            catch { }
            return n;
        }

        static string TranslateTitle(string title, ChineseDictionary dict)
        {
            if (string.IsNullOrEmpty(title) || ChineseDictionary.IsChinese(title)) return null;
            // "Meta data in 'Num Slider'"
            const string pre = "Meta data in '";
            // Example: "Meta data in 'Num Slider'" has 25 characters. Removing the 14-character
            // prefix and the closing quote gives Substring(14, 10), which is "Num Slider". That
            // name is wrapped in corner brackets in front of the Chinese suffix.
            if (title.StartsWith(pre, StringComparison.Ordinal) && title.EndsWith("'"))
            {
                string inner = title.Substring(pre.Length, title.Length - pre.Length - 1);
                return "「" + inner + "」的元数据";
            }
            return InputPanelLocaliser.TranslateShort(title, dict); // 普通标题短语
        }

        static int LocaliseControl(Eto.Forms.Control c, ChineseDictionary dict)
        {
            if (c == null) return 0;
            int n = 0;
            try
            {
                // 1) Label：字段标签与提示
                if (c is Eto.Forms.Label lbl)
                {
                    // A null from TranslateShort means there is no translation, so the text is
                    // overwritten and counted only on a hit.
                    string t = InputPanelLocaliser.TranslateShort(lbl.Text, dict);
                    if (t != null) { lbl.Text = t; n++; }
                }
                // 2) CheckBox
                else if (c is Eto.Forms.CheckBox cb)
                {
                    string t = InputPanelLocaliser.TranslateShort(cb.Text, dict);
                    if (t != null) { cb.Text = t; n++; }
                }
                // 3) TextBox 占位文本
                else if (c is Eto.Forms.TextBox tb)
                {
                    // The placeholder is compared with the Localise result instead of being tested
                    // for null, so an unchanged value leaves the box alone.
                    string p = PopupLocaliser.Localise(tb.PlaceholderText);
                    if (p != tb.PlaceholderText) { tb.PlaceholderText = p; n++; }
                }
                // 4) Button
                else if (c is Eto.Forms.Button btn)
                {
                    string t = InputPanelLocaliser.TranslateShort(btn.Text, dict);
                    if (t != null) { btn.Text = t; n++; }
                }
                // 5) GridControl 自定义列表：设标题/提示
                else if (c is Grasshopper2.UI.EntryGrid.GridControl grid)
                {
                    n += LocaliseGrid(grid, dict);
                }
                // 6) TabControl 的页签
                else if (c is Eto.Forms.TabControl tabs)
                {
                    n += LocaliseTabs(tabs, dict);
                }
            }
            catch { }
            // 7) ToolTip（Eto 原生属性，可读写）
            try
            {
                // The tooltip step sits outside the type chain, so every control, including
                // containers and unmatched types, has its tooltip tried. PopupLocaliser goes
                // first, with the dictionary's info lookup and then its short lookup as fallbacks.
                string tt = c.ToolTip;
                if (!string.IsNullOrEmpty(tt) && !ChineseDictionary.IsChinese(tt))
                {
                    string nt = PopupLocaliser.Localise(tt);
                    if (nt == tt) nt = InputPanelLocaliser.TranslateInfo(tt, dict)
                                    ?? InputPanelLocaliser.TranslateShort(tt, dict);
                    if (nt != null && nt != tt) { c.ToolTip = nt; n++; }
                }
            }
            catch { }
            // 递归容器
            try
            {
                // Children are visited depth first. LocaliseControl catches its own errors, so a
                // failing child does not stop its siblings.
                if (c is Eto.Forms.Container panel)
                    foreach (var child in panel.Controls)
                        n += LocaliseControl(child, dict);
            }
            catch { }
            return n;
        }

        /// <summary>汉化 TabControl 的页签文字与提示（强数据/弱数据等）。</summary>
        static int LocaliseTabs(Eto.Forms.TabControl tabs, ChineseDictionary dict)
        {
            int n = 0;
            try
            {
                foreach (var p in tabs.Pages)
                {
                    if (p == null) continue;
                    string t = p.Text;
                    string nt = TranslateTabText(t, dict);
                    if (nt != null && nt != t) { p.Text = nt; n++; }
                    // 页签 ToolTip（Eto 原生属性）
                    string tt = p.ToolTip;
                    // Only a null from both lookups leaves the tab tooltip as it is; any other
                    // result is written and counted.
                    string ntt = InputPanelLocaliser.TranslateInfo(tt, dict)
                                 ?? InputPanelLocaliser.TranslateShort(tt, dict);
                    if (ntt != null) { p.ToolTip = ntt; n++; }
                    // 页内容也递归汉化
                    n += LocaliseControl(p, dict);
                }
            }
            catch { }
            return n;
        }

        /// <summary>页签文字常为「强数据 + 后缀」：只翻前缀。</summary>
        static string TranslateTabText(string text, ChineseDictionary dict)
        {
            if (string.IsNullOrEmpty(text) || ChineseDictionary.IsChinese(text)) return null;
            // Only the prefix is translated and the rest is kept as is, so "Strong Data 2" becomes
            // "强数据 2". Weak Data works the same way, and any other text falls back to the short
            // lookup.
            if (text.StartsWith("Strong Data", StringComparison.Ordinal))
                return "强数据" + text.Substring("Strong Data".Length);
            if (text.StartsWith("Weak Data", StringComparison.Ordinal))
                return "弱数据" + text.Substring("Weak Data".Length);
            return InputPanelLocaliser.TranslateShort(text, dict);
        }

        /// <summary>
        /// GridControl：汉化标题与标题提示。
        /// </summary>
        static int LocaliseGrid(Grasshopper2.UI.EntryGrid.GridControl grid, ChineseDictionary dict)
        {
            try
            {
                string t = grid.TitleText;
                string tt = grid.TitleTooltip;
                string nt = InputPanelLocaliser.TranslateShort(t, dict);
                string ntt = InputPanelLocaliser.TranslateInfo(tt, dict)
                             ?? InputPanelLocaliser.TranslateShort(tt, dict);
                // The grid is left alone when the title has no new translation and the tooltip has
                // none. Otherwise SetTitle receives both values, with the originals filling in
                // whichever has no translation, and the grid counts as one.
                if ((nt == null || nt == t) && ntt == null) return 0;
                grid.SetTitle(nt ?? t, ntt ?? tt);
                return 1;
            }
            catch { return 0; }
        }
    }
}
