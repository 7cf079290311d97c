/*
 * Settings read from config.json in the launcher's base directory. The config property parses the
 * file on first access and caches the result, so later edits to the file are not seen, and a
 * missing or malformed file throws at that first access.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace Star.LauncherCore
{
    /// <summary>
    /// 启动器目录下的config.json
    /// </summary>
    [System.Serializable]
    public class ApplicationConfig
    {
        public string version;
        public bool development;
        public int width;
        public int height;
        public string cdn;
        public string reportUrl;
        public string buildType;
        public string channel;
        public string application_id;
        public string subpackage_id;
        public string appKey;
        public string productCode;
        public string windowTitle;

        static ApplicationConfig s_config;

        public static ApplicationConfig config
        {
            get
            {
                // Uses BaseDirectory instead of the working directory, so the path does not depend
                // on how the process was started.
                return s_config ?? (s_config = JsonConvert.DeserializeObject<ApplicationConfig>(
                    File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"))));
            }
        }
    }
}
