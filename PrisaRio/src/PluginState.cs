/*
 * Holds the plugin's shared runtime state: the per-user data folder, the currently loaded
 * dictionary, an optional override file and the last apply summary.
 */
using System;
using System.IO;

namespace PrisaRio
{
    /// <summary>插件的运行时状态：用户目录、当前词典、最近一次应用的摘要。</summary>
    internal static class PluginState
    {
        /// <summary>%AppData%\PrisaRio, created on use.</summary>
        public static string UserFolder
        {
            get
            {
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrisaRio");
                // Called on every read; CreateDirectory does nothing when the folder already
                // exists.
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static ChineseDictionary Dictionary { get; private set; }

        /// <summary>A JSON dictionary file used instead of the encrypted store while set.</summary>
        public static string OverridePath { get; set; }

        public static string LastApplySummary { get; set; }

        /// <summary>
        /// 给定路径（或 OverridePath）时加载该 JSON 词典；否则从加密本地库（DictStore）构建。
        /// </summary>
        public static ChineseDictionary ReloadDictionary(string path)
        {
            // An explicit path wins, then OverridePath. When both are empty the dictionary is
            // built from the local store.
            string p = string.IsNullOrEmpty(path) ? OverridePath : path;
            ChineseDictionary d;
            if (!string.IsNullOrEmpty(p))
            {
                d = ChineseDictionary.Load(p);
            }
            else
            {
                // Starts from Load(null) and adds each table DictStore returns, keyed by table
                // name.
                d = ChineseDictionary.Load(null);
                foreach (var table in DictStore.ReadAll()) d.AddTable(table.Key, table.Value);
            }
            // Assigned only after loading finishes, so if Load or ReadAll throws, the previous
            // dictionary stays in place.
            Dictionary = d;
            return d;
        }
    }
}
