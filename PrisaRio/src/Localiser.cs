/*
 * Translates the names and descriptions of objects in open documents, and of each component's
 * ports, through ModifyNameAndInfo, and can put them back. LocaliseDocument enumerates a
 * document's objects and hands each one to LocaliseObject. That method sends parameters to
 * LocaliseParameter, and everything else to LocaliseNomen followed by that component's ports.
 * Before each change the first-seen name and info are remembered by instance id, and
 * RestoreToEnglish finds those ids across all documents and writes the values back. Two static
 * collections are shared by all calls: _done for processed objects and _original for remembered
 * text.
 */
using System;
using System.Collections.Generic;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.UI;

namespace PrisaRio
{
    /// <summary>
    /// GH2 文档汉化引擎
    /// - LocaliseDocument(doc, dict)：修改对象及端口的 Name/Info
    /// - RestoreToEnglish()：还原为英文原名
    /// - Verbose：诊断模式，逐项记录 lookup 和 skip 原因
    /// </summary>
    public static class Localiser
    {
        /// <summary>
        /// Instance ids already passed to LocaliseObject; ports handled through their component are
        /// not added here.
        /// </summary>
        static readonly HashSet<Guid> _done = new HashSet<Guid>();
        /// <summary>
        /// First name and info seen for each changed object or port; RememberOriginal never
        /// overwrites an entry.
        /// </summary>
        static readonly Dictionary<Guid, (string name, string info)> _original
            = new Dictionary<Guid, (string, string)>();

        /// <summary>
        /// Clears only _done, so objects are processed again while their remembered originals are
        /// kept.
        /// </summary>
        public static void ResetCache() => _done.Clear();

        /// <summary>
        /// Lets this one object be processed again on the next pass.
        /// </summary>
        public static void Forget(Guid instanceId) => _done.Remove(instanceId);

        public static bool IsTranslated => _original.Count > 0;

        public static void ResetAll() { _done.Clear(); _original.Clear(); }

        /// <summary>
        /// 恢复所有已中文化的对象为英文原名。
        /// 返回恢复的对象数量。
        /// </summary>
        public static int RestoreToEnglish()
        {
            if (_original.Count == 0)
            {
                Log.Info("无可还原记录");
                return 0;
            }

            // 构建 ID→对象 映射（扫描所有打开的文档，含组件端口）
            var idMap = new Dictionary<Guid, IDocumentObject>();
            // Only ids found in a currently open document can be restored; the first object met
            // for an id is the one kept.
            foreach (var doc in Document.AllDocuments)
            {
                if (doc == null) continue;
                foreach (var obj in EnumerateObjects(doc))
                {
                    if (obj != null && !idMap.ContainsKey(obj.InstanceId))
                        idMap[obj.InstanceId] = obj;
                    // Ports are remembered under their own ids by LocaliseParameter.
                    if (obj is Component comp)
                        foreach (var pp in comp.Parameters)
                            if (pp != null && !idMap.ContainsKey(pp.InstanceId)) idMap[pp.InstanceId] = pp;
                }
            }

            int restored = 0;
            foreach (var kv in _original)
            {
                // Ids no longer present are skipped, and ResetAll below drops their records too,
                // so they cannot be restored later.
                if (idMap.TryGetValue(kv.Key, out var obj) && obj != null)
                {
                    try
                    {
                        obj.ModifyNameAndInfo(kv.Value.name, kv.Value.info);
                        restored++;
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"还原失败 {kv.Key}", ex);
                    }
                }
            }

            ResetAll();
            Log.Info($"已还原 {restored} 个对象为英文");
            return restored;
        }

        static void RememberOriginal(IDocumentObject obj, string name, string info)
        {
            if (obj == null) return;
            if (_original.ContainsKey(obj.InstanceId)) return;
            _original[obj.InstanceId] = (name, info);
        }

