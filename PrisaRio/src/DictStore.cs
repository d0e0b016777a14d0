/*
 * Keeps the plugin's UI dictionary and documentation translations in one encrypted file under the
 * user folder, sealed and opened by DictCrypto with AuthService.Token. WriteAll serialises a
 * four-byte 'CGD1' header, then a counted section of UI records and a counted section of
 * documentation records. Each record is a kind byte, the UTF-8 byte lengths of key and value as
 * Int32, then the two byte runs. ReadAll decodes only the first section into named buckets, while
 * ReadDocs skips past it to read the second. Both readers return empty buckets rather than
 * throwing when the file is absent, cannot be decrypted or is malformed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PrisaRio
{
    // Encrypted local cache of dictionary entries and documentation.
    //   • names / ports / chapters / menus / infos / ui  → UI dictionary, applied at runtime
    //   • term / spec / topic                             → documentation, synced locally and
    //                                                       written into the doc files (DocsFileLocaliser)
    // The file is sealed with DictCrypto using the account token.
    internal static class DictStore
    {
        /// <summary>
        /// Kind codes are stored as one byte per record, so every code must stay within 0–255;
        /// codes 0–5 belong to the UI section and 6–8 to the documentation section.
        /// </summary>
        public const int KindNames    = 0;
        public const int KindPorts    = 1;
        public const int KindChapters = 2;
        public const int KindMenus    = 3;
        public const int KindInfos    = 4;
        public const int KindUi       = 5;
        public const int KindTerm     = 6;
        public const int KindSpec     = 7;
        public const int KindTopic    = 8;

        /// <summary>
        /// Derived on each access from PluginState.UserFolder, so the file location follows that
        /// folder rather than being fixed at first use.
        /// </summary>
        public static string DbPath
        {
            get { return Path.Combine(PluginState.UserFolder, "PrisaRio.dat"); }
        }

        public static bool Exists
        {
            get { return File.Exists(DbPath); }
        }

        /// <summary>Read all UI-applied kinds. Returns empty buckets when the file is missing
        /// or cannot be decrypted.</summary>
        public static Dictionary<string, Dictionary<string, string>> ReadAll()
        {
            // Every known UI bucket is created up front, so callers can index any of the six names
            // even when nothing was loaded.
            var buckets = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            foreach (var name in KindNamesByIndex.Values)
                buckets[name] = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(DbPath)) return buckets;
            try
            {
                // A null result means this token could not open the file, for instance because no
                // one is logged in or the account differs; that case is logged and treated as an
                // empty cache.
                byte[] plain = DictCrypto.DecryptFromFile(DbPath, AuthService.Token);
                if (plain == null)
                {
                    Log.Warn("词库未解密（未登录或账号不匹配），本次不加载");
                    return buckets;
                }
                using (var ms = new MemoryStream(plain))
                using (var br = new BinaryReader(ms, Encoding.UTF8))
                {
                    // The four magic bytes are compared one at a time, and the short-circuiting ||
                    // stops reading at the first mismatch.
                    if (br.ReadByte() != 'C' || br.ReadByte() != 'G' || br.ReadByte() != 'D' || br.ReadByte() != '1')
                    {
                        Log.Warn("词库文件头不匹配，忽略");
                        return buckets;
                    }
                    // Only the UI section's count is read here; the documentation section that
                    // follows these records is left unread.
                    int count = br.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        int kind = br.ReadByte();
                        int enLength = br.ReadInt32();
                        int cnLength = br.ReadInt32();
                        // Example: a kind-0 record with key "Point" and value "点" takes 1 + 4 + 4
                        // + 5 + 3 = 17 bytes, because that character is three bytes in UTF-8.
                        string en = Encoding.UTF8.GetString(br.ReadBytes(enLength));
                        string cn = Encoding.UTF8.GetString(br.ReadBytes(cnLength));
                        string name;
                        // A record with an unknown kind byte is still consumed, so the stream
                        // stays aligned, and then dropped; for a duplicate key the later record
                        // overwrites the earlier one.
                        if (!KindNamesByIndex.TryGetValue(kind, out name)) continue;
                        if (string.IsNullOrEmpty(en) || string.IsNullOrEmpty(cn)) continue;
                        buckets[name][en] = cn;
                    }
                }
            }
            catch (Exception ex)
            {
                // A truncated or miscounted stream ends here with an exception partway through, so
                // the buckets may still hold the records read before the failure.
                Log.Warn("读取词库失败: " + ex.Message);
            }
            return buckets;
        }

        /// <summary>Documentation buckets only — term / spec / topic, stored after the UI section.</summary>
        public static Dictionary<string, Dictionary<string, string>> ReadDocs()
        {
            // All three documentation buckets exist in the result whatever happens below, which
            // DocDictionary.Load relies on when it indexes them by name.
            var buckets = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal)
            {
                { "term", new Dictionary<string, string>(StringComparer.Ordinal) },
                { "spec", new Dictionary<string, string>(StringComparer.Ordinal) },
                { "topic", new Dictionary<string, string>(StringComparer.Ordinal) }
            };
            if (!File.Exists(DbPath)) return buckets;
            try
            {
                byte[] plain = DictCrypto.DecryptFromFile(DbPath, AuthService.Token);
                if (plain == null) return buckets;
                using (var ms = new MemoryStream(plain))
                using (var br = new BinaryReader(ms, Encoding.UTF8))
                {
                    if (br.ReadByte() != 'C' || br.ReadByte() != 'G' || br.ReadByte() != 'D' || br.ReadByte() != '1')
                        return buckets;
                    // Each UI record is skipped by reading its kind byte and both lengths and
                    // discarding that many bytes; this is the only way to reach the second count.
                    int uiCount = br.ReadInt32();
                    for (int i = 0; i < uiCount; i++)
                    {
                        br.ReadByte();
                        int enLength = br.ReadInt32();
                        int cnLength = br.ReadInt32();
                        br.ReadBytes(enLength);
                        br.ReadBytes(cnLength);
                    }
                    int count = br.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        int kind = br.ReadByte();
                        int enLength = br.ReadInt32();
                        int cnLength = br.ReadInt32();
                        string en = Encoding.UTF8.GetString(br.ReadBytes(enLength));
                        string cn = Encoding.UTF8.GetString(br.ReadBytes(cnLength));
                        // Any kind other than KindSpec or KindTerm, including a stray UI code,
                        // lands in the topic bucket.
                        var bucket = kind == KindSpec ? "spec" : kind == KindTerm ? "term" : "topic";
                        if (string.IsNullOrEmpty(en) || string.IsNullOrEmpty(cn)) continue;
                        buckets[bucket][en] = cn;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("读取文档库失败: " + ex.Message);
            }
            return buckets;
        }

        /// <summary>Persist every bucket, UI and documentation, sealed for this account.
        /// `docs` is keyed term / spec / topic.</summary>
        public static void WriteAll(Dictionary<string, Dictionary<string, string>> entries,
                                    Dictionary<string, Dictionary<string, string>> docs)
        {
            string path = DbPath;
            // Bucket names outside these two maps are ignored on write, so their entries are
            // dropped from the file.
            var kindIndex = new Dictionary<string, int>(StringComparer.Ordinal)
            {
                { "names", KindNames }, { "ports", KindPorts }, { "chapters", KindChapters },
                { "menus", KindMenus }, { "infos", KindInfos }, { "ui", KindUi }
            };
            var docKind = new Dictionary<string, int>(StringComparer.Ordinal)
            {
                { "term", KindTerm }, { "spec", KindSpec }, { "topic", KindTopic }
            };

            int total = 0;
            // The header counts take only what is written below: entries with an empty key or
            // value, or in an unknown bucket, are left out of both.
            foreach (var bucket in entries)
                if (kindIndex.ContainsKey(bucket.Key)) total += Writable(bucket.Value);
            int docTotal = 0;
            foreach (var bucket in docs)
                if (docKind.ContainsKey(bucket.Key)) docTotal += Writable(bucket.Value);

            byte[] payload;
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                // The layout must match what ReadAll and ReadDocs parse: magic bytes, UI count and
                // records, then documentation count and records.
                bw.Write(new byte[] { (byte)'C', (byte)'G', (byte)'D', (byte)'1' });
                bw.Write(total);
                foreach (var kv in entries)
                {
                    int kind;
                    if (!kindIndex.TryGetValue(kv.Key, out kind)) continue;
                    foreach (var entry in kv.Value)
                    {
                        if (string.IsNullOrEmpty(entry.Key) || string.IsNullOrEmpty(entry.Value)) continue;
                        byte[] en = Encoding.UTF8.GetBytes(entry.Key);
                        byte[] cn = Encoding.UTF8.GetBytes(entry.Value);
                        // Lengths are written as UTF-8 byte counts, not character counts, because
                        // that is what the readers' ReadBytes calls consume.
                        bw.Write((byte)kind);
                        bw.Write(en.Length);
                        bw.Write(cn.Length);
                        bw.Write(en);
                        bw.Write(cn);
                    }
                }
                bw.Write(docTotal);
                foreach (var kv in docs)
                {
                    int kind;
                    if (!docKind.TryGetValue(kv.Key, out kind)) continue;
                    foreach (var entry in kv.Value)
                    {
                        if (string.IsNullOrEmpty(entry.Key) || string.IsNullOrEmpty(entry.Value)) continue;
                        byte[] en = Encoding.UTF8.GetBytes(entry.Key);
                        byte[] cn = Encoding.UTF8.GetBytes(entry.Value);
                        bw.Write((byte)kind);
                        bw.Write(en.Length);
                        bw.Write(cn.Length);
                        bw.Write(en);
                        bw.Write(cn);
                    }
                }
                bw.Flush();
                // The writer is created with leaveOpen set to true, and Flush runs first so that
                // every buffered byte is in the stream before ToArray copies it.
                payload = ms.ToArray();
            }

            // Write failures are logged and passed on, so callers can report that the cache was not saved.
            try { DictCrypto.EncryptToFile(path, payload, AuthService.Token); }
            catch (Exception ex) { Log.Warn("写入词库失败: " + ex.Message); throw; }
        }

        /// <summary>
        /// Counts the entries of one bucket that WriteAll will actually serialise, using the same
        /// empty key/value test as the write loops; for example, {"a":"b", "c":""} gives 1.
        /// </summary>
        static int Writable(Dictionary<string, string> bucket)
        {
            int n = 0;
            foreach (var entry in bucket)
                if (!string.IsNullOrEmpty(entry.Key) && !string.IsNullOrEmpty(entry.Value)) n++;
            return n;
        }

        // Index → section name, for reads
        private static readonly Dictionary<int, string> KindNamesByIndex = new Dictionary<int, string>
        {
            { KindNames, "names" }, { KindPorts, "ports" }, { KindChapters, "chapters" },
            { KindMenus, "menus" }, { KindInfos, "infos" }, { KindUi, "ui" }
        };
    }
}
