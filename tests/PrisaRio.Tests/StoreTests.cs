/*
 * Runs sign-in and the encrypted dictionary store against a local server. xUnit builds a new
 * instance for each test, so each test gets its own home folder and server. The process-wide
 * environment variables are pointed at them here and cleared in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace PrisaRio.Tests
{
    /// <summary>Sign-in and the encrypted store in this process, against the server stand-in.</summary>
    public class StoreTests : IDisposable
    {
        readonly string _home = Out.NewHome();
        readonly Server _server;

        public StoreTests()
        {
            _server = Server.Start(_home);
            // Redirecting the config home puts the store file inside this test's own folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_home, ".config"));
            Environment.SetEnvironmentVariable("GH2ZH_SERVER", _server.Url);
        }

        public void Dispose()
        {
            _server.Dispose();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("GH2ZH_SERVER", null);
        }

        /// <summary>
        /// Builds a one-kind, one-entry table in the shape WriteAll takes.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> Table(string kind, string key, string value)
        {
            return new Dictionary<string, Dictionary<string, string>>
            {
                { kind, new Dictionary<string, string> { { key, value } } }
            };
        }

        [Fact]
        public void StoreRoundTripsOnlyForTheAccountThatSealedIt()
        {
            string err;
            Assert.Equal("演示用户", AuthService.Login("demo@example.com", "secret123", out err));
            Assert.True(AuthService.VerifyToken());
            // The first argument holds the UI tables and the second the doc tables. The doc value
            // contains a newline that must survive the round trip.
            DictStore.WriteAll(Table("names", "Point", "点"), Table("term", "Vector", "[plural]\n向量"));

            // The file must begin with this four-byte ASCII header.
            Assert.Equal("CGE1", Encoding.ASCII.GetString(File.ReadAllBytes(DictStore.DbPath), 0, 4));
            Assert.Equal("点", DictStore.ReadAll()["names"]["Point"]);
            Assert.Equal("[plural]\n向量", DictStore.ReadDocs()["term"]["Vector"]);
            // Passing null makes the reload read through the store just written.
            Assert.Equal("点", PluginState.ReloadDictionary(null).Name("Point"));
            var ui = Table("names", "Point", "点");
            // The empty value and the unknown kind are skipped on write, and the doc table still
            // reads back.
            ui["names"]["Blank"] = "";
            ui["unknown"] = new Dictionary<string, string> { { "X", "叉" } };
            DictStore.WriteAll(ui, Table("term", "Vector", "向量"));
            Assert.Equal("向量", DictStore.ReadDocs()["term"]["Vector"]); // skipped records are not counted

            // Signing in as another account changes the token. The file sealed under the first
            // account then reads back as empty tables instead of throwing.
            Assert.Equal("另一个用户", AuthService.Login("other@example.com", "otherpass", out err));
            Assert.Empty(DictStore.ReadAll()["names"]);
            Assert.Empty(DictStore.ReadDocs()["term"]);

            // A file with the correct header but too few bytes decrypts to null.
            File.WriteAllBytes(DictStore.DbPath, Encoding.ASCII.GetBytes("CGE1 too short"));
            Assert.Null(DictCrypto.DecryptFromFile(DictStore.DbPath, AuthService.Token));
        }

        [Fact]
        public void SignInReportsRefusalAndUnreachableServer()
        {
            string err;
            Assert.Null(AuthService.Login("demo@example.com", "wrong", out err));
            Assert.Equal("账号或密码错误", err);
            // Nothing listens on port 1, so the connection fails and the error carries the
            // unreachable-server prefix.
            Environment.SetEnvironmentVariable("GH2ZH_SERVER", "http://127.0.0.1:1");
            Assert.Null(AuthService.Login("demo@example.com", "secret123", out err));
            Assert.StartsWith("无法连接服务器", err);
        }
    }
}
