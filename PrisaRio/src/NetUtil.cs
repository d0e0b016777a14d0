using System;
using System.Net;

namespace PrisaRio
{
    internal static class NetUtil
    {
        /// <summary>Server override: GH2ZH_SERVER=http://127.0.0.1:8750 sends every vendor URL there.</summary>
        public const string ServerVariable = "GH2ZH_SERVER";

        public static void EnableModernTls()
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
        }

        /// <summary>
        /// 把厂商 URL 的 scheme 与 host 换成 GH2ZH_SERVER（未设置时原样返回）。
        /// </summary>
        public static string Url(string url)
        {
            string server = Environment.GetEnvironmentVariable(ServerVariable);
            if (string.IsNullOrWhiteSpace(server)) return url;
            return server.Trim().TrimEnd('/') + new Uri(url).PathAndQuery;
        }
    }
}
