/*
 * Walks an Eto menu bar recursively. Each item's text has its mnemonic stripped, is looked up in
 * the menu table, and gets the original mnemonic back in the 文件(&F) form. Tooltips go through the
 * menu table, then the info table. The first original text and tooltip of each changed item are
 * kept in _english. Restore writes them back and empties the map, both under the shared lock.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Eto.Forms;

namespace PrisaRio
{
    /// <summary>
    /// 编辑器菜单栏文本汉化：逐项查 menus 表改写 Text / ToolTip（保留 mnemonic），
    /// 记住英文原文，Restore() 时填回。
    /// </summary>
    internal static class MenuTextLocaliser
    {
        static readonly Dictionary<MenuItem, KeyValuePair<string, string>> _english = new Dictionary<MenuItem, KeyValuePair<string, string>>();
        /// <summary>
        /// Held by both Localise and Restore, so a restore never runs while a walk is filling
        /// _english.
        /// </summary>
        static readonly object _lock = new object();

        /// <summary>"(&amp;F)" at the end, as in 文件(&amp;F).</summary>
        static readonly Regex TrailingKey = new Regex(@"\s*\(&(\w)\)\s*$");

        /// <summary>"&amp;File" → "File", "文件(&amp;F)" → "文件", "A &amp;&amp; B" → "A &amp; B".</summary>
        public static string StripMnemonic(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string s = TrailingKey.Replace(text, "");
            // "&&" is parked as \0 so a literal ampersand survives removal of the mnemonic marker.
            // For example, "Save && E&xit" becomes "Save & Exit".
            return s.Replace("&&", "\0").Replace("&", "").Replace("\0", "&");
        }

        /// <summary>
        /// 译文沿用原文的快捷键：("&amp;Preview", "预览") → "预览(&amp;P)"；原文无快捷键时原样返回译文。
        /// </summary>
        public static string KeepMnemonic(string original, string translated)
        {
            if (string.IsNullOrEmpty(original) || string.IsNullOrEmpty(translated)) return translated;
            Match m = TrailingKey.Match(original);
            // With no trailing "(&X)", the first & followed by a word character is used once
            // escaped "&&" pairs are dropped. For example, "Save && E&xit" yields "(&X)".
            if (!m.Success) m = Regex.Match(original.Replace("&&", ""), @"&(\w)");
            // A translation that already contains & keeps its own mnemonic unchanged.
            if (!m.Success || translated.IndexOf('&') >= 0) return translated;
            return translated + "(&" + char.ToUpperInvariant(m.Groups[1].Value[0]) + ")";
        }

        /// <summary>汉化菜单栏全部项（含子菜单），返回改写条数。</summary>
        public static int Localise(MenuBar menu, ChineseDictionary dict)
        {
            if (menu == null || dict == null) return 0;
            int n = 0;
            lock (_lock)
            {
                // The returned count covers text changes only; tooltip changes are not counted.
                foreach (MenuItem item in menu.Items) n += LocaliseItem(item, dict, 0);
            }
            return n;
        }

        static int LocaliseItem(MenuItem item, ChineseDictionary dict, int depth)
        {
            // Depth starts at 0 for top-level items, so six levels are handled and deeper submenus
            // are left as they are.
            if (item == null || item is SeparatorMenuItem || depth > 5) return 0;
            int n = 0;
            try
            {
                string text = item.Text;
                string tip = item.ToolTip;
                string plain = StripMnemonic(text);
                // Text that is already Chinese is not looked up again, so a repeated pass leaves
                // translated items alone.
                string zh = string.IsNullOrEmpty(plain) || ChineseDictionary.IsChinese(plain) ? null : dict.Menu(plain);
                string zhTip = string.IsNullOrEmpty(tip) || ChineseDictionary.IsChinese(tip) ? null : dict.Menu(tip) ?? dict.Info(tip);
                // A lookup that returns the same text counts as no change and records nothing
                // unless the tooltip changed.
                if ((zh != null && zh != plain) || zhTip != null)
                {
                    // The first English text seen is kept, so a second pass never records Chinese.
                    if (!_english.ContainsKey(item)) _english[item] = new KeyValuePair<string, string>(text, tip);
                    if (zh != null && zh != plain) { item.Text = KeepMnemonic(text, zh); n++; }
                    if (zhTip != null) item.ToolTip = zhTip;
                }
            }
            catch { }
            // Submenus are walked even when updating this item's own properties threw.
            if (item is SubMenuItem sub)
            {
                foreach (MenuItem child in sub.Items) n += LocaliseItem(child, dict, depth + 1);
            }
            return n;
        }

        /// <summary>把记住的英文填回，返回还原条数。</summary>
        public static int Restore()
        {
            int n = 0;
            lock (_lock)
            {
                foreach (var kv in _english)
                {
                    try
                    {
                        kv.Key.Text = kv.Value.Key;
                        kv.Key.ToolTip = kv.Value.Value;
                        n++;
                    }
                    catch { }
                }
                // The map is emptied even when some writes failed, so those items are not retried.
                _english.Clear();
            }
            return n;
        }
    }
}
