/*
 * Runs end-to-end checks of the installer, the host program with the installed plug-in and the web
 * server, each as a separate Mono process in a fresh home. Most tests install first, start a
 * Server when they need one, then start a Host and drive it with text commands. They wait on print
 * output or on the plug-in's log, then check that output, files under the home and the server's
 * printed lines. One test drives the installer's message box under Xvfb with xdotool, and one
 * sends JSON lines to the plug-in over a named pipe.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Xunit;

namespace PrisaRio.Tests
{
    /// <summary>Each job from the README's start: installer, host stand-in, server stand-in.</summary>
    public class JobsTests
    {
        /// <summary>
        /// Mono keeps the per-user registry as XML files under HOME/.mono/registry, so one
        /// version's registration can be read from a file.
        /// </summary>
        static string RegistryValues(string home, string version) => Path.Combine(home, ".mono", "registry", "CurrentUser",
            "software", "mcneel", "rhinoceros", version, "plug-ins", "{7f3c1a92-4d5e-4b8a-9c21-6e0f5d3b8a74}", "values.xml");

        static void SignIn(Host host, string password = "secret123")
        {
            // The pause gives the dialog time to open. Fields are addressed by position: 1 takes
            // the account and 2 the password.
            host.Send("wait 600");
            host.Send("type 1 demo@example.com");
            host.Send("type 2 " + password);
            host.Send("press 登录");
        }

        [Fact]
        public void InstallerUnpacksRegistersReplacesAndFailsWhenItCannotWrite()
        {
            string home = Out.NewHome();
            Assert.Equal(0, Out.Install(home));
            string lib = Path.Combine(home, ".config", "Grasshopper2", "Libraries", "PrisaRio");
            string rhp = Path.Combine(lib, "PrisaRio.rhp");
            // The installed plug-in must match the built one byte for byte.
            Assert.Equal(File.ReadAllBytes(Out.File("PrisaRio.rhp")), File.ReadAllBytes(rhp));
            Assert.True(File.Exists(Path.Combine(lib, "prisario_crypto.dll")));
            // Registration must exist for all three versions, holding the installed path, the name
            // and a LoadMode of 1.
            foreach (var v in new[] { "7.0", "8.0", "9.0" })
            {
                string xml = File.ReadAllText(RegistryValues(home, v)).Replace("\n", " ");
                Assert.Contains(rhp, xml);
                Assert.Contains("PrisaRio", xml);
                Assert.Contains("name=\"LoadMode\" type=\"int\">1<", xml);
            }

            // Writing three bytes over the installed file, then reinstalling, checks that an
            // existing copy is replaced. Equal length is taken as enough.
            File.WriteAllText(rhp, "old");
            Assert.Equal(0, Out.Install(home));
            Assert.Equal(new FileInfo(Out.File("PrisaRio.rhp")).Length, new FileInfo(rhp).Length);

            string blocked = Out.NewHome();
            Directory.CreateDirectory(Path.Combine(blocked, ".config"));
            // A plain file where the install folder's parent must be created leaves the installer
            // unable to write, which must give exit code 1.
            File.WriteAllText(Path.Combine(blocked, ".config", "Grasshopper2"), "a file, not a folder");
            Assert.Equal(1, Out.Install(blocked));
        }

        static string Shell(string script, string display)
        {
            // The script sits inside double quotes for bash -c, so the scripts here use only
            // single quotes. Output is read to the end before WaitForExit, so a full pipe cannot
            // block the child.
            var psi = new System.Diagnostics.ProcessStartInfo("bash", "-c \"" + script + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            psi.EnvironmentVariables["DISPLAY"] = display;
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                string s = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return s;
            }
        }

        /// <summary>Without /s the installer shows its message box (under Xvfb); OK ends it with its exit code.</summary>
        [Fact]
        public void InstallerShowsItsMessageUnlessSilent()
        {
            const string display = ":93";
            // Xvfb serves the fixed display number and is killed when the Running wrapper is
            // disposed.
            using (var xvfb = new Running(new System.Diagnostics.ProcessStartInfo("Xvfb", display + " -screen 0 1024x768x24") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Xvfb may take a while to answer: the installer fails at once without a display
                for (int i = 0; i < 150 && Shell("xdotool getdisplaygeometry 2>/dev/null", display).Trim() == ""; i++)
                    System.Threading.Thread.Sleep(200);
                // A normal home and an unwritable one go through the same message box and differ
                // only in the expected exit code.
                foreach (var blocked in new[] { false, true })
                {
                    string home = Out.NewHome();
                    if (blocked)
                    {
                        Directory.CreateDirectory(Path.Combine(home, ".config"));
                        File.WriteAllText(Path.Combine(home, ".config", "Grasshopper2"), "a file");
                    }
                    // An empty argument list leaves out /s, so the installer shows its box on the
                    // Xvfb display.
                    var psi = Out.Mono("PrisaRioSetup.exe", "", home);
                    psi.EnvironmentVariables["DISPLAY"] = display;
                    using (var setup = System.Diagnostics.Process.Start(psi))
                    {
                        string names = "";
                        // Up to 150 polls, 200 ms apart (about 30 seconds), list the titles of all
                        // visible windows until the installer's title appears.
                        for (int i = 0; i < 150 && !names.Contains("锦鸡 安装程序"); i++)
                        {
                            System.Threading.Thread.Sleep(200);
                            names = Shell("for w in $(xdotool search --onlyvisible --name ''); do xdotool getwindowname $w; done", display);
                        }
                        Assert.Contains("锦鸡 安装程序", names);
                        // The installer must still be running while its box is shown. Return then
                        // closes the box, and the process must exit within 20 seconds.
                        Assert.False(setup.HasExited);
                        Shell("xdotool key Return", display);
                        Assert.True(setup.WaitForExit(20000));
                        Assert.Equal(blocked ? 1 : 0, setup.ExitCode);
                    }
                }
            }
        }

        [Fact]
        public void HostLoadsTheInstalledPlugInAndItsMenuWorks()
        {
            string home = Out.NewHome();
            Out.Install(home);
            // A null server removes the server variable, so only local behaviour is checked here.
            using (var host = Host.Start(home, null))
            {
                Assert.Contains("[rhino] loaded PrisaRio from " + home, host.All);
                Assert.Contains("锦鸡 | 锦鸡插件是 GH2 集汉化、建模、制图、教程、AI 为一体的综合性插件。 | 1.0.0.0 | icon 512x512", host.Send("print plugins"));
                Assert.Contains("IPC 启动", host.LogText);
                Assert.Contains("自动汉化已启动", host.LogText);
                Assert.Contains("菜单在重试第", host.LogText); // the editor opens after the plug-ins load

                string menu = host.Send("print menu");
                // The plug-in's menu must come after Help; the indexes are positions of line
                // starts in the printed menu.
                Assert.True(menu.IndexOf("\nHelp") < menu.IndexOf("\n锦鸡"), menu);
                foreach (var item in new[] { "  登录", "[ ] 电池对齐", "[ ] 画布最大化(浮动视口)", "  翻译", "    汉化", "    还原", "  关于" })
                    Assert.Contains(item, menu);

                // Each toggle is sent twice, and the setting must turn on and then back off.
                // PrintUntil is used because the change does not show at once.
                host.Send("menu 锦鸡/电池对齐");
                Assert.Contains("CanvasSnapToObjects=True", host.PrintUntil("settings", "CanvasSnapToObjects=True"));
                host.Send("menu 锦鸡/电池对齐");
                host.PrintUntil("settings", "CanvasSnapToObjects=False");

                host.Send("menu 锦鸡/画布最大化(浮动视口)");
                host.PrintUntil("view", "Floating=True");
                Assert.Contains("WindowState=Maximized", host.Send("print editor"));
                Assert.Contains("[x] 画布最大化(浮动视口)", host.Send("print menu"));
                host.Send("menu 锦鸡/画布最大化(浮动视口)");
                host.PrintUntil("view", "Maximized=False Floating=False");
                Assert.Contains("WindowState=Normal", host.Send("print editor"));

                // The count taken before the click limits the output WaitFor, which reads standard
                // output and not the log, to what this click printed.
                int from = host.LineCount;
                host.Send("menu 锦鸡/关于");
                string about = host.WaitFor("联系：support@plugin-vendor.example", from);
                Assert.Contains("[MessageBox] 关于锦鸡: 锦鸡 1.0.0.0", about);
                Assert.Contains("网址：https://plugin-vendor.example", about);
            }
        }

        [Fact]
        public void SignInShowsEachFailureAndSurvivesARestart()
        {
            string home = Out.NewHome();
            Out.Install(home);
            // Nothing is expected to listen on port 1 of loopback, so the first sign-in must end
            // in a connection-failure label.
            using (var host = Host.Start(home, "http://127.0.0.1:1"))
            {
                host.Send("menu 锦鸡/登录");
                host.Send("wait 600");
                // With both fields empty, pressing the button must show a prompt label.
                host.Send("press 登录");
                Assert.Contains("Label: 请输入账号和密码", host.Send("print dialog"));
                SignIn(host);
                host.PrintUntil("dialog", "Label: 无法连接服务器");
            }
            using (var server = Server.Start(home))
            {
                using (var host = Host.Start(home, server.Url))
                {
                    host.Send("menu 锦鸡/登录");
                    // A wrong password comes first; then only the password field is retyped.
                    // Success must close the dialog and show the user's name in the menu.
                    SignIn(host, "wrong");
                    host.PrintUntil("dialog", "Label: 账号或密码错误");
                    host.Send("type 2 secret123");
                    host.Send("press 登录");
                    host.PrintUntil("menu", "已登录：演示用户");
                    Assert.DoesNotContain("Dialog:", host.Send("print dialog"));
                }
                // A second host on the same home must show the signed-in state at once, so sign-in
                // survives a restart.
                using (var host = Host.Start(home, server.Url))
                    Assert.Contains("  已登录：演示用户", host.Send("print menu"));
            }
        }

        [Fact]
        public void TranslateThenRestoreEverything()
        {
            string home = Out.NewHome();
            Out.Install(home);
            using (var server = Server.Start(home))
            using (var host = Host.Start(home, server.Url, "points.gh2txt"))
            {
                host.Send("help Circle");
                host.Send("menu 锦鸡/翻译/汉化");
                SignIn(host); // 汉化 asks for sign-in first

                string docs = host.PrintUntil("docs", "构造点 | 由 X、Y、Z 坐标构造一个点。");
                Assert.Contains("in  X 坐标 | 点的 X 坐标。", docs);
                Assert.Contains("两点向量", docs);
                string tabs = host.Send("print tabs");
                // Tab order must be unchanged by translation; three tabs are compared by their
                // positions in the printed list.
                Assert.True(tabs.IndexOf("数学") < tabs.IndexOf("向量") && tabs.IndexOf("向量") < tabs.IndexOf("曲线"), tabs);
                Assert.Contains("  点: 构造点", tabs);
                Assert.StartsWith("文件", host.Send("print menu"));

                string help = host.Send("help Construct Point");
                Assert.Contains("Simple:\n由 X、Y、Z 坐标构造一个点。", help);
                Assert.Contains("Advanced: The X, Y and Z inputs", help);
                // Translating documentation must first save the original text, one file per
                // component, in a backup folder in the user folder.
                Assert.True(File.Exists(Path.Combine(host.UserFolder, "Documentation-backup", "Construct Point.spec")));
                string auto = host.Send("help Circle");
                Assert.Contains("输入参数：", auto);
                Assert.Contains("2. *Radius* → 圆的半径。", auto);

                host.Send("rclick Circle");
                string ctx = host.Send("print context");
                Assert.Contains("预览(&P)", ctx);
                Assert.Contains("烘焙…(&B)", ctx);
                host.Send("rclick Number");
                host.Send("meta Circle");
                host.Send("search point");
                host.Send("functions");
                string windows = host.PrintUntil("windows", "函数库");
                // Each string must appear in the windows opened by the right-click, meta, search
                // and functions commands above.
                foreach (var shown in new[] { "RadioToggle \"连线显示\" on \"可见\"", "Frame \"数据\"", "TabPage \"强数据 (2)\" (保存在文件中的数据)",
                                              "Grid \"条目\" (所有元数据条目)", "- 两点向量", "文本:" })
                    Assert.Contains(shown, windows);

                // The same document is opened before and after restoring, so documents opened
                // later must follow the current translate or restore state.
                host.Send("open " + Out.File("Grasshopper2Data/examples/more.gh2txt"));
                host.PrintUntil("docs", "数值滑块");

                host.Send("menu 锦鸡/翻译/还原");
                docs = host.PrintUntil("docs", "Construct Point | Create a point from X, Y and Z coordinates.");
                Assert.Contains("in  X coordinate | The X coordinate of the point.", docs);
                // IsChinese over the whole docs print catches any translated text left behind.
                Assert.False(ChineseDictionary.IsChinese(docs), docs);
                Assert.Contains("\nMaths", host.Send("print tabs"));
                Assert.StartsWith("File", host.Send("print menu"));
                Assert.Contains("Simple: Create a point from three numbers", host.Send("help Construct Point"));
                host.Send("functions");
                Assert.Contains("Text:", host.Send("print windows"));

                host.Send("open " + Out.File("Grasshopper2Data/examples/more.gh2txt"));
                // Absence of text cannot be polled for, so a fixed pause gives the newly opened
                // document time to be handled before the check.
                host.Send("wait 1200");
                Assert.False(ChineseDictionary.IsChinese(host.Send("print docs")));
            }
        }

        [Fact]
        public void CloudSyncStoresEncryptedAndDownloadsOnlyChanges()
        {
            string home = Out.NewHome();
            Out.Install(home);
            using (var server = Server.Start(home))
            using (var host = Host.Start(home, server.Url))
            {
                host.Send("menu 锦鸡/登录");
                SignIn(host);
                host.PrintUntil("menu", "已登录：演示用户");
                host.Send("menu 锦鸡/翻译/汉化");
                host.WaitFor("后台已更新文档译文", 0, 30000, log: true);
                string dat = Path.Combine(host.UserFolder, "PrisaRio.dat");
                // The stored dictionary must begin with the four ASCII bytes CGE1. The ini file
                // must hold the fingerprint used for later comparisons.
                Assert.Equal("CGE1", Encoding.ASCII.GetString(File.ReadAllBytes(dat), 0, 4));
                Assert.Contains("dict_fingerprint=", File.ReadAllText(Path.Combine(host.UserFolder, "PrisaRio.ini")));

                host.Send("menu 锦鸡/翻译/汉化");
                // The server data has not changed, so this translation must skip the download.
                host.WaitFor("云端词库未变化，跳过下载", 0, 30000, log: true);
                // The server hashes translate.tsv into the dictionary fingerprint on each version
                // request, so one appended line makes the plug-in see a change.
                File.AppendAllText(Path.Combine(server.Data, "translate.tsv"), "gh2:battery:Division\t除法\t\t\n");
                host.Send("menu 锦鸡/翻译/汉化");
                // Splitting on the merge message gives one piece more than its count, so fewer
                // than 3 pieces means fewer than two merges. The loop waits up to 100 × 200 ms,
                // about 20 seconds.
                for (int i = 0; i < 100 && host.LogText.Split(new[] { "后台已合并云端词库" }, StringSplitOptions.None).Length < 3; i++)
                    System.Threading.Thread.Sleep(200);
                host.Send("menu 锦鸡/翻译/汉化"); // the download runs in the background; the next 汉化 applies it
                host.PrintUntil("library", "除法 | ");
                // The server prints its count on each POST to the online route, so this shows that
                // one client reported itself.
                Assert.Contains("online: 1", server.All);
            }
        }

        [Fact]
        public void PipeAnswersEveryCommand()
        {
            string home = Out.NewHome();
            Out.Install(home);
            string dict = Path.Combine(home, "dict.json");
            // One component name and one port name give the two entries that status reports later.
            File.WriteAllText(dict, "{\"names\":{\"Circle\":\"圆圈\"},\"ports\":{\"Radius\":\"半径\"}}");
            using (var host = Host.Start(home, null, "points.gh2txt"))
            {
                // TMPDIR points at the home's tmp folder, and the plug-in's pipe is reached there
                // under this name.
                using (var pipe = new NamedPipeClientStream(".", Path.Combine(home, "tmp", "CoreFxPipe_gh2zh"), PipeDirection.InOut))
                {
                    pipe.Connect(10000);
                    // No byte-order mark, since one would land before the first JSON line.
                    // AutoFlush sends each line at once, so ReadLine can get the reply.
                    var w = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                    var r = new StreamReader(pipe, Encoding.UTF8);
                    // Each request is one line, and its reply is read as one line before the next
                    // request goes out.
                    Func<string, string> ask = line => { w.WriteLine(line); return r.ReadLine(); };

                    string status = ask("{\"cmd\":\"status\"}");
                    Assert.Contains("\"dictionary_entries\":0", status);
                    Assert.Contains("\"menu_installed\":true", status);
                    Assert.Contains("\"translating\":false", status);
                    Assert.Contains("\"stats\":\"docs=1 renamed=3", ask("{\"cmd\":\"set\",\"path\":\"" + dict + "\"}"));
                    Assert.Contains("圆圈 | Create a circle", host.Send("print docs"));
                    Assert.Contains("in  半径 |", host.Send("print docs"));
                    status = ask("{\"cmd\":\"status\"}");
                    Assert.Contains("\"dictionary_path\":\"" + dict + "\",\"dictionary_entries\":2", status);
                    Assert.Contains("\"translating\":true", status);
                    Assert.Contains("\"count\":3", ask("{\"cmd\":\"restore\"}"));
                    Assert.Contains("Circle | Create a circle", host.Send("print docs"));
                    Assert.Contains("\"entries\":0,\"path\":\"\"", ask("{\"cmd\":\"reload\"}"));
                    Assert.Contains("\"installed\":true", ask("{\"cmd\":\"menu\"}"));
                    Assert.Contains("\"items\":[\"File\",\"Edit\",\"App\",\"Help\",\"锦鸡\"]", ask("{\"cmd\":\"dumpmenu\"}"));
                    // Malformed JSON, an empty line and an unknown command must each get an error
                    // reply while the pipe stays open.
                    Assert.Contains("bad json", ask("{cmd"));
                    Assert.Contains("\"msg\":\"empty\"", ask(""));
                    Assert.Contains("unknown cmd: fly", ask("{\"cmd\":\"fly\"}"));
                    Assert.Contains("\"quit\":true", ask("{\"cmd\":\"quit\"}"));
                    // After quit the plug-in closes its end, so the next read returns null; the
                    // log must then report that the pipe stopped.
                    Assert.Null(r.ReadLine());
                }
                host.WaitFor("IPC 停止", 0, 10000, log: true);
            }
        }
    }
}
