/*
 * Draws a snapshot of the active Rhino viewport as an inset in the lower-left corner of the
 * Grasshopper 2 canvas. Toggle flips visibility, hooks the canvas AfterPaintObjects event once,
 * and drives a UI timer that invalidates the canvas each capture interval, so the inset updates
 * even when nothing else repaints. Each paint calls CaptureFrame, which captures again at most
 * once per interval and otherwise returns the cached frame. It owns that frame and disposes it
 * when replaced. Any drawing error turns the inset off.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Eto.Forms;
using Grasshopper2.UI;
using Grasshopper2.UI.Canvas;
using Grasshopper2.UI.Flex;
using Rhino;

namespace PrisaRio
{
    /// <summary>
    /// 在 GH 画布上直接绘制一块 Rhino 视图的内嵌小窗效果（不是跳出浮动窗）。
    /// 周期捕获 RhinoView 到位图，经 AfterPaintObjects 叠加绘制在画布左下角。
    /// 比真实浮动窗重绘慢（约 0.4s 一帧），但满足"布局时方便看模型"的需求。
    /// </summary>
    static class CanvasRhinoView
    {
        /// <summary>
        /// Set only after the handler is attached, so a Toggle made while the canvas is missing
        /// tries again on the next Toggle.
        /// </summary>
        static bool _hooked;
        static bool _visible;
        /// <summary>
        /// MinValue guarantees the first CaptureFrame call captures right away.
        /// </summary>
        static DateTime _lastCapture = DateTime.MinValue;
        static readonly TimeSpan CaptureInterval = TimeSpan.FromMilliseconds(400);
        /// <summary>
        /// Null until the first successful capture; disposed here when a newer frame replaces it.
        /// </summary>
        static Eto.Drawing.Bitmap _lastFrame;
        // 小窗显示时按 CaptureInterval 周期重绘画布，画布空闲时也更新帧
        static UITimer _repaint;

        public static bool Visible { get { return _visible; } }

        // 小窗占画布的比例; 1 即与画布等大
        public static float WidthFactor = 0.42f;
        public static float HeightFactor = 0.55f;

        public static void Toggle()
        {
            EnsureHooked();
            // Visibility flips even when hooking failed; nothing is drawn until a later Toggle
            // succeeds in hooking.
            _visible = !_visible;
            Log.Info("内嵌 Rhino 视图: " + (_visible ? "开" : "关"));
            try { Editor.Instance?.Canvas?.Invalidate(); } catch { }
            try
            {
                if (_repaint == null)
                {
                    // UITimer interval is in seconds, so this is 0.4; the timer is created once
                    // and then only started or stopped.
                    _repaint = new UITimer { Interval = CaptureInterval.TotalSeconds };
                    _repaint.Elapsed += (s, e) => { if (_visible) try { Editor.Instance?.Canvas?.Invalidate(); } catch { } };
                }
                if (_visible) _repaint.Start(); else _repaint.Stop();
            }
            catch (System.Exception ex) { Log.Warn("内嵌视图重绘定时器失败: " + ex.Message); }
        }

        static void EnsureHooked()
        {
            if (_hooked) return;
            try
            {
                Canvas c = Editor.Instance?.Canvas;
                if (c == null) return;
                c.AfterPaintObjects += OnAfterPaintObjects;
                _hooked = true;
            }
            catch (System.Exception ex) { Log.Warn("内嵌视图挂接失败: " + ex.Message); }
        }

        static void OnAfterPaintObjects(object sender, CanvasPaintEventArgs e)
        {
            if (!_visible) return;
            try
            {
                Canvas canvas = e?.Canvas;
                ControlGraphics graphics = e?.Graphics;
                if (canvas == null || graphics == null) return;
                Eto.Drawing.Graphics g = graphics.Content;
                if (g == null) return;

                Eto.Drawing.Bitmap frame = CaptureFrame();
                if (frame == null) return;

                float cw = canvas.Width, ch = canvas.Height;
                // Canvases 10 pixels or smaller in either direction get no inset.
                if (cw <= 10 || ch <= 10) return;

                // 叠加小窗: 画布左下角, 保持帧宽高比
                const float margin = 8;
                // Example: a 1000x800 canvas gives a 420x440 box; a 640x400 frame has aspect 1.6,
                // and 420/440 < 1.6, so the height shrinks to 262.5 and the inset sits at (8,
                // 529.5).
                float w = cw * WidthFactor, hgt = ch * HeightFactor;
                float aspect = (float)frame.Width / frame.Height;
                if (w / hgt > aspect) w = hgt * aspect; else hgt = w / aspect;
                Eto.Drawing.RectangleF dest = new Eto.Drawing.RectangleF(margin, ch - hgt - margin, w, hgt);
                g.DrawImage(frame, dest);
                using (Eto.Drawing.Pen pen = new Eto.Drawing.Pen(Eto.Drawing.Colors.DodgerBlue, 2f))
                {
                    g.DrawRectangle(pen, dest);
                }
            }
            catch (System.Exception ex)
            {
                Log.Warn("绘制内嵌视图失败: " + ex.Message);
                _visible = false; // 出错关闭，避免每帧报错
            }
        }

        static Eto.Drawing.Bitmap CaptureFrame()
        {
            try
            {
                // Within the interval the cached frame, possibly null, is returned without
                // touching Rhino.
                if (DateTime.UtcNow - _lastCapture < CaptureInterval) return _lastFrame; // 节流复用
                Rhino.Display.RhinoView view = RhinoDoc.ActiveDoc?.Views?.ActiveView;
                if (view == null) return _lastFrame;
                // The timestamp is taken before capturing, so a failed capture still waits a full
                // interval before the next try.
                _lastCapture = DateTime.UtcNow;

                // 捕获 RhinoView 为 Bitmap, 转 Eto 位图
                using (System.Drawing.Bitmap snap = view.CaptureToBitmap(new System.Drawing.Size(640, 400)))
                {
                    if (snap == null) return _lastFrame;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // A PNG round trip through memory converts the System.Drawing bitmap into
                        // an Eto bitmap; the new frame exists before the old one is disposed, so a
                        // failure keeps the old frame.
                        snap.Save(ms, ImageFormat.Png);
                        ms.Position = 0;
                        Eto.Drawing.Bitmap fresh = new Eto.Drawing.Bitmap(ms);
                        try { _lastFrame?.Dispose(); } catch { }
                        _lastFrame = fresh;
                    }
                }
                return _lastFrame;
            }
            catch { return _lastFrame; } // 捕获失败时复用上一帧
        }
    }
}
