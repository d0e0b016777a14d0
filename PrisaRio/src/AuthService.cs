/*
 * Keeps the signed-in account in static properties. Load restores it from session.json in the user
 * folder, and Login posts the credentials, stores the returned token and saves it. VerifyToken
 * asks the server whether the token still holds and wipes the session only on 401 or 403.
 * Logged-in means the token is non-empty. Request bodies come from JsonObject and replies are read
 * with MiniJson. Every call blocks on .Result, so the work runs on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;

namespace PrisaRio
{
    /// <summary>
    /// 账号登录与令牌校验。会话保存在用户目录 session.json，重启后仍保持登录。
    /// </summary>
    internal static class AuthService
    {
        const string LoginUrl = "https://plugin-vendor.example/api/gh2/login/";
        const string VerifyUrl = "https://plugin-vendor.example/api/gh2/verify/";

        public static string Token { get; private set; }
        public static string DisplayName { get; private set; }
        public static string Identifier { get; private set; }

        public static bool IsLoggedIn { get { return !string.IsNullOrEmpty(Token); } }

        static string SessionPath
        {
            get { return Path.Combine(PluginState.UserFolder, "session.json"); }
        }

        /// <summary>读取已保存的会话；文件缺失或损坏时保持未登录。</summary>
        public static void Load()
        {
            try
            {
                if (!File.Exists(SessionPath)) return;
                // A top-level value that is not a JSON object leaves the three properties
                // unchanged. A parse error lands in the catch and is only logged.
                var o = MiniJson.Parse(File.ReadAllText(SessionPath, Encoding.UTF8)) as Dictionary<string, object>;
                if (o == null) return;
                Token = Str(o, "token");
                DisplayName = Str(o, "name");
                Identifier = Str(o, "account");
                // The log names DisplayName, falling back to Identifier when no name was stored.
                Log.Info(IsLoggedIn ? "已恢复登录：" + (DisplayName ?? Identifier) : "会话文件无令牌");
            }
            catch (Exception e) { Log.Warn("读取会话失败: " + e.Message); }
        }

        /// <summary>登录成功返回显示名；失败返回 null，err 为提示文字。</summary>
        public static string Login(string id, string pwd, out string err)
        {
            err = null;
            // TLS 1.2 is switched on before every request, because each call may be the first
            // network use in the process.
            NetUtil.EnableModernTls();
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                using (var content = new StringContent(JsonObject("account", id, "password", pwd), Encoding.UTF8, "application/json"))
                using (var resp = http.PostAsync(NetUtil.Url(LoginUrl), content).Result)
                {
                    // The body is parsed before the status is checked, so a JSON error reply can
                    // supply the message. A non-JSON body throws FormatException and is reported
                    // by the catch as a connection failure.
                    var o = MiniJson.Parse(resp.Content.ReadAsStringAsync().Result) as Dictionary<string, object>;
                    string token = Str(o, "token");
                    if (!resp.IsSuccessStatusCode || string.IsNullOrEmpty(token))
                    {
                        // The server's "error" field wins. Otherwise a 500 reply, for example,
                        // yields the fallback text ending in "HTTP 500".
                        err = Str(o, "error") ?? "登录失败（HTTP " + (int)resp.StatusCode + "）";
                        return null;
                    }
                    Token = token;
                    // The account defaults to the id that was typed, and the display name defaults
                    // to the account.
                    Identifier = Str(o, "account") ?? id;
                    DisplayName = Str(o, "name") ?? Identifier;
                    Save();
                    Log.Info("登录成功：" + DisplayName);
                    return DisplayName;
                }
            }
            catch (Exception e)
            {
                err = "无法连接服务器：" + CloudDictionary.Describe(e);
                Log.Warn(err);
                return null;
            }
        }

        /// <summary>
        /// 向服务器确认令牌仍有效。服务器明确拒绝时清除会话并返回 false；
        /// 网络不通时无法判断，保留会话并返回 true。
        /// </summary>
        public static bool VerifyToken()
        {
            // With no token there is nothing to check, so the caller gets false without a request.
            if (!IsLoggedIn) return false;
            NetUtil.EnableModernTls();
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, NetUtil.Url(VerifyUrl));
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
                    using (var resp = http.SendAsync(req).Result)
                    {
                        // Only 401 and 403 count as rejection. Any other status, including 5xx,
                        // keeps the session.
                        if (resp.StatusCode != HttpStatusCode.Unauthorized && resp.StatusCode != HttpStatusCode.Forbidden)
                            return true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("令牌校验失败（保留会话）: " + CloudDictionary.Describe(e));
                return true;
            }
            Log.Warn("令牌已失效，需要重新登录");
            // All three values are cleared, the file is removed and the menu is told, so the next
            // Load starts logged out.
            Token = DisplayName = Identifier = null;
            try { File.Delete(SessionPath); } catch { }
            MenuInstaller.OnLoginChanged();
            return false;
        }

        static void Save()
        {
            try
            {
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(SessionPath, JsonObject("token", Token, "name", DisplayName, "account", Identifier), new UTF8Encoding(false));
            }
            catch (Exception e) { Log.Warn("保存会话失败: " + e.Message); }
        }

        /// <summary>{"k1":"v1",…} from key, value pairs.</summary>
        internal static string JsonObject(params string[] pairs)
        {
            var sb = new StringBuilder("{");
            // Arguments are read as key, value, key, value. An odd count makes pairs[i + 1] run
            // past the end and throw. Each string is written through CommandHandler.AppendString.
            for (int i = 0; i < pairs.Length; i += 2)
            {
                if (i > 0) sb.Append(',');
                CommandHandler.AppendString(sb, pairs[i]);
                sb.Append(':');
                CommandHandler.AppendString(sb, pairs[i + 1]);
            }
            return sb.Append('}').ToString();
        }

        static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // A missing key, a null dictionary or a non-string value such as a number all give
            // null.
            return d != null && d.TryGetValue(key, out v) ? v as string : null;
        }
    }
}
