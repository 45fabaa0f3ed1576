using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NeteaseWallpaper.Tests
{
    // A fresh $HOME prepared by stubs/setup.sh; runs the built exe there as a user does.
    sealed class Machine : IDisposable
    {
        public static readonly string Repo = FindRepo();
        public static readonly string Exe = Path.Combine(Repo, "src", "bin", "Debug", "net48", "网易云动态壁纸.exe");
        public readonly string Home;
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
        private readonly List<Process> started = new List<Process>();

        public Machine(string prefix = "nw-test-")
        {
            Home = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Home, "work"));
            Assert.Equal(0, Wait(Start("bash", "\"" + Path.Combine(Repo, "stubs", "setup.sh") + "\"", Home), 60000));
        }

        public string InstallDir { get { return Path.Combine(Home, ".local", "share", "NeteaseWallpaper"); } }
        public string InstallLog { get { return File.ReadAllText(Path.Combine(InstallDir, "install.log")); } }
        public string Player { get { return Path.Combine(Home, ".local", "share", "cloudmusic-stub", "cloudmusic.exe"); } }
        public string AutoStartValues
        {
            get { return File.ReadAllText(Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml")); }
        }

        // mono 网易云动态壁纸.exe <args>; returns the exit code
        public int Run(string args)
        {
            Process p = Start("mono", "\"" + Exe + "\" " + args, Path.Combine(Home, "work"));
            return Wait(p, 120000);
        }

        // What service.cmd does: node server.js in the install folder; waits for /health
        public void StartBridge()
        {
            started.Add(Start("node", "server.js", InstallDir));
            WaitFor("http://127.0.0.1:3210/health");
        }

        // Started in $HOME and killed when the test ends
        public void StartKept(string exe, string args)
        {
            started.Add(Start(exe, args, Home));
        }

        // Polls the URL for up to 10 s
        public static void WaitFor(string url)
        {
            for (int i = 0; i < 100 && !HttpOk(url); i++) Thread.Sleep(100);
        }

        // Kills the player; waits until no process of that name is left (zombies included)
        public static void KillPlayers()
        {
            for (int i = 0; i < 150; i++)
            {
                Process[] ps = Process.GetProcessesByName("cloudmusic");
                if (ps.Length == 0) return;
                foreach (Process p in ps) { try { p.Kill(); } catch { } }
                Thread.Sleep(100);
            }
        }

        public static bool HttpOk(string url)
        {
            try
            {
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                req.Timeout = 1000;
                req.Proxy = null;
                using (req.GetResponse()) return true;
            }
            catch { return false; }
        }

        public void Dispose()
        {
            foreach (Process p in started) { try { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); } catch { } }
            KillPlayers();
            try { Directory.Delete(Home, true); } catch { }
        }

        private Process Start(string exe, string args, string dir)
        {
            ProcessStartInfo si = new ProcessStartInfo(exe, args) { WorkingDirectory = dir, UseShellExecute = false };
            si.EnvironmentVariables["HOME"] = Home;
            si.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (KeyValuePair<string, string> kv in Env) si.EnvironmentVariables[kv.Key] = kv.Value;
            return Process.Start(si);
        }

        private static int Wait(Process p, int ms)
        {
            if (!p.WaitForExit(ms)) { p.Kill(); return -1; }
            return p.ExitCode;
        }

        private static string FindRepo()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "stubs", "setup.sh"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }
    }
}
