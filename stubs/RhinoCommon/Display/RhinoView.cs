// Stand-in for RhinoCommon's Rhino.Display.RhinoView: a viewport with no real window.
using System;

namespace Rhino.Display
{
    public sealed class RhinoView
    {
        static int _next = 0x1000;

        public RhinoView()
        {
            Handle = new IntPtr(_next++);
        }

        public bool Maximized { get; set; }
        public bool Floating { get; set; }
        /// <summary>A made-up window handle (there is no native window).</summary>
        public IntPtr Handle { get; }
        public void Redraw() { }

        /// <summary>A blank bitmap of the requested size (needs libgdiplus under Mono; null without it).</summary>
        public System.Drawing.Bitmap CaptureToBitmap(System.Drawing.Size size)
        {
            try { return new System.Drawing.Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height)); }
            catch { return null; }
        }
    }
}
