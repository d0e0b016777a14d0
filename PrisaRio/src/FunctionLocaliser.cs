/*
 * Translates the built-in function library shown in tabbed function panels. On first contact with
 * a panel it records the English chapter and section order from the panel's composition. It then
 * replaces each FunctionProxy's Nomen with a translated value, written through reflection into
 * private backing fields. Next it builds a new composition from the proxies, reorders it to match
 * the English order, and installs it on each panel once. The first Nomen seen for each proxy is
 * kept so Restore can put it back. The field handles, saved values and captured order are shared
 * static state; _lock guards the proxy rewrite and the restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PrisaRio
{
    /// <summary>
    /// 汉化内置函数库窗口。
    /// 数据源 FunctionProxies.Proxies：把各 proxy 的 Nomen 整体换成译文版副本
    /// （WithName/WithInfo/WithChapter/WithSection），再重建 TabControl.Organisation，
    /// 并按原版英文顺序重排分组。
    /// </summary>
    internal static class FunctionLocaliser
    {
        const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static FieldInfo _nomenField, _searchableField;
        /// <summary>
        /// Both flags start false. After the first Prepare one of them is set, and later calls
        /// return that cached result without reflecting again.
        /// </summary>
        static bool _prepared, _prepareFailed;

        /// <summary>
        /// Maps each rewritten proxy to its first Nomen. The map being non-empty also tells
        /// HandleTabs that the proxies have already been rewritten.
        /// </summary>
        static readonly Dictionary<Grasshopper2.Framework.FunctionProxy, Grasshopper2.UI.Nomen> _original =
            new Dictionary<Grasshopper2.Framework.FunctionProxy, Grasshopper2.UI.Nomen>();
        static readonly object _lock = new object();
        /// <summary>
        /// Panels are held weakly, so a closed function window can still be collected. A panel's
        /// presence in this table means it already received the translated composition.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, object> _handledTabs =
            new System.Runtime.CompilerServices.ConditionalWeakTable<object, object>();

        /// <summary>原版顺序的 chapter/section（英文）；供重排使用。</summary>
        static List<string> _enChapters;
        static Dictionary<string, List<string>> _enSections;

        /// <summary>撤销 Nomen 译文，恢复原版英文，并释放捕获的顺序。</summary>
        public static int Restore()
        {
            int n = 0;
            lock (_lock)
            {
                if (_nomenField == null)
                {
                    // 反射未初始化，不可能改写过任何 proxy——直接清空
                    _original.Clear();
                    return 0;
                }
                foreach (var kv in _original)
                {
                    try
                    {
                        // The searchable form is rebuilt from the original value as well, so
                        // search matches the English text again.
                        _nomenField.SetValue(kv.Key, kv.Value);
                        if (_searchableField != null)
                        {
                            try { _searchableField.SetValue(kv.Key, kv.Value.MakeSearchable()); }
                            catch { }
                        }
                        n++;
                    }
                    catch { }
                }
                _original.Clear();
                _enChapters = null;
                _enSections = null;
            }
            return n;
        }

        /// <summary>扫描 root 下所有 TabControl(函数窗口)，汉化函数分组与函数名。</summary>
        public static int Sweep(Eto.Forms.Control root, ChineseDictionary dict)
        {
            if (root == null || dict == null) return 0;
            if (!Prepare()) return 0;
            int total = 0;
            try
            {
                foreach (var tab in FindTabControls(root))
                    total += HandleTabs(tab, dict);
            }
            catch (Exception ex) { Log.Warn("函数编辑器汉化失败: " + ex.Message); }
            return total;
        }

        static int HandleTabs(Grasshopper2.UI.TabbedPanel.TabControl tabs, ChineseDictionary dict)
        {
            int n = 0;
            // The order must be captured before the panel's composition is replaced, because
            // CaptureOrder reads the current chapters and stops once the first one has a Chinese
            // name.
            if (_enChapters == null) CaptureOrder(tabs);
            // Proxies are rewritten only while _original is empty, so sweeps over many forms
            // translate them once. A pass where nothing needed translating leaves _original empty,
            // so the next sweep tries again.
            lock (_lock) { if (_original.Count == 0) n += LocaliseProxies(dict); }
            // A panel seen before returns here. It is marked before the rebuild, so each panel
            // instance gets its new composition at most once, even if the rebuild below fails.
            if (_handledTabs.TryGetValue(tabs, out _)) return n;
            _handledTabs.Add(tabs, null);
            try
            {
                // 用已汉化的 proxies 重建全新 org
                var composition = Grasshopper2.UI.TabbedPanel.Composition.FromItems(
                    Grasshopper2.Framework.FunctionProxies.Proxies,
                    p => p.Nomen,
                    p => p.Icon,
                    p => p.Id);
                if (_enChapters != null)
                {
                    var ordered = Reorder(composition, dict);
                    if (ordered != null) composition = ordered;
                }
                // org 换成中文版前先清空已装规则
                try
                {
                    var lrProp = tabs.GetType().GetProperty("LoadedRules", Inst);
                    if (lrProp != null && lrProp.CanWrite)
                        lrProp.SetValue(tabs, Grasshopper2.UI.TabbedPanel.Rules.Empty, null);
                }
                catch { }
                tabs.Organisation = composition;
                n++;
                Log.Info("[func] 函数编辑器已汉化");
            }
            catch (Exception ex) { Log.Warn("函数编辑器刷新失败: " + ex.Message); }
            return n;
        }

        /// <summary>反射定位必要字段；只做一次，失败则函数库功能整体跳过。</summary>
        static bool Prepare()
        {
            if (_prepared) return true;
            if (_prepareFailed) return false;
            try
            {
                // The search starts at FunctionProxy's base type and walks up toward object,
                // stopping at the first class that declares the Nomen backing field. The
                // searchable field comes from that same class and may be null.
                for (Type t = typeof(Grasshopper2.Framework.FunctionProxy).BaseType; t != null && t != typeof(object); t = t.BaseType)
                {
                    _nomenField = t.GetField("<Nomen>k__BackingField", Inst);
                    _searchableField = t.GetField("<SearchableNomen>k__BackingField", Inst);
                    if (_nomenField != null) break;
                }
                if (_nomenField == null) { _prepareFailed = true; return false; }
                _prepared = true;
                return true;
            }
            catch { _prepareFailed = true; return false; }
        }

        /// <summary>按英文原名查词典，改写各 proxy 的 Nomen。</summary>
        static int LocaliseProxies(ChineseDictionary dict)
        {
            int n = 0;
            foreach (var proxy in Grasshopper2.Framework.FunctionProxies.Proxies)
            {
                if (proxy == null) continue;
                try
                {
                    var curr = proxy.Nomen;
                    if (curr == null) continue;
                    string name = null, info = null, chapter = null, section = null;
                    // Each of the four parts is set only when it is not already Chinese and the
                    // dictionary returns a different value; null means that part stays unchanged.
                    if (!ChineseDictionary.IsChinese(curr.Name))
                    {
                        string v = dict.Name(curr.Name);
                        if (v != null && v != curr.Name) name = v;
                    }
                    if (!ChineseDictionary.IsChinese(curr.Info))
                    {
                        string v = dict.Info(curr.Info);
                        if (v != null && v != curr.Info) info = v;
                    }
                    if (!ChineseDictionary.IsChinese(curr.Chapter))
                    {
                        string v = dict.Chapter(curr.Chapter);
                        if (v != null && v != curr.Chapter) chapter = v;
                    }
                    if (!ChineseDictionary.IsChinese(curr.Section))
                    {
                        // Sections go through the chapter table, the same lookup Reorder uses for
                        // section names, so both sides produce matching names.
                        string v = dict.Chapter(curr.Section);
                        if (v != null && v != curr.Section) section = v;
                    }
                    // 无需翻译的条目保持原样
                    if (name == null && info == null && chapter == null && section == null) continue;
                    // Only the first Nomen seen is stored, so Restore returns the English value
                    // even if a proxy is rewritten again later.
                    if (!_original.ContainsKey(proxy)) _original[proxy] = curr;
                    // The With calls are chained, each result feeding the next, and each is
                    // applied only for a part that got a translation. For example, a proxy with
                    // only a new name and chapter goes through WithName and then WithChapter.
                    var translated = curr;
                    if (name != null) translated = translated.WithName(name);
                    if (info != null) translated = translated.WithInfo(info);
                    if (chapter != null) translated = translated.WithChapter(chapter);
                    if (section != null) translated = translated.WithSection(section);
                    // The searchable form is rebuilt from the translated value so search matches
                    // the Chinese text; this is skipped if that field was not found.
                    _nomenField.SetValue(proxy, translated);
                    if (_searchableField != null)
                    {
                        try { _searchableField.SetValue(proxy, translated.MakeSearchable()); }
                        catch { }
                    }
                    n++;
                }
                catch { }
            }
            if (n > 0) Log.Info($"[func] 函数库汉化: {n} 项");
            return n;
        }

        /// <summary>捕获原版 chapter/section 顺序（英文），跳过无名骨架。</summary>
        static void CaptureOrder(Grasshopper2.UI.TabbedPanel.TabControl tabs)
        {
            try
            {
                Grasshopper2.UI.TabbedPanel.Composition org = null;
                // A private field of the panel is tried first. The Organisation property is the
                // fallback when that field is missing, throws or does not hold a Composition.
                try { org = tabs.GetType().GetField("_organisationʺ", Inst)?.GetValue(tabs)
                    as Grasshopper2.UI.TabbedPanel.Composition; }
                catch { }
                if (org == null) org = tabs.Organisation;
                if (org == null || org.Chapters.Length == 0) return;
                if (ChineseDictionary.IsChinese(org.Chapters[0].Name)) return; // 已被换过
                var chapters = new List<string>();
                var sections = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                foreach (var ch in org.Chapters)
                {
                    // Unnamed chapters and sections are left out of the captured order; a chapter
                    // with no named sections still gets an empty list.
                    if (string.IsNullOrEmpty(ch.Name)) continue;
                    chapters.Add(ch.Name);
                    var secs = new List<string>();
                    foreach (var sec in ch.Sections)
                        if (!string.IsNullOrEmpty(sec.Name)) secs.Add(sec.Name);
                    sections[ch.Name] = secs;
                }
                // If every chapter was unnamed nothing is stored, so the next HandleTabs tries the
                // capture again.
                if (chapters.Count == 0) return;
                _enChapters = chapters;
                _enSections = sections;
            }
            catch { }
        }

        /// <summary>把汉化后的组织(Composition)按已捕获的原版 chapter/section 英文顺序重排，
        /// 原版没有的分组追加在末尾；失败返回 null 时调用方沿用 chinese。</summary>
        static Grasshopper2.UI.TabbedPanel.Composition Reorder(Grasshopper2.UI.TabbedPanel.Composition chinese, ChineseDictionary dict)
        {
            try
            {
                if (_enChapters == null) return null;
                var chapters = new List<Grasshopper2.UI.TabbedPanel.CompositionChapter>();
                foreach (var enCh in _enChapters)
                {
                    // Each English name is mapped through the chapter table, falling back to the
                    // English name itself. An untranslated chapter therefore still matches the
                    // composition chapter that kept its English name.
                    string cnName = dict.Chapter(enCh) ?? enCh;
                    var cn = chinese.Chapters.FirstOrDefault(c => c.Name == cnName);
                    if (cn != null)
                    {
                        var secs = new List<Grasshopper2.UI.TabbedPanel.CompositionSection>();
                        if (_enSections != null && _enSections.TryGetValue(enCh, out var enSecs))
                        {
                            foreach (var enSec in enSecs)
                            {
                                string cnSec = dict.Chapter(enSec) ?? enSec;
                                var cs = cn.Sections.FirstOrDefault(x => x.Name == cnSec);
                                if (cs != null) secs.Add(cs);
                            }
                        }
                        // Sections missing from the English capture follow the ordered ones, in
                        // their composition order.
                        foreach (var cs in cn.Sections)
                            if (!secs.Contains(cs)) secs.Add(cs);
                        chapters.Add(new Grasshopper2.UI.TabbedPanel.CompositionChapter(
                            cn.Name, enCh, cn.Colour, secs.ToArray()));
                    }
                }
                foreach (var c in chinese.Chapters)
                    if (!chapters.Any(x => x.Name == c.Name)) chapters.Add(c); // 原版没有的分组
                return new Grasshopper2.UI.TabbedPanel.Composition(chapters.ToArray());
            }
            catch { return null; }
        }

        static List<Grasshopper2.UI.TabbedPanel.TabControl> FindTabControls(Eto.Forms.Control root)
        {
            var found = new List<Grasshopper2.UI.TabbedPanel.TabControl>();
            Walk(root, found);
            return found;
        }

        static void Walk(Eto.Forms.Control c, List<Grasshopper2.UI.TabbedPanel.TabControl> found)
        {
            if (c == null) return;
            if (c is Grasshopper2.UI.TabbedPanel.TabControl tabs)
            {
                // Because the walk stops at a tab control, a tab control nested inside another one
                // is never collected.
                found.Add(tabs);   // 找到就停，不再深入
                return;
            }
            try
            {
                // An error while listing a container's children ends only that branch; tab
                // controls found so far are kept.
                if (c is Eto.Forms.Container panel)
                    foreach (var child in panel.Controls)
                        Walk(child, found);
            }
            catch { }
        }
    }
}
