/*
 * Writes this plugin's registry entry under HKCU for Rhino 7.0, 8.0 and 9.0. The entry uses the
 * GUID from the assembly's GuidAttribute and the assembly's current path, and each key is created
 * if it is missing.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PrisaRio
{
    /// <summary>
    /// 与安装程序相同的 Rhino 7/8/9 注册项（HKCU\...\Plug-ins\{GUID}），指向本程序集当前的位置，
    /// 让手动复制的插件下次也能自动加载。
    /// </summary>
    internal static class SelfRegister
    {
        public static void EnsureRegistered()
        {
            var asm = typeof(SelfRegister).Assembly;
            // The assembly must carry a GuidAttribute; without one the cast yields null and .Value
            // throws.
            string guid = ((GuidAttribute)Attribute.GetCustomAttribute(asm, typeof(GuidAttribute))).Value;
            string path = asm.Location;
            foreach (string ver in new[] { "7.0", "8.0", "9.0" })
            {
                string regPath = @"SOFTWARE\McNeel\Rhinoceros\" + ver + @"\Plug-ins\{" + guid + "}";
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(regPath))
                {
                    // When FileName already matches the path, ignoring case, nothing is written or
                    // logged for that version.
                    if (key == null || string.Equals(key.GetValue("FileName") as string, path, StringComparison.OrdinalIgnoreCase)) continue;
                    key.SetValue("Name", "PrisaRio", RegistryValueKind.String);
                    key.SetValue("FileName", path, RegistryValueKind.String);
                    key.SetValue("LoadMode", 1, RegistryValueKind.DWord);
                    Log.Info("已注册 Rhino " + ver + " 插件: " + path);
                }
            }
        }
    }
}
