/*
 * Toggles a layout mode that maximises the Grasshopper 2 editor and turns the active Rhino
 * viewport into a small always-on-top floating window, then puts both back. Enable records the
 * editor's window state and the viewport's maximised, floating and screen-rectangle state,
 * switches the viewport to floating, and queues Apply on the Eto UI loop. Apply re-queues itself
 * while the viewport has no separate top-level window yet, and re-places that window a few more
 * times once it does. Restore reads the saved statics to undo the owner, position, floating and
 * maximised changes and the editor state, then clears the session fields so the next Enable starts
 * fresh.
 */
using System;
using System.Reflection;
using System.Drawing;
using System.Runtime.InteropServices;
using Eto.Forms;
using Grasshopper2.UI;
using Rhino;
using Rhino.Display;

namespace PrisaRio
{
    /// <summary>
    /// 画布最大化 + 布局窗口保持可见。
    /// RhinoView 是 RhinoCommon 密封类，不能可靠伪装成 Eto Control；所以运行时
    /// 对真实 WinForms 顶层窗口做 native owner/位置控制：确保存在、放到可见区域、
    /// 拥有者指向 GH2 编辑器。关闭时恢复原视口状态。
    /// </summary>
    static class CanvasMaximise
    {
        /// <summary>
        /// Gates Apply: callbacks already queued on the UI loop when Restore runs see false and
        /// return without touching any window.
        /// </summary>
        static bool _active;
        /// <summary>
        /// The two view flags are captured only when a viewport exists at Enable; otherwise they
        /// keep whatever the previous session or the defaults left.
        /// </summary>
        static bool _saved, _savedMaximized, _savedFloating;
        /// <summary>
        /// Read before the view is made floating, so for a docked view this is the rectangle of its
        /// top-level ancestor window, which Restore later applies to the floating window.
        /// </summary>
        static Rectangle _savedRect = Rectangle.Empty;
        /// <summary>
        /// Owner value read from the viewport's top-level window before the editor replaced it;
        /// zero when Apply never got that far.
        /// </summary>
        static IntPtr _savedOwner = IntPtr.Zero;
        static bool _ownerSaved;
        static WindowState _savedEditorState;
        /// <summary>
        /// Top-level viewport window last positioned by Apply; Restore prefers it over re-deriving
        /// from the active view, which may have changed since.
        /// </summary>
        static IntPtr _viewportTop = IntPtr.Zero;

        public static bool Active { get { return _active; } }

        public static void Toggle()
        {
            if (_active) Restore(); else Enable();
        }

        static void Enable()
        {
            try
            {
                Editor editor = Editor.Instance;
                RhinoView view = RhinoDoc.ActiveDoc?.Views?.ActiveView;
                if (editor == null) return;

                // Saved before maximising so Restore can return the editor to its exact prior
                // state; a failed maximise is ignored and the mode still turns on.
                _savedEditorState = editor.WindowState;
                try { editor.WindowState = WindowState.Maximized; } catch { }

                if (view != null)
                {
                    _savedMaximized = view.Maximized;
                    _savedFloating = view.Floating;
                    _savedRect = GetWindowRect(RootHandle(view.Handle));
                    // Un-maximising happens before floating, and Restore reverses these two steps
                    // in the opposite order.
                    try { view.Maximized = false; } catch { }
                    try { view.Floating = true; } catch { }
                }
                _saved = true;
                _active = true;
                Log.Info("画布最大化 + 视口浮窗: 开");

                // 编辑器窗口句柄在消息循环中创建，必须 AsyncInvoke 等窗口就绪后再找。
                ScheduleApply(0);
            }
            catch (System.Exception ex) { Log.Error("进入最大化模式失败", ex); }
        }

        /// <summary>
        /// Queues Apply through AsyncInvoke so it runs after pending UI messages; if there is no
        /// Eto Application the call silently does nothing.
        /// </summary>
        static void ScheduleApply(int attempt)
        {
            try
            {
                Application app = Application.Instance;
                if (app != null) app.AsyncInvoke(() => Apply(attempt));
            }
            catch { }
        }

        static void Apply(int attempt)
        {
            if (!_active) return;
            try
            {
                Editor editor = Editor.Instance;
                RhinoView view = RhinoDoc.ActiveDoc?.Views?.ActiveView;
                if (editor == null || view == null) return;

                IntPtr viewHandle = view.Handle;
                IntPtr viewTop = RootHandle(viewHandle);
                // Not ready when there is no handle, the handle is dead, or the view handle is its
                // own root. Retries run attempts 0 to 12, so up to 13 Apply calls before giving
                // up.
                if (viewTop == IntPtr.Zero || !IsWindow(viewTop) || viewTop == viewHandle)
                {
                    // RhinoView.Floating 生效有延迟，重试几次
                    if (attempt < MaxApplyAttempts) ScheduleApply(attempt + 1);
                    return;
                }

                // Editor's top-level window, found through reflection; zero when that fails, in
                // which case ownership is left alone but positioning still happens.
                IntPtr owner = RootHandle(NativeHandleOf(editor));
                _viewportTop = viewTop;

                // The previous owner is saved only once per session, so later retries do not
                // record the editor itself as the owner that Restore goes back to, even when the
                // saved owner is zero.
                if (owner != IntPtr.Zero && !_ownerSaved)
                {
                    _ownerSaved = true;
                    // Setting GWLP_HWNDPARENT on a top-level window changes its owner, so the
                    // viewport stays above the editor and follows it when minimised.
                    _savedOwner = GetWindowLongPtr(viewTop, GWLP_HWNDPARENT);
                    SetWindowLongPtr(viewTop, GWLP_HWNDPARENT, owner);
                }

                // Example: a 1920x1040 working area at (0,0) gives w = max(520, 640) = 640, h =
                // max(380, 346) = 380, x = 1920 - 640 - 24 = 1256 and y = 100.
                Rectangle wa = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                int w = Math.Max(520, wa.Width / 3);
                int h = Math.Max(380, wa.Height / 3);
                int x = wa.Right - w - ViewportOffsetX;
                int y = wa.Top + ViewportOffsetY;
                // HWND_TOPMOST keeps the viewport above ordinary windows, and SWP_NOACTIVATE
                // leaves keyboard focus on the editor.
                SetWindowPos(viewTop, HWND_TOPMOST, x, y, w, h, SWP_SHOWWINDOW | SWP_FRAMECHANGED | SWP_NOACTIVATE);
                try { view.Redraw(); } catch { }
                try { editor.Visible = true; } catch { }
                // The attempt counter is shared with the readiness retries: a first success at
                // attempt 0 places the window at attempts 0 to 3, but a first success at attempt 3
                // or later places it only once.
                if (attempt < 3) ScheduleApply(attempt + 1); // 再补几次位置，抵御 GH2 重新布局
            }
            catch (System.Exception ex) { Log.Warn("布局视口浮窗失败: " + ex.Message); }
        }

