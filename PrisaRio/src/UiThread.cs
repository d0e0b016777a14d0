using System;
using Eto.Forms;

namespace PrisaRio
{
    /// <summary>把工作切到 Eto UI 线程（经 Application.Instance）；已在 UI 线程时直接执行。</summary>
    internal static class UiThread
    {
        /// <summary>No application means no UI thread to wait for, so the action runs here.</summary>
        public static void Run(Action action)
        {
            var app = Application.Instance;
            if (app == null) action();
            else app.Invoke(action);
        }

        /// <summary>Returns fallback when there is no application to run the function.</summary>
        public static T Run<T>(Func<T> func, T fallback)
        {
            var app = Application.Instance;
            return app == null ? fallback : app.Invoke(func);
        }
    }
}
