// Stand-in for the Rhino 8 host program: starts Eto on a headless platform, creates a Rhino document,
// loads plug-ins the way Rhino (registry) and GH2 (Libraries folder) do, opens the GH2 editor and
// then takes commands from standard input (see Commands.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace Rhino.Host
{
    public static class Program
    {
        public const string PlugInsKey = @"SOFTWARE\McNeel\Rhinoceros\8.0\Plug-ins";

        /// <summary>GH2 plug-ins loaded at start, for `print plugins`.</summary>
        internal static readonly List<Grasshopper2.Framework.Plugin> Gh2Plugins = new List<Grasshopper2.Framework.Plugin>();

        public static int Main(string[] args)
        {
            var utf8 = new UTF8Encoding(false);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError(), utf8) { AutoFlush = true });

            var app = HeadlessPlatform.Init();
            RhinoDoc.Create();

            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            Grasshopper2.Host.Start(Path.Combine(exeDir, "Grasshopper2Data"));

            LoadRhinoPlugIns();
            LoadGh2Plugins();

            Grasshopper2.Host.OpenEditor();
            foreach (var path in args)
            {
                try { Grasshopper2.Doc.Document.Open(path); Console.WriteLine("[rhino] opened " + path); }
                catch (Exception e) { Console.WriteLine("[rhino] cannot open " + path + ": " + Inner(e).Message); }
            }

            Commands.StartReader(app);
            app.Run();
            Console.Out.Flush();
            Environment.Exit(0);
            return 0;
        }

        /// <summary>Rhino's way: every subkey of the Plug-ins key names a FileName to load.</summary>
        static void LoadRhinoPlugIns()
        {
            RegistryKey root;
            try { root = Registry.CurrentUser.OpenSubKey(PlugInsKey); }
            catch (Exception e) { Console.WriteLine("[rhino] cannot read registry: " + e.Message); return; }
            if (root == null) { Console.WriteLine("[rhino] no registered plug-ins"); return; }
            using (root)
            {
                foreach (var name in root.GetSubKeyNames())
                {
                    string file;
                    using (var key = root.OpenSubKey(name)) file = key?.GetValue("FileName") as string;
                    if (string.IsNullOrEmpty(file)) { Console.WriteLine("[rhino] plug-in " + name + ": no FileName"); continue; }
                    if (!File.Exists(file)) { Console.WriteLine("[rhino] plug-in " + name + ": file not found: " + file); continue; }
                    Assembly asm;
                    try { asm = Load(file); }
                    catch (Exception e) { Console.WriteLine("[rhino] plug-in " + name + ": cannot load " + file + ": " + Inner(e).Message); continue; }
                    foreach (var t in Types(asm).Where(t => t.IsClass && !t.IsAbstract && typeof(PlugIns.PlugIn).IsAssignableFrom(t)))
                    {
                        try
                        {
                            var p = (PlugIns.PlugIn)Activator.CreateInstance(t, true);
                            string err = null;
                            var code = PlugIns.PlugIn.CallOnLoad(p, ref err);
                            Console.WriteLine("[rhino] loaded " + p.Name + " from " + file + ": " + code + (string.IsNullOrEmpty(err) ? "" : " (" + err + ")"));
                        }
                        catch (Exception e) { Console.WriteLine("[rhino] plug-in " + t.FullName + " failed: " + Inner(e).Message); }
                    }
                }
            }
        }

        /// <summary>GH2's way: every .rhp/.gha/.dll under AppData/Grasshopper2/Libraries.</summary>
        static void LoadGh2Plugins()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper2", "Libraries");
            if (!Directory.Exists(dir)) { Console.WriteLine("[gh2] no Libraries folder: " + dir); return; }
            var seen = new HashSet<Assembly>();
            var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".rhp", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".gha", StringComparison.OrdinalIgnoreCase)
                            || f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.Ordinal);
            foreach (var file in files)
            {
                Assembly asm;
                try { asm = Load(file); }
                catch (Exception e) { Console.WriteLine("[gh2] skipped " + file + ": " + Inner(e).Message); continue; }
                if (!seen.Add(asm)) continue;
                foreach (var t in Types(asm).Where(t => t.IsClass && !t.IsAbstract && typeof(Grasshopper2.Framework.Plugin).IsAssignableFrom(t)))
                {
                    try
                    {
                        var p = (Grasshopper2.Framework.Plugin)Activator.CreateInstance(t, true);
                        Console.WriteLine("[gh2] loaded " + p.Name + " " + p.Version + " by " + p.Author + " from " + file);
                        Gh2Plugins.Add(p);
                        p.OnLoaded();
                    }
                    catch (Exception e) { Console.WriteLine("[gh2] plug-in " + t.FullName + " failed: " + Inner(e).Message); }
                }
            }
        }

        /// <summary>LoadFrom, but an assembly already loaded under the same identity is reused.</summary>
        static Assembly Load(string file)
        {
            var name = AssemblyName.GetAssemblyName(file);
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == name.FullName);
            return loaded ?? Assembly.LoadFrom(file);
        }

        static IEnumerable<Type> Types(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        internal static Exception Inner(Exception e)
        {
            while ((e is TargetInvocationException || e is AggregateException || e is TypeInitializationException) && e.InnerException != null)
                e = e.InnerException;
            return e;
        }
    }
}
