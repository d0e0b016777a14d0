/*
 * Translates popup text using the dictionary in PluginState. Localise maps one phrase through the
 * ui table. PatchSearchResults walks the content of every visible form that has an owner,
 * recursing through containers, and rewrites list box entries from the name table, then the menu
 * table.
 */
using System;
using Eto.Forms;

namespace PrisaRio
{
    /// <summary>弹窗里的界面短语（词典 ui 表）与搜索弹窗的结果列表。</summary>
    internal static class PopupLocaliser
    {
        /// <summary>ui 表的译文；无译文或已是中文时原样返回。</summary>
        public static string Localise(string text)
        {
            if (string.IsNullOrEmpty(text) || ChineseDictionary.IsChinese(text)) return text;
            // With no dictionary loaded, or no entry for the phrase, the original text is
            // returned.
            return PluginState.Dictionary?.UiText(text) ?? text;
        }

        /// <summary>汉化可见弹窗中列表框（搜索结果）的条目，返回改写条数。</summary>
        public static int PatchSearchResults()
        {
            var dict = PluginState.Dictionary;
            var app = Application.Instance;
            if (dict == null || dict.TotalEntries == 0 || app == null) return 0;
            int n = 0;
            foreach (var w in app.Windows)
            {
                // Forms with no owner are skipped, as are hidden ones.
                if (w is Form f && f.Visible && f.Owner != null) n += PatchLists(f.Content, dict);
            }
            return n;
        }

        static int PatchLists(Control c, ChineseDictionary dict)
        {
            int n = 0;
            if (c is ListBox list)
            {
                foreach (var item in list.Items)
                {
                    string t = item.Text;
                    // Entries already in Chinese are skipped, so repeated calls do not rewrite
                    // them.
                    if (string.IsNullOrEmpty(t) || ChineseDictionary.IsChinese(t)) continue;
                    string zh = dict.Name(t) ?? dict.Menu(t);
                    if (zh == null || zh == t) continue;
                    item.Text = zh;
                    n++;
                }
                // The list is redrawn only when at least one entry changed.
                if (n > 0) list.Invalidate();
            }
            else if (c is Container panel)
            {
                foreach (var child in panel.Controls) n += PatchLists(child, dict);
            }
            return n;
        }
    }
}
