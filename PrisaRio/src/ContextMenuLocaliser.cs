/*
 * Translates canvas right-click menus into Chinese just before they are shown. Hook attaches the
 * handler once. The handler walks every item, looking up each label in the menu, name and port
 * tables in that order, and each tooltip in the menu table and then the info table. Labels that
 * are already Chinese, or that have no translation, are left as they are.
 */
using System;
using Eto.Forms;
using Grasshopper2.UI.Canvas;
using Grasshopper2.UI.Flex;

namespace PrisaRio
{
    /// <summary>
    /// 订阅 Canvas.PopulateContextMenu，
    /// 在右键菜单显示前改写每个 MenuItem 的 Text / ToolTip。
    /// </summary>
    internal static class ContextMenuLocaliser
    {
        /// <summary>
        /// Shared across all canvases: after the first successful hook, Hook returns at once for
        /// any other canvas.
        /// </summary>
        private static bool _hooked;

        public static void Hook(Canvas canvas)
        {
            if (canvas == null || _hooked) return;
            try
            {
                canvas.PopulateContextMenu += OnPopulateContextMenu;
                _hooked = true;
                Log.Info("右键菜单汉化已挂载");
            }
            catch (Exception e) { Log.Error("右键菜单挂载失败", e); }
        }

        private static void OnPopulateContextMenu(object sender, PopulateContextMenuEventArgs e)
        {
            if (!AutoLocaliser.Enabled) return;
            var dict = PluginState.Dictionary;
            // Nothing is changed while automatic localisation is off or the dictionary is missing
            // or empty.
            if (dict == null || dict.TotalEntries == 0) return;

            try
            {
                var menu = e?.Menu;
                if (menu == null) return;
                int changed = 0;
                foreach (MenuItem it in menu.Items)
                    changed += LocaliseItem(it, dict, 0);
                if (changed > 0 && Localiser.Verbose)
                    Log.Info(string.Format("[ctx] 右键菜单汉化 {0} 项", changed));
            }
            catch (Exception ex)
            {
                Log.Warn("右键菜单汉化失败: " + ex.Message);
            }
        }

        // 改写主标签（保留 mnemonic）与 ToolTip，并递归处理子菜单。
        private static int LocaliseItem(MenuItem item, ChineseDictionary dict, int depth)
        {
            // Depths 0 to 5 are processed, so submenus nested more than six levels deep keep their
            // original text.
            if (item == null || depth > 5) return 0;
            if (item is SeparatorMenuItem) return 0;

            int n = 0;

            try
            {
                // 改主标签：保留 mnemonic（& 前缀）
                string text = item.Text;
                string plain = MenuTextLocaliser.StripMnemonic(text);
                if (!string.IsNullOrEmpty(plain) && !ChineseDictionary.IsChinese(plain))
                {
                    string zh = dict.Menu(plain) ?? dict.Name(plain) ?? dict.Port(plain);
                    if (zh != null && zh != plain)
                    {
                        item.Text = MenuTextLocaliser.KeepMnemonic(text, zh);
                        n++;
                    }
                }

                // 改 ToolTip
                try
                {
                    string tt = item.ToolTip;
                    if (!string.IsNullOrEmpty(tt) && !ChineseDictionary.IsChinese(tt))
                    {
                        // A tooltip is looked up as a whole string. A translated tooltip does not
                        // add to n, which counts only relabelled items.
                        string zhTt = dict.Menu(tt) ?? dict.Info(tt);
                        if (zhTt != null && zhTt != tt) item.ToolTip = zhTt;
                    }
                }
                catch { }
            }
            catch { }

            var sub = item as SubMenuItem;
            if (sub != null)
            {
                try
                {
                    foreach (MenuItem child in sub.Items)
                        n += LocaliseItem(child, dict, depth + 1);
                }
                catch { }
            }
            return n;
        }
    }
}
