/*
 * Puts a top-level submenu named by RootText into the editor's menu bar and drives switching
 * between Chinese and English. Install, Uninstall, IsInstalled and RefreshMenuText all run through
 * UiThread.Run. FindExistingRoot keeps _root cached and falls back to matching on text, which
 * keeps repeated installs from adding a second copy. Menu commands start their handlers on
 * thread-pool tasks. The translate and restore commands pass through RequireLogin and then
 * ApplyTranslation, which returns to the UI thread. The shared flag _menuTextActive is set by a
 * translation, cleared by a restore, and checked by RefreshMenuText, which also runs from the App
 * menu's Opening hook.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Eto.Forms;
using Grasshopper2.UI;

namespace PrisaRio
{
    /// <summary>
    /// 把插件功能挂进 GH2 编辑器的「锦鸡」菜单。
    /// </summary>
    static class MenuInstaller
    {
        /// <summary>
        /// This text is both the visible label and the key FindExistingRoot matches on, so changing
        /// it changes how an already installed menu is recognised.
        /// </summary>
        public const string RootText = "锦鸡";

        /// <summary>
        /// Cached root item; Uninstall clears it so the next Install builds a fresh one.
        /// </summary>
        static SubMenuItem _root;
        /// <summary>
        /// Set only after the handler is attached, so calls made before the App menu exists can try
        /// again later.
        /// </summary>
        static bool _openingHooked;
        /// <summary>
        /// Starts false; ApplyTranslationCore sets it true when translating and false when
        /// restoring, so until the first translation RefreshMenuText only removes duplicate menus.
        /// </summary>
        static bool _menuTextActive; // 门禁：true 时才允许 RefreshMenuText 做菜单文本汉化

        /// <summary>当前菜单栏是否已含「锦鸡」子菜单。无编辑器时返回 false。</summary>
        public static bool IsInstalled
        {
            get
            {
                try
                {
                    // Any exception, including a cross-thread one, reads as not installed.
                    return UiThread.Run(() => FindExistingRoot() != null, false);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>扫描菜单栏是否已有「锦鸡」项；用 Text 比较而非引用。</summary>
        static SubMenuItem FindExistingRoot()
        {
            MenuBar menu = CurrentMenuBar();
            if (menu == null) return null;

            // Fast path: the cached item is still in the bar; otherwise the bar is scanned, which
            // covers a replaced menu bar.
            if (_root != null && menu.Items.Contains(_root))
                return _root;

            foreach (MenuItem item in menu.Items)
            {
                if (item is SubMenuItem sub)
                {
                    try
                    {
                        // Ordinal text match; any submenu with this exact label is adopted as the
                        // root and cached.
                        if (string.Equals(sub.Text, RootText, StringComparison.Ordinal))
                        {
                            _root = sub;
                            return sub;
                        }
                    }
                    catch (InvalidOperationException) { /* 跨线程抛错时跳过 */ }
                }
            }
            return null;
        }

        static MenuBar CurrentMenuBar()
        {
            Editor ed = Editor.Instance;
            // A disposed editor is treated the same as no editor, so callers get null instead of
            // touching a dead menu.
            if (ed == null || ed.IsDisposed) return null;
            return ed.Menu;
        }

        /// <summary>在 UI 线程上执行。</summary>
        static void OnUiThread(Action action)
        {
            UiThread.Run(action);
        }

        public static bool Install()
        {
            // A false result covers both no editor yet and a failed install, so callers can poll
            // until it is true.
            return UiThread.Run(InstallCore, false);
        }

        /// <summary>
        /// 重写当前菜单栏里的操作名。
        /// 词库为空或无法访问菜单栏时不做任何事。
        /// 仅在 `_menuTextActive` 为真时工作（开启汉化后），未开启时菜单项保持原名。
        /// 返回本次实际翻译的菜单项数。
        /// </summary>
        public static int RefreshMenuText()
        {
            return UiThread.Run(() =>
            {
                var dict = PluginState.Dictionary;
                // With no dictionary entries nothing is touched, not even duplicate menu removal.
                if (dict == null || dict.TotalEntries == 0) return 0;
                var menu = CurrentMenuBar();
                if (menu == null) return 0;

                try
                {
                    int itemCount = 0;
                    // The item count is only used in the log lines below; if reading it fails it
                    // stays 0.
                    try { itemCount = menu.Items.Count; }
                    catch { }

                    // Runs before the gate, so duplicate native menus are removed even while
                    // translation is off.
                    RemoveForeignSystemMenus(menu);
                    if (!_menuTextActive) return 0;

                    int count = MenuTextLocaliser.Localise(menu, dict);
                    // Logs only when the count changes; _lastMenuTextCount starts at -1, so a
                    // first result of 40 logs and a repeat 40 does not.
                    if (count > 0 && count != _lastMenuTextCount)
                    {
                        _lastMenuTextCount = count;
                        Log.Info($"[menu] 菜单文本刷新 {count} 条（菜单项 {itemCount} 个）");
                    }
                    else if (count == 0 && itemCount == 0 && _emptyMenuWarned == 0)
                    {
                        _emptyMenuWarned = 1;
                        Log.Warn("菜单栏项数为 0，菜单文本暂不可读，稍后重试");
                    }
                    return count;
                }
                catch
                {
                    // 静默失败 — 菜单可能已被 Grasshopper 替换
                    return 0;
                }
            }, 0);
        }

        /// <summary>
        /// 在编辑器「应用」菜单打开时刷新菜单文本汉化（只挂接一次）。
        /// </summary>
        static int _emptyMenuWarned;           // 只警告一次，避免刷屏
        /// <summary>
        /// Each time the user opens the App menu, RefreshMenuText runs again and reapplies menu
        /// text if translation is active. If the menu bar is not an EditorMainMenu or has no App
        /// menu, nothing is attached and the flag stays false.
        /// </summary>
        public static void HookMenuOpening()
        {
            UiThread.Run(() =>
            {
                try
                {
                    if (_openingHooked) return;
                    var main = Editor.Instance?.Menu as EditorMainMenu;
                    var appMenu = main?.App;
                    if (appMenu == null) return;
                    appMenu.Opening += (s, e) =>
                    {
                        try { RefreshMenuText(); }
                        catch { }
                    };
                    _openingHooked = true;
                    Log.Info("菜单 Opening 汉化钩子已挂接");
                }
                catch { }
            });
        }

        /// <summary>
        /// 清掉 Rhino 创建的重复顶层菜单（如重复的「文件」「说明」）。
        /// </summary>
        static int _foreignRemovedLogged;
        /// <summary>
        /// Removes top-level items whose label contains '&amp;' and starts with the File or Help
        /// words once the mnemonic is stripped and trimmed, and returns how many were removed.
        /// </summary>
        static int RemoveForeignSystemMenus(MenuBar menu)
        {
            int removed = 0;
            try
            {
                var items = menu.Items;
                // Walking backwards keeps the indices not yet visited valid after RemoveAt;
                // removing item 3 of 0..4 leaves 0..2 in place.
                for (int i = items.Count - 1; i >= 0; i--)
                {
                    MenuItem item = null;
                    try { item = items[i]; }
                    catch { }
                    if (item == null) continue;

                    string text = null;
                    try { text = item.Text; }
                    catch { }
                    if (string.IsNullOrEmpty(text)) continue;

                    // 原生菜单都带快捷键下划线（「操作(&P)」「文件(&F)」「说明(&H)」）；我们自己的菜单没有。
                    if (text.IndexOf('&') < 0) continue;
                    var plain = MenuTextLocaliser.StripMnemonic(text).Trim();
                    // A label such as 文件(&F) matches, while other labels with '&' are kept.
                    if (!plain.StartsWith("文件") && !plain.StartsWith("说明")) continue;

                    try { items.RemoveAt(i); removed++; }
                    catch { }
                }

                // Logged once per session, because _foreignRemovedLogged is never reset.
                if (removed > 0 && _foreignRemovedLogged == 0)
                {
                    _foreignRemovedLogged = 1;
                    Log.Info($"[menu] 已移除 Rhino 注入的重复菜单 {removed} 个");
                }
            }
            catch
            {
                // 静默失败
            }
            return removed;
        }

        // 不再在每次轮询打印，只在失败/跳过时记一次
        static string _lastError;
        /// <summary>
        /// Ensures the waiting message is logged once rather than on every poll.
        /// </summary>
        static bool _loggedNoEditor;

        static bool InstallCore()
        {
            try
            {
                MenuBar menu = CurrentMenuBar();
                if (menu == null)
                {
                    if (!_loggedNoEditor) { _loggedNoEditor = true; Log.Info("菜单安装等待中：Editor 尚未创建"); }
                    // 返回 false → 调用方用「成功后停止 / 失败后重试」轮询
                    return false;
                }

                // The cleanup runs before the existence check, so the root is found and placed in
                // the cleaned bar.
                RemoveForeignSystemMenus(menu);

                // Returning true here lets a polling caller stop without inserting a second root.
                if (FindExistingRoot() != null)
                {
                    Log.Info("菜单已存在，跳过");
                    return true;
                }

                _root = BuildRootMenu();

                // 每次打开菜单时刷新「电池对齐」状态
                _root.Opening += (s, e) => { UpdateSnapMenu(); };

                // 插在「帮助/说明」之后；找不到时放在末尾
                int insertAt = menu.Items.Count;
                // The first item whose text starts with Help, 帮助 or 说明 wins; for a bar like [File,
                // Edit, Help, X] the root goes to index 3, before X, and with no match it is
                // appended.
                for (int i = 0; i < menu.Items.Count; i++)
                {
                    if (menu.Items[i] is SubMenuItem sub)
                    {
                        string t = null;
                        try { t = sub.Text; }
                        catch { /* 取文本也可能失败 */ }
                        if (t == null) continue;
                        if (t.StartsWith("Help", StringComparison.Ordinal)
                            || t.StartsWith("帮助", StringComparison.Ordinal)
                            || t.StartsWith("说明", StringComparison.Ordinal))
                        {
                            insertAt = i + 1;
                            break;
                        }
                    }
                }
                menu.Items.Insert(insertAt, _root);
                // The root is inserted before the cache refresh, so the refreshed cache includes
                // it.
                TryRefreshMenuCache(menu);
                Log.Info($"菜单「{RootText}」安装成功（线程 {System.Threading.Thread.CurrentThread.ManagedThreadId}）");
                return true;
            }
            catch (Exception ex)
            {
                // Failures are keyed by type and message, so repeated identical failures during
                // polling are logged once and a different failure logs again.
                string sig = ex.GetType().Name + "|" + ex.Message;
                if (_lastError != sig)
                {
                    _lastError = sig;
                    Log.Error("菜单安装失败", ex);
                }
                return false;
            }
        }

        public static void Uninstall()
        {
            UiThread.Run(() =>
            {
                try
                {
                    var menu = CurrentMenuBar();
                    var existing = FindExistingRoot();
                    if (menu != null && existing != null)
                    {
                        menu.Items.Remove(existing);
                        Log.Info("菜单已移除");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("菜单移除失败", ex);
                }
                finally
                {
                    // Reset even when removal fails, so a later install rebuilds the menu instead
                    // of reusing a stale item.
                    _root = null;
                }
            });
        }

        /// <summary>
        /// Builds the root submenu in display order: login, snap toggle, maximise toggle, translate
        /// submenu, about. The login, snap and maximise items are kept in static fields so their
        /// text and check state can be updated later.
        /// </summary>
        static SubMenuItem BuildRootMenu()
        {
            var translate = new SubMenuItem
            {
                Text = "翻译",
                ToolTip = "组件名称与描述的中文 / 英文切换"
            };
            // Both Translate and Restore go through RequireLogin, so restoring English also needs
            // a valid login.
            translate.Items.Add(Click("汉化", "把所有组件名称与描述切换为中文（需先登录）",
                () => RequireLogin(() => ApplyTranslation(true))));
            translate.Items.Add(Click("还原", "把所有组件名称与描述恢复为英文",
                () => RequireLogin(() => ApplyTranslation(false))));

            var root = new SubMenuItem
            {
                Text = RootText,
                ToolTip = "锦鸡插件是集 汉化, 建模, 制图, 教程, AI 为一体的综合性插件"
            };

            _loginItem = Click("登录", "登录 TalmeMex 账号", () => LoginForm.Show());
            root.Items.Add(_loginItem);

            _snapItem = new CheckMenuItem
            {
                Text = "电池对齐",
                ToolTip = "拖动电池时自动吸附对齐到其它电池（GH2 内置吸附）",
                Checked = SnapEnabled
            };
            // Writes the new check state straight into the GH2 setting; failures are logged and
            // the setting stays as it was.
            _snapItem.CheckedChanged += (s, e) =>
            {
                try
                {
                    Grasshopper2.Settings.CanvasSnapToObjects.Value = _snapItem.Checked;
                    Log.Info("电池对齐: " + (_snapItem.Checked ? "开启" : "关闭"));
                }
                catch (Exception ex)
                {
                    Log.Error("切换电池对齐失败", ex);
                }
            };
            root.Items.Add(_snapItem);

            _viewItem = new CheckMenuItem
            {
                Text = "画布最大化(浮动视口)",
                ToolTip = "画布铺满窗口，Rhino 视口浮动在右上角并置顶；再点一次恢复",
                Checked = CanvasMaximise.Active
            };
            _viewItem.CheckedChanged += (s, e) =>
            {
                try
                {
                    // Toggling only when the states differ means syncing the checkbox from
                    // CanvasMaximise.Active in UpdateSnapMenu does not toggle the mode again.
                    if (CanvasMaximise.Active != _viewItem.Checked)
                        CanvasMaximise.Toggle();
                }
                catch (Exception ex)
                {
                    Log.Error("切换最大化模式失败", ex);
                }
            };
            root.Items.Add(_viewItem);

            root.Items.Add(new SeparatorMenuItem());
            // Called after _loginItem is assigned, so the new item already shows the signed-in
            // name.
            UpdateLoginText();
            root.Items.Add(translate);
            root.Items.Add(new SeparatorMenuItem());
            root.Items.Add(Click("关于", "关于锦鸡插件（下载地址、联系方式）", AboutForm.Show));
            return root;
        }

        // 「电池对齐」是快捷项：点它直接切换，无备选方案。
        static CheckMenuItem _snapItem;
        static CheckMenuItem _viewItem;
        static ButtonMenuItem _loginItem;

        static bool SnapEnabled
        {
            // Any failure reading the setting reads as off.
            get { try { return Grasshopper2.Settings.CanvasSnapToObjects.Value; } catch { return false; } }
        }

        static void UpdateSnapMenu()
        {
            // Each item is synced in its own try, so a failure with one does not skip the other.
            try
            {
                if (_snapItem != null)
                    _snapItem.Checked = SnapEnabled;
            }
            catch { }
            try
            {
                if (_viewItem != null)
                    _viewItem.Checked = CanvasMaximise.Active;
            }
            catch { }
        }

        /// <summary>已登录且令牌有效时直接执行；否则先弹登录窗口，登录成功后再执行。</summary>
        static void RequireLogin(Action action)
        {
            // A cached login still needs VerifyToken to pass; otherwise the dialog is shown.
            // Exceptions from the action on this path are not caught here and reach the Click
            // task's handler.
            if (AuthService.IsLoggedIn && AuthService.VerifyToken())
            {
                action?.Invoke();
                return;
            }

            // False covers cancel, failed login, an exception and a dialog that is already open;
            // in each case the action is skipped.
            if (!LoginForm.ShowModal()) return;

            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                Log.Error("登录后执行操作失败", ex);
            }
        }

        public static void OnLoginChanged()
        {
            UpdateLoginText();
        }

        static void UpdateLoginText()
        {
            try
            {
                if (_loginItem == null) return;
                // Falls back from DisplayName to Identifier to an empty string after the prefix.
                _loginItem.Text = AuthService.IsLoggedIn
                    ? "已登录：" + (AuthService.DisplayName ?? AuthService.Identifier ?? "")
                    : "登录";
            }
            catch { }
        }

        /// <summary>
        /// Wraps a handler as a menu command that runs it on a thread-pool task, so the click
        /// returns at once. Handlers must get to the UI thread themselves, as ApplyTranslation and
        /// LoginForm do. Exceptions are logged with the item's text.
        /// </summary>
        static ButtonMenuItem Click(string text, string tooltip, Action handler)
        {
            return new ButtonMenuItem(Grasshopper2.Eto.Forms.Cmd.Create(text, tooltip, (s, e) =>
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    try { handler(); }
                    catch (Exception ex) { Log.Error("菜单「" + text + "」执行失败", ex); }
                });
            }));
        }

        // ---- 开启 / 关闭翻译 -------------------------------------------------

        static void ApplyTranslation(bool toChinese)
        {
            // Timing includes any wait for the UI thread, and the finally block logs it even when
            // the work throws.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { OnUiThread(() => ApplyTranslationCore(toChinese)); }
            finally { Log.Info($"「{(toChinese ? "汉化" : "还原")}」耗时 {sw.ElapsedMilliseconds} ms"); }
        }

        static int _lastLibCount;
        static int _lastMenuCount;

        /// <summary>
        /// Runs on the UI thread. For Chinese the order is: cloud sync, document files, dictionary,
        /// auto-localiser flags, open documents, library, menu cache and menu text, then delayed UI
        /// passes. For English it clears the flags first and then restores each area, each in its
        /// own try except the in-memory document restore.
        /// </summary>
        static void ApplyTranslationCore(bool toChinese)
        {
            var total = System.Diagnostics.Stopwatch.StartNew();
            var gh = Editor.Instance;

            if (toChinese)
            {
                // 汉化前先走后台云端同步；失败不阻塞本地汉化。
                if ((PluginState.Dictionary == null || PluginState.Dictionary.TotalEntries == 0)
                    && AuthService.IsLoggedIn)
                {
                    Log.Info("本地词库为空，先同步云端词库再汉化…");
                    try { CloudSync.SyncNow(); }
                    catch (Exception ex) { Log.Warn("同步词库失败: " + ex.Message); }
                }
                if (AuthService.IsLoggedIn)
                {
                    try { CloudSync.SyncInBackground(); }
                    catch (Exception ex) { Log.Warn("触发后台同步失败: " + ex.Message); }
                }

                // 文档文件汉化
                try
                {
                    total.Restart();
                    int files = DocsFileLocaliser.Apply();
                    long fileMs = total.ElapsedMilliseconds;
                    // The docs view is refreshed only when files were actually rewritten.
                    if (files > 0)
                        DocsRefresher.Refresh();
                    Log.Info($"[timer] 文档写文件 {fileMs} ms（{files} 个）");
                }
                catch (Exception ex) { Log.Warn("文档文件汉化异常: " + ex.Message); }

                // 加载词典
                total.Restart();
                // Falls back to loading from disk when no dictionary is in memory; the result may
                // still be null, which the later calls receive as is.
                var dict = PluginState.Dictionary ?? PluginState.ReloadDictionary(null);
                Log.Info($"[timer] 加载本地词库 {total.ElapsedMilliseconds} ms");

                // 开启自动汉化
                Localiser.ResetCache();
                Localiser.ResetLogCounters();
                AutoLocaliser.Enabled = true;
                _menuTextActive = true;

                if (Localiser.Verbose)
                {
                    Log.Info("[menu] dict=" + (dict == null ? "null" : dict.Names.Count.ToString())
                             + " " + $"entries={dict?.TotalEntries ?? 0} "
                             + "probe(Surface)=" + (dict?.Name("Surface") ?? "<null>")
                             + " probe(Box)=" + (dict?.Name("Box") ?? "<null>"));
                }

                // 汉化所有当前文档 + 组件库 + 菜单
                int docCount = 0, renamedTotal = 0, alreadyCnTotal = 0;
                // Per-document counts are summed into the totals shown in the summary.
                foreach (var d in Grasshopper2.Doc.Document.AllDocuments)
                {
                    if (d == null) continue;
                    var st = Localiser.LocaliseDocument(d, dict);
                    docCount++;
                    renamedTotal += st.Renamed;
                    alreadyCnTotal += st.AlreadyChinese;
                }

                AutoLocaliser.HookAllDocuments();

                int libRenamed = 0;
                int menuRenamed = 0;
                {
                    try
                    {
                        libRenamed = LibraryLocaliser.Localise(dict);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("组件库汉化失败", ex);
                    }

                    // The menu cache is refreshed before the final text pass, so that pass runs
                    // over the refreshed names.
                    var cacheMenu = gh?.Menu;
                    if (cacheMenu != null) TryRefreshMenuCache(cacheMenu);

                    // 最后一遍菜单文本汉化
                    try
                    {
                        var menu = gh?.Menu;
                        if (menu != null)
                            menuRenamed = MenuTextLocaliser.Localise(menu, dict);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("菜单汉化失败", ex);
                    }
                }

                _lastLibCount = libRenamed;
                _lastMenuCount = menuRenamed;
                var summary = $"汉化完成: 文档 {docCount}, 改名 {renamedTotal}, 组件库 {_lastLibCount}, 菜单 {_lastMenuCount}, 本就中文 {alreadyCnTotal}";
                PluginState.LastApplySummary = summary;
                Log.Info(summary);

                // 组件 UI 也汉化。
                // 一次性同步执行；随后几次重算，覆盖异步晚到的内容。
                try { DocsAutoContent.PatchAutoSpecs(); } catch { }
                try { DocsUiLocaliser.Apply(); } catch { }
                try
                {
                    // Runs six more passes 2.5 seconds apart, about 15 seconds in all, each on the
                    // UI thread; a failed pass is skipped and the next one still runs.
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        for (int i = 0; i < 6; i++)
                        {
                            await System.Threading.Tasks.Task.Delay(2500).ConfigureAwait(false);
                            try
                            {
                                UiThread.Run(() =>
                                {
                                    DocsAutoContent.PatchAutoSpecs();
                                    DocsUiLocaliser.Apply();
                                });
                            }
                            catch { }
                        }
                    });
                }
                catch { }
            }
            else
            {
                // 关闭翻译：把所有地方改回英文

                AutoLocaliser.Enabled = false;
                _menuTextActive = false;

                int libRestored = 0;
                int menuRestored = 0;

                // ---- 组件库 ----------------------------------------------
                try
                {
                    libRestored = LibraryLocaliser.Restore();
                }
                catch (Exception ex)
                {
                    Log.Error("组件库还原失败", ex);
                }

                // ---- 文档文件：还原后需 Refresh() -------------------------
                try
                {
                    var restored = DocsFileLocaliser.Restore();
                    if (restored > 0) DocsRefresher.Refresh();
                }
                catch (Exception ex)
                {
                    Log.Error("文档还原失败", ex);
                }

                // ---- 函数库 ----------------------------------------------
                try
                {
                    FunctionLocaliser.Restore();
                }
                catch (Exception ex)
                {
                    Log.Error("函数库还原失败", ex);
                }

                // ---- 菜单：MenuTextLocaliser 把英文文本填回 ----------------
                try
                {
                    menuRestored = MenuTextLocaliser.Restore();
                }
                catch (Exception ex)
                {
                    Log.Error("菜单还原失败", ex);
                }

                // ---- 文档内存：改回英文 ------------------------------------
                int docFixed = Localiser.RestoreToEnglish();

                var summary = $"已还原为英文: 文档 {docFixed} 项, 组件库 {libRestored}, 菜单 {menuRestored}（自动汉化已暂停）";
                PluginState.LastApplySummary = summary;
                Log.Info(summary);
            }

            // 还原后再刷新一次已加载的菜单对象缓存，第一次打开菜单就显示目标语言。
            if (!toChinese)
            {
                var menu = gh?.Menu;
                if (menu != null) TryRefreshMenuCache(menu);
            }
        }

        /// <summary>
        /// 汉化开/关翻译时刷新菜单对象的缓存显示文本。
        /// 用反射调用菜单对象自身的 CacheNamesAndInfos / TranslateNamesAndInfos（若存在）。失败则记录并忽略。
        /// </summary>
        static void TryRefreshMenuCache(MenuBar menu)
        {
            // Looks up the two non-public instance methods by name on the runtime menu type.
            // CacheNamesAndInfos runs first and TranslateNamesAndInfos second, and a missing
            // method is skipped. Exceptions, including TargetInvocationException from Invoke, are
            // logged as a warning.
            try
            {
                var t = menu.GetType();
                var mi = t.GetMethod("CacheNamesAndInfos", BindingFlags.Instance | BindingFlags.NonPublic);
                var tr = t.GetMethod("TranslateNamesAndInfos", BindingFlags.Instance | BindingFlags.NonPublic);
                mi?.Invoke(menu, null);
                if (tr == null) return;

                tr.Invoke(menu, null); // TranslateNamesAndInfos
            }
            catch (Exception ex)
            {
                Log.Warn("刷新菜单缓存失败（不影响功能）: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts at -1, which no real count equals, so the first non-zero refresh is always
        /// logged.
        /// </summary>
        static int _lastMenuTextCount = -1;
    }
}