        public static void LocaliseObject(IDocumentObject obj, ChineseDictionary dict, Stats stats)
        {
            if (obj == null || dict == null || stats == null) return;
            // The id is marked before any work, so an object that fails partway through is still
            // treated as done.
            if (!_done.Add(obj.InstanceId)) return;
            stats.Objects++;

            // 参数：单独处理，不再遍历其下级
            if (obj is IParameter param)
            {
                // Parameters are handled on their own, and nothing below them is visited.
                LocaliseParameter(param, dict, stats);
                return;
            }

            // 组件本名
            LocaliseNomen(obj, dict, stats);

            // 组件自己的端口
            if (obj is Component comp)
            {
                try
                {
                    foreach (var pp in comp.Parameters)
                    {
                        // Counts every port visited, whether or not it is then renamed.
                        stats.Ports++;
                        LocaliseParameter(pp, dict, stats);
                    }
                }
                catch (Exception ex) { Log.Error("遍历端口失败", ex); }
            }
        }

        /// <summary>
        /// Tries the port table first and the general name table only when that has no entry. A
        /// name equal to the original becomes null, while info is passed on as looked up. Example:
        /// for original "A" with no port entry, Name("A") returning "A" and an Info entry found,
        /// portName ends up null and only InfoChanged is counted.
        /// </summary>
        static void LocaliseParameter(IParameter p, ChineseDictionary dict, Stats stats)
        {
            if (p == null) return;
            string original = p.Nomen?.Name;

            // Diagnostic logging stops after 40 parameters until ResetLogCounters is called.
            if (Verbose && _paramLogCount < 40)
            {
                _paramLogCount++;
                Log.Info($"[param] {p.GetType().Name} '{original}' " +
                    $"port={dict.Port(original) ?? "<null>"} name={dict.Name(original) ?? "<null>"}");
            }

            if (ChineseDictionary.IsChinese(original)) { stats.AlreadyChinese++; return; }

            string portName = dict.Port(original);
            // 端口没有单独字典条目时 fallback 到通用 Name
            if (portName == null) portName = dict.Name(original);
            string portInfo = dict.Info(p.Nomen?.Info);

            if (Verbose && portName != null)
                Log.Info($"[lookup-port] '{original}' -> {portName}");

            if (portName == null && portInfo == null)
            {
                stats.Skipped++;
                return;
            }

            // 译名与原名相同则不改名
            if (original == portName) portName = null;

            try
            {
                // Kept only on the first record, so a later pass cannot replace the English text
                // with a translation.
                RememberOriginal(p, p.Nomen?.Name, p.Nomen?.Info);
                p.ModifyNameAndInfo(portName, portInfo);
                if (portName != null) stats.Renamed++;
                if (portInfo != null) stats.InfoChanged++;
            }
            catch (Exception ex)
            {
                Log.Error($"端口改名失败 '{p.Nomen?.Name}'", ex);
            }
        }

        /// <summary>
        /// Unlike ports, the name is not nulled when it is unchanged; the call is skipped only when
        /// both name and info equal the current values.
        /// </summary>
        static void LocaliseNomen(IDocumentObject obj, ChineseDictionary dict, Stats stats)
        {
            Nomen nomen = obj.Nomen;
            if (nomen == null) return;

            if (ChineseDictionary.IsChinese(nomen.Name)) { stats.AlreadyChinese++; return; }

            string newName = dict.Name(nomen.Name);
            string newInfo = dict.Info(nomen.Info);

            if (Verbose)
                Log.Info($"[lookup] '{nomen.Name}' -> name={newName ?? "<null>"} " +
                    $"info={(newInfo == null ? "<null>" : "有")} " +
                    $"dictNames={dict.Names.Count}");

            // Counts as skipped only when neither table has an entry.
            if (newName == null && newInfo == null) { stats.Skipped++; return; }

            // 自身未变：跳过 ModifyNameAndInfo
            if (newName == nomen.Name && newInfo == nomen.Info) return;

            try
            {
                RememberOriginal(obj, nomen.Name, nomen.Info);
                obj.ModifyNameAndInfo(newName, newInfo);
                if (newName != null) stats.Renamed++;
                if (newInfo != null) stats.InfoChanged++;
            }
            catch (Exception ex)
            {
                Log.Error($"改名失败 '{nomen.Name}'", ex);
            }
        }

