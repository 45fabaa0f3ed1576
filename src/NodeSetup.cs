/*
 * Locates a node.exe to run, or downloads a portable Node build when none is found. Resolve checks
 * the portable copy under installDir first and can then fall back to FindSystem, which scans PATH,
 * a fixed list of install folders and the registry. Provision asks each mirror's index.json for a
 * version through PickLatestLts and HttpGetString. It then streams the zip through the throttled
 * DownloadWithLimit, extracts and flattens the archive into installDir\node, and confirms that
 * node.exe runs. After a successful Provision, FindPortable and Resolve return that same
 * installDir\node\node.exe path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace NeteaseWallpaper
{
    // Zero-install path: probe the system Node (no network needed), or bootstrap a
    // portable Node into the App dir.
    internal static class NodeSetup
    {
        /// <summary>
        /// Both bases are used by appending "/index.json" for the version list and
        /// "/&lt;version&gt;/node-&lt;version&gt;-win-x64.zip" for the archive.
        /// </summary>
        const string MirrorPrimary = "https://npmmirror.com/mirrors/node";
        const string MirrorFallback = "https://nodejs.org/dist";
        /// <summary>
        /// That is 4,194,304 bytes; DownloadWithLimit divides the bytes received by this to get how
        /// many seconds the transfer should have taken so far.
        /// </summary>
        const double MaxBytesPerSec = 4 * 1024 * 1024;            // 4MB/s cap on the portable download
        /// <summary>
        /// PickLatestLts skips any version whose nearby text lacks this substring.
        /// </summary>
        const string ZipNamePattern = "win-x64-zip";

        /// <summary>
        /// Checks only installDir\node\node.exe, the exact place Provision fills; an exception from
        /// building the path, such as bad characters in installDir, yields "" instead of
        /// propagating.
        /// </summary>
        public static string FindPortable(string installDir)
        {
            try
            {
                string p = Path.Combine(installDir, "node", "node.exe");
                return File.Exists(p) ? p : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Order is PATH entries, then the fixed probe list, then the registry; the first file that
        /// exists wins, and the result is "" rather than null when nothing is found.
        /// </summary>
        public static string FindSystem()
        {
            try
            {
                string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                // Each entry is trimmed and tried in its own try, so one malformed PATH entry does
                // not stop the scan of the rest.
                foreach (string dir in path.Split(';'))
                {
                    if (string.IsNullOrWhiteSpace(dir)) continue;
                    try
                    {
                        string p = Path.Combine(dir.Trim(), "node.exe");
                        if (File.Exists(p)) return p;
                    }
                    catch { }
                }
            }
            catch { }

            // Fallback: known install locations + registry (covers installs not on PATH)
            string[] probes = new[]
            {
                @"C:\Program Files\nodejs\node.exe",
                @"C:\Program Files (x86)\nodejs\node.exe",
                @"D:\Program Files\nodejs\node.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "nodejs", "node.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "nodejs", "node.exe"),
            };
            // Some probes can resolve to the same folder, such as the ProgramFiles entry and the
            // literal C:\Program Files path; checking twice just repeats a File.Exists.
            foreach (string p in probes)
            {
                try { if (File.Exists(p)) return p; } catch { }
            }
            try
            {
                // A missing key gives null instead of throwing, which the rk check below handles.
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Node.js"))
                {
                    if (rk != null)
                    {
                        object ip = rk.GetValue("InstallPath");
                        if (ip != null)
                        {
                            // Trailing backslashes are trimmed before combining, so an InstallPath
                            // of C:\nodejs\ becomes C:\nodejs\node.exe.
                            string p = Path.Combine(ip.ToString().TrimEnd('\\'), "node.exe");
                            if (File.Exists(p)) return p;
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        // Portable first; the system Node is skipped when ignoreSystem is true.
        // Returns empty when neither exists.
        public static string Resolve(string installDir, bool ignoreSystem)
        {
            string p = FindPortable(installDir);
            if (!string.IsNullOrEmpty(p)) return p;
            // With ignoreSystem set, an empty result means no portable copy exists, even if node
            // is on PATH.
            if (ignoreSystem) return "";
            return FindSystem();
        }

        // Provision: put a portable Node into <installDir>\node\node.exe.
        // Queries index.json on npmmirror (or the official nodejs.org as fallback), picks the
        // highest LTS with a win-x64-zip, downloads it with a 4MB/s bandwidth cap, extracts to
        // installDir\node, flattens, verifies. The downloaded zip and the temporary extract
        // folder are removed either way.
        public static bool Provision(string installDir, Action<string> log,
            Action<double, string> progress, out string nodePath, out string why)
        {
            // Both out values are assigned up front so every path, including the catch, leaves
            // them defined; why stays empty only when ok ends up true.
            nodePath = "";
            why = "";
            string nodeDir = Path.Combine(installDir, "node");
            // The zip and the temporary extract folder sit beside the node folder inside
            // installDir, and the finally block deletes both.
            string zipFile = Path.Combine(installDir, "node-portable.zip");
            string extractDir = Path.Combine(installDir, "node-extract");
            bool ok;
            try
            {
                string version = null, baseUrl = null;
                // NODE_MIRROR (when set) takes the primary mirror's place
                string custom = Environment.GetEnvironmentVariable("NODE_MIRROR");
                // At most two mirrors are tried, in order, and the loop stops at the first one
                // that yields a version.
                string[] mirrors = new[] { string.IsNullOrEmpty(custom) ? MirrorPrimary : custom, MirrorFallback };
                foreach (string m in mirrors)
                {
                    try
                    {
                        log("正在从镜像查可用版本：" + m);
                        // A null or empty version moves on to the next mirror; an exception from
                        // the request or from parsing is caught below and does the same.
                        version = PickLatestLts(m + "/index.json");
                        if (!string.IsNullOrEmpty(version)) { baseUrl = m; break; }
                        log("  这个镜像没给出可用版本，换下一个");
                    }
                    catch (Exception ex) { log("  镜像不可用（" + ex.Message + "），换下一个"); }
                }
                if (string.IsNullOrEmpty(version))
                {
                    why = "两个镜像都拿不到 Node 版本列表（网络不通或被拦）。可以手动装 Node.js 18+ 后再点「安装」。";
                    ok = false;
                }
                else
                {
                    string url = baseUrl + "/" + version + "/node-" + version + "-win-x64.zip";
                    log("选中版本 " + version + "，开始下载（限速 4MB/s）：");
                    log("  " + url);
                    Stopwatch sw = Stopwatch.StartNew();
                    DownloadWithLimit(url, zipFile, progress);
                    sw.Stop();
                    // The file size is read after the download finishes; Math.Max(0.1, …) keeps
                    // the average-speed division finite when the download is near instant.
                    long bytes = new FileInfo(zipFile).Length;
                    log(string.Format("✔ 下载完成：{0:N1} MB，用时 {1:N1} 秒（平均 {2:N1} MB/s）",
                        bytes / 1048576.0, sw.Elapsed.TotalSeconds,
                        bytes / 1048576.0 / Math.Max(0.1, sw.Elapsed.TotalSeconds)));

                    log("正在解压…");
                    // A leftover extract folder is removed first, because
                    // ZipFile.ExtractToDirectory throws when a file it would write already exists.
                    if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
                    ZipFile.ExtractToDirectory(zipFile, extractDir);
                    // Take the first top-level folder of the archive that holds node.exe.
                    string inner = null;
                    // Only top-level folders are checked; node.exe nested deeper is not found,
                    // which leads to the failure branch.
                    foreach (string d in Directory.GetDirectories(extractDir))
                        if (File.Exists(Path.Combine(d, "node.exe"))) { inner = d; break; }
                    if (inner == null)
                    {
                        why = "解压出来的目录里没有 node.exe（压缩包可能不完整）";
                        ok = false;
                    }
                    else
                    {
                        // Any earlier portable install is deleted before the new files are moved
                        // in, so nodeDir holds only the new version.
                        if (Directory.Exists(nodeDir)) Directory.Delete(nodeDir, true);
                        Directory.CreateDirectory(nodeDir);
                        // Flattening moves the archive folder's files and subfolders up one level,
                        // so node.exe lands at nodeDir\node.exe, where FindPortable looks.
                        foreach (string f in Directory.GetFiles(inner))
                            File.Move(f, Path.Combine(nodeDir, Path.GetFileName(f)));
                        foreach (string d in Directory.GetDirectories(inner))
                            Directory.Move(d, Path.Combine(nodeDir, Path.GetFileName(d)));
                        log("✔ 已解压到 " + nodeDir);

                        nodePath = Path.Combine(nodeDir, "node.exe");
                        if (!File.Exists(nodePath))
                        {
                            why = "解压后没找到 " + nodePath;
                            ok = false;
                        }
                        else
                        {
                            // Success requires exit code 0 and standard output starting with "v",
                            // such as "v20.11.1"; Util.Run also receives installDir and 20000.
                            int vrc = Util.Run(nodePath, "--version", installDir, 20000, out string vo, out string ve);
                            string reported = (vo ?? "").Trim();
                            if (vrc == 0 && reported.StartsWith("v"))
                            {
                                log("✔ 便携版 Node 可用：" + reported + "（" + nodePath + "）");
                                ok = true;
                            }
                            else
                            {
                                why = "便携版 Node 装好了但跑不起来（退出码 " + vrc + "）：" + (ve ?? "").Trim();
                                // nodePath is cleared so a caller does not receive a binary that
                                // failed to run.
                                nodePath = "";
                                ok = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                why = "准备便携版 Node 失败：" + ex.Message;
                ok = false;
            }
            finally
            {
                // Cleanup errors are swallowed so that a locked file cannot replace the ok/why
                // result already decided.
                try { if (File.Exists(zipFile)) File.Delete(zipFile); } catch { }
                try { if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true); } catch { }
            }
            return ok;
        }

        // Very small JSON reader: walks index.json's top-level array of {version,date,lts,files}
        // and returns the highest "vX.Y.Z" that has both win-x64-zip in files and a non-false lts.
        static string PickLatestLts(string indexUrl)
        {
            // The 20000 ms limit applies to both the response wait and the stream reads in
            // HttpGetString.
            string json = HttpGetString(indexUrl, 20000);
            if (string.IsNullOrEmpty(json)) return null;
            // Find each {"version":"vX.Y.Z"...} segment and inspect the next 1000 characters
            // (head + files). This avoids pulling a full JSON library in for one file.
            string best = null;
            int bestMaj = -1, bestMin = -1, bestPatch = -1;
            // Only plain three-part numeric tags match, so a version string with any suffix is
            // ignored.
            foreach (Match m in Regex.Matches(json, "\"version\"\\s*:\\s*\"(v\\d+\\.\\d+\\.\\d+)\""))
            {
                int start = m.Index;
                // The window starts at the version key and is cut at the end of the text; if the
                // files list or the lts key lies beyond 1000 characters, that version is skipped.
                int end = Math.Min(json.Length, start + 1000);
                string window = json.Substring(start, end - start);
                if (window.IndexOf(ZipNamePattern) < 0) continue;
                var ltsM = Regex.Match(window,
                    "\"lts\"\\s*:\\s*(\"[^\"]*\"|true|false)");
                // lts passes when it is true or any quoted string, such as "lts":"Iron", and fails
                // only when it is literally false.
                if (!ltsM.Success || ltsM.Groups[1].Value == "false") continue;
                string tag = m.Groups[1].Value.Substring(1);
                string[] parts = tag.Split('.');
                int maj = int.Parse(parts[0]), min = int.Parse(parts[1]), patch = int.Parse(parts[2]);
                // Versions are compared numerically, field by field, so v20.11.1 beats v20.9.0
                // even though "9" sorts after "11" as text.
                if (maj > bestMaj || (maj == bestMaj && (min > bestMin ||
                    (min == bestMin && patch > bestPatch))))
                {
                    bestMaj = maj; bestMin = min; bestPatch = patch;
                    best = m.Groups[1].Value;
                }
            }
            return best;
        }

        static string HttpGetString(string url, int timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            // A null Proxy sends the request directly and ignores any system proxy setting.
            req.Proxy = null;
            req.UserAgent = "NeteaseWallpaper/1.0";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        // Streams from url to destFile with a MaxBytesPerSec cap, reporting (fraction, detail).
        static void DownloadWithLimit(string url, string destFile, Action<double, string> progress)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 60000;
            req.ReadWriteTimeout = 120000;
            req.Proxy = null;                                  // bypass any proxy
            req.UserAgent = "NeteaseWallpaper/1.0";

            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                long total = resp.ContentLength;               // -1 if unknown
                using (Stream src = resp.GetResponseStream())
                using (FileStream dst = File.Create(destFile))
                {
                    // Each Read returns up to 64 KB, and the throttle check runs once per chunk.
                    byte[] buf = new byte[64 * 1024];
                    long got = 0;
                    Stopwatch sw = Stopwatch.StartNew();
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        dst.Write(buf, 0, n);
                        got += n;
                        // Soft cap: if the downstream is faster than the cap, sleep a touch.
                        double expected = got / MaxBytesPerSec;
                        double elapsed = sw.Elapsed.TotalSeconds;
                        if (elapsed < expected)
                            Thread.Sleep((int)Math.Min(400.0, (expected - elapsed) * 1000.0));
                        if (progress != null)
                        {
                            // A fraction of -1 signals an unknown length; the detail text then
                            // shows only the megabytes received.
                            double frac = total > 0 ? (double)got / total : -1;
                            progress(frac, string.Format("{0:N1} MB{1}",
                                got / 1048576.0,
                                total > 0 ? string.Format(" / {0:N1} MB（{1:N0}%）", total / 1048576.0, frac * 100) : ""));
                        }
                    }
                }
            }
        }
    }
}
