using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace NeteaseWallpaper
{
    // 零碎工具：跑进程、找网易云、探 HTTP、快捷方式、找自己的 node 进程
    static class Util
    {
        // 隐藏窗口跑一个进程，收 UTF-8 输出。返回退出码；超时（进程被结束）或起不来返回 -1
        public static int Run(string exe, string args, string workDir, int timeoutMs, out string stdout, out string stderr)
        {
            stdout = "";
            stderr = "";
            try
            {
                using (Process p = new Process())
                {
                    p.StartInfo = new ProcessStartInfo(exe, args)
                    {
                        WorkingDirectory = workDir,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = Encoding.UTF8,
                        StandardErrorEncoding = Encoding.UTF8
                    };
                    p.Start();
                    Task<string> o = p.StandardOutput.ReadToEndAsync();
                    Task<string> e = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        return -1;
                    }
                    stdout = o.Result;
                    stderr = e.Result;
                    return p.ExitCode;
                }
            }
            catch (Exception ex) { stderr = ex.Message; return -1; }
        }

        // 找 cloudmusic.exe：默认安装路径 → 其它盘的常见路径 → 注册表（App Paths）。找不到返回 ""
        public static string FindNetease()
        {
            List<string> cands = new List<string>();
            foreach (string drive in new string[] { "C", "D", "E", "F" })
            {
                cands.Add(drive + @":\Program Files (x86)\NetEase\CloudMusic\cloudmusic.exe");
                cands.Add(drive + @":\Program Files\NetEase\CloudMusic\cloudmusic.exe");
                cands.Add(drive + @":\NetEase\CloudMusic\cloudmusic.exe");
                cands.Add(drive + @":\CloudMusic\cloudmusic.exe");
            }
            foreach (RegistryKey root in new RegistryKey[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (RegistryKey k = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\cloudmusic.exe"))
                    {
                        object v = k == null ? null : k.GetValue("");
                        if (v != null) cands.Add(v.ToString().Trim('"'));
                    }
                }
                catch { }
            }
            foreach (string p in cands)
            {
                try { if (File.Exists(p)) return p; } catch { }
            }
            return "";
        }

        // GET 一下，2xx 才算通；任何错误都是 false（不走代理）
        public static bool HttpOk(string url, int timeoutMs)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.Proxy = null;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    int c = (int)resp.StatusCode;
                    return c >= 200 && c < 300;
                }
            }
            catch { return false; }
        }

        public static bool NeteaseRunning()
        {
            try { return Process.GetProcessesByName("cloudmusic").Length > 0; }
            catch { return false; }
        }

        public static void OpenBrowser(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception e) { Log.Write("⚠ 打不开浏览器（" + e.Message + "），请手动打开 " + url); }
        }

        // 用 Windows 外壳的 WScript.Shell（COM，后期绑定）建 .lnk；失败就抛
        public static void CreateShortcut(string lnk, string target, string args, string workDir, string description)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) throw new InvalidOperationException("这台电脑没有 WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type st = sc.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
            st.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { args });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
            st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { description });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }

        // 命令行里带安装目录的 node.exe 进程（WMI 查 Win32_Process）；出任何错都给空表
        public static List<int> FindOurNodePids(string installDir)
        {
            List<int> pids = new List<int>();
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'node.exe'"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        string cl = (o["CommandLine"] ?? "").ToString();
                        if (cl.IndexOf(installDir, StringComparison.OrdinalIgnoreCase) >= 0) pids.Add(Convert.ToInt32(o["ProcessId"]));
                    }
                }
            }
            catch { return new List<int>(); }
            return pids;
        }
    }
}
