using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PrisaRioSetup
{
    static class Program
    {
        // Rhino plugin GUID
        const string GuidString = "7f3c1a92-4d5e-4b8a-9c21-6e0f5d3b8a74";

        [STAThread]
        static void Main(string[] args)
        {
            bool silent = Array.Exists(args, a =>
                a.Equals("/s", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("/silent", StringComparison.OrdinalIgnoreCase));

            try
            {
                // Grasshopper 2 Libraries folder under the user's roaming AppData.
                string libDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Grasshopper2", "Libraries", "PrisaRio");

                Directory.CreateDirectory(libDir);

                Assembly asm = Assembly.GetExecutingAssembly();
                foreach (string resName in asm.GetManifestResourceNames())
                {
                    // Strip the default namespace and folder prefix of the resource name to get
                    // the physical file name.
                    string fileName = resName;
                    // Embedded resource names carry them as dot-separated prefixes, e.g.
                    // "PrisaRioSetup.Files.PrisaRio.rhp" becomes "PrisaRio.rhp", and a name with
                    // dots of its own such as "PrisaRioSetup.Files.Eto.Forms.dll" keeps them.
                    const string prefix = "PrisaRioSetup.Files.";
                    if (fileName.StartsWith(prefix, StringComparison.Ordinal)) fileName = fileName.Substring(prefix.Length);

                    // Only .rhp and .dll resources are unpacked; any other embedded resource is
                    // skipped.
                    if (fileName.EndsWith(".rhp", StringComparison.OrdinalIgnoreCase) ||
                        fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    {
                        // File.Create overwrites an existing file, so re-running the installer
                        // replaces earlier copies.
                        string outPath = Path.Combine(libDir, fileName);
                        using (Stream stream = asm.GetManifestResourceStream(resName))
                        using (FileStream fs = File.Create(outPath))
                            stream.CopyTo(fs);
                    }
                }

                // This path is registered even if no PrisaRio.rhp resource was unpacked above.
                string pluginPath = Path.Combine(libDir, "PrisaRio.rhp");

                // Register with Rhino 7/8/9 so the plug-in autoloads.
                string[] rhinoVersions = { "7.0", "8.0", "9.0" };
                foreach (string ver in rhinoVersions)
                {
                    string regPath = @"SOFTWARE\McNeel\Rhinoceros\" + ver + @"\Plug-ins\{" + GuidString + "}";
                    // CreateSubKey opens the key if it already exists, so repeated installs update
                    // the same entries under HKCU without needing admin rights.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(regPath))
                    {
                        if (key != null)
                        {
                            key.SetValue("Name", "PrisaRio", RegistryValueKind.String);
                            key.SetValue("FileName", pluginPath, RegistryValueKind.String);
                            // LoadMode 1 is the value written so the plug-in loads automatically
                            // at startup.
                            key.SetValue("LoadMode", 1, RegistryValueKind.DWord);
                        }
                    }
                }

                if (!silent)
                {
                    MessageBox.Show(
                        "锦鸡插件安装完成！\n\n" +
                        "安装位置：\n" + libDir + "\n\n" +
                        "请重启 Rhino，插件会自动加载。\n" +
                        "首次使用请在 GH2 菜单「锦鸡 → 登录」登录账号。",
                        "锦鸡 安装程序", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                if (!silent)
                    MessageBox.Show("安装失败：\n" + ex.Message, "锦鸡 安装程序", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A non-zero exit code lets silent-mode callers detect failure, since no dialog is
                // shown then.
                Environment.Exit(1);
            }
        }
    }
}
