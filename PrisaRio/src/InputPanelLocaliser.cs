/*
 * Translates the English text of small borderless popup forms that appear around a canvas
 * context-menu request, using the plugin's loaded dictionary. Hook subscribes
 * OnPopulateContextMenu to the canvas. That handler calls TryLocalise, which first collects
 * visible forms passing IsInputPanelForm and then walks each form's control tree through
 * LocaliseControl. The walk rewrites labels, check boxes, toolbar items and named-frame titles.
 * Reflection lookups are cached in static fields on first use, and a weak table makes sure each
 * toolbar gets the tooltip handler only once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper2.UI.Canvas;
using Grasshopper2.UI.Flex;
using Grasshopper2.UI.Toolbar;

namespace PrisaRio
{
    internal static class InputPanelLocaliser
    {
        /// <summary>
        /// Guards Hook so the handler is attached at most once. It is set only after the
        /// subscription succeeds, so a failed attempt can be repeated on a later call.
        /// </summary>
        private static bool _hooked;
        private static int _lastFormCount;

        /// <summary>
        /// Cached lookups for writing BarItem.Nomen. TrySetNomen fills them lazily on its first
        /// call and reuses them afterwards.
        /// </summary>
        private static PropertyInfo _barItemNomenProp;
        private static FieldInfo _barItemNomenField;

        /// <summary>
        /// Cached NamedFrame members: the label and width backing fields and the static non-public
        /// Font property. LocaliseNamedFrame resolves each one once and reuses it.
        /// </summary>
        private static FieldInfo _nfLabelField;
        private static FieldInfo _nfWidthField;
        private static PropertyInfo _nfFontProp;

        public static void Hook(Canvas canvas)
        {
            // A null canvas or a second call returns without subscribing again.
            if (canvas == null || _hooked) return;
            try
            {
                canvas.PopulateContextMenu += OnPopulateContextMenu;
                _hooked = true;
                Log.Info("电池/端口右键弹窗汉化已挂接");
            }
            catch (Exception ex)
            {
                Log.Error("电池/端口右键弹窗汉化挂接失败", ex);
            }
        }

        private static void OnPopulateContextMenu(object sender, PopulateContextMenuEventArgs e)
        {
            // Work goes ahead only when the event has no menu or an empty one. A menu that already
            // has entries is left alone, and a null event also passes this test.
            if (e?.Menu != null && e.Menu.Items.Count > 0) return;
            if (!AutoLocaliser.Enabled) return;

            // The first attempt runs immediately. Only when it changes nothing does the retry
            // below start.
            int count = TryLocalise();

            if (count <= 0)
            {
                // The retry runs on the thread pool: up to 8 attempts, 50 ms apart, or roughly 400
                // ms in all. It stops at the first attempt that translates something. Exceptions
                // are logged as warnings and not rethrown.
                Task.Run(async () =>
                {
                    try
                    {
                        // 面板延迟到菜单返回后才创建，需要异步重试
                        for (int i = 0; i < 8; i++)
                        {
                            await Task.Delay(50).ConfigureAwait(false);
                            if (TryLocalise() > 0) return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("弹窗汉化重试失败: " + ex.Message);
                    }
                });
            }
        }

        /// <summary>
        /// Returns how many strings were changed. It returns 0 when the dictionary is missing or
        /// has no entries, when no matching form is found, or when nothing could be translated.
        /// </summary>
        private static int TryLocalise()
        {
            var dict = PluginState.Dictionary;
            if (dict == null || dict.TotalEntries == 0) return 0;

            // Finding the forms and rewriting them are two separate UiThread.Run calls. A null
            // result from the first is treated the same as finding no forms.
            var forms = UiThread.Run<List<Form>>(FindInputPanelForms, null);
            if (forms == null || forms.Count == 0) return 0;
            _lastFormCount = forms.Count;

            int count = UiThread.Run(() =>
            {
                int n = 0;
                // Each form's Content is walked on its own, so an exception in one form is logged
                // and the remaining forms are still processed.
                foreach (var f in forms)
                {
                    if (f == null) continue;
                    try
                    {
                        n += LocaliseControl(f.Content, dict);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("弹窗内容汉化失败: " + ex.Message);
                    }
                }
                return n;
            }, 0);

            // Logs only when at least one string changed, so retries that find nothing stay quiet.
            if (count > 0)
                Log.Info($"[panel] 电池/端口右键弹窗汉化 {count} 条（面板 {forms.Count} 个）");
            return count;
        }

        private static List<Form> FindInputPanelForms()
        {
            // The list stays empty if there is no application instance or if enumerating the
            // windows throws. Callers read an empty list as "nothing to do".
            var list = new List<Form>();
            try
            {
                var app = Eto.Forms.Application.Instance;
                if (app == null) return list;

                int totalForms = 0;
                foreach (var w in app.Windows)
                {
                    var f = w as Form;
                    if (f == null) continue;
                    totalForms++;

                    // Hidden forms are skipped even when they pass the style test.
                    if (!f.Visible) continue;
                    if (!IsInputPanelForm(f)) continue;
                    list.Add(f);
                }

                if (Localiser.Verbose)
                    Log.Info($"[panel] 窗口扫描: 窗体 {totalForms} 个, 命中输入面板 {list.Count} 个");
            }
            catch (Exception ex)
            {
                Log.Warn("枚举窗口失败: " + ex.Message);
            }
            return list;
        }

        /// <summary>
        /// A form counts as an input panel only when it is fixed-size, absent from the taskbar,
        /// cannot be maximised or minimised, and has WindowStyle.None. Any property read that
        /// throws makes the form count as not matching.
        /// </summary>
        private static bool IsInputPanelForm(Form f)
        {
            try
            {
                if (f.Resizable) return false;
                if (f.ShowInTaskbar) return false;
                if (f.Maximizable) return false;
                if (f.Minimizable) return false;
                if (f.WindowStyle != WindowStyle.None) return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each type test sits in its own try, so a failure in one step does not block the others,
        /// most importantly the descent into children. When a control matches more than one test,
        /// every matching branch runs and the counts add up.
        /// </summary>
        private static int LocaliseControl(Control c, ChineseDictionary dict)
        {
            if (c == null) return 0;
            int count = 0;

            try
            {
                if (c is Label lbl) count += LocaliseLabel(lbl, dict);
                else if (c is CheckBox cb) count += LocaliseCheckBox(cb, dict);
            }
            catch { }

            try
            {
                if (c is BarControl barCtrl && barCtrl.Bar != null)
                    count += LocaliseBar(barCtrl.Bar, dict);
            }
            catch { }

            try
            {
                if (c is Grasshopper2.Eto.Forms.NamedFrame nf)
                    count += LocaliseNamedFrame(nf, dict);
            }
            catch { }

            try
            {
                // Descends depth-first into every child and sums the counts the children return.
                if (c is Container container)
                {
                    foreach (var child in container.Controls)
                        count += LocaliseControl(child, dict);
                }
            }
            catch { }

            return count;
        }

        private static int LocaliseLabel(Label lbl, ChineseDictionary dict)
        {
            var text = lbl.Text;
            // Empty text, or text already in Chinese, is skipped, so a form visited on several
            // retries is never translated twice.
            if (string.IsNullOrEmpty(text) || ChineseDictionary.IsChinese(text)) return 0;

            string trans = TranslateShort(text, dict);
            if (trans == null || trans == text) return 0;

            lbl.Text = trans;
            return 1;
        }

        /// <summary>
        /// Applies the same rules as LocaliseLabel to the check box caption.
        /// </summary>
        private static int LocaliseCheckBox(CheckBox cb, ChineseDictionary dict)
        {
            var text = cb.Text;
            if (string.IsNullOrEmpty(text) || ChineseDictionary.IsChinese(text)) return 0;

            string trans = TranslateShort(text, dict);
            if (trans == null || trans == text) return 0;

            cb.Text = trans;
            return 1;
        }

        /// <summary>
        /// Records the bars whose TooltipDetails handler is already attached. The keys are held
        /// weakly, so bars that are discarded are not kept alive by this table.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Bar, object> _tooltipHooked
            = new System.Runtime.CompilerServices.ConditionalWeakTable<Bar, object>();

        private static int LocaliseBar(Bar bar, ChineseDictionary dict)
        {
            int count = 0;

            // The tooltip handler is attached before the elements are read, so a bar whose items
            // cannot be enumerated still gets it.
            HookTooltip(bar);

            List<BarItem> items;
            try
            {
                // Copies the elements into a new list so the loop does not iterate the bar's own
                // collection while items are being modified. If the copy throws, the bar reports
                // 0.
                items = new List<BarItem>(bar.Elements);
            }
            catch
            {
                return 0;
            }

            foreach (var item in items)
            {
                if (item == null) continue;
                try
                {
                    int itemCount = 0;

                    var nomen = item.Nomen;
                    if (nomen != null)
                    {
                        string eName = nomen.Name;
                        string eInfo = nomen.Info;
                        string eChapter = nomen.Chapter;

                        string tName = TranslateShort(eName, dict);
                        string tInfo = TranslateInfo(eInfo, dict);
                        string tChapter = TranslateShort(eChapter, dict);

                        // Example: only the name translates, so only OverrideText runs,
                        // nomenChanged becomes true, and the item adds 1 no matter how many of
                        // name, info and chapter changed.
                        if (tName != null || tInfo != null || tChapter != null)
                        {
                            bool nomenChanged = false;
                            try
                            {
                                if (tName != null) item.OverrideText(tName);
                                if (tInfo != null) item.OverrideInfo(tInfo);
                                // This is assigned only after both override calls return, so an
                                // exception from either one leaves it false.
                                nomenChanged = tName != null || tInfo != null;
                            }
                            catch { }

                            if (tChapter != null)
                            {
                                // The chapter is changed by building a new Nomen with WithChapter
                                // and storing it through reflection. The |= keeps a true result
                                // from the overrides above.
                                try { nomenChanged |= TrySetNomen(item, item.Nomen.WithChapter(tChapter)); }
                                catch { }
                            }

                            if (nomenChanged)
                            {
                                itemCount++;
                                if (Localiser.Verbose)
                                    Log.Info($"[bar] '{eName}' -> '{tName ?? eName}'");
                            }
                        }
                    }

                    // The on and off captions are counted separately, so a toggle with both
                    // translated adds 2.
                    if (item is RadioToggle rt)
                    {
                        try
                        {
                            string newOn = TranslateShort(rt.OnText, dict);
                            if (newOn != null) { rt.OnText = newOn; itemCount++; }
                            string newOff = TranslateShort(rt.OffText, dict);
                            if (newOff != null) { rt.OffText = newOff; itemCount++; }
                        }
                        catch { }
                    }

                    if (item is TextField tf)
                    {
                        try
                        {
                            string newPh = TranslateShort(tf.Placeholder, dict);
                            if (newPh != null) { tf.Placeholder = newPh; itemCount++; }
                        }
                        catch { }
                    }

                    count += itemCount;
                }
                catch { }
            }

            // The bar is repainted only when at least one item changed.
            if (count > 0)
            {
                try { bar.Invalidate(); } catch { }
            }

            return count;
        }

        /// <summary>
        /// First tries the Nomen property, public or not, if it has a setter. Otherwise it writes
        /// the field named &lt;Nomen&gt;k__BackingField. It returns true after a write and false
        /// when neither member is found or the write throws.
        /// </summary>
        private static bool TrySetNomen(BarItem item, Grasshopper2.UI.Nomen nomen)
        {
            try
            {
                if (_barItemNomenProp == null)
                {
                    _barItemNomenProp = typeof(BarItem).GetProperty("Nomen",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
                if (_barItemNomenProp != null && _barItemNomenProp.CanWrite)
                {
                    _barItemNomenProp.SetValue(item, nomen, null);
                    return true;
                }

                if (_barItemNomenField == null)
                {
                    _barItemNomenField = typeof(BarItem).GetField("<Nomen>k__BackingField",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                }
                if (_barItemNomenField != null)
                {
                    _barItemNomenField.SetValue(item, nomen);
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        private static void HookTooltip(Bar bar)
        {
            if (bar == null) return;
            try
            {
                // A bar already in the table returns here. Add would throw for a duplicate key,
                // and the catch absorbs that.
                if (_tooltipHooked.TryGetValue(bar, out _)) return;
                bar.TooltipDetails += OnTooltipDetails;
                _tooltipHooked.Add(bar, null);
            }
            catch { }
        }

        /// <summary>
        /// Supplies a shortcut painter with a localised caption, and only when the tooltip has no
        /// strings and no painter yet. Content provided elsewhere is never replaced.
        /// </summary>
        private static void OnTooltipDetails(object sender, Grasshopper2.UI.Toolbar.ToolbarTooltipEventArgs e)
        {
            try
            {
                if (e == null) return;

                var item = e.Item;
                if (item == null) return;

                if (e.Strings != null && e.Strings.Length > 0) return;
                if (e.Painter != null) return;

                var key = item.KeyCode;
                if (key == null) return;

                Action<Grasshopper2.Eto.Drawing.Context, Eto.Drawing.Rectangle> painter = null;
                Size size = Size.Empty;

                // A key combination takes precedence over a character. For example, Keys.None with
                // Char 'A' uses the character overload, while Keys.None with '\0' produces no
                // painter and leaves the event unchanged.
                if (key.Keys != Keys.None)
                {
                    var p = Grasshopper2.UI.Tooltip.Frame.CreateShortcutPainter("快捷键：", key.Keys, string.Empty);
                    painter = p.Item1;
                    size = p.Item2;
                }
                else if (key.Char != '\0')
                {
                    var p = Grasshopper2.UI.Tooltip.Frame.CreateShortcutPainter("快捷键：", key.Char, string.Empty);
                    painter = p.Item1;
                    size = p.Item2;
                }

                if (painter != null)
                {
                    e.Painter = painter;
                    e.PainterSize = size;
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the translated title through reflection and then widens the label to fit it. The
        /// literal "(---)" title is never translated.
        /// </summary>
        private static int LocaliseNamedFrame(Grasshopper2.Eto.Forms.NamedFrame frame, ChineseDictionary dict)
        {
            var text = frame.LabelText;
            if (string.IsNullOrEmpty(text) || text == "(---)" || ChineseDictionary.IsChinese(text)) return 0;

            string trans = TranslateShort(text, dict);
            if (trans == null || trans == text) return 0;

            try
            {
                var t = typeof(Grasshopper2.Eto.Forms.NamedFrame);
                if (_nfLabelField == null)
                {
                    _nfLabelField = t.GetField("<LabelText>k__BackingField",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                }
                if (_nfLabelField == null) return 0;

                // The label is written before the width members are looked up. If either width
                // member is missing, the title still changes but keeps its old width.
                _nfLabelField.SetValue(frame, trans);

                if (_nfWidthField == null)
                {
                    _nfWidthField = t.GetField("<LabelWidth>k__BackingField",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                }
                if (_nfFontProp == null)
                {
                    _nfFontProp = t.GetProperty("Font",
                        BindingFlags.Static | BindingFlags.NonPublic);
                }
                if (_nfWidthField != null && _nfFontProp != null)
                {
                    var font = _nfFontProp.GetValue(null, null) as Font;
                    if (font != null)
                    {
                        var sz = font.MeasureString(trans);
                        // The new width is the measured text plus 6. For example, text measuring
                        // 40 wide gives a label width of 46.
                        _nfWidthField.SetValue(frame, sz.Width + 6f);
                    }
                }

                frame.Invalidate();

                if (Localiser.Verbose)
                    Log.Info($"[frame] '{text}' -> '{trans}'");
                // Returns 1 once the label field was written, whether or not the width could be
                // updated.
                return 1;
            }
            catch (Exception ex)
            {
                Log.Warn($"分组标题汉化失败 '{text}': " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Lookups are tried in the order Menu, Name, Port, Chapter, and the first non-null result
        /// wins. Null means "leave as is": empty input, text already in Chinese, no entry, or an
        /// entry identical to the input.
        /// </summary>
        internal static string TranslateShort(string text, ChineseDictionary dict)
        {
            if (string.IsNullOrEmpty(text) || ChineseDictionary.IsChinese(text)) return null;
            var r = dict.Menu(text) ?? dict.Name(text) ?? dict.Port(text) ?? dict.Chapter(text);
            if (r == null || r == text) return null;
            return r;
        }

        /// <summary>
        /// Tries the whole text as one Info entry first. Failing that, multi-line text is
        /// translated line by line and rejoined, but only if at least one line changed.
        /// </summary>
        internal static string TranslateInfo(string info, ChineseDictionary dict)
        {
            if (string.IsNullOrEmpty(info) || ChineseDictionary.IsChinese(info)) return null;
            var r = dict.Info(info);
            if (r != null && r != info) return r;

            // Text with no '\n' at all returns here. A string broken only by '\r' therefore gets
            // no per-line pass.
            if (info.IndexOf('\n') < 0) return null;
            var lines = info.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            bool changed = false;
            for (int i = 0; i < lines.Length; i++)
            {
                var ln = lines[i];
                if (string.IsNullOrEmpty(ln) || ChineseDictionary.IsChinese(ln)) continue;
                // Each line tries the Info table first and then the short-text tables, so a
                // heading line can match a name or port entry.
                var t = dict.Info(ln) ?? TranslateShort(ln, dict);
                if (t != null && t != ln)
                {
                    lines[i] = t;
                    changed = true;
                }
            }
            // Lines are rejoined with "\n" only. For example, "Radius\r\nIn metres" with only
            // "Radius" known becomes the translated heading, "\n", then "In metres" unchanged.
            return changed ? string.Join("\n", lines) : null;
        }
    }
}
