/*
 * Translates the component library panel in place. Localise walks every ObjectProxy and builds a
 * Nomen with dictionary-translated name, info, chapter and section. It writes that Nomen into the
 * property's backing field through reflection, and it remembers the first Nomen seen for each
 * proxy. Before the first change it records the panel's English chapter and section order.
 * RefreshPanel then rebuilds the layout, reorders it to that English order and swaps the loaded
 * rules for empty ones. Restore writes the remembered values back, puts the saved rules back and
 * refreshes again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Grasshopper2;
using Grasshopper2.Framework;
using Grasshopper2.UI;
using Grasshopper2.UI.TabbedPanel;

namespace PrisaRio
{
    internal static class LibraryLocaliser
    {
        /// <summary>
        /// Backing fields and the members reached below may be non-public, so every lookup here
        /// searches both visibilities on instances.
        /// </summary>
        const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Set once by PrepareReflection and stays null when no Nomen backing field is found, in
        /// which case nothing is ever written.
        /// </summary>
        static FieldInfo _nomenField;
        /// <summary>
        /// May be null even when _nomenField is found; writes to it are then skipped.
        /// </summary>
        static FieldInfo _searchableField;
        /// <summary>
        /// Holds the first Nomen seen for each translated proxy; later passes never overwrite an
        /// entry, so Restore returns the value from before any translation.
        /// </summary>
        static readonly Dictionary<ObjectProxy, Nomen> _original = new Dictionary<ObjectProxy, Nomen>();
        static readonly object _lock = new object();

        static bool _reflectionReady;
        /// <summary>
        /// Once this is set, Localise returns 0 on every later call without retrying the lookup.
        /// </summary>
        static bool _reflectionFailed;

        /// <summary>
        /// English chapter names in panel order, with each chapter's section names below; null
        /// until CaptureEnglishOrder succeeds, and reset to null by Restore so the next Localise
        /// captures them afresh.
        /// </summary>
        static List<string> _enChapters;
        /// <summary>
        /// LoadedRules as read before the first swap to Rules.Empty; _rulesSaved records that the
        /// capture happened, even if the value read was null.
        /// </summary>
        static Rules _savedRules;
        static bool _rulesSaved;
        static Dictionary<string, List<string>> _enSections;

        /// <summary>
        /// Returns how many proxies were changed in this pass and refreshes the panel only when
        /// that number is above zero; a null dictionary or an earlier reflection failure yields 0.
        /// </summary>
        public static int Localise(ChineseDictionary dict)
        {
            if (dict == null) return 0;
            if (_reflectionFailed) return 0;
            // The English order must be captured before any proxy changes, because
            // CaptureEnglishOrder gives up once the first chapter tests as Chinese.
            if (_enChapters == null) CaptureEnglishOrder();
            if (!_reflectionReady) PrepareReflection();

            int count = 0;
            try
            {
                foreach (var proxy in ObjectProxies.Proxies)
                {
                    if (proxy == null) continue;
                    // A failure on one proxy is logged and does not stop the rest.
                    try { if (LocaliseProxy(proxy, dict)) count++; }
                    catch (Exception ex) { Log.Warn("代理汉化失败: " + ex.Message); }
                }
            }
            catch (Exception ex) { Log.Error("遍历组件库失败", ex); }

            Log.Info(string.Format("组件库汉化: {0} 个条目", count));
            if (count > 0) RefreshPanel();
            return count;
        }

        static void PrepareReflection()
        {
            // Walks up from ObjectProxy's base type to the first type holding the Nomen backing
            // field, and takes whatever SearchableNomen field that same type has.
            for (Type t = typeof(ObjectProxy).BaseType; t != null && t != typeof(object); t = t.BaseType)
            {
                _nomenField = t.GetField("<Nomen>k__BackingField", Inst);
                _searchableField = t.GetField("<SearchableNomen>k__BackingField", Inst);
                if (_nomenField != null) break;
            }
            if (_nomenField == null)
            {
                _reflectionFailed = true;
                Log.Warn("未找到 Nomen backing field，组件库汉化不可用");
                return;
            }
            _reflectionReady = true;
            Log.Info("组件库反射就绪: " + _nomenField.DeclaringType?.Name + ".Nomen");
        }

        static bool LocaliseProxy(ObjectProxy proxy, ChineseDictionary dict)
        {
            // Each field is looked up only when it does not already test as Chinese, and it counts
            // as changed only when the dictionary returns a non-null value that differs from the
            // current one; sections use the chapter table, as ReorderByEnglish also does. Example:
            // if Name has an entry and Info has none, newName is set and newInfo stays null, so
            // only WithName is applied.
            Nomen cur = proxy.Nomen;
            if (cur == null) return false;

            string newName = null, newInfo = null, newChap = null, newSec = null;

            if (!ChineseDictionary.IsChinese(cur.Name))
            {
                string t = dict.Name(cur.Name);
                if (t != null && t != cur.Name) newName = t;
            }
            if (!ChineseDictionary.IsChinese(cur.Info))
            {
                string t = dict.Info(cur.Info);
                if (t != null && t != cur.Info) newInfo = t;
            }
            if (!ChineseDictionary.IsChinese(cur.Chapter))
            {
                string t = dict.Chapter(cur.Chapter);
                if (t != null && t != cur.Chapter) newChap = t;
            }
            if (!ChineseDictionary.IsChinese(cur.Section))
            {
                string t = dict.Chapter(cur.Section);
                if (t != null && t != cur.Section) newSec = t;
            }
            // With nothing to change, the proxy is neither recorded nor counted.
            if (newName == null && newInfo == null && newChap == null && newSec == null) return false;

            try
            {
                // Recorded before the write, so Restore still gets the first value if this proxy
                // is translated again later.
                lock (_lock) { if (!_original.ContainsKey(proxy)) _original[proxy] = cur; }

                // The With calls are chained, so each builds on the previous result and unchanged
                // fields keep their values from cur.
                Nomen n = cur;
                if (newName != null) n = n.WithName(newName);
                if (newInfo != null) n = n.WithInfo(newInfo);
                if (newChap != null) n = n.WithChapter(newChap);
                if (newSec != null) n = n.WithSection(newSec);

                _nomenField?.SetValue(proxy, n);

                if (_searchableField != null)
                {
                    // The searchable form is rebuilt from the new Nomen to stay in step with it; a
                    // failure here is ignored, and the proxy still counts as translated.
                    try { _searchableField.SetValue(proxy, n.MakeSearchable()); } catch { }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("写入代理 Nomen 失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Invokes the editor's non-public CreateCurrentLayout, reorders the result to the recorded
        /// English order when a dictionary is loaded, and installs it as the tab control's
        /// Organisation. Returns false at the first missing piece or on any exception.
        /// </summary>
        public static bool RefreshPanel()
        {
            try
            {
                Editor ed = Editor.Instance;
                if (ed == null) return false;

                TabControl tc = ed.Tabs;
                if (tc == null) return false;

                MethodInfo createLayout = typeof(Editor).GetMethod("CreateCurrentLayout", Inst);
                if (createLayout == null)
                {
                    Log.Warn("未找到 CreateCurrentLayout，重启 GH2 后生效");
                    return false;
                }

                Composition comp = createLayout.Invoke(ed, null) as Composition;
                if (comp == null) return false;

                ChineseDictionary dict = PluginState.Dictionary;
                if (dict != null)
                {
                    // A null result means no English order was recorded or the reordering failed,
                    // and the layout is then used unchanged.
                    Composition reordered = ReorderByEnglish(comp, dict);
                    if (reordered != null) comp = reordered;
                }

                PropertyInfo pOrg = tc.GetType().GetProperty("Organisation", Inst);
                if (pOrg == null || !pOrg.CanWrite)
                {
                    Log.Warn("TabControl.Organisation 不可写");
                    return false;
                }

                try
                {
                    // While any proxy is translated, LoadedRules is replaced with Rules.Empty. The
                    // first value read is kept only once, so later refreshes cannot overwrite it
                    // with the empty rules.
                    if (_original.Count > 0)
                    {
                        PropertyInfo pLoaded = tc.GetType().GetProperty("LoadedRules", Inst);
                        if (pLoaded != null && pLoaded.CanRead)
                        {
                            if (!_rulesSaved)
                            {
                                _savedRules = pLoaded.GetValue(tc, null) as Rules;
                                _rulesSaved = true;
                            }
                            if (pLoaded.CanWrite)
                                pLoaded.SetValue(tc, Rules.Empty, null);
                        }
                    }
                }
                catch { }

                // Failures in the rules swap above are swallowed and do not prevent this
                // assignment.
                pOrg.SetValue(tc, comp);
                try { ed.Invalidate(); } catch { }
                Log.Info("组件库面板已刷新");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("组件库刷新失败", ex);
                return false;
            }
        }

        /// <summary>
        /// Records chapter and section names of the current layout, but only when the first chapter
        /// does not test as Chinese; on a failure or an empty layout _enChapters stays null, and a
        /// later Localise tries again.
        /// </summary>
        static void CaptureEnglishOrder()
        {
            try
            {
                TabControl tc = Editor.Instance?.Tabs;
                if (tc == null) return;

                // Prefers the private layout field, then tries to fill it by invoking
                // ApplyLoadedRules, and finally falls back to the public Organisation property.
                var fOrg = tc.GetType().GetField("_organisationʺ",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                Composition comp = null;
                if (fOrg != null)
                {
                    try { comp = fOrg.GetValue(tc) as Composition; } catch { }
                }

                if (comp == null)
                {
                    try
                    {
                        var mApply = tc.GetType().GetMethod("ApplyLoadedRules", Inst);
                        if (mApply != null) mApply.Invoke(tc, null);
                        if (fOrg != null) comp = fOrg.GetValue(tc) as Composition;
                    }
                    catch { }
                }

                if (comp == null) comp = tc.Organisation;
                if (comp == null || comp.Chapters.Length == 0) return;

                if (ChineseDictionary.IsChinese(comp.Chapters[0].Name)) return;

                var chapters = new List<string>();
                var sections = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                foreach (CompositionChapter ch in comp.Chapters)
                {
                    // Unnamed chapters and sections are left out; section lists are keyed by
                    // chapter name with ordinal comparison.
                    if (string.IsNullOrEmpty(ch.Name)) continue;
                    chapters.Add(ch.Name);
                    var ss = new List<string>();
                    foreach (CompositionSection s in ch.Sections)
                        if (!string.IsNullOrEmpty(s.Name)) ss.Add(s.Name);
                    sections[ch.Name] = ss;
                }

                if (chapters.Count == 0) return;

                _enChapters = chapters;
                _enSections = sections;

                Log.Info(string.Format("[lib] 已记录英文布局: {0} 章", chapters.Count));
            }
            catch (Exception ex)
            {
                Log.Warn("记录英文布局失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a new Composition whose chapters and sections follow the recorded English order,
        /// or null when none is recorded or an exception occurs. Each English name is matched
        /// through its chapter-table translation, or as itself when there is none. Example: English
        /// order Params, Maths, with only Params mapped to 参数, applied to a layout of 参数, X, Maths,
        /// gives 参数, Maths, X.
        /// </summary>
        static Composition ReorderByEnglish(Composition chinese, ChineseDictionary dict)
        {
            if (_enChapters == null || _enChapters.Count == 0) return null;

            try
            {
                var reordered = new List<CompositionChapter>();
                foreach (string enChap in _enChapters)
                {
                    string cnChapName = dict.Chapter(enChap) ?? enChap;
                    var ccChap = chinese.Chapters.FirstOrDefault(c => c.Name == cnChapName);
                    // English chapters that are absent from the layout are skipped.
                    if (ccChap == null) continue;

                    var sortedSecs = new List<CompositionSection>();
                    if (_enSections != null && _enSections.TryGetValue(enChap, out List<string> enSecs))
                    {
                        foreach (string enSec in enSecs)
                        {
                            string cnSecName = dict.Chapter(enSec) ?? enSec;
                            var ccSec = ccChap.Sections.FirstOrDefault(s => s.Name == cnSecName);
                            if (ccSec != null) sortedSecs.Add(ccSec);
                        }
                    }
                    // Sections that matched no English name follow the matched ones in their
                    // existing relative order.
                    foreach (var s in ccChap.Sections) if (!sortedSecs.Contains(s)) sortedSecs.Add(s);

                    // Rebuilt with the displayed name, the English name as the second argument and
                    // the original colour.
                    reordered.Add(new CompositionChapter(ccChap.Name, enChap, ccChap.Colour, sortedSecs.ToArray()));
                }

                // Chapters with no English counterpart are appended in their layout order.
                foreach (CompositionChapter cnChap in chinese.Chapters)
                    if (!reordered.Any(c => c.Name == cnChap.Name)) reordered.Add(cnChap);

                Log.Info("[lib] 章节顺序: " + string.Join(" / ", reordered.Select(c => c.Name)));
                return new Composition(reordered.ToArray());
            }
            catch (Exception ex)
            {
                Log.Warn("重排组件库顺序失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes every remembered Nomen back, clears all recorded state including the English
        /// order, and restores LoadedRules when it was captured and non-null. Refreshes the panel
        /// when at least one proxy was restored and returns that count.
        /// </summary>
        public static int Restore()
        {
            int n = 0;
            lock (_lock)
            {
                // Without a backing field nothing can be written, so the records are simply
                // dropped.
                if (_nomenField == null)
                {
                    _original.Clear();
                    return 0;
                }

                foreach (var kv in _original)
                {
                    try
                    {
                        // A proxy whose write throws is not counted, but its record is still
                        // cleared below.
                        _nomenField.SetValue(kv.Key, kv.Value);
                        if (_searchableField != null)
                        {
                            try { _searchableField.SetValue(kv.Key, kv.Value.MakeSearchable()); } catch { }
                        }
                        n++;
                    }
                    catch { }
                }
                _original.Clear();
                _enChapters = null;
                _enSections = null;

                try
                {
                    if (_rulesSaved)
                    {
                        TabControl tc = Editor.Instance?.Tabs;
                        var pLoaded = tc?.GetType().GetProperty("LoadedRules", Inst);
                        if (pLoaded != null && pLoaded.CanWrite && _savedRules != null)
                            pLoaded.SetValue(tc, _savedRules, null);
                    }
                }
                catch { }

                _rulesSaved = false;
                _savedRules = null;
            }

            // The refresh runs after the lock is released.
            if (n > 0) RefreshPanel();
            Log.Info(string.Format("组件库已还原 {0} 个条目", n));
            return n;
        }

        /// <summary>
        /// Number of proxies currently holding a translated Nomen, read under the lock.
        /// </summary>
        public static int TranslatedCount
        {
            get { lock (_lock) { return _original.Count; } }
        }
    }
}
