/*
 * Runs the plugin's one-time startup, reached from both the Grasshopper 2 and the Rhino entry
 * points. A lock-guarded flag lets only the first caller through; later calls log and return. The
 * steps run in a fixed order: account and docs data, verbose flag, dictionary, IPC server,
 * automatic localisation, menu, then online counter. Each step has its own try block, so one
 * failing step does not stop the rest. If the menu cannot be installed at once, a background task
 * keeps retrying.
 */
using System;
using System.Threading.Tasks;

namespace PrisaRio
{
    /// <summary>统一初始化：GH2 插件与 Rhino 插件加载时都会调用。</summary>
    internal static class CockBootstrap
    {
        private static readonly object _lock = new object();
        private static bool _initialised;

        public static bool Initialised { get { return _initialised; } }

        public static void Initialise()
        {
            lock (_lock)
            {
                if (_initialised)
                {
                    Log.Info("Bootstrap 已执行过，跳过");
                    return;
                }
                // The flag is set before the work rather than after it. A second caller arriving
                // mid-startup therefore returns instead of running everything again, and a startup
                // that fails part-way is never retried.
                _initialised = true;
            }

            Log.Info("=== PrisaRio Bootstrap 开始 ===");

            try { AuthService.Load(); } catch { }
            try { DocDictionary.Load(); } catch { }

            // Verbose logging is on only when the variable is exactly "1".
            try { Localiser.Verbose = Environment.GetEnvironmentVariable("GH2ZH_VERBOSE") == "1"; }
            catch { }

            ChineseDictionary dict = null;
            try
            {
                // Null passes no override path, the same call the IPC "reload" command makes.
                dict = PluginState.ReloadDictionary(null);
                Log.Info(string.Format("词典条目 {0}，路径 {1}",
                    dict.TotalEntries, dict.SourcePath));
            }
            catch (Exception e) { Log.Error("词典加载失败", e); }

            try { IpcServer.Start(); }
            catch (Exception e) { Log.Error("IPC 启动失败", e); }

            try { AutoLocaliser.Start(); }
            catch (Exception e) { Log.Error("自动汉化启动失败", e); }

            try
            {
                MenuInstaller.Install();
                ScheduleMenuRetry();
            }
            catch (Exception e) { Log.Error("菜单安装失败", e); }

            try { OnlineCounter.Start(); } catch { }

            Log.Info("=== PrisaRio Bootstrap 完成 ===");
        }

        private static void LocaliseAllDocuments(ChineseDictionary dict)
        {
            int docs = 0, renamed = 0;
            UiThread.Run(delegate
            {
                foreach (var doc in Grasshopper2.Doc.Document.AllDocuments)
                {
                    if (doc == null) continue;
                    var st = Localiser.LocaliseDocument(doc, dict);
                    docs++;
                    renamed += st.Renamed;
                }
            });
            Log.Info(string.Format("初始汉化: docs={0} renamed={1}", docs, renamed));
        }

        private static void ScheduleMenuRetry()
        {
            // No retry task starts if the first Install already succeeded.
            if (MenuInstaller.IsInstalled) return;
            Task.Run(async delegate
            {
                // 最多重试 5 分钟
                for (int i = 0; i < 300 * 2; i++)
                {
                    await Task.Delay(500).ConfigureAwait(false);
                    try
                    {
                        if (MenuInstaller.IsInstalled)
                        {
                            Log.Info("菜单已就位");
                            return;
                        }
                        if (MenuInstaller.Install())
                        {
                            Log.Info(string.Format("菜单在重试第 {0} 次后安装成功", i + 1));
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions are logged only on rounds 0, 20, 40 and so on, roughly every
                        // ten seconds, so repeated failures do not flood the log.
                        if (i % 20 == 0) Log.Warn("菜单重试异常: " + e.Message);
                    }
                }
                Log.Warn("菜单安装重试超时（5min），可执行 push.py menu 手动安装");
            });
        }
    }
}
