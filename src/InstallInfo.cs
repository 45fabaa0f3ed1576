using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace NeteaseWallpaper
{
    // 安装目录里的 install.json：装在哪、用哪个网易云 / Node、从哪装的
    [DataContract]
    class InstallInfo
    {
        [DataMember] public string InstallDir = "";
        [DataMember] public string NeteasePath = "";
        [DataMember] public string NodePath = "";
        [DataMember] public string SourceDir = "";
        [DataMember] public bool AutoStart = false;
        [DataMember] public bool IsCef = false;
        [DataMember] public string WorkshopDir = "";
        [DataMember] public string WallpaperEngineDir = "";
        [DataMember] public string InstalledAt = "";

        public static string StatePath(string dir) { return Path.Combine(dir, "install.json"); }

        // 没装过 / 读不出来 → null
        public static InstallInfo Load(string dir)
        {
            try
            {
                string p = StatePath(dir);
                if (!File.Exists(p)) return null;
                using (FileStream fs = File.OpenRead(p))
                    return (InstallInfo)new DataContractJsonSerializer(typeof(InstallInfo)).ReadObject(fs);
            }
            catch { return null; }
        }

        public void Save()
        {
            using (FileStream fs = File.Create(StatePath(InstallDir)))
                new DataContractJsonSerializer(typeof(InstallInfo)).WriteObject(fs, this);
        }
    }
}
