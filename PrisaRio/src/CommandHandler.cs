/*
 * Handles one line of the IPC protocol. The line is parsed as a JSON object, its "cmd" value picks
 * an action, and the result comes back as a single JSON object string carrying an "ok" field.
 * Replies are built by hand with AppendPair and AppendString rather than a serializer. Work that
 * touches documents or the editor goes through UiThread.Run. Exceptions inside a command become
 * {"ok":false,"msg":...} replies instead of escaping to the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Grasshopper2.Doc;
using Grasshopper2.UI;

namespace PrisaRio
{
    /// <summary>IPC 命令分派：status / reload / set / restore / menu / dumpmenu / quit。</summary>
    internal static class CommandHandler
    {
        public static string Handle(string line)
        {
            // Blank input is rejected before parsing.
            if (string.IsNullOrWhiteSpace(line)) return Err("empty");

            string cmd = null, path = null;
            try
            {
                var obj = MiniJson.Parse(line);
                // Input that parses but is not an object, or whose "cmd" is not a string, leaves
                // cmd null and ends in the unknown-command reply.
                if (obj is Dictionary<string, object> d)
                {
                    if (d.TryGetValue("cmd", out var c)) cmd = c as string;
                    if (d.TryGetValue("path", out var p)) path = p as string;
                }
            }
            catch (Exception e) { return Err("bad json: " + e.Message); }

            switch (cmd)
            {
                case "status":   return Status();
                case "reload":   return Reload(null);
                // "set" reloads from the given path. A missing path arrives as null and behaves
                // exactly like "reload".
                case "set":      return Reload(path);
                case "restore":  return Restore();
                case "menu":     return InstallMenu();
                case "dumpmenu": return DumpMenu();
                case "quit":
                    try { IpcServer.Stop(); } catch { }
                    // The extra "quit" flag tells the client the IPC server has been stopped.
                    return "{\"ok\":true,\"msg\":\"bye\",\"quit\":true}";
                default:         return Err("unknown cmd: " + cmd);
            }
        }

        private static string Status()
        {
            // The dictionary can be null before the first load. The null-conditional operators
            // then report an empty path, 0 entries and an empty load time.
            var d = PluginState.Dictionary;
            var sb = new StringBuilder();
            sb.Append('{');
            // With raw set to true the value is written unquoted, so only JSON literals such as
            // true, false and numbers are passed that way.
            AppendPair(sb, "ok", "true", true);
            AppendPair(sb, "pipe", IpcServer.PipeName);
            AppendPair(sb, "dictionary_path", d?.SourcePath ?? "");
            AppendPair(sb, "dictionary_entries", (d?.TotalEntries ?? 0).ToString(), true);
            AppendPair(sb, "dictionary_loaded_at", d?.LoadedAt.ToString("yyyy-MM-dd HH:mm:ss") ?? "");
            AppendPair(sb, "last_apply", PluginState.LastApplySummary ?? "");
            AppendPair(sb, "ipc_running", IpcServer.IsRunning ? "true" : "false", true);
            AppendPair(sb, "menu_installed", MenuInstaller.IsInstalled ? "true" : "false", true);
            AppendPair(sb, "translating", Localiser.IsTranslated ? "true" : "false", true);
            sb.Append('}');
            return sb.ToString();
        }

        private static string Reload(string overridePath)
        {
            try
            {
                var dict = PluginState.ReloadDictionary(overridePath);
                if (dict == null) return Err("dictionary not loaded");

                Localiser.ResetCache();
                // Totals are summed across all open documents. With two documents renaming 3 and 5
                // items, renamed ends at 8 and the summary reads "docs=2 renamed=8 ...".
                int docs = 0, renamed = 0, infos = 0, ports = 0, skipped = 0;
                UiThread.Run(delegate
                {
                    foreach (var doc in Document.AllDocuments)
                    {
                        if (doc == null) continue;
                        var st = Localiser.LocaliseDocument(doc, dict);
                        docs++;
                        renamed += st.Renamed;
                        infos += st.InfoChanged;
                        ports += st.Ports;
                        skipped += st.Skipped;
                    }
                });

                string summary = string.Format(
                    "docs={0} renamed={1} infos={2} ports={3} skipped={4}",
                    docs, renamed, infos, ports, skipped);
                // The summary is stored so a later status request can report it as last_apply.
                PluginState.LastApplySummary = summary;
                Log.Info("应用汉化: " + summary);

                var sb = new StringBuilder();
                sb.Append('{');
                AppendPair(sb, "ok", "true", true);
                AppendPair(sb, "msg", "applied", false);
                AppendPair(sb, "stats", summary, false);
                AppendPair(sb, "entries", dict.TotalEntries.ToString(), true);
                AppendPair(sb, "path", dict.SourcePath ?? "", false);
                sb.Append('}');
                return sb.ToString();
            }
            catch (Exception e)
            {
                Log.Error("reload 失败", e);
                return Err(e.Message);
            }
        }

        private static string Restore()
        {
            try
            {
                int n = UiThread.Run(() => Localiser.RestoreToEnglish(), 0);
                var sb = new StringBuilder();
                sb.Append('{');
                AppendPair(sb, "ok", "true", true);
                AppendPair(sb, "msg", "restored", false);
                AppendPair(sb, "count", n.ToString(), true);
                sb.Append('}');
                return sb.ToString();
            }
            catch (Exception e)
            {
                Log.Error("restore 失败", e);
                return Err(e.Message);
            }
        }

        private static string InstallMenu()
        {
            try
            {
                bool ok = MenuInstaller.Install();
                var sb = new StringBuilder();
                sb.Append('{');
                AppendPair(sb, "ok", ok ? "true" : "false", true);
                // ok mirrors what Install returned. "installed" is read separately and can be true
                // even when this attempt returned false.
                AppendPair(sb, "msg", ok ? "menu installed" : "editor not ready", false);
                AppendPair(sb, "installed", MenuInstaller.IsInstalled ? "true" : "false", true);
                sb.Append('}');
                return sb.ToString();
            }
            catch (Exception e)
            {
                Log.Error("menu 安装失败", e);
                return Err(e.Message);
            }
        }

        // ---------- 调试：列出当前菜单 ----------
        private static string DumpMenu()
        {
            try
            {
                return UiThread.Run(delegate
                {
                    var editor = Grasshopper2.UI.Editor.Instance;
                    var menu = editor?.Menu;
                    var items = new StringBuilder();
                    items.Append('[');
                    int n = 0;
                    if (menu != null)
                    {
                        try
                        {
                            foreach (Eto.Forms.MenuItem it in menu.Items)
                            {
                                // The post-increment counts every item and puts a comma before all
                                // but the first, so n ends equal to the number of entries written.
                                if (n++ > 0) items.Append(',');
                                string t = null;
                                // A Text getter that throws is written as an empty string, so one
                                // bad item does not abort the whole list.
                                try { t = it.Text; } catch { }
                                AppendString(items, t ?? "");
                            }
                        }
                        catch { }
                    }
                    items.Append(']');
                    var sb = new StringBuilder();
                    sb.Append('{');
                    AppendPair(sb, "ok", "true", true);
                    AppendPair(sb, "window", editor?.Title ?? "", false);
                    AppendPair(sb, "count", n.ToString(), true);
                    int sys = -1;
                    // -1 is reported when there is no menu (the null dereference is caught) or
                    // when the property cannot be read.
                    try { sys = (int)menu.IncludeSystemItems; } catch { }
                    AppendPair(sb, "include_system_items", sys.ToString(), true);
                    // The items array is appended by hand because AppendPair would quote it. The
                    // comma check matches the one in AppendPair.
                    if (sb.Length > 1) sb.Append(',');
                    AppendString(sb, "items"); sb.Append(':'); sb.Append(items);
                    sb.Append('}');
                    return sb.ToString();
                }, "{}");
            }
            catch (Exception e)
            {
                Log.Error("dumpmenu 失败", e);
                return Err(e.Message);
            }
        }

        // ---------- JSON helpers ----------
        private static string Err(string msg)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            AppendPair(sb, "ok", "false", true);
            AppendPair(sb, "msg", msg ?? "", false);
            sb.Append('}');
            return sb.ToString();
        }

        private static void AppendPair(StringBuilder sb, string key, string value, bool raw = false)
        {
            // Every pair after the first needs a leading comma. A length above 1 means something
            // already follows the opening brace, which assumes sb begins with only '{'.
            if (sb.Length > 1) sb.Append(',');
            AppendString(sb, key);
            sb.Append(':');
            if (raw) sb.Append(value);
            else AppendString(sb, value);
        }

        internal static void AppendString(StringBuilder sb, string s)
        {
            sb.Append('"');
            if (s != null)
            {
                foreach (char c in s)
                {
                    switch (c)
                    {
                        case '"':  sb.Append("\\\""); break;
                        case '\\': sb.Append("\\\\"); break;
                        case '\n': sb.Append("\\n"); break;
                        case '\r': sb.Append("\\r"); break;
                        case '\t': sb.Append("\\t"); break;
                        default:
                            if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                            else sb.Append(c);
                            break;
                    }
                }
            }
            sb.Append('"');
        }
    }
}
