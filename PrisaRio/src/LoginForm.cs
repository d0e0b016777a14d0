/*
 * Shows a modal login dialog on the UI thread and reports whether sign-in through AuthService
 * succeeded. Show is for callers that only want the dialog and gives a message instead when
 * already signed in. ShowModal is for callers that need the outcome: it runs ShowCore through
 * UiThread.Run and turns any exception into a logged false. The login call itself runs on a
 * background task and posts its result back through Application.Instance.Invoke. On success that
 * callback updates the menu's login label, reloads the dictionaries and closes the dialog with
 * true.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper2.UI;

namespace PrisaRio
{
    /// <summary>
    /// 登录窗口（原生 Eto）。
    /// 在 UI 线程创建并显示，避免闪退。
    /// </summary>
    static class LoginForm
    {
        /// <summary>
        /// True only while ShowCore has a dialog open, because it is set on entry and cleared in
        /// its finally block, so a second ShowModal during that time returns false at once.
        /// </summary>
        static bool _busy;

        public static void Show()
        {
            if (AuthService.IsLoggedIn)
            {
                MessageBox.Show("已登录：" + AuthService.DisplayName, "锦鸡", MessageBoxType.Information);
                return;
            }
            // The bool result is discarded; callers that need to know whether login succeeded call
            // ShowModal directly.
            ShowModal();
        }

        /// <summary>弹出登录窗口，阻塞直到用户关闭。返回 true 表示登录成功。</summary>
        public static bool ShowModal()
        {
            // An already signed-in user counts as success without any dialog, which lets
            // RequireLogin-style callers proceed.
            if (AuthService.IsLoggedIn) return true;
            if (_busy) return false; // 防止重复弹出

            return UiThread.Run(() =>
            {
                try
                {
                    return ShowCore();
                }
                catch (Exception ex)
                {
                    Log.Error("登录窗口打开失败", ex);
                    return false;
                }
            }, false);
        }

        static bool ShowCore()
        {
            _busy = true;
            try
            {
                // Dialog<bool>.ShowModal returns the value given to Close, so the login handler
                // closes with true and Cancel closes with false.
                var form = new Dialog<bool>
                {
                    Title = "登录公鸡账号",
                    Width = 420,
                    Resizable = false,
                    ShowInTaskbar = false,
                    Padding = 12
                };

                // 把登录窗口挂到 Grasshopper 编辑器下面，窗口才会出现在编辑器里
                try
                {
                    Editor gh = Editor.Instance;
                    // If the editor lookup throws or returns null, the dialog has no owner and
                    // still opens modally.
                    if (gh != null) form.Owner = gh;
                }
                catch { /* 取不到 GH 窗口时，仍以普通模态窗口显示 */ }

                var idBox = new TextBox();
                var pwdBox = new PasswordBox();
                var status = new Label { Text = "" };
                var loginBtn = new Button { Text = "登录" };
                var cancel = new Button { Text = "取消" };

                // Enter triggers the login button and Escape triggers the cancel button.
                form.DefaultButton = loginBtn;
                form.AbortButton = cancel;

                loginBtn.Click += (s, e) =>
                {
                    // The account is trimmed but the password is taken as typed; a null password
                    // becomes empty so the emptiness check covers it.
                    string id = idBox.Text?.Trim();
                    string pwd = pwdBox.Text ?? "";
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(pwd))
                    {
                        status.Text = "请输入账号和密码";
                        return;
                    }

                    // Disabling the button stops a second login request while one is running;
                    // every failure path turns it back on.
                    loginBtn.Enabled = false;
                    status.Text = "登录中…";

                    // 放到后台跑 Login，点"登录"不会立刻关闭窗口，登录成功后窗口才会关闭.
                    // The task is never awaited. Errors in Login surface only through err or an
                    // unobserved task.
                    System.Threading.Tasks.Task.Run(() => // 异步执行, 不等待
                    {
                        string err;
                        string name = AuthService.Login(id, pwd, out err);

                        // 结果切回 UI 线程
                        try
                        {
                            // Label, button and form changes must happen on the UI thread, so the
                            // background result is marshalled back here.
                            Eto.Forms.Application.Instance.Invoke(() =>
                            {
                                // A non-null name from AuthService.Login means success; otherwise
                                // err carries the message, with a generic one when err is null.
                                if (name != null)
                                {
                                    status.Text = "登录成功";
                                    MenuInstaller.OnLoginChanged(); // 刷新菜单「登录」项显示用户名
                                    // Dictionary reloads are best-effort, so a failure here still
                                    // lets the dialog close as a success.
                                    try { PluginState.ReloadDictionary(null); DocDictionary.Load(); } catch { }
                                    try { form.Close(true); } catch { }
                                }
                                else
                                {
                                    status.Text = err ?? "登录失败";
                                    loginBtn.Enabled = true;
                                }
                            });
                        }
                        catch { loginBtn.Enabled = true; }
                    });
                };

                // Close(false) makes ShowModal return false.
                cancel.Click += (s, e) => { try { form.Close(false); } catch { } };

                var layout = new TableLayout
                {
                    Spacing = new Size(8, 6),
                    Rows =
                    {
                        new TableRow(new Label { Text = "账号（QQ号/邮箱/手机）" }, idBox),
                        new TableRow(new Label { Text = "密码" }, pwdBox)
                    }
                };

                var buttons = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Items = { cancel, loginBtn }
                };

                form.Content = new StackLayout
                {
                    Spacing = 8,
                    Orientation = Orientation.Vertical,
                    Items = { layout, status, buttons }
                };

                // 阻塞直到关闭
                return form.ShowModal();
            }
            finally
            {
                // Cleared even if building or showing the dialog throws, so later ShowModal calls
                // are not blocked for good.
                _busy = false;
            }
        }
    }
}
