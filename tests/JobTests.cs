using System.Diagnostics;
using System.IO;
using Xunit;

namespace NeteaseWallpaper.Tests
{
    public class JobTests
    {
        [Fact]
        public void Install_copies_the_bridge_writes_state_and_autostart()
        {
            using (Machine m = new Machine())
            {
                Assert.Equal(0, m.Run("install --silent --autostart"));
                foreach (string f in new[] { "server.js", "inject-skin.mjs", "service.cmd", "网易云动态壁纸.exe" })
                    Assert.True(File.Exists(Path.Combine(m.InstallDir, f)), f);
                string state = File.ReadAllText(Path.Combine(m.InstallDir, "install.json"));
                Assert.Contains("cloudmusic-stub", state);
                Assert.Contains("\"AutoStart\":true", state);
                Assert.Contains("service --silent", m.AutoStartValues);
            }
        }

        [Fact]
        public void Install_refuses_a_player_without_libcef()
        {
            using (Machine m = new Machine())
            {
                File.Delete(Path.Combine(Path.GetDirectoryName(m.Player), "libcef.dll"));
                Assert.Equal(1, m.Run("install --silent"));
                Assert.Contains("❌ 你的网易云是 2.x", m.InstallLog);
                Assert.False(File.Exists(Path.Combine(m.InstallDir, "install.json")));
            }
        }

        [Fact]
        public void Self_test_installs_with_the_forced_wallpaper_engine_state()
        {
            using (Machine m = new Machine())
            {
                Assert.Equal(0, m.Run("--self-test --force-no-we"));
                Assert.Contains("Wallpaper Engine = （没有）", m.InstallLog);
                Assert.Contains("✅ 自检通过", m.InstallLog);

                string we = Path.Combine(m.Home, "we");
                Directory.CreateDirectory(we);
                Assert.Equal(0, m.Run("--self-test --force-we \"" + we + "\""));
                Assert.True(File.Exists(Path.Combine(we, "projects", "myprojects", "netease-wallpaper", "project.json")));
            }
        }

        [Fact]
        public void Start_injects_then_sees_debug_mode_then_refuses_a_player_without_the_port()
        {
            using (Machine m = new Machine())
            {
                Assert.Equal(0, m.Run("install --silent"));
                File.WriteAllBytes(Path.Combine(m.InstallDir, "wallpapers", "demo.mp4"), new byte[1572864]);
                m.StartBridge();

                Assert.Equal(0, m.Run("start --silent"));
                Assert.Contains("已用 --remote-debugging-port=9222 启动网易云", m.InstallLog);
                Assert.Contains("✔ 注入成功 ✅ 视频 1.5MB，玻璃面板 1 个", m.InstallLog);

                Assert.Equal(0, m.Run("start --silent"));
                Assert.Contains("✔ 网易云已在调试模式运行", m.InstallLog);

                Machine.KillPlayers();
                m.StartKept(m.Player, "");
                Assert.Equal(1, m.Run("start --silent"));
                Assert.Contains("❌ 网易云正在运行但不是调试模式", m.InstallLog);
            }
        }

        [Fact]
        public void Service_asks_for_an_install_then_finds_the_running_bridge()
        {
            using (Machine m = new Machine())
            {
                Assert.Equal(1, m.Run("service --silent"));
                Assert.Contains("❌ 安装目录里没有 server.js", m.InstallLog);

                Assert.Equal(0, m.Run("install --silent"));
                m.StartBridge();
                Assert.Equal(0, m.Run("service --silent"));
                Assert.Contains("✔ 数据桥已经在跑", m.InstallLog);
            }
        }

        [Fact]
        public void Uninstall_restores_the_player_removes_autostart_and_purges()
        {
            using (Machine m = new Machine())
            {
                Assert.Equal(0, m.Run("install --silent --autostart"));
                m.StartKept(m.Player, "--remote-debugging-port=9222");
                Machine.WaitFor("http://127.0.0.1:9222/json/version");

                Assert.Equal(0, m.Run("uninstall --silent"));
                Assert.Contains("✔ 已还原网易云界面", m.InstallLog);
                Assert.DoesNotContain("NeteaseWallpaper", m.AutoStartValues);

                Assert.Equal(0, m.Run("uninstall --silent --purge"));
                Assert.False(Directory.Exists(m.InstallDir));
            }
        }

        [Fact]
        public void Portable_node_comes_from_the_mirror_and_fails_without_one()
        {
            using (Machine m = new Machine("用户-"))
            {
                m.Env["NODE_MIRROR"] = "http://127.0.0.1:1";
                Assert.Equal(1, m.Run("install --silent --force-node-missing"));
                Assert.Contains("❌ 两个镜像都拿不到 Node 版本列表", m.InstallLog);

                m.StartKept("bash", "\"" + Path.Combine(Machine.Repo, "stubs", "node-mirror", "serve.sh") + "\" 18765");
                Machine.WaitFor("http://127.0.0.1:18765/index.json");
                m.Env["NODE_MIRROR"] = "http://127.0.0.1:18765";
                Assert.Equal(0, m.Run("install --silent --force-node-missing"));
                Assert.Contains("选中版本 v22.12.0", m.InstallLog);
                string node = Path.Combine(m.InstallDir, "node", "node.exe");
                Assert.Contains(node.Replace("/", "\\/"), File.ReadAllText(Path.Combine(m.InstallDir, "install.json")));
                Process p = Process.Start(new ProcessStartInfo("mono", "\"" + node + "\" --version") { UseShellExecute = false, RedirectStandardOutput = true });
                Assert.StartsWith("v", p.StandardOutput.ReadToEnd());
                // service.cmd must call that Node even though the path is not ASCII
                string line = File.ReadAllLines(Path.Combine(m.InstallDir, "service.cmd"))[2];
                string called = line.Substring(0, line.IndexOf(" \"%~dp0server.js")).Trim('"').Replace("%~dp0", m.InstallDir + "/");
                Assert.True(File.Exists(called.Replace('\\', '/')), line);
            }
        }
    }
}
