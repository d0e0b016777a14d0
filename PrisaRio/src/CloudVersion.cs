/*
 * Decides whether the dictionary and docs downloads are current by comparing fingerprint strings.
 * LoadLocal reads the last saved fingerprints from a key=value file in the user folder. Fetch asks
 * the server for the current pair and keeps it in private fields. DictUpToDate and DocsUpToDate
 * compare the two sets, and the Save methods copy the remote value into the local one and rewrite
 * the file. Fetch must succeed before either up-to-date check can return true or either Save
 * method does anything, because both need the remote fields to be non-empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;

namespace PrisaRio
{
    /// <summary>版本指纹：远端与本地记录一致表示已是最新。</summary>
    internal static class CloudVersion
    {
        /// <summary>
        /// Last fingerprint saved on disk. It stays null until LoadLocal finds its key or
        /// SaveDictFingerprint runs.
        /// </summary>
        public static string DictFingerprint { get; private set; }
        public static string DocsFingerprint { get; private set; }

        /// <summary>
        /// Values from the most recent successful Fetch. A failed Fetch returns before assigning,
        /// so the earlier values stay. _remoteDocs is null when the server omits docs_fingerprint.
        /// </summary>
        private static string _remoteDict, _remoteDocs;

        private static string MetaPath
        {
            get { return Path.Combine(PluginState.UserFolder, "PrisaRio.ini"); }
        }

        public static void LoadLocal()
        {
            try
            {
                // A missing file leaves both fingerprints null, so nothing counts as up to date.
                if (!File.Exists(MetaPath)) return;
                foreach (var line in File.ReadAllLines(MetaPath))
                {
                    int eq = line.IndexOf('=');
                    // A line with no '=', or with '=' first and so no key, is skipped. For
                    // "dict_fingerprint = abc", trimming gives k "dict_fingerprint" and v "abc". A
                    // later line with the same key overwrites an earlier one.
                    if (eq <= 0) continue;
                    var k = line.Substring(0, eq).Trim();
                    var v = line.Substring(eq + 1).Trim();
                    if (k == "dict_fingerprint") DictFingerprint = v;
                    else if (k == "docs_fingerprint") DocsFingerprint = v;
                }
            }
            catch { }
        }

        /// <summary>按版本号拉取远端版本指纹。</summary>
        public static bool Fetch(int version, out string error)
        {
            error = null;
            NetUtil.EnableModernTls();
            try
            {
                var url = NetUtil.Url("https://plugin-vendor.example/api/gh2/version/?version=" + version);
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Headers.TryAddWithoutValidation("Accept", "application/json");
                    // Blocking on .Result makes Fetch synchronous, waiting up to the 20-second
                    // timeout. A timeout or network error surfaces as an exception and is caught
                    // below as an error message.
                    using (var resp = http.SendAsync(req).Result)
                    {
                        if (!resp.IsSuccessStatusCode)
                        {
                            error = "版本检查失败（HTTP " + (int)resp.StatusCode + "）";
                            return false;
                        }
                        var body = resp.Content.ReadAsStringAsync().Result;
                        var o = MiniJson.Parse(body) as Dictionary<string, object>;
                        if (o == null) { error = "版本接口返回异常"; return false; }
                        var d = Str(o, "dict_fingerprint");
                        var p = Str(o, "docs_fingerprint");
                        // Only the dictionary fingerprint is required. A missing or non-string
                        // docs value is stored as null, which keeps DocsUpToDate false.
                        if (string.IsNullOrEmpty(d)) { error = "版本接口缺少 dict_fingerprint"; return false; }
                        _remoteDict = d;
                        _remoteDocs = p;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                error = "版本检查异常：" + CloudDictionary.Describe(e);
                return false;
            }
        }

        public static bool DictUpToDate
        {
            // An empty remote value never counts as up to date, even when the local value is also
            // empty.
            get { return !string.IsNullOrEmpty(_remoteDict) && _remoteDict == DictFingerprint; }
        }

        public static bool DocsUpToDate
        {
            get { return !string.IsNullOrEmpty(_remoteDocs) && _remoteDocs == DocsFingerprint; }
        }

        public static void SaveDictFingerprint()
        {
            // With no fetched fingerprint nothing is saved, so a failed Fetch cannot mark the
            // dictionary as current.
            if (string.IsNullOrEmpty(_remoteDict)) return;
            DictFingerprint = _remoteDict;
            WriteMeta("dict_fingerprint", _remoteDict);
        }

        public static void SaveDocsFingerprint()
        {
            if (string.IsNullOrEmpty(_remoteDocs)) return;
            DocsFingerprint = _remoteDocs;
            WriteMeta("docs_fingerprint", _remoteDocs);
        }

        /// <summary>
        /// Rewrites the whole file. Existing pairs are read back, the given key is set, and both
        /// in-memory fingerprints are reapplied, so saving one key never drops the other key or
        /// unrelated keys.
        /// </summary>
        private static void WriteMeta(string key, string value)
        {
            try
            {
                var dict = new Dictionary<string, string>();
                try
                {
                    if (File.Exists(MetaPath))
                    {
                        foreach (var line in File.ReadAllLines(MetaPath))
                        {
                            int eq = line.IndexOf('=');
                            if (eq <= 0) continue;
                            dict[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                        }
                    }
                }
                catch { }
                dict[key] = value;
                if (!string.IsNullOrEmpty(DictFingerprint)) dict["dict_fingerprint"] = DictFingerprint;
                if (!string.IsNullOrEmpty(DocsFingerprint)) dict["docs_fingerprint"] = DocsFingerprint;

                var sb = new StringBuilder();
                foreach (var kv in dict) sb.AppendLine(kv.Key + "=" + kv.Value);
                // Written as UTF-8 without a byte-order mark. A failure is only logged, so the
                // caller's in-memory fingerprint has already changed even if the file has not.
                File.WriteAllText(MetaPath, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                Log.Warn("保存版本指纹失败: " + e.Message);
            }
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            if (d == null) return null;
            object v;
            // Returns null for a missing key or for a non-string value such as a number.
            return d.TryGetValue(key, out v) ? v as string : null;
        }
    }
}
