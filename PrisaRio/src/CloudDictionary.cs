/*
 * Downloads the translation catalogue for a given version with a bearer token, sorts its entries
 * into local table kinds by index prefix, and hands them to DictStore to merge into the local
 * store. Sync builds the request, blocks on the HTTP response with a 90-second timeout, and
 * reports failure as -1 with a message in the out parameter. Import walks the JSON and returns how
 * many entries it accepted. Describe flattens an exception chain into one line for those messages.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace PrisaRio
{
    /// <summary>
    /// 从云端下载汉化词库并合并写入本地库。
    /// 端点 /api/gh2/translate/?version=N，需 Bearer Token。
    /// </summary>
    static class CloudDictionary
    {
        public const string BaseUrl = "https://dictionary.example";
        public const string ApiPrefix = "/api/gh2";
        /// <summary>
        /// Used by CloudSync for both the dictionary and the document downloads.
        /// </summary>
        public const int DefaultVersion = 9;

        /// <summary>拉取云端词库并写入本地库，返回写入条数（<0 = 失败）。</summary>
        public static int Sync(string token, int version, out string error)
        {
            error = null;
            NetUtil.EnableModernTls();
            try
            {
                // Checked before any network work; an empty token fails at once with a message.
                if (string.IsNullOrEmpty(token)) { error = "未登录，无法拉取云端词库"; return -1; }
                string url = NetUtil.Url(BaseUrl + ApiPrefix + "/translate/?version=" + version);
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(90);
                    HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                    req.Headers.TryAddWithoutValidation("Accept", "application/json");
                    // Result blocks the calling thread; transport failures arrive wrapped in
                    // AggregateException and are caught below.
                    using (HttpResponseMessage resp = client.SendAsync(req).Result)
                    {
                        string body = resp.Content.ReadAsStringAsync().Result;
                        // The body is read before the status check, but a failing status returns
                        // only the code.
                        if (!resp.IsSuccessStatusCode)
                        {
                            error = "云端词库获取失败（HTTP " + (int)resp.StatusCode + "）";
                            return -1;
                        }
                        // Import's message passes straight through the out parameter when it
                        // fails.
                        int n = Import(body, version, out error);
                        if (n < 0) return -1;
                        Log.Info(string.Format("云端词库已写入本地库 {0} 条", n));
                        return n;
                    }
                }
            }
            catch (AggregateException ax) { error = "云端词库同步失败：" + Describe(ax); Log.Warn(error); return -1; }
            catch (Exception ex) { error = "云端词库同步失败：" + Describe(ex); Log.Warn(error); return -1; }
        }

        /// <summary>解析响应 JSON 后写入本地库：每条 index "前缀:真实键" -> 对应 kind + cn_Name/cn_NickName/cn_Text。</summary>
        static int Import(string json, int version, out string error)
        {
            error = null;
            // The root must be a JSON object whose values are arrays of items, each with a fields
            // object; anything else is skipped without error.
            object root = MiniJson.Parse(json);
            Dictionary<string, object> rootMap = root as Dictionary<string, object>;
            if (rootMap == null) { error = "云端词库格式异常"; return -1; }

            Dictionary<string, Dictionary<string, string>> wanted = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            // Pre-creates one table per kind in AllTables, so every one of them reaches WriteAll
            // even with no entries.
            foreach (string t in AllTables) wanted[t] = new Dictionary<string, string>(StringComparer.Ordinal);

            int added = 0;
            foreach (KeyValuePair<string, object> kv in rootMap)
            {
                // 顶层每个值是一个条目数组
                List<object> items = kv.Value as List<object>;
                if (items == null) continue;
                foreach (object itemObj in items)
                {
                    Dictionary<string, object> item = itemObj as Dictionary<string, object>;
                    if (item == null) continue;
                    if (!item.ContainsKey("fields")) continue;
                    Dictionary<string, object> fields = item["fields"] as Dictionary<string, object>;
                    if (fields == null) continue;
                    string index = Str(fields, "index");
                    if (string.IsNullOrEmpty(index)) continue;

                    string table = null, key = null;
                    // No prefix is a prefix of another, so at most one matches whatever the order;
                    // e.g. "gh2:ports: Radius" gives table ports and key "Radius".
                    foreach (KeyValuePair<string, string> pr in PrefixToTable)
                    {
                        if (index.StartsWith(pr.Key, StringComparison.Ordinal))
                        {
                            table = pr.Value;
                            key = index.Substring(pr.Key.Length).Trim();
                            break;
                        }
                    }
                    if (table == null || string.IsNullOrEmpty(key)) continue;

                    // Falls back from cn_Name to cn_NickName to cn_Text; an entry with none of
                    // them, or with only whitespace, is dropped.
                    string translated = Str(fields, "cn_Name");
                    if (string.IsNullOrEmpty(translated)) translated = Str(fields, "cn_NickName");
                    if (string.IsNullOrEmpty(translated)) translated = Str(fields, "cn_Text");
                    translated = (translated ?? "").Trim();
                    if (translated.Length == 0) continue;

                    // A repeated index overwrites the earlier translation but is still counted, so
                    // the returned count can exceed the number of distinct keys written.
                    wanted[table][key] = translated;
                    added++;
                }
            }

            try
            {
                // 合并：保留旧库与本地自定义，只覆盖网络下发/本地新增的键。
                Dictionary<string, Dictionary<string, string>> disk = DictStore.ReadDocs();
                // Any write failure turns the whole import into -1, even after entries were
                // parsed.
                DictStore.WriteAll(wanted, disk);
            }
            catch (Exception ex) { error = "写入本地库失败：" + ex.Message; return -1; }
            return added;
        }

        /// <summary>
        /// Missing keys and non-string values both give null.
        /// </summary>
        static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v as string : null;
        }

        /// <summary>
        /// Lists the outermost exception first as "Type: message", then each inner one after "
        /// &lt;- ".
        /// </summary>
        internal static string Describe(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            Exception cur = ex;
            while (cur != null)
            {
                if (sb.Length > 0) sb.Append(" <- ");
                sb.Append(cur.GetType().Name).Append(": ").Append(cur.Message);
                cur = cur.InnerException;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Several prefixes share a table: tabs and panels go to chapters, and menus, canvas and
        /// objmenu go to menus.
        /// </summary>
        static readonly Dictionary<string, string> PrefixToTable = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "gh2:battery:", "names" },
            { "gh2:ports:", "ports" },
            { "gh2:tabs:", "chapters" },
            { "gh2:panels:", "chapters" },
            { "gh2:menus:", "menus" },
            { "gh2:canvas:", "menus" },
            { "gh2:objmenu:", "menus" },
            { "gh2:infos:", "infos" }
        };

        static readonly string[] AllTables = new[] { "names", "ports", "chapters", "menus", "infos" };
    }
}
