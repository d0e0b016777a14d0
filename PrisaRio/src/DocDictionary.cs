/*
 * Holds the documentation translations for terms, specs and topics in memory and keeps them in
 * step with the encrypted cache and a remote service. Sync fetches JSON over HTTP, and Import
 * routes each row by its index prefix into fresh buckets. Import then persists those buckets
 * through DictStore.WriteAll, keeping the UI buckets already on disk. Load next re-reads the cache
 * into the three public tables and rebuilds the normalised term index. The TryGet methods answer
 * with an exact key match first and a lower-case, letters-and-digits match second: terms through
 * the prebuilt index, specs and topics by scanning.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PrisaRio
{
    // Documentation dictionary for GH2's .term / .spec / .topic help content.
    //
    // Three local dictionaries, all keyed by the English item name:
    //   • Terms
    //   • Specs
    //   • Topics
    //
    // Lookups try the exact key first, then a normalized (punctuation-stripped, lower-case) variant.
    internal static class DocDictionary
    {
        /// <summary>
        /// Load swaps in new dictionary instances instead of clearing these, so a reference taken
        /// earlier keeps the old contents.
        /// </summary>
        public static Dictionary<string, string> Terms      { get; private set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public static Dictionary<string, string> Specs      { get; private set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public static Dictionary<string, string> Topics     { get; private set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Sum of the three current tables, where a key carried by several synced rows counts once.
        /// </summary>
        public static int TotalEntries { get { return Terms.Count + Specs.Count + Topics.Count; } }

        // Normalised title → translation, for cross-casing matches.
        private static readonly Dictionary<string, string> _titleIndex = new Dictionary<string, string>(StringComparer.Ordinal);

        public static void Load()
        {
            try
            {
                // ReadDocs already yields empty buckets for a missing or unreadable file, so a
                // cold start gives three empty tables rather than an exception.
                var docs = DictStore.ReadDocs();
                Terms  = docs["term"];
                Specs  = docs["spec"];
                Topics = docs["topic"];
                // The term index has to be rebuilt after Terms is replaced, otherwise normalised
                // lookups would still answer from the previous table.
                RebuildTitleIndex();
                Log.Info(string.Format("文档汉化缓存: {0} 词条 / {1} 规格 / {2} 文章",
                    Terms.Count, Specs.Count, Topics.Count));
            }
            catch (Exception ex) { Log.Warn("读取文档汉化缓存失败: " + ex.Message); }
        }

        // JSON collection name → doc kind.
        private static readonly Dictionary<string, string> ModelToKind = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "DocTerms",  "term"  },
            { "DocSpecs",  "spec"  },
            { "DocTopics", "topic" }
        };

        // Doc rows carry an index of the form "gh2:doc:term:<Index>" / ":spec:" / ":topic:"
        private static readonly Dictionary<string, string> PrefixToKind = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "gh2:doc:term:",  "term"  },
            { "gh2:doc:spec:",  "spec"  },
            { "gh2:doc:topic:", "topic" }
        };

        /// <summary>
        /// Returns the number of rows imported, or -1 with error set; the version goes out as a
        /// query parameter and the token, when present, as a Bearer header.
        /// </summary>
        public static int Sync(string token, int version, out string error)
        {
            error = null;
            NetUtil.EnableModernTls();
            try
            {
                string url = NetUtil.Url("https://www.docs-sync.example/api/gh2/docs/?version=" + version.ToString());
                using (var http = new System.Net.Http.HttpClient())
                {
                    // The request runs synchronously through .Result, so the calling thread can
                    // block for up to this 120-second timeout.
                    http.Timeout = TimeSpan.FromSeconds(120);
                    var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
                    req.Headers.TryAddWithoutValidation("Accept", "application/json");
                    if (!string.IsNullOrEmpty(token))
                        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                    using (var resp = http.SendAsync(req).Result)
                    {
                        // The body is read before the status check, although a failing response
                        // discards it.
                        string body = resp.Content.ReadAsStringAsync().Result;
                        if (!resp.IsSuccessStatusCode)
                        {
                            error = "文档汉化获取失败（HTTP " + (int)resp.StatusCode + "）";
                            return -1;
                        }
                        // After a successful import the new file is read back through Load, so the
                        // in-memory tables match what was just written.
                        int n = Import(body, version, out error);
                        if (n < 0) return -1;
                        Load();
                        Log.Info(string.Format("文档汉化已更新: {0} 条", n));
                        return n;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a timeout or a TLS failure, becomes -1 with a message
                // built by CloudDictionary.Describe.
                error = "文档汉化同步失败：" + CloudDictionary.Describe(ex);
                Log.Warn(error);
                return -1;
            }
        }

        // Returns the count of rows whose fields.index names a doc entry. The index routes the
        // translation to the right doc kind.
        private static int Import(string json, int version, out string error)
        {
            error = null;
            // Every top-level value that is a list is scanned whatever its collection name; rows
            // are recognised by their index field alone.
            var root = MiniJson.Parse(json) as Dictionary<string, object>;
            if (root == null) { error = "文档汉化格式异常"; return -1; }

            // Fresh doc buckets; the synced set replaces the stored documentation.
            var docs = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal)
            {
                { "term", new Dictionary<string, string>(StringComparer.Ordinal) },
                { "spec", new Dictionary<string, string>(StringComparer.Ordinal) },
                { "topic", new Dictionary<string, string>(StringComparer.Ordinal) }
            };

            // A response with no usable rows still reaches the write below, so it empties the
            // stored documentation and returns 0.
            int count = 0;
            foreach (var model in root)
            {
                var list = model.Value as List<object>;
                if (list == null) continue;
                foreach (var itemObj in list)
                {
                    var item = itemObj as Dictionary<string, object>;
                    if (item == null) continue;
                    object fields;
                    if (!item.TryGetValue("fields", out fields)) continue;
                    var f = fields as Dictionary<string, object>;
                    if (f == null) continue;
                    string index = f.ContainsKey("index") ? f["index"] as string : null;
                    string cn    = f.ContainsKey("cn_Text") ? f["cn_Text"] as string : null;
                    if (string.IsNullOrEmpty(index) || string.IsNullOrEmpty(cn)) continue;
                    foreach (var pk in PrefixToKind)
                    {
                        if (!index.StartsWith(pk.Key, StringComparison.Ordinal)) continue;
                        // Example: the index "gh2:doc:spec: Circle " yields the spec key "Circle",
                        // stored with the trimmed Chinese text as its value.
                        string itemKey = index.Substring(pk.Key.Length).Trim();
                        // An index that is only a prefix carries no item name, so the row is
                        // skipped and not counted.
                        if (itemKey.Length == 0) break;
                        docs[pk.Value][itemKey] = cn.Trim();
                        // A repeated item key overwrites the earlier value but is counted again,
                        // so the result counts rows, not distinct items.
                        count++;
                        break;
                    }
                }
            }

            // Keep the UI buckets; the documentation is replaced.
            try { DictStore.WriteAll(DictStore.ReadAll(), docs); }
            catch (Exception ex) { error = "写入本地文档库失败：" + ex.Message; return -1; }

            return count;
        }

        // Normalises a name for a punctuation- and case-insensitive lookup.
        public static string Normalise(string s)
        {
            // Keeps only letters and digits and lower-cases them invariantly; for example,
            // "Cross-Ref (2D)" becomes "crossref2d", and a name made only of punctuation becomes
            // empty.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        private static void RebuildTitleIndex()
        {
            // Only Terms is indexed here; specs and topics normalise their keys at lookup time in
            // TryLookup.
            _titleIndex.Clear();
            foreach (var pair in Terms)
            {
                string key = Normalise(pair.Key);
                if (key.Length == 0) continue;  // skip terms whose name is all punctuation
                // When two term names normalise alike, such as "Re-map" and "Remap", the one
                // enumerated last supplies the translation.
                _titleIndex[key] = pair.Value;
            }
        }

        // ---- public lookups used by the patch layer ----

        public static bool TryGetTerm(string name, out string translation)
        {
            translation = null;
            if (string.IsNullOrEmpty(name)) return false;
            // 1. Exact key match — fastest and preferred.
            if (Terms.TryGetValue(name, out translation) && !string.IsNullOrEmpty(translation))
                return true;
            // 2. Punctuation- and case-insensitive match.
            string nameN = Normalise(name);
            // An exact hit whose translation is empty falls through to this step, so a blank value
            // never hides a normalised match.
            if (nameN.Length > 0 && _titleIndex.TryGetValue(nameN, out translation) && !string.IsNullOrEmpty(translation))
                return true;
            // Reset so that an empty string left by an earlier hit is not handed back to the
            // caller.
            translation = null;
            return false;
        }

        /// <summary>
        /// Specs have no prebuilt index, so a miss on the exact key costs one normalisation per key
        /// in Specs.
        /// </summary>
        public static bool TryGetSpec(string name, out string translation)
        {
            return TryLookup(Specs, name, out translation);
        }

        public static bool TryGetTopic(string name, out string translation)
        {
            return TryLookup(Topics, name, out translation);
        }

        /// <summary>
        /// Same two-step order as TryGetTerm, but the fallback is linear: the first key in
        /// enumeration order whose normalised form equals the name's wins.
        /// </summary>
        private static bool TryLookup(Dictionary<string, string> table, string name, out string translation)
        {
            translation = null;
            if (string.IsNullOrEmpty(name)) return false;
            if (table.TryGetValue(name, out translation) && !string.IsNullOrEmpty(translation)) return true;
            string nameN = Normalise(name);
            foreach (var pair in table)
            {
                // A name that normalises to empty matches nothing, as in TryGetTerm.
                if (nameN.Length > 0 && Normalise(pair.Key) == nameN) { translation = pair.Value; return true; }
            }
            translation = null;
            return false;
        }
    }
}
