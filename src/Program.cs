using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace NeteaseWallpaper
{
    static class Program
    {
        // 安装时从源目录复制进安装目录的数据桥文件
        public static readonly string[] RuntimeFiles = new string[] { "server.js", "inject-skin.mjs" };

        // 不带参数：主窗口（开始菜单项）
        // install [--autostart] [--silent] | start [--notify] [--silent] | service [--silent] | uninstall [--purge] [--silent]
        // 测试开关放哪都行：--self-test --force-node-missing --force-no-we --force-we DIR
        [STAThread]
        static int Main(string[] args)
        {
            List<string> a = new List<string>(args);
            bool silent = a.Contains("--silent");
            Installer.ForceNodeMissing = a.Contains("--force-node-missing");
            Installer.ForceNoWallpaperEngine = a.Contains("--force-no-we");
            int we = a.IndexOf("--force-we");
            if (we >= 0 && we + 1 < a.Count) Installer.ForceWallpaperEngineDir = a[we + 1];
            Log.Silent = silent;
            string why;

            if (a.Contains("--self-test"))
            {
                // 用上面的开关模拟一台干净机器，静默装一遍
                bool ok = Installer.Install(false, true, out why);
                Log.Silent = silent;
                InstallInfo info = ok ? InstallInfo.Load(Installer.ResolveInstallDir()) : null;
                if (info != null)
                    Log.Write("  自检：Node = " + info.NodePath + "；Wallpaper Engine = " + (string.IsNullOrEmpty(info.WallpaperEngineDir) ? "（没有）" : info.WallpaperEngineDir));
                return Outcome(ok, why, "✅ 自检通过", false);
            }
            if (a.Contains("install"))
            {
                Installer.Interactive = !silent;
                return Outcome(Installer.Install(a.Contains("--autostart"), silent, out why), why, "✅ 安装完成", !silent);
            }
            if (a.Contains("start"))
                return Outcome(Installer.StartWallpaper(silent, a.Contains("--notify"), out why), why, "✅ 动态壁纸已启动", !silent && a.Contains("--notify"));
            if (a.Contains("service"))
                return Outcome(Installer.StartServiceOnly(out why), why, "✅ 数据桥已就绪", false);
            if (a.Contains("uninstall"))
                return Outcome(Installer.Uninstall(a.Contains("--purge"), out why), why, "✅ 卸载完成", !silent);

            Application.EnableVisualStyles();
            Application.Run(new MainForm());
            return 0;
        }

        // 写结果（完成，或「❌ 原因」），需要时弹框；返回退出码
        public static int Outcome(bool ok, string why, string done, bool box)
        {
            string msg = ok ? done + (string.IsNullOrEmpty(why) ? "" : "\n⚠ " + why) : "❌ " + why;
            Log.Write(msg);
            if (box)
            {
                try { MessageBox.Show(msg, "网易云动态壁纸", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Error); }
                catch { }
            }
            return ok ? 0 : 1;
        }
    }
}
