using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PrisaRio
{
    /// <summary>
    /// 汉化文档正文中"自动生成"的片段：Docs 类的 _autoSpecs 与 _autoTopics。
    /// 方案：遍历这两个字典，把通用界面英文套语换成中文。
    /// </summary>
    internal static class DocsUiLocaliser
    {
        /// <summary>通用界面套语（出现在文档页）。</summary>
        static readonly Dictionary<string, string> UiReplacements = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"Welcome to the [GH] documentation portal. ",
             "欢迎使用 [GH] 文档中心。"},
            {"Here you can read about individual component _specifications_, what they're good for, what their drawbacks and alternatives are, and explore some example files. ",
             "在这里可以查看各个组件的*规格*、适用场景、局限与替代方案，并浏览示例文件。"},
            {"To get started, have a look at the specifications for ",
             "入门可以先看这些组件的规格："},
            {"The documentation also provides a set of in-depth _topics_ about various important subjects, both theoretical and pragmatic. For example there are detailed discussions ",
             "文档还提供了一系列深入*主题*，兼顾理论与实务，例如详细讨论了"},
            {"Finally, we try hard to add a glossary entry for every uncommon word used in the documentation, so if there's a word you're not sure about, you can always try hovering over it to see whether it links to a glossary term. Nobody would expect you to remember the exact details of ",
             "最后，我们尽量为文档中的每个生僻词添加词条，遇到不确定的词可以悬停查看它是否链到术语。没有人会要求你记住下面这些细节："},
        };

        /// <summary>标题类短语。</summary>
        static readonly Dictionary<string, string> TitleReplacements = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"Specifications", "组件规格"},
            {"Topics", "深入主题"},
            {"Glossary", "术语表"},
            {"Component Specifications", "组件规格"},
            {"In-Depth Topics", "深入主题"},
            {"Glossary Terms", "术语词条"},
            {"Include all glossary term files in the browser.", "在浏览器中包含所有术语词条文件。"},
        };

        /// <summary>汉化 Docs 内嵌字典，返回替换次数（近似）。</summary>
        public static int Apply()
        {
            // The total is approximate. The spec pass counts every FindReplaceContent call that
            // did not throw, whether or not the phrase occurred, while the topic pass counts only
            // properties actually rewritten.
            int c = 0;
            try
            {
                var docsType = FindDocsType();
                if (docsType == null) { Log.Warn("[docsui] 未找到 Grasshopper2.Documentation.Docs"); return 0; }
                c += LocaliseAutoSpecs(docsType, "ContentSimple");
                c += LocaliseAutoSpecs(docsType, "ContentAdvanced");
                c += LocaliseAutoTopics(docsType);
                if (c > 0) Log.Info($"[docsui] 内嵌文案汉化 {c} 处");
            }
            catch (Exception ex) { Log.Warn("[docsui] 汉化失败: " + ex.Message); }
            return c;
        }

        /// <summary>
        /// Returns the Docs type from the first loaded assembly that has it; assemblies that throw
        /// during the lookup are ignored.
        /// </summary>
        static Type FindDocsType()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var t = asm.GetType("Grasshopper2.Documentation.Docs", false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }

        static int LocaliseAutoSpecs(Type docsType, string mode)
        {
            int c = 0;
            try
            {
                var fi = docsType.GetField("_autoSpecs", BindingFlags.Static | BindingFlags.NonPublic);
                // If the field is missing, holds null or is not an IDictionary, the pattern fails
                // and this pass adds zero.
                if (!(fi?.GetValue(null) is IDictionary dict)) return 0;
                foreach (var frag in dict.Values)
                {
                    if (frag == null) continue;
                    // The replacement itself is left to the fragment's own method, which receives
                    // the English phrase and its translation; fragments without that method are
                    // skipped.
                    var find = frag.GetType().GetMethod("FindReplaceContent", BindingFlags.Public | BindingFlags.Instance);
                    if (find == null) continue;
                    foreach (var kv in UiReplacements)
                    {
                        // With the five UI phrases, each fragment adds five to the count as long
                        // as none of the calls throws.
                        try { find.Invoke(frag, new object[] { kv.Key, kv.Value }); c++; }
                        catch { }
                    }
                }
            }
            catch { }
            return c;
        }

        /// <summary>_autoTopics：读取 ContentSimple/ContentAdvanced 文本，
        /// 套用界面/标题表后写回属性。</summary>
        static int LocaliseAutoTopics(Type docsType)
        {
            int c = 0;
            try
            {
                var fi = docsType.GetField("_autoTopics", BindingFlags.Static | BindingFlags.NonPublic);
                if (!(fi?.GetValue(null) is IDictionary dict)) return 0;
                foreach (var frag in dict.Values)
                {
                    if (frag == null) continue;
                    // Both content variants are processed for every fragment, so one fragment can
                    // add up to two to the count.
                    foreach (var name in new[] { "ContentSimple", "ContentAdvanced" })
                    {
                        var p = frag.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                        if (p == null || !p.CanRead) continue;
                        var text = p.GetValue(frag, null) as string;
                        if (string.IsNullOrEmpty(text)) continue;
                        var translated = ApplyUi(text);
                        // Writing back only on a change, and only to a settable property, leaves
                        // fragments with no known phrase and read-only properties untouched.
                        if (!string.Equals(text, translated, StringComparison.Ordinal) && p.CanWrite)
                        {
                            try { p.SetValue(frag, translated, null); c++; }
                            catch { }
                        }
                    }
                }
            }
            catch { }
            return c;
        }

        public static string ApplyUi(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string r = text;
            // Matching is ordinal, so a phrase must match exactly, including case; the IndexOf
            // test only skips Replace when the phrase is absent.
            foreach (var kv in UiReplacements)
                if (r.IndexOf(kv.Key, StringComparison.Ordinal) >= 0)
                    r = r.Replace(kv.Key, kv.Value);
            // Longer keys are applied first. "Component Specifications" is replaced as a whole
            // rather than having "Specifications" replaced inside it and "Component " left in
            // English. The same holds for "Glossary Terms" before "Glossary" and "In-Depth Topics"
            // before "Topics".
            foreach (var kv in TitleReplacements.OrderByDescending(e => e.Key.Length))
                if (r.IndexOf(kv.Key, StringComparison.Ordinal) >= 0)
                    r = r.Replace(kv.Key, kv.Value);
            return r;
        }
    }
}
