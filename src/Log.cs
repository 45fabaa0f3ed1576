using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace NeteaseWallpaper
{
    // 日志：追加到 FilePath（UTF-8），不静默时也打到控制台和主窗口的日志框。绝不抛异常
    static class Log
    {
        public static string FilePath = "";
        public static bool Silent = false;
        // 主窗口开着时指向它的日志框
        public static TextBox Box;

        public static void Write(string msg)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg;
            // 卸载时安装目录（连同日志）可能已经删了，写不进去就算了
            try { if (!string.IsNullOrEmpty(FilePath)) File.AppendAllText(FilePath, line + Environment.NewLine, Encoding.UTF8); } catch { }
            if (Silent) return;
            try { Console.WriteLine(line); } catch { }
            try
            {
                TextBox box = Box;
                if (box == null || box.IsDisposed) return;
                if (box.InvokeRequired) box.BeginInvoke(new Action<string>(Append), line);
                else Append(line);
            }
            catch { }
        }

        private static void Append(string line)
        {
            Box.AppendText(line + Environment.NewLine);
            Box.Update();
        }
    }
}
