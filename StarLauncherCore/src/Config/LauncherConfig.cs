/*
 * Instance fields mirror version.json. The static fields are shared settings, and Json.NET does
 * not read or write static members.
 */
namespace Star.LauncherCore
{
    /// <summary>
    /// CDN上的version.json
    /// </summary>
    [System.Serializable]
    public class LauncherConfig
    {
        /// <summary>
        /// 临时目录，Updater中写死了temp/Update与temp/updateFileList.json，两者必须一致
        /// </summary>
        public static string tempDirectory = "temp";

        /// <summary>
        /// 一个下载分块的字节数
        /// </summary>
        public static long minChunkSize = 4 * 1024 * 1024;

        public string launcherVersion;
        public string h5Host;           //多个域名以;分隔
        public string gameId;
        public string gameName;
        public string defaultInstallPath;
        public string exePath;
        public string gameVersion;
        /// <summary>
        /// DownloadManager splits this on ';', trims each entry and skips empty ones, so "a; b;"
        /// yields two hosts.
        /// </summary>
        public string cdn;              //多个地址以;分隔
        public string reportUrl;
        public string buildType;
        public string channel;
        public string gameClass;
        public string gameUserData;
        public string cpsid;
    }
}
