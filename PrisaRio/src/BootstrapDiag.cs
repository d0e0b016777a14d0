/*
 * Writes four [diag] log lines: the plugin assembly path and version, and the runtime (tagged Mono
 * when the Mono.Runtime type exists), OS and 64-bit flag. The other two say whether
 * prisario_crypto.dll sits beside the assembly and give the user folder and log path.
 */
using System;
using System.IO;

namespace PrisaRio
{
    /// <summary>启动诊断：把运行环境与插件文件状况写进日志，便于排查加载问题。</summary>
    internal static class BootstrapDiag
    {
        public static void Run()
        {
            string asm = typeof(BootstrapDiag).Assembly.Location;
            // An empty string replaces a null directory so Path.Combine below does not throw.
            string dir = Path.GetDirectoryName(asm) ?? "";
            Log.Info("[diag] 插件 " + asm + " 版本 " + typeof(BootstrapDiag).Assembly.GetName().Version);
            Log.Info("[diag] 运行时 " + Environment.Version + (Type.GetType("Mono.Runtime") != null ? " (Mono)" : "")
                     + "，系统 " + Environment.OSVersion + "，64 位 " + Environment.Is64BitProcess);
            Log.Info("[diag] 原生库 prisario_crypto.dll " + (File.Exists(Path.Combine(dir, "prisario_crypto.dll")) ? "存在" : "缺失"));
            Log.Info("[diag] 用户目录 " + PluginState.UserFolder + "，日志 " + Log.Path);
        }
    }
}