        /// <summary>
        /// 遍历文档中的对象，返回统计
        /// </summary>
        public static Stats LocaliseDocument(Document doc, ChineseDictionary dict)
        {
            // Always returns a Stats object; an error during the scan is logged, and the counts
            // gathered up to that point are returned.
            var stats = new Stats();
            if (doc == null || dict == null) return stats;

            try
            {
                int count = 0;
                foreach (var obj in EnumerateObjects(doc))
                {
                    count++;
                    // Verbose scan logging covers only the first 30 objects.
                    if (Verbose && count <= 30)
                        Log.Info($"[scan] {obj.GetType().Name}  Name='{obj.Nomen?.Name}'  Info='{Trim(obj.Nomen?.Info)}'");
                    LocaliseObject(obj, dict, stats);
                }
                if (Verbose)
                    Log.Info($"[scan] 文档扫描完成, 共 {count} 个顶层对象 (Objects.Count={SafeCount(doc)})");
            }
            catch (Exception ex) { Log.Error("遍历文档失败", ex); }
            return stats;
        }

        public static bool Verbose { get; set; }

        static int _paramLogCount;
        public static void ResetLogCounters() => _paramLogCount = 0;

        /// <summary>
        /// Shortens text longer than 40 characters to 40 plus an ellipsis for log lines; null or
        /// empty gives an empty string.
        /// </summary>
        static string Trim(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > 40 ? s.Substring(0, 40) + "…" : s;
        }

        static int SafeCount(Document doc)
        {
            // Returns -1 when the count is unavailable or throws, so the log line can always be
            // written.
            try { return doc?.Objects?.Count ?? -1; } catch { return -1; }
        }

        /// <summary>枚举文档中所有对象（PrimaryAndSecondary 与 Forwards）</summary>
        static IEnumerable<IDocumentObject> EnumerateObjects(Document doc)
        {
            // PrimaryAndSecondary 与 Forwards 可能重叠（用 seen 去重）。
            var seen = new HashSet<Guid>();
            // A document without an object collection yields nothing.
            var objects = doc?.Objects;
            if (objects == null) yield break;

            IEnumerable<IDocumentObject> src = null;
            try { src = objects.PrimaryAndSecondary; } catch (Exception ex) { Log.Warn("PrimaryAndSecondary 不可用: " + ex.Message); }
            if (src != null)
            {
                // The enumerator is driven by hand because C# does not allow yield return inside a
                // try block that has a catch clause; a throwing MoveNext therefore ends this
                // sequence with a warning, and the objects already yielded still stand.
                IEnumerator<IDocumentObject> it = null;
                try { it = src.GetEnumerator(); } catch (Exception ex) { Log.Warn("PrimaryAndSecondary 枚举失败: " + ex.Message); }
                if (it != null)
                {
                    using (it)
                    {
                        while (true)
                        {
                            IDocumentObject cur = null;
                            try { if (!it.MoveNext()) break; cur = it.Current; }
                            catch (Exception ex) { Log.Warn("PrimaryAndSecondary MoveNext 失败: " + ex.Message); break; }
                            if (cur != null && seen.Add(cur.InstanceId)) yield return cur;
                        }
                    }
                }
            }

            // Forwards is read even if the first sequence failed; objects already yielded from it
            // are filtered out by seen.
            IEnumerable<IDocumentObject> fw = null;
            try { fw = objects.Forwards; } catch (Exception ex) { Log.Warn("Forwards 不可用: " + ex.Message); }
            if (fw != null)
            {
                IEnumerator<IDocumentObject> it = null;
                try { it = fw.GetEnumerator(); } catch (Exception ex) { Log.Warn("Forwards 枚举失败: " + ex.Message); }
                if (it != null)
                {
                    using (it)
                    {
                        while (true)
                        {
                            IDocumentObject cur = null;
                            try { if (!it.MoveNext()) break; cur = it.Current; }
                            catch (Exception ex) { Log.Warn("Forwards MoveNext 失败: " + ex.Message); break; }
                            if (cur != null && seen.Add(cur.InstanceId)) yield return cur;
                        }
                    }
                }
            }
        }

        public sealed class Stats
        {
            /// <summary>
            /// Plain counters filled in by the localising methods; ToString formats them for the
            /// log.
            /// </summary>
            public int Objects, Ports, Renamed, InfoChanged, Skipped, AlreadyChinese;
            public override string ToString()
                => $"对象 {Objects} / 端口 {Ports} / 改名 {Renamed} / 描述 {InfoChanged} " +
                   $"/ 已中文 {AlreadyChinese} / 跳过 {Skipped}";
        }
    }
}
