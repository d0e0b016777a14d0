/*
 * Rhino-side entry point. The constructor records the instance and runs the diagnostic and
 * registration helpers. OnLoad calls the same shared startup the Grasshopper 2 plugin uses, and
 * its guard turns whichever call comes second into a no-op.
 */
using System;
using Rhino.PlugIns;

namespace PrisaRio
{
    public sealed class CockRhinoPlugin : PlugIn
    {
        public static CockRhinoPlugin Instance { get; private set; }

        /// <summary>
        /// The static field initialiser runs the resolver registration when the type is
        /// initialised, which is before the constructor body executes.
        /// </summary>
        private static readonly bool _resolverWarmup = WarmupResolver();
        private static bool WarmupResolver()
        {
            try { AssemblyResolver.EnsureRegistered(); } catch { }
            return true;
        }

        public CockRhinoPlugin()
        {
            // 最外层捕获：构造失败会让 OnLoad 永远不被调用
            try
            {
                Instance = this;
                BootstrapDiag.Run();
                SelfRegister.EnsureRegistered();
                AssemblyResolver.Register();
                Log.Info("Rhino 插件构造: " + typeof(CockRhinoPlugin).Assembly.Location);
            }
            catch { }
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // 完全隔离：包一层 try/catch，绝不让异常冒到 Rhino。
            try
            {
                Log.Info("Rhino PlugIn.OnLoad 被调用");
                try { CockBootstrap.Initialise(); }
                catch (Exception e) { Log.Error("Bootstrap 失败", e); }
            }
            catch (Exception e)
            {
                Log.Error("OnLoad 失败", e);
                errorMessage = e.Message;
            }
            // Success is returned even after an error, so Rhino keeps the plugin loaded and the
            // failure shows only in the log and in errorMessage.
            return LoadReturnCode.Success;
        }
    }
}
