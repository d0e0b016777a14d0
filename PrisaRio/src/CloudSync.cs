/*
 * Decides whether to download the dictionary and document translations by comparing cloud
 * fingerprints, and lets only one sync run at a time through an interlocked flag. SyncNow runs
 * DoSync on the calling thread; if a run is in progress it waits up to about 30 seconds and
 * returns without running again. SyncInBackground starts DoSync on a thread-pool task, or does
 * nothing if a run is in progress. DoSync downloads only the parts whose fingerprint changed,
 * saves a fingerprint only after its download succeeds, then applies document translations on the
 * UI thread.
 */
using System;
using System.Threading;
using Eto.Forms;

namespace PrisaRio
{
    /// <summary>
    /// 云端版本对比与同步入口：先比较指纹版本，有变化才下载；保证插件始终加载最新中文。
    /// </summary>
    static class CloudSync
    {
        /// <summary>
        /// 0 means idle and 1 means a sync is running; only changed through Interlocked.
        /// </summary>
        static int _running = 0;

        /// <summary>阻塞同步（登录后 / 强制刷新时使用），完成后所有本地词表已包含最新云端数据。</summary>
        public static void SyncNow()
        {
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                // 正在跑，稍等片刻以免重复
                for (int i = 0; i < 300 && Volatile.Read(ref _running) == 1; i++) Thread.Sleep(100);
                return;
            }
            try { DoSync(); }
            finally { Interlocked.Exchange(ref _running, 0); }
        }

        /// <summary>后台同步（启动时调用），不阻塞 GH2 初始化。</summary>
        public static void SyncInBackground()
        {
            // The flag is taken before the task starts, so a SyncNow arriving meanwhile waits
            // instead of starting a second run.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
            System.Threading.Tasks.Task.Run(() =>
            {
                try { DoSync(); }
                catch (Exception ex) { Log.Warn("后台同步失败: " + ex.Message); }
                finally { Interlocked.Exchange(ref _running, 0); }
            });
        }

        static void DoSync()
        {
            CloudVersion.LoadLocal();
            string verError;
            // A failed version check skips both downloads and the final apply step.
            if (!CloudVersion.Fetch(CloudDictionary.DefaultVersion, out verError))
            {
                Log.Warn(verError ?? "版本检查失败");
                return;
            }

            if (CloudVersion.DictUpToDate)
            {
                Log.Info("云端词库未变化，跳过下载");
            }
            else
            {
                string err;
                int written = CloudDictionary.Sync(AuthService.Token, CloudDictionary.DefaultVersion, out err);
                if (written >= 0)
                {
                    // Saved only after a successful write, so a failed download is tried again on
                    // the next sync.
                    CloudVersion.SaveDictFingerprint();
                    PluginState.OverridePath = null; // 采用权威库
                    PluginState.ReloadDictionary(null);
                    Log.Info(string.Format("后台已合并云端词库 {0} 条", written));
                }
                else if (!string.IsNullOrEmpty(err)) Log.Warn(err);
            }

            // Checked independently of how the dictionary step ended.
            if (CloudVersion.DocsUpToDate)
            {
                Log.Info("云端文档未变化，跳过下载");
            }
            else
            {
                string docErr;
                int docAdded = DocDictionary.Sync(AuthService.Token, CloudDictionary.DefaultVersion, out docErr);
                if (docAdded >= 0)
                {
                    CloudVersion.SaveDocsFingerprint();
                    Log.Info(string.Format("后台已更新文档译文 {0} 条", docAdded));
                }
                else if (!string.IsNullOrEmpty(docErr)) Log.Warn(docErr);
            }

            // 应用到已加载的文档 & 刷新已显示页面（失败不影响同步结果）
            try
            {
                UiThread.Run(() =>
                {
                    // The page is refreshed only when Apply reports at least one change; errors
                    // here are swallowed so the sync result stands.
                    try { if (DocsFileLocaliser.Apply() > 0) DocsRefresher.Refresh(); }
                    catch { }
                });
            }
            catch { }
        }
    }
}
