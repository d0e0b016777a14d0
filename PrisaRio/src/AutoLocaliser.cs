/*
 * A thread-pool timer fires every 500 ms and runs Pass on the UI thread. The first Pass that finds
 * an editor canvas hooks the context-menu, input-panel and menu-opening localisers once. From then
 * on, while Enabled is set and the dictionary has entries, each open document not yet in _known is
 * localised and added, then open forms are swept. HookAllDocuments fills _known with the documents
 * already open, so only later ones are translated.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Grasshopper2.Doc;
using Grasshopper2.UI;

namespace PrisaRio
{
    /// <summary>
    /// 自动汉化：编辑器与画布就绪后挂接右键菜单、输入面板与「应用」菜单的钩子；
    /// 开启期间（Enabled）把新打开的文档与弹窗汉化。每 500 ms 在 UI 线程检查一次。
    /// </summary>
    internal static class AutoLocaliser
    {
        static Timer _timer;
        /// <summary>
        /// 0 when idle, 1 while a pass is queued or running.
        /// </summary>
        static int _busy;
        static bool _hooked;
        /// <summary>Documents already translated while enabled; only the others count as new.</summary>
        static readonly HashSet<Document> _known = new HashSet<Document>();

        public static bool Enabled { get; set; }

        public static void Start()
        {
            // A second Start is ignored, so only one timer ever ticks.
            if (_timer != null) return;
            _timer = new Timer(_ => Tick(), null, 500, 500);
            Log.Info("自动汉化已启动");
        }

        /// <summary>把当前打开的文档记为已处理，此后打开的文档由 Tick 汉化。</summary>
        public static void HookAllDocuments()
        {
            UiThread.Run(() =>
            {
                foreach (var doc in Document.AllDocuments)
                    if (doc != null) _known.Add(doc);
            });
        }

        static void Tick()
        {
            // A pass still waiting for the UI thread makes the next tick skip.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try { UiThread.Run(Pass); }
            catch (Exception e) { Log.Warn("自动汉化失败: " + e.Message); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }

        static void Pass()
        {
            if (!_hooked)
            {
                var canvas = Editor.Instance?.Canvas;
                // With no canvas yet the pass ends and _hooked stays false, so the next tick tries
                // again.
                if (canvas == null) return;
                ContextMenuLocaliser.Hook(canvas);
                InputPanelLocaliser.Hook(canvas);
                MenuInstaller.HookMenuOpening();
                _hooked = true;
            }
            // Hooks are installed even while disabled. Only document and form translation waits
            // for Enabled.
            if (!Enabled) return;
            var dict = PluginState.Dictionary;
            if (dict == null || dict.TotalEntries == 0) return;
            foreach (var doc in Document.AllDocuments)
            {
                // HashSet.Add returns false for a document already in the set, so each document is
                // localised at most once while it stays there.
                if (doc == null || !_known.Add(doc)) continue;
                var st = Localiser.LocaliseDocument(doc, dict);
                Log.Info("新文档已汉化: " + st);
            }
            FormLocaliser.Sweep();
        }
    }
}
