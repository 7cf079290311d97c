/*
 * Holds the publish settings and fills them from up to three sources: a local publishConfig.json
 * or a file named by -config, command-line -name value overrides, and, through LoadConfig only,
 * the version.json served by the configured cdn. LoadConfig caches one shared instance until asked
 * to reload, while LoadFromArgs builds a fresh one on each call. Save writes the object back as
 * indented JSON.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Star.LauncherCore.PublishTool
{
    /// <summary>
    /// 发布配置
    /// </summary>
    public class PublishConfig
    {
        public const string VERSION = "1.0.0";

        /// <summary>
        /// 发布工程名
        /// </summary>        
        public string appName { get; set; } = "Launcher";
        /// <summary>
        /// 游戏版本
        /// </summary>
        public string gameVersion { get; set; } = "1.0.0";
        /// <summary>
        /// 发布工程所在目录
        /// </summary>
        public string projectFolder { get; set; } = "../../../../";
        /// <summary>
        /// 发布目录文件夹
        /// </summary>
        public string publishFolder { get; set; } = "publish";       

        /// <summary>
        /// 发布的启动器版本
        /// </summary>
        public string launcherVersion { get; set; } = "1.0.0";
        /// <summary>
        /// H5域名
        /// </summary>
        public string h5Host { get; set; } = "http://xxx/h5";

        /// <summary>
        /// 游戏ID
        /// </summary>
        public string gameId { get; set; } = "xxx";

        /// <summary>
        /// 游戏下载服务器
        /// </summary>
        public string cdn { get; set; } = "http://xxx";

        /// <summary>
        /// 远端日志服务器
        /// </summary>
        public string reportUrl { get; set; } = "http://203.0.113.15:82";

        /// <summary>
        /// 构建类型
        /// </summary>
        public string buildType { get; set; } = "1";

        /// <summary>
        /// 安装包是否压缩到一个文件内。
        /// </summary>
        public bool gameCompress { get; set; } = true;

        /// <summary>
        /// 游戏中文名，不能包含以下字符 <>:"/\|?*
        /// </summary>
        public string gameName { get; set; } = "xxx";
        /// <summary>
        /// 游戏启动入口路径
        /// </summary>
        public string gameExe { get; set; } = "xxx.exe";

        /// <summary>
        /// 默认安装路径
        /// </summary>
        public string defaultInstallPath { get; set; } = "xxx";

        /// <summary>
        /// 游戏下载成功后执行的安装脚本
        /// </summary>
        public string installScript { get; set; } = "";

        /// <summary>
        /// 游戏的实现类名
        /// </summary>
        public string gameClass { get; set; } = "None";

        /// <summary>
        /// 游戏的用户自定义数据，启动游戏时会传递给游戏
        /// </summary>
        public string gameUserData { get; set; } = "None";

        /// <summary>
        /// 上传安装包到远程服务器
        /// </summary>
        public bool enableRemote { get; set; } = false;

        /// <summary>
        /// 上传到远程服务器后，删除本地的发布文件
        /// </summary>
        public bool deleteFileAfterUpload { get; set; } = true;

        /// <summary>
        /// 编译厂家
        /// </summary>
        public string manufacturer { get; set; } = "Star";

        /// <summary>
        /// 用户协议页面，为空则表示没有该页面
        /// </summary>
        public string userAgreement { get; set; } = "http://www.baidu.com";

        /// <summary>
        /// 隐私协议页面，为空则表示没有该页面
        /// </summary>
        public string privacyAgreement { get; set; } = "http://www.4399.com";

        /// <summary>
        /// The initializer runs for every new instance, including JSON deserialization, so a file
        /// without a guid gets a new random one on each load until it is saved.
        /// </summary>
        public string guid { get; set; } = Guid.NewGuid().ToString();

        public int appWidth { get; set; } = 1278;
        public int appHeight { get; set; } = 730;

        public string channel { get; set; }
        /// <summary>
        /// These are public fields rather than properties. Newtonsoft still serializes them, and
        /// LoadFromArgs sets them through its FieldInfo branch.
        /// </summary>
        public bool development = true;
        public bool isSign = false;
        public string fingerPrint = "";

        public string gameFolder { get; set; }

        public string remoteHost { get; set; }

        public string remoteUser { get; set; }
        public string remotePassword { get; set; }

        public string subpackage_id { get; set; }
        public string package_id { get; set; }

        public string iconPath { get; set; }
        public string bgPath { get; set; }

        /// <summary>
        /// Cache used only by LoadConfig; LoadFromArgs neither reads nor sets it.
        /// </summary>
        private static PublishConfig s_config;

        /// <summary>
        /// Resolved against the current working directory each time it is read.
        /// </summary>
        public static string configPath => Path.GetFullPath("publishConfig.json");

        /// <summary>
        /// Returns the cached instance unless reload is true. Otherwise it loads configPath
        /// (publishConfig.json when null), uses defaults if the file is missing, and then lets
        /// MergeToRemote overwrite fields from the cdn.
        /// </summary>
        public static PublishConfig LoadConfig(string configPath = null, bool reload = false)
        {
            if(reload)
            {
                s_config = null;
            }

            if(s_config != null)
            {
                return s_config;
            }

            s_config = LoadConfigFromLocal(configPath);
            if(s_config == null) s_config = new PublishConfig();

            MergeToRemote(s_config);
            
            return s_config;
        }

        /// <summary>
        /// Fetches from the cdn already in config, and the remote cdn then replaces it. Any
        /// exception is swallowed, so a failed fetch does not stop loading.
        /// </summary>
        private static void MergeToRemote (PublishConfig config)
        {
            string remotePath = "version.json";
            try
            {
                var remoteConfig = WebUtil.LoadWebJsonConfig<LauncherConfig>(config.cdn, remotePath);
                config.gameVersion = remoteConfig.gameVersion;
                config.launcherVersion = remoteConfig.launcherVersion;
                config.gameExe = remoteConfig.exePath;
                config.gameName = remoteConfig.gameName;
                config.h5Host = remoteConfig.h5Host;
                config.defaultInstallPath = remoteConfig.defaultInstallPath;
                config.cdn = remoteConfig.cdn;
                config.reportUrl = remoteConfig.reportUrl;
                config.buildType = remoteConfig.buildType;
                config.channel = remoteConfig.channel;
                config.gameId = remoteConfig.gameId;
                // cpsid maps to subpackage_id. gameClass and gameUserData are not taken from the
                // remote file.
                config.subpackage_id = remoteConfig.cpsid;
            } 
            catch {
            }
        }

        /// <summary>
        /// 从命令行参数来加载配置
        /// </summary>
        public static PublishConfig LoadFromArgs(string[] args)
        {
            PublishConfig ret;
            int index = Array.IndexOf(args, "-config");
            if (index != -1)
            {
                if (index + 1 >= args.Length)
                {
                    throw new ArgumentException("-config 后缺少配置文件路径");
                }
                // The named JSON file is read directly, so a missing file throws here instead of
                // falling back to defaults.
                ret = JsonConvert.DeserializeObject<PublishConfig>(File.ReadAllText(args[index + 1]));
            }
            else 
            {
                ret = LoadConfigFromLocal(null);            
            }
            if (ret == null) ret = new PublishConfig();
            

            // Each -name value pair sets the public member called name (matched case-sensitively)
            // after Convert.ChangeType. For example, -gameVersion 2.0.1 -enableRemote true sets
            // "2.0.1" and true, and a value that does not convert throws. Since the loop stops one
            // short of the end, a trailing -name with no value is ignored.
            if (args.Length > 1)
            {
                for (int i = 0; i < args.Length - 1; i++)
                {
                    string str = args[i].Trim();
                    if (str.StartsWith("-"))
                    {
                        string key = str.Substring(1);
                        // -config matches no member and is passed over. A key that names a method
                        // is found, but neither branch sets it.
                        MemberInfo field = typeof(PublishConfig).GetMember(key).FirstOrDefault();
                        if (field != null)
                        {
                            string value = args[i + 1].Trim();
                            if(field is FieldInfo fieldInfo) 
                            {
                                object val = Convert.ChangeType(value, fieldInfo.FieldType);
                                fieldInfo.SetValue(ret, val);
                            }
                            else if(field is PropertyInfo propertyInfo) 
                            {
                                object val = Convert.ChangeType(value, propertyInfo.PropertyType);
                                propertyInfo.SetValue(ret, val);
                            }
                            // Skips the consumed value so it is never read as a key, even when
                            // nothing was set.
                            ++i;
                        }
                    }
                }
            }

            return ret;
        }

        protected static PublishConfig LoadConfigFromLocal(string path = null)
        {
            path = path ?? configPath;
            if (File.Exists(path))
            {
                // Read as UTF-8. A file that deserializes to null returns null, and callers then
                // fall back to defaults.
                return JsonConvert.DeserializeObject<PublishConfig>(File.ReadAllText(path, Encoding.UTF8));
            }

            return null;
        }

        public void Valid()
        {

        }

        /// <summary>
        /// Attributes are reset to Normal first so a read-only file can still be overwritten.
        /// </summary>
        public void Save(string path = null)
        {
            path = path ?? configPath;
            if(File.Exists(path)) 
            {
                var file = new FileInfo(path);
                file.Attributes = FileAttributes.Normal;
            }
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));            
        }

    }
}
