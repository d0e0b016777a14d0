/*
 * Holds six ordinal tables that map English source text to Chinese translations, filled from a
 * JSON file by Load or added to by AddTable, and answers lookups per table. Every lookup goes
 * through Lookup, which tries the exact key, then the trimmed key, then the key with its ellipsis
 * converted each way. Port lookups fall back to Compound, which translates a space-separated name
 * word by word against the port, name and chapter tables. Missing files, tables and keys produce
 * empty tables or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PrisaRio
{
    /// <summary>
    /// 运行时汉化词典。加载 JSON 词表（英文原文 -> 中文译文）并提供按原文查询。
    /// </summary>
    public sealed class ChineseDictionary
    {
        /// <summary>
        /// Recorded even when the file is missing or fails to parse.
        /// </summary>
        public string SourcePath { get; private set; }
        public DateTime LoadedAt { get; private set; }

        /// <summary>
        /// The kind string selects one table; an unknown kind is ignored, entries with an empty key
        /// or value are skipped, and a repeated key overwrites the earlier translation.
        /// </summary>
        public void AddTable(string kind, Dictionary<string, string> items)
        {
            if (items == null) return;
            Dictionary<string, string> t = kind == "names" ? Names : kind == "ports" ? Ports
                : kind == "chapters" ? Chapters : kind == "menus" ? Menus : kind == "infos" ? Infos : kind == "ui" ? Ui : null;
            if (t == null) return;
            foreach (KeyValuePair<string, string> kv in items)
            {
                if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(kv.Value)) t[kv.Key] = kv.Value;
            }
        }

        public Dictionary<string, string> Names { get; private set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string> Infos { get; private set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string> Ports { get; private set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string> Chapters { get; private set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string> Menus { get; private set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string> Ui { get; private set; } = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// A key present in two tables is counted once per table.
        /// </summary>
        public int TotalEntries { get { return Names.Count + Infos.Count + Ports.Count + Chapters.Count + Menus.Count + Ui.Count; } }

        public static ChineseDictionary Load(string path)
        {
            ChineseDictionary d = new ChineseDictionary();
            d.SourcePath = path;
            d.LoadedAt = DateTime.Now;
            try
            {
                // A missing path gives an empty dictionary without a warning.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return d;
                // Tables are assigned only after the whole file parses, so a parse failure leaves
                // every table at its initial empty value.
                Dictionary<string, Dictionary<string, string>> tables = MiniJson.ParseStringTables(File.ReadAllText(path, Encoding.UTF8));
                d.Names = Get(tables, "names");
                d.Infos = Get(tables, "infos");
                d.Ports = Get(tables, "ports");
                d.Chapters = Get(tables, "chapters");
                d.Menus = Get(tables, "menus");
                d.Ui = Get(tables, "ui");
            }
            catch (Exception ex) { Log.Warn("词典加载失败 " + path + ": " + ex.Message); }
            return d;
        }

        /// <summary>
        /// An absent or null table becomes a new empty ordinal table, so callers never get null.
        /// </summary>
        static Dictionary<string, string> Get(Dictionary<string, Dictionary<string, string>> t, string key)
        {
            Dictionary<string, string> v;
            return t != null && t.TryGetValue(key, out v) && v != null ? v : new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public string Name(string current) { return Lookup(Names, current); }
        public string Info(string current) { return Lookup(Infos, current); }
        public string Port(string current)
        {
            string semantic = Lookup(Ports, current);
            if (semantic != null) return semantic;
            return Compound(current);
        }

        /// <summary>
        /// 复合端口名逐词组合。
        /// 按空格切分，每个词段依次在端口/名称/栏目表中查找，找到译文就替换，找不到保留原文，
        /// 最后不加分隔拼接；没有任何词段命中时返回 null。
        /// </summary>
        string Compound(string text)
        {
            // Example: with Ports {"Start":"起点"} only, "Start Foo" becomes "起点Foo", because
            // untranslated words are kept and joined with no separator; a single word, or text
            // with no matching word, returns null.
            if (string.IsNullOrEmpty(text) || text.IndexOf(' ') < 0) return null;
            string[] parts = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) return null;
            List<string> translated = new List<string>(parts.Length);
            bool anyHit = false;
            foreach (string frag in parts)
            {
                string hit = Lookup(Ports, frag) ?? Lookup(Names, frag) ?? Lookup(Chapters, frag);
                if (hit != null) { translated.Add(hit); anyHit = true; }
                else translated.Add(frag);
            }
            if (!anyHit) return null;
            return string.Join("", translated);
        }

        public string Chapter(string current) { return Lookup(Chapters, current); }

        public static bool IsChinese(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            // True as soon as one character falls in the CJK Unified Ideographs block or Extension
            // A.
            foreach (char c in s) { if ((c >= '\u4E00' && c <= '\u9FFF') || (c >= '\u3400' && c <= '\u4DBF')) return true; }
            return false;
        }
        public string Menu(string english) { return Lookup(Menus, english); }
        public string UiText(string english) { return Lookup(Ui, english); }

        public static string Lookup(Dictionary<string, string> table, string key)
        {
            if (table == null || string.IsNullOrEmpty(key)) return null;
            string result;
            // 原文精确匹配
            if (table.TryGetValue(key, out result) && !string.IsNullOrEmpty(result)) return result;
            // 去掉首尾空白后再试
            string trimmed = key.Trim();
            // The trimmed form is only tried when trimming actually removed something.
            if (trimmed.Length != key.Length && table.TryGetValue(trimmed, out result) && !string.IsNullOrEmpty(result)) return result;
            // 省略号归一化: ... <-> …, 避免 dict 键与运行时原文差一个点号就匹配失败
            string dotted = NormaliseEllipsis(trimmed, toDots: true);
            // Example: runtime text "Save…" matches a key "Save..." here, and runtime "Save..."
            // matches a key "Save…" on the next try.
            if (dotted != trimmed && table.TryGetValue(dotted, out result) && !string.IsNullOrEmpty(result)) return result;
            string uni = NormaliseEllipsis(trimmed, toDots: false);
            if (uni != trimmed && table.TryGetValue(uni, out result) && !string.IsNullOrEmpty(result)) return result;
            return null;
        }

        static string NormaliseEllipsis(string s, bool toDots = true)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if (toDots)
            {
                // … -> ...（unicode 省略号 -> 三个点）
                if (s.IndexOf('\u2026') >= 0) return s.Replace("\u2026", "...");
            }
            else
            {
                // ... -> …（三个点 -> unicode 省略号）
                if (s.EndsWith("...")) return s.Substring(0, s.Length - 3) + "\u2026";
                if (s.IndexOf("...") >= 0) return s.Replace("...", "\u2026");
            }
            return s;
        }
    }
}