        static void Restore()
        {
            try
            {
                Editor editor = Editor.Instance;
                RhinoView view = RhinoDoc.ActiveDoc?.Views?.ActiveView;
                if (view != null)
                {
                    // Falls back to the current active view's root when Apply never stored a
                    // handle.
                    IntPtr viewTop = _viewportTop != IntPtr.Zero ? _viewportTop : RootHandle(view.Handle);
                    if (viewTop != IntPtr.Zero && IsWindow(viewTop))
                    {
                        // A zero saved owner, or an owner that was never saved, leaves the window
                        // with no owner.
                        if (_savedOwner != IntPtr.Zero) SetWindowLongPtr(viewTop, GWLP_HWNDPARENT, _savedOwner);
                        else SetWindowLongPtr(viewTop, GWLP_HWNDPARENT, IntPtr.Zero);
                        // HWND_NOTOPMOST drops the always-on-top status before the window is moved
                        // to the saved rectangle.
                        SetWindowPos(viewTop, HWND_NOTOPMOST, _savedRect.X, _savedRect.Y, _savedRect.Width, _savedRect.Height, SWP_SHOWWINDOW | SWP_NOACTIVATE);
                    }
                    try { view.Floating = _savedFloating; } catch { }
                    try { view.Maximized = _savedMaximized; } catch { }
                    try { view.Redraw(); } catch { }
                }
                if (editor != null) { try { editor.WindowState = _savedEditorState; } catch { } }
                // Clearing _ownerSaved and _savedOwner lets the next session record the owner
                // again.
                _active = false;
                _saved = false;
                _savedOwner = IntPtr.Zero;
                _ownerSaved = false;
                _viewportTop = IntPtr.Zero;
                Log.Info("画布最大化 + 视口浮窗: 关");
            }
            catch (System.Exception ex) { Log.Error("退出最大化模式失败", ex); }
        }

        // ---- native helpers ----
        const uint GA_ROOT = 2;
        const int GWLP_HWNDPARENT = -8;
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        const uint SWP_SHOWWINDOW = 0x0040;
        const uint SWP_NOACTIVATE = 0x0010;
        const uint SWP_FRAMECHANGED = 0x0020;
        const int ViewportOffsetX = 24;
        const int ViewportOffsetY = 100;
        const int MaxApplyAttempts = 12;

        /// <summary>
        /// Reads the NativeHandle property by reflection and accepts a boxed IntPtr, long or int;
        /// any other type, a missing property or an exception yields zero.
        /// </summary>
        static IntPtr NativeHandleOf(Window window)
        {
            try
            {
                if (window == null) return IntPtr.Zero;
                // 用反射读取 NativeHandle，避免依赖具体句柄类型差异
                PropertyInfo p = window.GetType().GetProperty("NativeHandle", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (p != null)
                {
                    object h = p.GetValue(window, null);
                    if (h is IntPtr) return (IntPtr)h;
                    if (h is long) return new IntPtr((long)h);
                    if (h is int) return new IntPtr((int)h);
                }
            }
            catch { }
            return IntPtr.Zero;
        }

        /// <summary>
        /// GA_ROOT walks up to the top-level window; the input handle is returned if no ancestor is
        /// reported, and zero for zero input or an exception.
        /// </summary>
        static IntPtr RootHandle(IntPtr hwnd)
        {
            try
            {
                if (hwnd == IntPtr.Zero) return IntPtr.Zero;
                IntPtr root = GetAncestor(hwnd, GA_ROOT);
                return root == IntPtr.Zero ? hwnd : root;
            }
            catch { return IntPtr.Zero; }
        }

        /// <summary>
        /// Converts native edges to width and height, e.g. Left 100, Right 740 gives width 640; a
        /// failed call yields Rectangle.Empty.
        /// </summary>
        static Rectangle GetWindowRect(IntPtr hwnd)
        {
            try { RECT r; if (GetWindowRect(hwnd, out r)) return new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top); } catch { }
            return Rectangle.Empty;
        }

        /// <summary>
        /// Sequential layout matches the native RECT of four 32-bit edges, so the out parameter
        /// marshals directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);
        [DllImport("user32.dll", SetLastError = true)] static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int index);
        [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr value);
    }
}
