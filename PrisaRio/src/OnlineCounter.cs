/*
 * Reports this running instance to the server. Start creates one timer that pings at once and then
 * every five minutes. Each ping posts a per-process client id and the assembly version and logs
 * the reply. Any failure is logged as a warning and the timer keeps running.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace PrisaRio
{
    /// <summary>在线人数统计：启动后每 5 分钟向服务器报到一次（失败静默）。</summary>
    internal static class OnlineCounter
    {
        const string Url = "https://plugin-vendor.example/api/gh2/online/";
        /// <summary>
        /// A new id is generated for each process, so a restart reports as a different client.
        /// </summary>
        static readonly string ClientId = Guid.NewGuid().ToString("N");
        static Timer _timer;

        public static void Start()
        {
            if (_timer != null) return;
            // A due time of zero sends the first ping straight away on a thread-pool thread.
            _timer = new Timer(_ => Ping(), null, TimeSpan.Zero, TimeSpan.FromMinutes(5));
        }

        static void Ping()
        {
            NetUtil.EnableModernTls();
            try
            {
                string body = AuthService.JsonObject("client", ClientId, "version", typeof(OnlineCounter).Assembly.GetName().Version.ToString());
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (var resp = http.PostAsync(NetUtil.Url(Url), content).Result)
                    Log.Info("在线统计: " + resp.Content.ReadAsStringAsync().Result);
            }
            catch (Exception e) { Log.Warn("在线统计失败: " + e.Message); }
        }
    }
}
