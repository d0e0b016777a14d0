using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PrisaRio
{
    // Translates the help content GH2 generates in memory from component tooltips.
    //
    // These auto-generated specs are not files on disk, so DocsFileLocaliser cannot reach them.
    // GH2 keeps them in the static Grasshopper2.Documentation.Docs._autoSpecs dictionary, which is
    // read via reflection and rewritten through each spec's FindReplaceContent method.
    internal static class DocsAutoContent
    {
        public const string WarningLine = "⚠ _This content is auto-generated from tooltips._ ⚠";

        // Applies the phrase-level replacements to a piece of text.
        public static string Localise(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string result = text;
            foreach (var r in Replacements)
            {
                // Entries apply in dictionary order. The full warning line has to be tried before
                // its inner phrase; otherwise it would be split into a mix of both translations.
                if (result.IndexOf(r.Key, StringComparison.Ordinal) >= 0)
                    result = result.Replace(r.Key, r.Value);
            }
            return result;
        }

        public static int PatchAutoSpecs()
        {
            int done = 0;
            try
            {
                Type docs = null;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // GetType can throw on some assemblies. Those are skipped so the search goes
                    // on.
                    try { docs = asm.GetType("Grasshopper2.Documentation.Docs", false); }
                    catch { docs = null; }
                    if (docs != null) break;
                }
                if (docs == null) { Log.Warn("[docs] 未找到 Grasshopper2.Documentation.Docs"); return 0; }

                var field = docs.GetField("_autoSpecs", BindingFlags.Static | BindingFlags.NonPublic);
                // This reads a private static field, so a change in the host's internals makes the
                // field null and the whole pass a no-op.
                var map = field == null ? null : field.GetValue(null) as IDictionary;
                if (map == null || map.Count == 0)
                {
                    // Empty while no auto-generated page has been opened yet.
                    Log.Info("[docs] 自动 Spec 缓存为空（页面未打开过）");
                    return 0;
                }

                foreach (var v in map.Values)
                {
                    if (v == null) continue;
                    var fr = v.GetType().GetMethod("FindReplaceContent",
                        BindingFlags.Public | BindingFlags.Instance);
                    if (fr == null) continue;
                    try
                    {
                        // Content before any translation, so the port scanner sees the English
                        // descriptions.
                        string originalContent = v.GetType().GetProperty("ContentSimple",
                            BindingFlags.Public | BindingFlags.Instance)?.GetValue(v, null) as string;

                        // Running this again on an already patched spec finds nothing to replace,
                        // so repeated calls are harmless.
                        foreach (var r in Replacements)
                            fr.Invoke(v, new object[] { r.Key, r.Value });

                        // Second pass: translate the port description of each "N. *Name* → Description" line.
                        LocalisePortInfos(v, originalContent, fr);

                        done++;
                    }
                    catch { }
                }

                if (done > 0) Log.Info(string.Format("[docs] 自动生成内容已汉化 {0} 条", done));
            }
            catch (Exception ex) { Log.Warn("[docs] 自动内容汉化失败: " + ex.Message); }
            return done;
        }

        // Phrase-level replacements applied to every auto-generated spec.
        public static readonly Dictionary<string, string> Replacements = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "⚠ _This content is auto-generated from tooltips._ ⚠", "⚠ *此内容由工具提示自动生成。* ⚠" },
            { "_This content is auto-generated from tooltips._", "*此内容由工具提示自动生成。*" },
            { "Input parameters:", "输入参数：" },
            { "Output parameters:", "输出参数：" },
            { "This is an unknown object which isn't available in Grasshopper at the moment.",
              "这是一个当前 Grasshopper 中不可用的未知对象。" }
        };

        // Matches lines like "1. *Point* → A point".
        // Group 1: prefix up to and including the arrow and following whitespace. Group 2: description.
        private static readonly Regex PortLine = new Regex(
            @"(\d+\.\s*\*[^*]+\*\s*\u2192\s*)(.+?)(\r?\n|$)",
            RegexOptions.Compiled);

        // Looks up each port description in PluginState.Dictionary (Infos first, then Ports)
        // and replaces the whole matched line through FindReplaceContent.
        private static int LocalisePortInfos(object spec, string content, MethodInfo findReplace)
        {
            if (string.IsNullOrEmpty(content)) return 0;

            var dict = PluginState.Dictionary;
            if (dict == null) return 0;

            int lines = 0;
            try
            {
                foreach (Match m in PortLine.Matches(content))
                {
                    string desc = m.Groups[2].Value.Trim();
                    if (string.IsNullOrEmpty(desc)) continue;
                    // Descriptions that are already Chinese are left as they are, so repeated runs
                    // do not translate twice.
                    if (ChineseDictionary.IsChinese(desc)) continue;

                    // Infos first, Ports as a fallback.
                    string cn = dict.Info(desc);
                    if (cn == null) cn = dict.Port(desc);
                    if (cn == null || cn == desc) continue;

                    // Replace the prefix plus the original English description.
                    string oldSnippet = m.Groups[1].Value + m.Groups[2].Value;
                    string newSnippet = m.Groups[1].Value + cn;

                    // The replacement runs on the live content. After the phrase pass, the English
                    // prefix text is still present, so the old snippet can still match.
                    findReplace.Invoke(spec, new object[] { oldSnippet, newSnippet });

                    lines++;
                    // Only the first three replacements are logged for each spec, to keep the log
                    // short.
                    if (lines <= 3) Log.Info("[docs] 端口说明: '" + desc + "' -> '" + cn + "'");
                }
            }
            catch { }

            return lines;
        }
    }
}
