/*
 * Plugin entry point that Grasshopper 2 loads. Its properties supply the name, description,
 * contact details, version and icon the host displays. OnLoaded hands off to the shared startup
 * routine, which the Rhino entry point also calls.
 */
using System;
using Grasshopper2.Framework;
using Grasshopper2.UI.Icon;

namespace PrisaRio
{
    /// <summary>
    /// GH2 插件入口
    /// 参考：https://developer.rhino3d.com/guides/cpp/first-gh2-plugin/
    /// </summary>
    public sealed class CockPlugin : Plugin
    {
        private static IIcon _icon;
        private static bool _iconTried;

        public override string Name { get { return "锦鸡"; } }

        public override string Info
        {
            get { return "锦鸡插件是 GH2 集汉化、建模、制图、教程、AI 为一体的综合性插件。"; }
        }

        public override string Author { get { return "插件作者"; } }

        public override string Contact { get { return "support@plugin-vendor.example"; } }

        public override string Website { get { return "https://plugin-vendor.example"; } }

        public override string Copyright { get { return "示例软件"; } }

        public override string LicenceDescription { get { return "试用"; } }

        public override Version Version
        {
            // Reports the assembly's own version, falling back to 0.1.0 only when the assembly has
            // none.
            get { return typeof(CockPlugin).Assembly.GetName().Version ?? new Version(0, 1, 0); }
        }

        public override IIcon Icon
        {
            get
            {
                // The embedded image is attempted at most once. After a failed or missing load,
                // later calls return null without retrying.
                if (_iconTried) return _icon;
                _iconTried = true;
                try
                {
                    using (var stream = typeof(CockPlugin).Assembly
                               .GetManifestResourceStream("PrisaRio.Resources.cock512.png"))
                    {
                        // A missing resource leaves the icon null rather than throwing.
                        if (stream != null) _icon = AbstractIcon.FromStream(stream);
                    }
                }
                catch (Exception e) { Log.Warn("加载插件图标失败: " + e.Message); }
                return _icon;
            }
        }

        public override void OnLoaded()
        {
            // Exceptions are logged and swallowed so a startup failure never propagates into the
            // host's plugin loading.
            try
            {
                Log.Info("GH2 Plugin.OnLoaded 已调用");
                CockBootstrap.Initialise();
            }
            catch (Exception e)
            {
                Log.Error("OnLoaded 失败", e);
            }
        }
    }
}
