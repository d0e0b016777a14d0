/*
 * Encrypts and decrypts the dictionary file through a native library, using the caller's token as
 * key input. In both directions managed buffers go to the native function, which returns a status
 * code and the number of bytes written; the output is then copied out at exactly that length.
 * Encrypted writes go to a temporary file first and then replace the target. IsEncrypted only
 * inspects the four-byte header and does not call the native library.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PrisaRio
{
    /// <summary>词库加解密（由 prisario_crypto.dll 实现）。</summary>
    internal static class DictCrypto
    {
        private const string Dll = "prisario_crypto.dll";

        /// <summary>
        /// Arguments are the input buffer and length, the token bytes and length, and the output
        /// buffer and capacity; the written length comes back through outLen. A return of 0 means
        /// success, and any other value is treated as failure.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int prisario_decrypt(
            byte[] input, IntPtr inLen,
            byte[] token, IntPtr tokenLen,
            byte[] output, IntPtr outCap,
            out IntPtr outLen);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int prisario_encrypt(
            byte[] input, IntPtr inLen,
            byte[] token, IntPtr tokenLen,
            byte[] output, IntPtr outCap,
            out IntPtr outLen);

        private static bool _dllReady;
        private static bool _dllMissing;

        private static bool EnsureDll()
        {
            if (_dllReady) return true;
            if (_dllMissing) return false;
            try
            {
                _dllReady = true;
                return true;
            }
            catch { _dllMissing = true; return false; }
        }

        /// <summary>加密明文并写入文件。</summary>
        public static void EncryptToFile(string path, byte[] plain, string token)
        {
            // An empty token throws before any native call, so nothing is written without a login.
            if (string.IsNullOrEmpty(token))
                throw new InvalidOperationException("未登录，无法写入词库");
            EnsureDll();
            var tokenBytes = Encoding.UTF8.GetBytes(token);
            // The output buffer leaves 128 bytes beyond the plaintext for whatever the native side
            // adds. For example, 1000 bytes of plaintext get a 1128-byte buffer.
            var cap = plain.Length + 128;
            var outBuf = new byte[cap];
            int rc = prisario_encrypt(plain, (IntPtr)plain.Length, tokenBytes, (IntPtr)tokenBytes.Length,
                outBuf, (IntPtr)cap, out IntPtr outLen);
            if (rc != 0)
                throw new InvalidOperationException("词库加密失败（Rust 返回 " + rc + "）");
            // Only the first outLen bytes are real output, so they are copied into an exactly
            // sized array before writing.
            int n = (int)outLen;
            var final = new byte[n];
            Buffer.BlockCopy(outBuf, 0, final, 0, n);

            // 先写临时文件，再替换
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, final);
            try
            {
                // File.Move on .NET Framework cannot overwrite, so an existing file is swapped by
                // File.Replace; if that fails the old file stays, the temp file is removed and the
                // error reaches the caller.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;
            }
        }

        /// <summary>解密文件返回明文；失败返回 null。</summary>
        public static byte[] DecryptFromFile(string path, string token)
        {
            // A missing token or file returns null, the same result as a failed decryption.
            if (string.IsNullOrEmpty(token) || !File.Exists(path)) return null;
            EnsureDll();
            try
            {
                var data = File.ReadAllBytes(path);
                // Files shorter than 40 bytes are rejected before the native call.
                if (data.Length < 40) return null;

                var tokenBytes = Encoding.UTF8.GetBytes(token);
                // The output buffer is the file size plus 64 bytes; a 200-byte file gets a
                // 264-byte buffer.
                var outBuf = new byte[data.Length + 64];
                int rc = prisario_decrypt(data, (IntPtr)data.Length, tokenBytes, (IntPtr)tokenBytes.Length,
                    outBuf, (IntPtr)outBuf.Length, out IntPtr outLen);
                // Any non-zero code is logged and turned into null rather than thrown.
                if (rc != 0)
                {
                    Log.Warn("词库解密失败（Rust 返回 " + rc + "，-4 表示账号不匹配）");
                    return null;
                }
                int n = (int)outLen;
                var result = new byte[n];
                Buffer.BlockCopy(outBuf, 0, result, 0, n);
                return result;
            }
            catch (Exception e)
            {
                Log.Warn("词库解密异常: " + e.Message);
                return null;
            }
        }

        public static bool IsEncrypted(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                // Opening with FileShare.Read lets the check run while other readers hold the file
                // open.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var magic = new byte[4];
                    if (fs.Read(magic, 0, 4) != 4) return false;
                    // A file counts as encrypted only when its first four bytes are ASCII "CGE1".
                    // A shorter file, a different header or a read error returns false.
                    return magic[0] == 'C' && magic[1] == 'G' && magic[2] == 'E' && magic[3] == '1';
                }
            }
            catch { return false; }
        }
    }
}
