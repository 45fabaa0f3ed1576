using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace NeteaseWallpaper
{
    // 主窗口（开始菜单项）：显示探测 / 安装结果，安装 / 启动 / 卸载三个按钮
    class MainForm : Form
    {
        private readonly Label info;
        private readonly CheckBox chkAutoStart;
        private readonly CheckBox chkPurge;

        public MainForm()
        {
            Text = "网易云动态壁纸";
            ClientSize = new Size(640, 460);
            StartPosition = FormStartPosition.CenterScreen;
            info = new Label { Location = new Point(12, 12), Size = new Size(616, 80) };
            Button btnInstall = new Button { Text = "安装", Location = new Point(12, 100), Size = new Size(90, 30) };
            chkAutoStart = new CheckBox { Text = "开机自启（只启动数据桥）", Location = new Point(116, 105), AutoSize = true };
            Button btnStart = new Button { Text = "启动", Location = new Point(12, 140), Size = new Size(90, 30) };
            Button btnUninstall = new Button { Text = "卸载", Location = new Point(12, 180), Size = new Size(90, 30) };
            chkPurge = new CheckBox { Text = "删除安装目录", Location = new Point(116, 185), AutoSize = true };
            TextBox logBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(12, 220),
                Size = new Size(616, 228),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.AddRange(new Control[] { info, btnInstall, chkAutoStart, btnStart, btnUninstall, chkPurge, logBox });
            Log.Box = logBox;

            btnInstall.Click += delegate
            {
                Installer.Interactive = true;
                string why;
                Done(Installer.Install(chkAutoStart.Checked, false, out why), why, "✅ 安装完成");
            };
            btnStart.Click += delegate
            {
                string why;
                Done(Installer.StartWallpaper(false, true, out why), why, "✅ 动态壁纸已启动");
            };
            btnUninstall.Click += delegate
            {
                string why;
                Done(Installer.Uninstall(chkPurge.Checked, out why), why, "✅ 卸载完成");
            };
            ShowState();
        }

        private void Done(bool ok, string why, string done)
        {
            Program.Outcome(ok, why, done, true);
            ShowState();
        }

        private void ShowState()
        {
            InstallInfo i = Installer.LoadOrDefault();
            bool installed = File.Exists(InstallInfo.StatePath(i.InstallDir));
            info.Text = "安装目录：" + i.InstallDir + (installed ? "（已安装）" : "（还没安装）") +
                        "\n网易云：" + OrNone(i.NeteasePath) +
                        "\nNode.js：" + OrNone(i.NodePath) +
                        "\nWallpaper Engine：" + OrNone(i.WallpaperEngineDir);
            chkAutoStart.Checked = i.AutoStart;
        }

        private static string OrNone(string s) { return string.IsNullOrEmpty(s) ? "（没找到）" : s; }
    }
}
