/*
 * Loads missing dependency assemblies from the folder that holds this plugin's assembly. The
 * AppDomain.AssemblyResolve handler looks for the requested assembly's simple name plus ".dll" in
 * that folder.
 */
using System;
using System.IO;
using System.Reflection;

namespace PrisaRio
{
    /// <summary>依赖程序集从插件所在目录解析（Rhino 不会在插件目录里找）。</summary>
    internal static class AssemblyResolver
    {
        static bool _registered;

        static string Folder
        {
            get { return Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location); }
        }

        public static void EnsureRegistered()
        {
            // The flag stops the handler from being added twice, so calling Register after
            // EnsureRegistered still leaves one subscription.
            if (_registered) return;
            _registered = true;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        public static void Register()
        {
            EnsureRegistered();
            Log.Info("依赖解析目录: " + Folder);
        }

        static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string file = Path.Combine(Folder, new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            }
            catch { return null; }
        }
    }
}
