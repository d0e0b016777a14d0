// Stand-in: a headless Eto.Forms platform. In the real product Rhino supplies Eto's platform
// (WinForms/WPF/Mac); here every Eto handler interface is served by a DispatchProxy that keeps
// properties in a dictionary, plus a UI-thread message queue for Run/Invoke/ShowModal.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.Host
{
    public sealed class HeadlessPlatform : Platform
    {
        public override string ID => "Headless";
        public override bool IsDesktop => true;

        static readonly object _lock = new object();
        static readonly Queue<Action> _queue = new Queue<Action>();
        static int _uiThread = -1;
        static volatile bool _quit;
        internal static int _modals;

        /// <summary>True on the thread that called Init (the UI thread).</summary>
        public static bool IsUiThread => Thread.CurrentThread.ManagedThreadId == _uiThread;
        /// <summary>Set by Application.Quit; ends Run and every nested modal loop.</summary>
        public static bool QuitRequested => _quit;
        /// <summary>How many modal loops have started so far (a caller waiting on the UI can stop waiting).</summary>
        public static int ModalsStarted => Volatile.Read(ref _modals);

        /// <summary>
        /// Creates the platform (every Eto handler interface registered) and the Eto Application on the
        /// calling thread, which becomes the UI thread. Safe to call twice (returns the existing app).
        /// </summary>
        public static Application Init()
        {
            if (Application.Instance != null) return Application.Instance;
            var p = new HeadlessPlatform();
            p.RegisterHandlers(typeof(Widget).Assembly);
            _uiThread = Thread.CurrentThread.ManagedThreadId;
            return new Application(p);
        }

        /// <summary>Registers a proxy handler for every public handler interface in the assembly.</summary>
        public void RegisterHandlers(Assembly asm)
        {
            var ifaces = new HashSet<Type>();
            foreach (var t in SafeTypes(asm))
            {
                var attr = t.GetCustomAttribute<HandlerAttribute>(false);
                if (attr != null && attr.Type.IsInterface) ifaces.Add(attr.Type);
                if (t.IsInterface && t.IsNestedPublic && t.Name.EndsWith("Handler", StringComparison.Ordinal)) ifaces.Add(t);
            }
            foreach (var i in ifaces)
            {
                var iface = i;
                if (!(iface.IsPublic || iface.IsNestedPublic) || iface.IsGenericTypeDefinition) continue;
                // Each handler here is a dictionary-backed proxy with no native control behind it,
                // unlike Eto's WinForms, WPF or Mac platforms, so setting a property changes no
                // visible UI.
                Add(iface, () => HeadlessHandler.Create(iface));
            }
        }

        static IEnumerable<Type> SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        // ---- UI-thread message queue ----

        /// <summary>Queues an action for the UI thread (AsyncInvoke).</summary>
        public static void Post(Action a)
        {
            lock (_lock) { _queue.Enqueue(a); Monitor.PulseAll(_lock); }
        }

        /// <summary>Runs the action on the UI thread and waits (Invoke); exceptions reach the caller.</summary>
        public static void Send(Action a)
        {
            if (IsUiThread || _uiThread < 0) { a(); return; }
            Exception err = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { a(); } catch (Exception e) { err = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
        }

        /// <summary>Runs queued actions on this thread until done() is true or Quit is requested.</summary>
        public static void Pump(Func<bool> done)
        {
            while (!_quit && !done())
            {
                Action a = null;
                lock (_lock)
                {
                    if (_queue.Count == 0) Monitor.Wait(_lock, 50);
                    if (_queue.Count > 0) a = _queue.Dequeue();
                }
                if (a != null) RunSafe(a);
            }
        }

        /// <summary>Runs what is queued now, without waiting (Application.RunIteration).</summary>
        public static void PumpPending()
        {
            int n;
            lock (_lock) n = _queue.Count;
            for (int i = 0; i < n; i++)
            {
                Action a = null;
                lock (_lock) { if (_queue.Count > 0) a = _queue.Dequeue(); }
                if (a == null) break;
                RunSafe(a);
            }
        }

        static void RunSafe(Action a)
        {
            try { a(); }
            catch (Exception e) { Console.Error.WriteLine("[ui] unhandled exception: " + e); }
        }

        internal static void RequestQuit()
        {
            _quit = true;
            lock (_lock) Monitor.PulseAll(_lock);
        }
    }

    /// <summary>
    /// One handler of any Eto handler interface: properties live in a dictionary; a few methods have
    /// behaviour (application loop, windows, message box, measuring, timers).
    /// </summary>
    public class HeadlessHandler : DispatchProxy
    {
        static readonly Dictionary<Type, MethodInfo> _creators = new Dictionary<Type, MethodInfo>();
        static readonly string[] TrueByDefault = { "Enabled", "Visible", "Resizable", "Maximizable", "Minimizable",
            "ShowInTaskbar", "Closeable", "Movable", "ShowActivated", "CanFocus", "QuitIsSupported" };

        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        Type _iface;
        bool _closed;
        TaskCompletionSource<bool> _closeTcs;
        Timer _timer;

        public static object Create(Type iface)
        {
            MethodInfo m;
            lock (_creators)
            {
                if (!_creators.TryGetValue(iface, out m))
                    _creators[iface] = m = typeof(DispatchProxy).GetMethod("Create").MakeGenericMethod(iface, typeof(HeadlessHandler));
            }
            var h = (HeadlessHandler)m.Invoke(null, null);
            h._iface = iface;
            return h;
        }

        /// <summary>The handler interface this proxy implements.</summary>
        public Type Interface => _iface;
        public Widget Widget => Get("Widget") as Widget;
        bool IsWindow => typeof(Window.IHandler).IsAssignableFrom(_iface);

        object Get(string name)
        {
            lock (_props) { object v; return _props.TryGetValue(name, out v) ? v : null; }
        }

        bool TryGet(string name, out object v)
        {
            lock (_props) return _props.TryGetValue(name, out v);
        }

        void Put(string name, object v)
        {
            lock (_props) _props[name] = v;
        }

        protected override object Invoke(MethodInfo m, object[] args)
        {
            string n = m.Name;
            if (m.IsSpecialName && n.StartsWith("get_", StringComparison.Ordinal) && args.Length == 0)
                return GetProperty(n.Substring(4), m.ReturnType);
            if (m.IsSpecialName && n.StartsWith("set_", StringComparison.Ordinal) && args.Length == 1)
            {
                SetProperty(n.Substring(4), args[0]);
                return null;
            }
            return Call(m, args);
        }

        object GetProperty(string name, Type type)
        {
            object v;
            if (TryGet(name, out v)) return v;
            v = DefaultFor(name, type);
            // Reference defaults (collections, fonts) are kept so later reads see the same object.
            if (v != null && !type.IsValueType && !(v is string)) Put(name, v);
            return v;
        }

        object DefaultFor(string name, Type type)
        {
            if (type == typeof(void)) return null;
            if (type == typeof(bool))
                return name == "Visible" ? !IsWindow : Array.IndexOf(TrueByDefault, name) >= 0;
            if (type == typeof(string)) return name == "Text" ? "" : null;
            if (type == typeof(int) && name == "SelectedIndex") return -1;
            if (type == typeof(float) && name == "Size" && typeof(Font.IHandler).IsAssignableFrom(_iface)) return 9f;
            if (type == typeof(Font) && name == "Font") return SafeNewFont();
            if (type == typeof(Screen)) return Primary;
            if (type == typeof(IEnumerable<Screen>)) return new List<Screen> { Primary };
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsValueType) return Nullable.GetUnderlyingType(type) != null ? null : Activator.CreateInstance(type);
            if (type.IsInterface)
            {
                if (type.IsGenericType)
                {
                    var g = type.GetGenericTypeDefinition();
                    var args = type.GetGenericArguments();
                    if (args.Length == 1 && (g == typeof(IEnumerable<>) || g == typeof(IList<>) || g == typeof(ICollection<>)
                        || g == typeof(IReadOnlyList<>) || g == typeof(IReadOnlyCollection<>)))
                        return Activator.CreateInstance(typeof(List<>).MakeGenericType(args));
                }
                else if (type == typeof(IEnumerable) || type == typeof(IList) || type == typeof(ICollection))
                    return new List<object>();
            }
            return null;
        }

        static Screen _primary;
        /// <summary>One 1920x1080 screen at scale 1.</summary>
        static Screen Primary
        {
            get
            {
                if (_primary != null) return _primary;
                var h = (HeadlessHandler)Create(typeof(Screen.IHandler));
                // Whatever monitors the machine has, the stub reports one fixed 1920x1080 primary
                // screen at scale 1, whereas Eto's Screen on a real platform reports the actual
                // displays.
                var r = new RectangleF(0, 0, 1920, 1080);
                h.Put("Bounds", r); h.Put("WorkingArea", r); h.Put("Scale", 1f); h.Put("RealScale", 1f);
                h.Put("BitsPerPixel", 32); h.Put("IsPrimary", true);
                return _primary = new Screen((Screen.IHandler)(object)h);
            }
        }

        static Font SafeNewFont()
        {
            try { return new Font(SystemFont.Default); } catch { return null; }
        }

        void SetProperty(string name, object value)
        {
            object old;
            bool had = TryGet(name, out old);
            Put(name, value);
            if (name == "Widget") return;
            if (!had) old = value is ValueType || value is string ? DefaultFor(name, value.GetType()) : null;
            if (Equals(old, value)) return;
            // What a real platform does: a changed property raises its On<Name>Changed callback.
            RaiseCallback("On" + name + "Changed", EventArgs.Empty);
        }

        /// <summary>Calls the widget's callback method (e.g. OnClosed) with (widget, e).</summary>
        public bool RaiseCallback(string method, EventArgs e)
        {
            var w = Widget;
            var cb = (w as ICallbackSource)?.Callback;
            if (cb == null) return false;
            foreach (var mi in AllMethods(cb.GetType()))
            {
                if (mi.Name != method) continue;
                var ps = mi.GetParameters();
                if (ps.Length != 2 || !ps[0].ParameterType.IsInstanceOfType(w) || !ps[1].ParameterType.IsInstanceOfType(e)) continue;
                try { mi.Invoke(cb, new object[] { w, e }); }
                catch (TargetInvocationException tie) { ExceptionDispatchInfo.Capture(tie.InnerException).Throw(); }
                return true;
            }
            return false;
        }

        static IEnumerable<MethodInfo> AllMethods(Type t)
        {
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) yield return m;
        }

        object Call(MethodInfo m, object[] args)
        {
            string n = m.Name;
            var dt = m.DeclaringType;

            if (dt == typeof(Application.IHandler))
            {
                switch (n)
                {
                    case "Run":
                        RaiseCallback("OnInitialized", EventArgs.Empty);
                        HeadlessPlatform.Pump(() => false);
                        return null;
                    case "Quit": HeadlessPlatform.RequestQuit(); return null;
                    case "Invoke": HeadlessPlatform.Send((Action)args[0]); return null;
                    case "AsyncInvoke": HeadlessPlatform.Post((Action)args[0]); return null;
                    case "RunIteration": HeadlessPlatform.PumpPending(); return null;
                }
            }
            if (dt == typeof(Window.IHandler) && n == "Close") { CloseWindow(); return null; }
            if (dt == typeof(Form.IHandler) && n == "Show") { ShowWindow(); return null; }
            if (dt == typeof(Dialog.IHandler) && n == "ShowModal")
            {
                ShowWindow();
                Interlocked.Increment(ref HeadlessPlatform._modals);
                HeadlessPlatform.Pump(() => _closed);
                return null;
            }
            if (dt == typeof(Dialog.IHandler) && n == "ShowModalAsync")
            {
                var tcs = ShowWindow();
                return tcs.Task;
            }
            // Instead of showing a dialog, the stub writes the caption and each text line to
            // standard output and returns Ok at once. Eto's real MessageBox waits for the user and
            // returns the button they clicked.
            if (dt == typeof(MessageBox.IHandler) && n == "ShowDialog")
            {
                string caption = Get("Caption") as string, text = Get("Text") as string ?? "";
                lock (Console.Out)
                    foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
                        Console.WriteLine("[MessageBox] " + caption + ": " + line);
                Console.Out.Flush();
                return DialogResult.Ok;
            }
            // Text is sized from character counts, not font metrics as a real Eto platform
            // measures it. Each character adds 0.6 of the size, or the whole size above U+2E7F,
            // and the height is 1.4 times the size. For example, "abc" at size 10 gives 18 x 14.
            if (n == "MeasureString")
            {
                var font = args.Length == 2 ? args[0] as Font : null;
                float size = font != null ? font.Size : (Get("Size") is float f ? f : 0f);
                return Measure(args[args.Length - 1] as string, size);
            }
            if (dt == typeof(UITimer.IHandler))
            {
                if (n == "Start") StartTimer();
                else if (n == "Stop") { _timer?.Dispose(); _timer = null; }
                return null;
            }
            if (dt == typeof(TabControl.IHandler) && n == "InsertTab")
            {
                if (!(Get("SelectedIndex") is int i) || i < 0) SetProperty("SelectedIndex", 0);
                return null;
            }
            if (n.StartsWith("Create", StringComparison.Ordinal) && m.ReturnType == typeof(void))
            {
                StoreCreateArgs(m, args);
                return null;
            }
            // Every other handler method does nothing and returns the same default a property of
            // its return type would get (null for most reference types). A real Eto platform would
            // act on a native control here.
            return DefaultFor(n, m.ReturnType);
        }

        TaskCompletionSource<bool> ShowWindow()
        {
            _closed = false;
            _closeTcs = new TaskCompletionSource<bool>();
            Put("Visible", true);
            RaiseCallback("OnShown", EventArgs.Empty);
            return _closeTcs;
        }

        void CloseWindow()
        {
            var e = new System.ComponentModel.CancelEventArgs();
            RaiseCallback("OnClosing", e);
            if (e.Cancel) return;
            Put("Visible", false);
            _closed = true;
            RaiseCallback("OnClosed", EventArgs.Empty);
            _closeTcs?.TrySetResult(true);
        }

        void StartTimer()
        {
            _timer?.Dispose();
            double secs = Get("Interval") is double d && d > 0 ? d : 1.0;
            int ms = Math.Max(1, (int)(secs * 1000));
            _timer = new Timer(_ => HeadlessPlatform.Post(() =>
            {
                if (_timer != null) RaiseCallback("OnElapsed", EventArgs.Empty);
            }), null, ms, ms);
        }

        static SizeF Measure(string text, float size)
        {
            if (size <= 0) size = 12f;
            float units = 0;
            foreach (char c in text ?? "") units += c > 0x2E7F ? 1f : 0.6f;
            return new SizeF(units * size, size * 1.4f);
        }

        void StoreCreateArgs(MethodInfo m, object[] args)
        {
            var ps = m.GetParameters();
            int w = -1, h = -1;
            for (int i = 0; i < ps.Length; i++)
            {
                var name = ps[i].Name;
                if (string.IsNullOrEmpty(name) || args[i] == null) continue;
                Put(char.ToUpperInvariant(name[0]) + name.Substring(1), args[i]);
                if (name == "width" && args[i] is int wi) w = wi;
                if (name == "height" && args[i] is int hi) h = hi;
                if (args[i] is Stream s) ReadImageSize(s, ref w, ref h);
                if (name == "fileName" && args[i] is string path && File.Exists(path))
                    using (var fs = File.OpenRead(path)) ReadImageSize(fs, ref w, ref h);
            }
            if (w >= 0 && h >= 0) Put("Size", new Eto.Drawing.Size(w, h));
        }

        /// <summary>Reads width and height from a PNG header; other formats are left unknown.</summary>
        static void ReadImageSize(Stream s, ref int w, ref int h)
        {
            try
            {
                var b = new byte[24];
                int got = 0, r;
                while (got < 24 && (r = s.Read(b, got, 24 - got)) > 0) got += r;
                // Only a PNG header yields a size, and no pixel data is decoded. Other formats
                // leave Size unset, unlike Eto's Bitmap, which loads the image itself.
                if (got == 24 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G')
                {
                    w = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
                    h = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
                }
            }
            catch { }
        }
    }
}
