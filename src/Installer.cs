/*
 * Installs, starts and removes a local Node-based bridge that hooks into the music client
 * (cloudmusic.exe). Install picks an install directory and requires libcef.dll next to the client.
 * It then makes sure a Node runtime exists, copies the runtime files and this executable, writes
 * service.cmd and install.json, places bundled wallpapers and a WE project, and creates shortcuts
 * and a Run-key entry. StartServiceOnly launches service.cmd and polls the health URL;
 * StartWallpaper then runs the client with a remote debugging port, runs inject-skin.mjs and opens
 * the switch page. Uninstall reverses this, and each entry point sets Log.FilePath (and sometimes
 * Log.Silent) before logging; the static Force switches and Interactive change detection and
 * prompting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NeteaseWallpaper
{
    // ---------------------------------------------------------------
    //  把各源文件搬到安装目录，以及启动 / 卸载
    // ---------------------------------------------------------------
    static class Installer
    {
        // 安装目录优先级：
        //   1) 以前装过（install.json 存在）→ 沿用那个目录（升级/重装不换地方）
        //   2) 第一个能建出来、能写的候选目录
        //   3) 兜底：最后一个候选（%LOCALAPPDATA%\NeteaseWallpaper）
        public static string ResolveInstallDir()
        {
            // An install.json anywhere in the candidate list wins over writability. For example,
            // with D: writable but install.json under LOCALAPPDATA, the LOCALAPPDATA folder is
            // returned, so a reinstall or upgrade stays in place.
            string[] cands = InstallDirCandidates();
            foreach (string d in cands)
            {
                // An exception while probing one candidate, such as an unready drive, is swallowed
                // so the loop moves on to the next.
                try { if (File.Exists(Path.Combine(d, "install.json"))) return d; } catch { }
            }
            foreach (string d in cands)
            {
                // TryPrepareDir creates the directory as a side effect, so merely resolving the
                // directory, as LoadOrDefault and Uninstall do, can leave an empty folder behind.
                if (TryPrepareDir(d)) return d;
            }
            // This is reached only when no candidate could be created and written; the path is
            // returned unchecked, and Install's own CreateDirectory then reports the failure.
            return cands[cands.Length - 1];
        }

        // 安装目录的候选：固定 D:\NeteaseWallpaper 优先，
        // 没有 D: 盘 / 没写权限时才用 %LOCALAPPDATA%\NeteaseWallpaper 兜底
        private static string[] InstallDirCandidates()
        {
            // Order matters: ResolveInstallDir falls back to the last element, so the per-user
            // folder has to stay at the end.
            return new string[]
            {
                @"D:\NeteaseWallpaper",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NeteaseWallpaper")
            };
        }

        // 探一下这个目录能不能当安装目录：建得出来 + 能写
        private static bool TryPrepareDir(string dir)
        {
            try
            {
                // The directory stays created even if the write probe below fails; only the probe
                // file itself is removed, so it does not end up among the installed files.
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".write-test");
                File.WriteAllText(probe, "ok", Encoding.UTF8);
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        // 这个网易云是不是 CEF 版（3.x）：安装目录里带 libcef.dll
        public static bool IsCefVersion(string neteaseExe, out string dir)
        {
            // dir is assigned before anything can throw, so the out parameter holds a value on
            // every return path, including the early false.
            dir = "";
            try { dir = Path.GetDirectoryName(neteaseExe); }
            catch { return false; }
            // GetDirectoryName yields null for a root path and an empty string for a bare file
            // name, so the emptiness guard turns both into false instead of probing the current
            // folder.
            try { return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "libcef.dll")); }
            catch { return false; }
        }

        // 安装包里桌面壁纸工程所在的目录名
        private const string WeBundleSubDir = "桌面壁纸(Wallpaper Engine)";
        // 桌面壁纸工程装到 <WE>\projects\myprojects\<这个名字>
        private const string WeProjectName = "netease-wallpaper";

        /// <summary>
        /// Port 3210 is the bridge started by service.cmd; StartServiceOnly treats a successful
        /// answer from /health as "bridge running".
        /// </summary>
        public static string HealthUrl { get { return "http://127.0.0.1:" + 3210 + "/health"; } }
        /// <summary>
        /// The port matches the --remote-debugging-port argument in StartNetease; StartWallpaper
        /// probes this URL to tell whether the client is reachable in debug mode.
        /// </summary>
        public static string DebugUrl { get { return "http://127.0.0.1:" + 9222 + "/json/version"; } }

        /// <summary>
        /// This is the file name under which Install copies itself into the install directory; the
        /// shortcuts and the Run value point at that copy.
        /// </summary>
        public static string SelfExeName { get { return "网易云动态壁纸.exe"; } }

        public static string SelfExePath
        {
            get
            {
                // If the WinForms path cannot be read, the main module of the current process
                // supplies the same file path.
                try { return Application.ExecutablePath; }
                catch { return Process.GetCurrentProcess().MainModule.FileName; }
            }
        }

        // 这台电脑的 Steam 壁纸缓存(431960)目录 —— 只查注册表里写的 Steam 目录
        private static string DetectWorkshopDirQuick()
        {
            try
            {
                // An empty string means "not found" on every failure path: a missing key, a
                // missing value, a missing folder or an exception.
                string sp = "";
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    if (k != null)
                    {
                        object v = k.GetValue("SteamPath");
                        if (v != null) sp = v.ToString();
                    }
                }
                if (string.IsNullOrEmpty(sp)) return "";
                // The registry value is stored with forward slashes, so it is normalised first.
                // For example, "c:/steam" becomes "c:\steam\steamapps\workshop\content\431960",
                // which is returned only if that folder exists.
                string path = Path.Combine(sp.Replace('/', '\\'), "steamapps", "workshop", "content", "431960");
                return Directory.Exists(path) ? path : "";
            }
            catch { return ""; }
        }


        // 这台电脑上 Wallpaper Engine 装在哪。
        //
        // 要扫的 Steam 目录：
        //   1) 注册表里 Steam 记的 SteamPath / InstallPath
        //   2) 几个固定位置（C:\Program Files (x86)\Steam、C:\Steam、D:\Steam、E:\Steam）
        //   3) 上面这些目录的 libraryfolders.vdf 里记的 Steam 库
        // 在每个目录下找 steamapps\common\wallpaper_engine
        public static string DetectWallpaperEngine(out string how)
        {
            how = "";
            // The test switches are checked before any scanning. The no-WE switch returns "" with
            // how set, so callers can log why; a forced directory is returned only if it exists,
            // otherwise "" without falling back to detection.
            if (ForceNoWallpaperEngine) { how = "--force-no-we"; return ""; }
            if (!string.IsNullOrEmpty(ForceWallpaperEngineDir))
            {
                how = "--force-we";
                try { if (Directory.Exists(ForceWallpaperEngineDir)) return ForceWallpaperEngineDir; } catch { }
                return "";
            }
            List<string> roots = new List<string>();
            // 1) 注册表里的 Steam 目录
            string[][] hints = new string[][]
            {
                new string[] { "HKCU", @"Software\Valve\Steam" },
                new string[] { "HKLM", @"SOFTWARE\WOW6432Node\Valve\Steam" },
                new string[] { "HKLM", @"SOFTWARE\Valve\Steam" }
            };
            foreach (string[] h in hints)
            {
                try
                {
                    // Only the first element selects the hive; everything other than "HKCU" is
                    // read from HKLM.
                    RegistryKey root = h[0] == "HKCU" ? Registry.CurrentUser : Registry.LocalMachine;
                    using (RegistryKey k = root.OpenSubKey(h[1]))
                    {
                        if (k == null) continue;
                        // SteamPath is preferred, and InstallPath is used when a key has no
                        // SteamPath value.
                        object v = k.GetValue("SteamPath") ?? k.GetValue("InstallPath");
                        if (v == null) continue;
                        // Slashes are normalised and the trailing separator trimmed so that
                        // "C:/Steam/" and "C:\Steam" dedupe. Contains is case-sensitive, though,
                        // so "c:\steam" and "C:\Steam" both stay in the list and are scanned
                        // twice.
                        string p = v.ToString().Replace('/', '\\').Trim().TrimEnd('\\');
                        if (!string.IsNullOrEmpty(p) && !roots.Contains(p)) roots.Add(p);
                    }
                }
                catch { }
            }
            // 2) 几个固定位置
            foreach (string p in new string[] { @"C:\Program Files (x86)\Steam", @"C:\Steam", @"D:\Steam", @"E:\Steam" })
            {
                // The fixed locations are appended after the registry hits, so a registry-recorded
                // root is scanned first and wins on a tie.
                if (!roots.Contains(p)) roots.Add(p);
            }
            // 3) 这些候选 Steam 目录里有什么 Steam 库（libraryfolders.vdf）—— 加到下一步扫描的范围
            //    里：Steam 装到别的盘（比如 E:\Software(B)\Steam）时，常见路径一个都对不上，只能从
            //    它自己记的库列表里找；不查这一步，WE 明明装着却会被说成「没装」
            List<string> scan = new List<string>(roots);
            // Library files are read only from the roots, not from libraries found in them, so the
            // expansion is one level deep.
            foreach (string sp in roots)
            {
                foreach (string lib in ReadSteamLibraryFolders(sp))
                    if (!scan.Contains(lib)) scan.Add(lib);
            }
            // The first directory that has the wallpaper_engine folder wins, and how is set to the
            // root it was found under, for logging.
            foreach (string sp in scan)
            {
                try
                {
                    // Path.Combine can throw on a malformed library path from the vdf; the catch
                    // skips just that entry.
                    string dir = Path.Combine(sp, "steamapps", "common", "wallpaper_engine");
                    if (Directory.Exists(dir)) { how = sp; return dir; }
                }
                catch { }
            }
            return "";
        }

        // Steam 的 libraryfolders.vdf 里记的各个库目录（"path"  "D:\\Steam"）。
        // 这些路径里的反斜杠是转义过的，要先还原。只是**附加**的一层：
        // vdf 读不到就返回空，不影响上面那些固定路径
        private static List<string> ReadSteamLibraryFolders(string steamRoot)
        {
            // The list is returned empty rather than null when the file is missing or unreadable,
            // so callers can iterate without checks.
            List<string> outp = new List<string>();
            try
            {
                string vdf = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
                if (!File.Exists(vdf)) return outp;
                string txt = File.ReadAllText(vdf);
                // The pattern takes the quoted value after "path" and allows escaped characters
                // inside it. For example, the line "path" "E:\\Software(B)\\Steam" captures
                // E:\\Software(B)\\Steam.
                foreach (Match m in Regex.Matches(txt, @"""path""\s+""((?:[^""\\]|\\.)*)"""))
                {
                    // Only doubled backslashes are unescaped, so the example becomes
                    // E:\Software(B)\Steam; any other escape sequence is kept as written.
                    string p = m.Groups[1].Value.Replace(@"\\", @"\");
                    if (!string.IsNullOrEmpty(p) && !outp.Contains(p)) outp.Add(p);
                }
            }
            catch { }
            return outp;
        }

        /// <summary>
        /// Returns true with node set, or false with why set. Resolution comes first; after that,
        /// silent mode downloads a portable runtime and interactive mode hands over to NodeDialog.
        /// </summary>
        public static bool EnsureNode(string installDir, bool silent, out string node, out string why)
        {
            // ForceNodeMissing is passed through so that, per the log text, a Node found on the
            // system is ignored during --self-test.
            node = NodeSetup.Resolve(installDir, ForceNodeMissing);
            why = "";
            if (!string.IsNullOrEmpty(node))
            {
                Log.Write("✔ Node：" + node + (ForceNodeMissing ? "（--force-node-missing：忽略系统 Node）" : ""));
                return true;
            }
            if (silent)
            {
                Log.Write("  没找到 Node，正在自动下载便携版（国内镜像优先，限速 4MB/s）…");
                // The anonymous delegate captures lastPct, so it persists across progress
                // callbacks for this one download.
                int lastPct = -1;
                string n, e;
                bool ok = NodeSetup.Provision(installDir,
                    delegate(string s) { Log.Write(s); },
                    delegate(double pct, string txt)
                    {
                        // Progress is throttled to steps of at least 10 points. Trace from lastPct
                        // = -1: p = 5 is skipped (needs 9 or more), p = 9 is logged and sets
                        // lastPct to 9, and the next log needs 19. A negative pct (unknown
                        // progress) is always logged and resets lastPct to -1.
                        int p = pct < 0 ? -1 : (int)(pct * 100);
                        if (p < 0 || p >= lastPct + 10) { lastPct = p; Log.Write("    " + txt); }
                    },
                    out n, out e);
                // On failure, why carries Provision's own error text unchanged.
                if (!ok) { why = e; return false; }
                node = n;
                return true;
            }
            using (NodeDialog dlg = new NodeDialog(installDir))
            {
                // The dialog's return value is ignored; success is judged only by Downloaded plus
                // a non-empty NodePath.
                dlg.ShowDialog();
                if (dlg.Downloaded && !string.IsNullOrEmpty(dlg.NodePath)) { node = dlg.NodePath; return true; }
                // The same message is given however the dialog was closed, including after a
                // failed download.
                why = "没有可用的 Node.js。已经帮你打开官网了 —— 装完 Node.js 18+（或改用「自动下载」）再点一次「安装」。";
                return false;
            }
        }

        /// <summary>
        /// The executable's own folder is preferred when it holds server.js, which covers both an
        /// unpacked package and a run from the install directory.
        /// </summary>
        public static string ResolveSourceDir()
        {
            string own = "";
            try { own = Path.GetDirectoryName(SelfExePath); } catch { }
            if (!string.IsNullOrEmpty(own) && File.Exists(Path.Combine(own, "server.js"))) return own;
            // A fixed second location is consulted when the executable's own folder has no
            // server.js.
            string dev = @"D:\projects\netease-we-bridge";
            if (File.Exists(Path.Combine(dev, "server.js"))) return dev;
            // If neither place has server.js, the executable's folder is still returned; Install
            // then copies what it can and fails at its server.js check.
            try { return Path.GetDirectoryName(SelfExePath); } catch { return dev; }
        }

        // 从安装目录读已装的信息（install.json + 自己），没装就给一份探测结果
        public static InstallInfo LoadOrDefault()
        {
            // Resolving the directory can create it (see TryPrepareDir), even though this method
            // only reads.
            string dir = ResolveInstallDir();
            InstallInfo info = InstallInfo.Load(dir);
            // When there is no record, a fresh InstallInfo is filled by detection; nothing is
            // saved, so the disk stays untouched.
            if (info == null)
            {
                info = new InstallInfo();
                info.InstallDir = dir;
                info.NeteasePath = Util.FindNetease();
                info.NodePath = NodeSetup.Resolve(dir, ForceNodeMissing);
                info.SourceDir = ResolveSourceDir();
            }
            // Even a loaded record is repaired in memory: a Node or client path that no longer
            // exists is resolved again. The fix is not written back to install.json.
            if (string.IsNullOrEmpty(info.NodePath) || !File.Exists(info.NodePath))
                info.NodePath = NodeSetup.Resolve(info.InstallDir, ForceNodeMissing);
            if (string.IsNullOrEmpty(info.NeteasePath) || !File.Exists(info.NeteasePath))
                info.NeteasePath = Util.FindNetease();
            return info;
        }

        /// <summary>
        /// The steps run in a fixed order. Failures in the client, the version gate, Node,
        /// server.js or install.json abort with why set. Failures while copying individual files,
        /// writing service.cmd, the bundled content, shortcuts and autostart are only logged.
        /// </summary>
        public static bool Install(bool autostart, bool silent, out string why)
        {
            why = "";
            string dir = ResolveInstallDir();
            try { Directory.CreateDirectory(dir); }
            catch (Exception e) { why = "建不了安装目录 " + dir + "：" + e.Message; return false; }
            // The log file is redirected before the first write, so the whole run lands in
            // install.log inside the chosen directory.
            Log.FilePath = Path.Combine(dir, "install.log");
            Log.Silent = silent;
            Log.Write("▶ 开始安装到 " + dir);

            // 1) 找网易云（找不到就弹个选择框）
            string netease = Util.FindNetease();
            // In silent mode there is no one to answer a file dialog, so a missing client aborts.
            if (string.IsNullOrEmpty(netease))
            {
                if (silent) { why = "没找到 cloudmusic.exe（找过默认路径、常见路径、注册表）"; return false; }
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = "没自动找到网易云，请指定 cloudmusic.exe";
                    ofd.Filter = "cloudmusic.exe|cloudmusic.exe|可执行文件 (*.exe)|*.exe";
                    if (ofd.ShowDialog() != DialogResult.OK) { why = "用户取消了选择网易云路径"; return false; }
                    netease = ofd.FileName;
                }
            }
            Log.Write("✔ 网易云：" + netease);

            // 1.5) 这个工具只支持 3.x（CEF 内核）的网易云
            string cefDir;
            // The version gate comes before EnsureNode, so an unsupported client stops the install
            // before any Node download.
            bool isCef = IsCefVersion(netease, out cefDir);
            if (!isCef)
            {
                why = "你的网易云是 2.x / 旧版（安装目录里没有 libcef.dll），本工具只支持 3.x CEF 版。请先把网易云升级到 3.x，再点「安装」。";
                Log.Write("❌ " + why);
                return false;
            }
            Log.Write("✔ 网易云版本检测：3.x CEF ✅（" + Path.Combine(cefDir, "libcef.dll") + " 存在）");

            // 2) Node 运行时 —— 没有就下载到安装目录
            string node;
            // EnsureNode may download into the install directory, which is why that directory is
            // created first.
            if (!EnsureNode(dir, silent, out node, out why)) return false;

            // 3) 从源目录把要用到的文件整份搬进安装目录
            string src = ResolveSourceDir();
            Log.Write("  源目录：" + src);
            int copied = 0, missing = 0;
            // A file that is missing from the source only increments missing; server.js, checked
            // below, is the one file the install cannot do without.
            foreach (string name in Program.RuntimeFiles)
            {
                try
                {
                    string from = Path.Combine(src, name);
                    string to = Path.Combine(dir, name);
                    if (!File.Exists(from)) { missing++; continue; }
                    // When reinstalling from the install directory itself, source and target are
                    // the same file; File.Copy onto itself would throw, so the file is skipped.
                    if (string.Equals(Path.GetFullPath(from), Path.GetFullPath(to), StringComparison.OrdinalIgnoreCase)) continue;
                    File.Copy(from, to, true);
                    copied++;
                    Log.Write("  已复制文件：" + name);
                }
                catch (Exception e) { Log.Write("  ⚠ 复制 " + name + " 失败：" + e.Message); }
            }
            Log.Write("✔ 文件复制完成（" + copied + " 个，源目录里没有 " + missing + " 个）");
            // The copy loop's existence check is done on the install directory, so a server.js
            // left from an earlier install also satisfies it.
            if (!File.Exists(Path.Combine(dir, "server.js")))
            {
                why = "安装目录里没有 server.js —— 源目录不对（" + src + "）";
                return false;
            }

            // 4) 把自己复制进安装目录当卸载器（复制不动？那快捷方式就直接指向原位置）
            string selfExe = Path.Combine(dir, SelfExeName);
            try
            {
                // No copy is made when this process already runs from the install directory. If
                // the copy fails, selfExe falls back to the running executable, so the shortcuts
                // and Run value point there instead.
                if (!string.Equals(Path.GetFullPath(SelfExePath), Path.GetFullPath(selfExe), StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(SelfExePath, selfExe, true);
                    Log.Write("  已复制文件：" + SelfExeName);
                }
            }
            catch (Exception e) { Log.Write("⚠ 把自己复制到安装目录失败（快捷方式改指向原位置）：" + e.Message); selfExe = SelfExePath; }

            // 5) 生成启动脚本 service.cmd（输出进 service.log）
            string cmd = Path.Combine(dir, "service.cmd");
            try
            {
                // cmd.exe reads the batch file in the console code page, so a non-ASCII Node path
                // could be garbled; the portable Node is then named relative to the script, any
                // other Node is expected on PATH.
                string nodeRef = IsAscii(node) ? "\"" + node + "\""
                    : string.Equals(node, NodeSetup.FindPortable(dir), StringComparison.OrdinalIgnoreCase) ? "\"%~dp0node\\node.exe\"" : "node";
                string content =
                    "@echo off\r\n" +
                    "cd /d \"%~dp0\"\r\n" +
                    nodeRef + " \"%~dp0server.js\" >> \"%~dp0service.log\" 2>&1\r\n";
                // The UTF-8 encoder is created without a byte-order mark, so the file's first
                // bytes are the @echo off line itself.
                File.WriteAllText(cmd, content, new UTF8Encoding(false));
                Log.Write("  已生成 service.cmd（隐藏窗口起数据桥）");
            }
            catch (Exception e) { Log.Write("⚠ 生成 service.cmd 失败：" + e.Message); }

            // 6) 写 install.json
            InstallInfo info = new InstallInfo();
            info.InstallDir = dir;
            info.NeteasePath = netease;
            info.NodePath = node;
            info.SourceDir = src;
            info.AutoStart = autostart;
            info.IsCef = isCef;
            // 把 Steam 壁纸库 (431960) 探出来留着 —— server.js 后面还会按自己的方式再探一遍
            string workshop = DetectWorkshopDirQuick();
            info.WorkshopDir = workshop;
            string weHow;
            info.WallpaperEngineDir = DetectWallpaperEngine(out weHow);
            // The timestamp is recorded in local time as a plain string.
            info.InstalledAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (!string.IsNullOrEmpty(workshop))
                Log.Write("✔ 壁纸库：" + workshop + "（server.js 还会再自己多来源探一遍）");
            else
                Log.Write("  没探到 Steam 壁纸库；可以把 mp4 放进 " + Path.Combine(dir, "wallpapers") + " 当壁纸");
            try
            {
                string wdir = Path.Combine(dir, "wallpapers");
                Directory.CreateDirectory(wdir);
            }
            catch (Exception e) { Log.Write("  ⚠ 建 wallpapers 目录失败：" + e.Message); }
            // Unlike the other side steps, a failed Save aborts the install, because
            // ResolveInstallDir and LoadOrDefault rely on install.json being present.
            try { info.Save(); Log.Write("✔ 已写入 " + InstallInfo.StatePath(dir)); }
            catch (Exception e) { why = "写 install.json 失败：" + e.Message; return false; }

            // 6.5) 自带壁纸 + Wallpaper Engine 桌面壁纸工程 —— 这一步出错不影响其它功能
            try { ApplyBundledWallpapersAndWe(src, dir, info.WallpaperEngineDir); }
            catch (Exception e) { Log.Write("  ⚠ 自带壁纸 / Wallpaper Engine 这一步出错（不影响其它功能）：" + e.Message); }

            // 7) 快捷方式（桌面 + 开始菜单）
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string lnkDesktop = Path.Combine(desktop, "网易云动态壁纸.lnk");
            try
            {
                // The desktop shortcut passes "start --notify", while the Start menu entries pass
                // "" and "uninstall"; Uninstall deletes these exact names.
                Util.CreateShortcut(lnkDesktop, selfExe, "start --notify", dir, "网易云动态壁纸：一键启动动态壁纸");
                Log.Write("✔ 已创建桌面快捷方式：" + lnkDesktop);
            }
            catch (Exception e) { Log.Write("⚠ 创建桌面快捷方式失败：" + e.Message); }
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "网易云动态壁纸");
            try
            {
                Directory.CreateDirectory(startMenu);
                Util.CreateShortcut(Path.Combine(startMenu, "网易云动态壁纸.lnk"), selfExe, "", dir, "网易云动态壁纸");
                Util.CreateShortcut(Path.Combine(startMenu, "卸载 网易云动态壁纸.lnk"), selfExe, "uninstall", dir, "卸载 网易云动态壁纸");
                Log.Write("✔ 已创建开始菜单项：" + startMenu);
            }
            catch (Exception e) { Log.Write("⚠ 创建开始菜单项失败：" + e.Message); }

            // 8) 开机自启
            SetAutoStart(autostart, selfExe, dir);

            Log.Write("✅ 安装完成。");
            return true;
        }

        // -----------------------------------------------------------
        //  安装时把「自带壁纸」和「Wallpaper Engine 桌面壁纸工程」一起落地：
        //
        //  1) 自带壁纸：源目录 wallpapers\ 里的文件 → 复制进安装目录 wallpapers\
        //     已经有同名文件就保留，绝不覆盖。
        //
        //  2) 桌面壁纸工程：源目录「桌面壁纸(Wallpaper Engine)」→ WE 的
        //     projects\myprojects\netease-wallpaper\
        //     已经有同名工程时，交互模式下弹窗问（覆盖 / 保留原样），否则保留；没探测到 WE 就不动它。
        private static void ApplyBundledWallpapersAndWe(string srcDir, string installDir, string weDir)
        {
            // Messages are collected here so that interactive mode shows a single box at the end
            // instead of one per step.
            List<string> notes = new List<string>();

            // —— 1) 自己的壁纸 ——
            string wdir = Path.Combine(installDir, "wallpapers");
            try { Directory.CreateDirectory(wdir); }
            catch (Exception e) { Log.Write("  ⚠ 建 wallpapers 目录失败：" + e.Message); }
            // have counts only video files in the package, while added and kept count every file
            // copied or skipped.
            int have = 0, added = 0, kept = 0;
            try
            {
                string from = Path.Combine(srcDir, "wallpapers");
                if (Directory.Exists(from))
                {
                    foreach (string f in Directory.GetFiles(from))
                    {
                        string name = Path.GetFileName(f);
                        bool video = IsVideoFile(name);
                        if (video) have++;
                        string to = Path.Combine(wdir, name);
                        // A file already in the destination is kept. Copying with overwrite false
                        // also throws, and is only logged, if the name appears in the meantime.
                        if (File.Exists(to)) { kept++; Log.Write("  壁纸已存在，保留你自己那份（不覆盖）：wallpapers\\" + name); continue; }
                        try
                        {
                            File.Copy(f, to, false);
                            added++;
                            Log.Write("  已放入自带壁纸：wallpapers\\" + name + (video ? "（" + SizeText(f) + "）" : ""));
                        }
                        catch (Exception e) { Log.Write("  ⚠ 复制自带壁纸 " + name + " 失败：" + e.Message); }
                    }
                }
            }
            catch (Exception e) { Log.Write("  ⚠ 读包里的 wallpapers\\ 失败：" + e.Message); }

            // avail counts videos in the destination after copying, so files the user added
            // earlier are included.
            int avail = 0;
            try
            {
                foreach (string f in Directory.GetFiles(wdir))
                    if (IsVideoFile(f)) avail++;
            }
            catch { }
            if (have > 0)
                Log.Write("✔ 自带壁纸：包里带了 " + have + " 个，新放进 " + added + " 个，跳过同名 " + kept + " 个；" + wdir + " 现在有 " + avail + " 个视频壁纸");
            else
                Log.Write("  这个包里没有自带壁纸（打包时 wallpapers\\ 是空的）；你可以自己把 mp4 丢进 " + wdir);

            // —— 2) Wallpaper Engine 桌面壁纸工程 ——
            string weSrc = Path.Combine(srcDir, WeBundleSubDir);
            bool haveWe = false;
            // The bundle counts as present only if its project.json exists.
            try { haveWe = File.Exists(Path.Combine(weSrc, "project.json")); } catch { }
            // 给用户看的提示都先攒起来，最后（交互模式下）只弹一个框
            string wallpaperTip = have > 0
                ? "包里自带的 " + have + " 个壁纸已经放进 " + wdir + "，在换壁纸页面上点一下就能用"
                : "你还可以自己把任意 mp4 放进 " + wdir + "，换壁纸页面上就能看到";

            if (!string.IsNullOrEmpty(weDir))
            {
                Log.Write("✔ 探测到 Wallpaper Engine：" + weDir);
                Log.Write("  可以在 WE 里用「桌面壁纸」：把正在播的歌（封面 + 歌名 + 滚动歌词）画到真实桌面上。");
                notes.Add("探测到 Wallpaper Engine：" + weDir);
                notes.Add("");
                string target = Path.Combine(weDir, "projects", "myprojects", WeProjectName);
                bool same = false;
                // A path that cannot be normalised leaves same false, so the later branches
                // decide.
                try { same = string.Equals(Path.GetFullPath(weSrc), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase); }
                catch { }

                if (!haveWe)
                {
                    Log.Write("  安装包目录里没有「" + WeBundleSubDir + "」这个文件夹（打包时没带，或你是从安装目录重装的）—— 跳过这一步。");
                    notes.Add("不过这个安装包的目录里没有「" + WeBundleSubDir + "」文件夹，所以没有可装的东西。");
                    notes.Add("（从解压出来的那个包里装就会带上；从安装目录里重装才会这样，已经装好的不受影响。）");
                }
                else if (same)
                {
                    // 源和目标是同一个目录 —— 没东西可补
                    Log.Write("  桌面壁纸工程已经在那个位置（源和目标相同），不用复制：" + target);
                    notes.Add("桌面壁纸工程已经装好了：" + target);
                }
                else if (Directory.Exists(target))
                {
                    bool overwrite = false;
                    // Outside interactive mode, overwrite stays false and an existing project is
                    // always kept.
                    if (Interactive)
                    {
                        DialogResult r = MessageBox.Show(
                            "探测到 Wallpaper Engine。\n\n" +
                            "桌面壁纸工程已经存在：\n" + target + "\n\n" +
                            "要用这个安装包里的那份覆盖它吗？\n" +
                            "（选「否」= 保留你现在这份，桌面壁纸照常能用）",
                            "网易云动态壁纸", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        overwrite = (r == DialogResult.Yes);
                    }
                    if (overwrite)
                    {
                        // Overwriting merges: files in the package replace their namesakes, and
                        // files that exist only in the target stay.
                        if (CopyDir(weSrc, target, true))
                        {
                            Log.Write("✔ 已用包里的桌面壁纸工程覆盖：" + target);
                            notes.Add("桌面壁纸工程已更新：" + target);
                        }
                        else
                        {
                            Log.Write("  ⚠ 覆盖桌面壁纸工程失败（原来那份还在，不影响使用）");
                            notes.Add("桌面壁纸工程覆盖失败，你原来那份还在。");
                        }
                    }
                    else
                    {
                        Log.Write("  桌面壁纸工程已存在，保留原样（没有覆盖）：" + target);
                        notes.Add("桌面壁纸工程已经存在，按你的选择保留了原来那份（没有覆盖）。");
                    }
                }
                else
                {
                    string ourRoot = Path.Combine(weDir, "projects", "myprojects");
                    // A failure here is ignored because CopyDir creates the target, with its
                    // parents, itself and reports any failure.
                    try { Directory.CreateDirectory(ourRoot); } catch { }
                    if (CopyDir(weSrc, target, true))
                    {
                        Log.Write("✔ 已把桌面壁纸工程装到：" + target);
                        notes.Add("桌面壁纸工程已装好：" + target);
                    }
                    else
                    {
                        Log.Write("  ⚠ 桌面壁纸工程没复制成功（不影响网易云窗口的背景壁纸）");
                        notes.Add("桌面壁纸工程没能复制过去 —— 不影响网易云窗口的背景壁纸。");
                    }
                }
                notes.Add("");
                notes.Add("怎么用：WE → 上方「已安装」→ 找「网易云音乐 · 桌面歌词」双击应用；");
                notes.Add("列表里没有就退出 WE 再打开。细节看那个目录里的 README.md。");
                Log.Write("  用法见工程目录里的 README.md（WE →「已安装」→「网易云音乐 · 桌面歌词」）。");
            }
            else
            {
                Log.Write("• 没探测到 Wallpaper Engine —— 这**不影响**主要功能，属于正常情况：");
                Log.Write("   · 「桌面壁纸」（把歌画到真实桌面）需要 Wallpaper Engine，暂时用不了；");
                Log.Write("   · 「网易云窗口的背景壁纸」照常能用：启动后打开 http://127.0.0.1:" + 3210 + "/switch");
                Log.Write("     " + wallpaperTip + "。");
                Log.Write("   · 想要桌面壁纸：去 Steam 买 Wallpaper Engine（付费），装好后再点一次「安装」。");
                Log.Write("   （探测是读注册表和常见目录 —— 装在非默认位置时有可能探不到，不代表一定没装。）");
                notes.Add("这台电脑上没探测到 Wallpaper Engine —— 这只是说明，不是出错：");
                notes.Add("");
                notes.Add("• 「桌面壁纸」（把正在播的歌画到真实桌面上）需要 Wallpaper Engine，暂时用不了。");
                notes.Add("• 「网易云窗口的背景壁纸」照常能用，什么都不缺：");
                notes.Add("  " + wallpaperTip + "。");
                notes.Add("· 想要桌面壁纸：去 Steam 买 Wallpaper Engine（付费软件），装好后再点一次「安装」。");
                notes.Add("");
                notes.Add("（探测是读注册表和常见目录，装在非默认位置时有可能探不到 —— 不代表一定没装。）");
            }

            // Every branch above adds notes, so in interactive mode the user sees exactly one
            // summary box per install.
            if (Interactive && notes.Count > 0)
            {
                try { MessageBox.Show(string.Join("\n", notes.ToArray()), "网易云动态壁纸", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                catch (Exception e) { Log.Write("  ⚠ 弹提示失败（说明已经写在日志里了）：" + e.Message); }
            }
        }

        /// <summary>
        /// Works on either a bare name or a full path, because only the extension is compared.
        /// </summary>
        private static bool IsVideoFile(string name)
        {
            string ext = "";
            try { ext = Path.GetExtension(name).ToLowerInvariant(); } catch { }
            // The extension is lowercased before lookup, so "Clip.MP4" matches ".mp4". A name with
            // no extension gives "" and is rejected.
            return Array.IndexOf(VideoExt, ext) >= 0;
        }

        private static string SizeText(string file)
        {
            try
            {
                long n = new FileInfo(file).Length;
                // Sizes of at least 1 MiB use one decimal place: 5,242,880 bytes gives 5.0MB.
                // Smaller sizes use whole KB with a floor of 1: 300 bytes gives 1KB, and 1,048,575
                // bytes gives 1023KB.
                return n >= 1024 * 1024 ? (n / (1024.0 * 1024.0)).ToString("0.0") + "MB" : Math.Max(1, n / 1024) + "KB";
            }
            catch { return "?"; }
        }

        // 整个目录复制（含子目录）。overwrite=true 才覆盖同名文件
        private static bool CopyDir(string from, string to, bool overwrite)
        {
            try
            {
                Directory.CreateDirectory(to);
                // Trimming the trailing separator keeps the Substring offset exact. For example,
                // with from "X\proj\", the file "X\proj\a\b.json" maps to "a\b.json" under to.
                string src = from.TrimEnd('\\');
                foreach (string d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
                    Directory.CreateDirectory(Path.Combine(to, d.Substring(src.Length).TrimStart('\\', '/')));
                foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                    File.Copy(f, Path.Combine(to, f.Substring(src.Length).TrimStart('\\', '/')), overwrite);
                return true;
            }
            catch (Exception e)
            {
                Log.Write("  ⚠ 复制目录失败（" + from + " → " + to + "）：" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Any character above 127 counts as non-ASCII; this decides how service.cmd refers to
        /// Node.
        /// </summary>
        private static bool IsAscii(string s) { foreach (char c in s) if (c > 127) return false; return true; }

        public static void SetAutoStart(bool on, string exe, string workDir)
        {
            try
            {
                // The key is opened writable in the current user's hive, so no elevation is
                // needed.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (k == null) { Log.Write("⚠ 打不开 HKCU 的 Run 键，开机自启没设置"); return; }
                    if (on)
                    {
                        // At logon the executable runs with "service --silent"; the log text
                        // describes this as starting only the bridge.
                        k.SetValue("NeteaseWallpaper", "\"" + exe + "\" service --silent");
                        Log.Write("✔ 已设置开机自启（只启动数据桥，不会自动开网易云）");
                    }
                    else
                    {
                        // The value is deleted only if present, and throwOnMissingValue is false,
                        // so turning autostart off twice is harmless.
                        if (k.GetValue("NeteaseWallpaper") != null) k.DeleteValue("NeteaseWallpaper", false);
                        Log.Write("  开机自启：关");
                    }
                }
            }
            catch (Exception e) { Log.Write("⚠ 设置开机自启失败：" + e.Message); }
        }

        // -----------------------------------------------------------
        //  启动
        // -----------------------------------------------------------

        // 只拉起数据桥（不管网易云）。返回是否就绪
        public static bool StartServiceOnly(out string why)
        {
            // Returns true once the health URL answers; otherwise why explains which precondition
            // or wait failed.
            why = "";
            InstallInfo info = LoadOrDefault();
            Log.FilePath = Path.Combine(info.InstallDir, "install.log");
            // An already running bridge is reused, and the checks for files and service.cmd below
            // are skipped.
            if (Util.HttpOk(HealthUrl, 2000))
            {
                Log.Write("✔ 数据桥已经在跑（127.0.0.1:" + 3210 + "）");
                return true;
            }
            if (!File.Exists(Path.Combine(info.InstallDir, "server.js")))
            {
                why = "安装目录里没有 server.js（" + info.InstallDir + "）—— 请先点「安装」";
                return false;
            }
            string cmd = Path.Combine(info.InstallDir, "service.cmd");
            if (!File.Exists(cmd))
            {
                why = "找不到 " + cmd + " —— 请重新点一次「安装」";
                return false;
            }
            try
            {
                // The launch is not waited on; readiness is judged only by polling the health URL
                // below.
                Process.Start(new ProcessStartInfo(cmd)
                {
                    WorkingDirectory = info.InstallDir,
                    UseShellExecute = true,           // shell 拉起，父进程退了 node 照跑
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                Log.Write("  已拉起数据桥（隐藏窗口，日志 install 目录下的 service.log）");
            }
            catch (Exception e) { why = "启动数据桥失败：" + e.Message; return false; }

            // 40 rounds of 500 ms is the 20 seconds named in the message; each probe may add up to
            // 1.5 s more.
            for (int i = 0; i < 40; i++)
            {
                Thread.Sleep(500);
                if (Util.HttpOk(HealthUrl, 1500))
                {
                    Log.Write("✔ 数据桥就绪：http://127.0.0.1:" + 3210 + "/health");
                    return true;
                }
            }
            why = "等了 20 秒，127.0.0.1:" + 3210 + " 还是没起来。看看 " + Path.Combine(info.InstallDir, "service.log") + "（常见原因：端口被占、node 版本太老）";
            return false;
        }

        // 一键启动完整链路：数据桥 → 网易云（调试模式）→ 注入 → 打开换壁纸页面
        public static bool StartWallpaper(bool silent, bool notify, out string why)
        {
            why = "";
            // Using LoadOrDefault lets a start work even without install.json, with detected
            // paths.
            InstallInfo info = LoadOrDefault();
            Log.Silent = silent;
            Log.FilePath = Path.Combine(info.InstallDir, "install.log");
            Log.Write("▶ 启动动态壁纸");

            // The bridge must be up before the client is touched; on failure, why comes from
            // StartServiceOnly.
            if (!StartServiceOnly(out why)) return false;

            string netease = info.NeteasePath;
            if (string.IsNullOrEmpty(netease) || !File.Exists(netease)) netease = Util.FindNetease();
            if (string.IsNullOrEmpty(netease)) { why = "找不到网易云的 cloudmusic.exe —— 请重新「安装」并在弹窗里指定它"; return false; }

            // Two probes give three cases: running without debug mode (restart needed), not
            // running (start it), or running with debug mode (nothing to do).
            bool dbgUp = Util.HttpOk(DebugUrl, 1500);
            bool running = Util.NeteaseRunning();
            if (running && !dbgUp)
            {
                // 在跑但不是调试模式 —— 注入不进去，得重启（图形操作，先问用户）
                string ask = "网易云正在运行，但**不是调试模式**（" + 9222 + " 端口不通），现在没法把壁纸注入进去。\n\n" +
                             "要现在重启一次网易云吗？（会中断当前播放几秒）";
                // The restart is offered only when a dialog is possible and wanted; otherwise the
                // method returns an error and leaves the running client alone.
                if (!silent && notify)
                {
                    DialogResult dr = MessageBox.Show(ask, "网易云动态壁纸", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (dr != DialogResult.Yes) { why = "网易云不是调试模式，需要重启一次才能注入（用户选择了稍后）"; return false; }
                    RestartNetease(netease);
                }
                else
                {
                    why = "网易云正在运行但不是调试模式（" + 9222 + " 不通）—— 要在图形界面上点「启动」并同意一键重启，才能注入。";
                    return false;
                }
            }
            else if (!running)
            {
                Log.Write("  网易云没在跑，用调试模式启动它…");
                StartNetease(netease);
            }
            else
            {
                Log.Write("✔ 网易云已在调试模式运行（" + 9222 + " 端口可用）");
            }

            bool ok = false;
            // 30 probes with 700 ms pauses wait about 21 seconds, plus up to 1.2 s per probe; the
            // loop stops at the first success.
            for (int i = 0; i < 30; i++)
            {
                if (Util.HttpOk(DebugUrl, 1200)) { ok = true; break; }
                Thread.Sleep(700);
            }
            if (!ok) { why = "等了 20 秒，网易云调试端口 " + 9222 + " 仍不可用（可能被安全软件拦了，或客户端版本不支持这个启动参数）"; return false; }
            Log.Write("✔ 调试端口 " + 9222 + " 已就绪");

            string inject = Path.Combine(info.InstallDir, "inject-skin.mjs");
            if (!File.Exists(inject)) { why = "找不到 " + inject + " —— 请重新「安装」"; return false; }
            string node;
            // Node is checked again at start time, so a runtime removed since install is
            // re-resolved, or downloaded in silent mode.
            if (!EnsureNode(info.InstallDir, silent, out node, out why)) return false;

            string output, err;
            // The script runs with the install directory as working directory and a 60-second
            // limit; the message treats return code -1 as a timeout.
            int code = Util.Run(node, "\"" + inject + "\"", info.InstallDir, 60000, out output, out err);
            // Success is judged only by the glassApplied key appearing in stdout, whatever the
            // exit code.
            if (output.IndexOf("glassApplied") < 0)
            {
                // stderr is preferred for the message, and stdout is used when stderr is blank;
                // either is flattened and clipped by Shorten.
                why = "注入没成功" + (code == -1 ? "（超过 60 秒）" : "") + "：" + Shorten(string.IsNullOrWhiteSpace(err) ? output : err);
                return false;
            }
            // The printed counts come from the last occurrence of each key; -1 or "" means it
            // could not be read.
            int glass = JsonInt(output, "glassApplied");
            string vs = JsonStr(output, "videoSize");
            Log.Write("✔ 注入成功 ✅ 视频 " + vs + "，玻璃面板 " + glass + " 个");

            string url = "http://127.0.0.1:" + 3210 + "/switch";
            Log.Write("  打开换壁纸页面：" + url);
            Util.OpenBrowser(url);
            Log.Write("✅ 全部就绪。");
            return true;
        }

        /// <summary>
        /// Newlines become spaces and the text is clipped to 300 characters: a 500-character error
        /// keeps its first 300 plus an ellipsis.
        /// </summary>
        private static string Shorten(string s)
        {
            if (string.IsNullOrEmpty(s)) return "(没有任何输出)";
            s = s.Trim().Replace("\r", " ").Replace("\n", " ");
            return s.Length > 300 ? s.Substring(0, 300) + "…" : s;
        }

        // 结果 JSON 里同一个键可能出现两次，取最后一个
        private static int JsonInt(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return -1;
            // The pattern matches "key" : integer with optional spaces. For output
            // {"glassApplied":2,...,"glassApplied":3} it returns 3; it gives -1 when the key is
            // absent or the number does not fit in an int.
            MatchCollection ms = Regex.Matches(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?\\d+)");
            if (ms.Count == 0) return -1;
            int v;
            return int.TryParse(ms[ms.Count - 1].Groups[1].Value, out v) ? v : -1;
        }
        private static string JsonStr(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return "";
            // The value is captured up to the next double quote, so escape sequences are not
            // interpreted; a missing key gives "".
            MatchCollection ms = Regex.Matches(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"");
            return ms.Count > 0 ? ms[ms.Count - 1].Groups[1].Value : "";
        }

        public static void StartNetease(string exe)
        {
            try
            {
                // The client starts directly, without the shell, from its own folder, with the
                // debugging port that DebugUrl probes.
                Process.Start(new ProcessStartInfo(exe)
                {
                    Arguments = "--remote-debugging-port=" + 9222,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                });
                Log.Write("  已用 --remote-debugging-port=" + 9222 + " 启动网易云");
            }
            catch (Exception e) { Log.Write("⚠ 启动网易云失败：" + e.Message); }
        }

        // 安全重启：先优雅退出 cloudmusic.exe（只这一个），不行再强杀
        public static void RestartNetease(string exe)
        {
            Log.Write("  正在优雅关闭网易云…");
            try
            {
                // A close request goes to the main window of every cloudmusic process; a process
                // that fails this is skipped.
                foreach (Process p in Process.GetProcessesByName("cloudmusic"))
                {
                    try { p.CloseMainWindow(); } catch { }
                }
            }
            catch { }
            // Waits up to 20 × 400 ms = 8 seconds for the process to exit on its own.
            for (int i = 0; i < 20; i++)
            {
                if (!Util.NeteaseRunning()) break;
                Thread.Sleep(400);
            }
            if (Util.NeteaseRunning())
            {
                Log.Write("  它没自己退出，强制结束（只结束 cloudmusic.exe）…");
                try { foreach (Process p in Process.GetProcessesByName("cloudmusic")) { try { p.Kill(); } catch { } } } catch { }
                // The 1.5-second pause after killing gives the processes time to go before the new
                // instance starts.
                Thread.Sleep(1500);
            }
            StartNetease(exe);
        }

        // -----------------------------------------------------------
        //  卸载（清理进程 / 快捷方式 / 注册表 / 安装目录）
        // -----------------------------------------------------------
        public static bool Uninstall(bool purge, out string why)
        {
            why = "";
            // The directory comes from install.json when present, otherwise from the same
            // candidate rules Install used.
            InstallInfo info = LoadOrDefault();
            string dir = info.InstallDir;
            Log.FilePath = Path.Combine(dir, "install.log");
            Log.Write("▶ 开始卸载");

            // 1) 杀本机本目录的 node 进程（只这些）
            List<int> pids = Util.FindOurNodePids(dir);
            if (pids.Count == 0) Log.Write("  没有发现由本程序启动的 node 进程");
            foreach (int pid in pids)
            {
                try { Process p = Process.GetProcessById(pid); p.Kill(); Log.Write("  已结束 node pid " + pid); }
                catch (Exception e) { Log.Write("  ⚠ 结束 pid " + pid + " 失败：" + e.Message); }
            }
            // A short pause after the kills before the removal script runs.
            Thread.Sleep(600);

            // 2) 先让网易云注入层自己撤掉 —— 注入只在内存里、重启才会没，
            //    这一步让用户立刻看到界面恢复。
            string removeScript = Path.Combine(dir, "inject-skin.mjs");
            //    记录里的 Node 不可用时重新找一次
            string node = string.IsNullOrEmpty(info.NodePath) || !File.Exists(info.NodePath) ? NodeSetup.Resolve(dir, false) : info.NodePath;
            if (File.Exists(removeScript) && !string.IsNullOrEmpty(node))
            {
                try
                {
                    string o, e2;
                    // The injector runs with --remove and a 30-second limit; success is judged by
                    // skinCount in its output.
                    Util.Run(node, "\"" + removeScript + "\" --remove", dir, 30000, out o, out e2);
                    if (o.IndexOf("skinCount") >= 0) Log.Write("✔ 已还原网易云界面（注入层移除，背景透明/玻璃都恢复）");
                    else Log.Write("  ⚠ 还原没确认成功（网易云可能没在调试模式）：" + Shorten(e2));
                }
                catch (Exception e) { Log.Write("  ⚠ 还原失败：" + e.Message); }
            }
            else Log.Write("  ⚠ 跳过还原（找不到 inject-skin.mjs 或 node）");

            // 3) 快捷方式
            try
            {
                // These names match the shortcuts Install created, so only those entries are
                // removed.
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "网易云动态壁纸.lnk");
                if (File.Exists(lnk)) { File.Delete(lnk); Log.Write("✔ 已删除桌面快捷方式"); }
            }
            catch (Exception e) { Log.Write("  ⚠ 删桌面快捷方式失败：" + e.Message); }
            try
            {
                string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "网易云动态壁纸");
                if (Directory.Exists(menu)) { Directory.Delete(menu, true); Log.Write("✔ 已删除开始菜单项"); }
            }
            catch (Exception e) { Log.Write("  ⚠ 删开始菜单项失败：" + e.Message); }

            // 4) 开机自启
            SetAutoStart(false, "", dir);

            // 5) 安装目录（要用户勾选才删）
            if (purge)
            {
                Log.Write("  按要求删除安装目录 " + dir);
                try
                {
                    // 先删日志那份
                    try { if (File.Exists(Path.Combine(dir, "install.log"))) File.Delete(Path.Combine(dir, "install.log")); } catch { }
                    // A recursive delete fails if any file is locked, such as the copy of this
                    // executable when it runs from here.
                    Directory.Delete(dir, true);
                    Log.Write("✔ 安装目录已删除");
                }
                catch (Exception e)
                {
                    Log.Write("  ⚠ 安装目录没能完全删掉（多半是本程序自己还在里面运行）：" + e.Message);
                    // why is set here, but the method still returns true below, so callers must
                    // check why to notice a partial purge.
                    why = "安装目录没删干净：" + e.Message + "。关掉本程序窗口后再手动删除 " + dir + " 即可。";
                }
            }
            else Log.Write("  安装目录保留：" + dir + "（想删就勾上界面上的选项，或加 --purge）");

            Log.Write("✅ 卸载完成。你的歌单、下载、网易云安装目录都没动。");
            // Apart from a purge failure noted in why, steps that fail are only logged, and
            // uninstall reports success.
            return true;
        }

        // 这几个开关给 --self-test 用（模拟一台没 node / 没装 WE 的干净机器）
        public static bool ForceNodeMissing = false;
        public static bool ForceNoWallpaperEngine = false;
        /// <summary>
        /// Empty means normal detection; any other value replaces the scan in
        /// DetectWallpaperEngine.
        /// </summary>
        public static string ForceWallpaperEngineDir = "";   // 非空：强制用这个目录当 WE 目录（测试用）
        // 交互模式：弹「要不要覆盖桌面壁纸工程？」和安装说明框
        // 静默装保持 false（不在无人值守场景里弹框）
        public static bool Interactive = false;

        /// <summary>
        /// The entries are lowercase because IsVideoFile lowercases the extension before looking it
        /// up.
        /// </summary>
        private static readonly string[] VideoExt = new string[] { ".mp4", ".webm", ".mkv", ".mov" };
    }
}
