/*
 * Publishes a game build. It lists the files under the configured game folder, optionally zips
 * them, and writes filelst_<version>.json under publishFolder/Game. OnStart then exports the
 * version config and uploads the zip, the version folder, the file list and version.json. For
 * version 1.2.0, the list is uploaded as Game/filelst_1.2.0.json and the folder as Game/1.2.0/.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Star.LauncherCore.PublishTool;

namespace Star.LauncherCore.PublishTool
{
    public class GameVersionPipeline : BasePipeline
    {
        protected override string baseFolder { get => m_folder; }


        readonly string m_folder;

        readonly string m_version;

        public GameVersionPipeline(PublishConfig config) : base(config)
        {
            m_folder = config.gameFolder;
            m_version = config.gameVersion;
        }

        protected override void CheckConfig()
        {
            base.CheckConfig();
            // Only the game folder is checked here, and a missing folder stops the pipeline before
            // any files are written.
            if (!Directory.Exists(m_folder))
            {
                throw new FileNotFoundException("程序目录 没有找到");
            }
        }

        protected override async Task OnStart()
        {
            var config = GenVersion();
            Progress(0.99f, $"导出$filelst_{m_version}.json");

            var json = JsonConvert.SerializeObject(config, Formatting.Indented);
            var fileListPath = Path.Combine(versionFolder, $"filelst_{m_version}.json");
            FileUtils.WriteAllText(fileListPath, json);
            ExportVersionConfig();

            // The zip is uploaded only when compression produced one in GenVersion.
            if (m_config.gameCompress)
            {
                UploadToRemote(zipPath, $"{folderName}/{zipName}");
            }
            UploadToRemote(publishFolder, $"{folderName}/{m_version}/");
            UploadToRemote(fileListPath, $"{folderName}/filelst_{m_version}.json");

            var configPath = Path.Combine(m_config.publishFolder, "version.json");
            UploadToRemote(configPath, "version.json");


            await Task.Yield();
        }

        static string[] s_filters = { ".meta", ".manifest" };

        /// <summary>
        /// Keeps every file under the game folder except three groups: paths containing ~, names
        /// ending in .meta or .manifest, and paths containing ButDontShipItWithYourGame unless they
        /// also contain BurstDebugInformation_DoNotShip. All of these tests are case-sensitive.
        /// </summary>
        protected override string[] CollectFiles()
        {
            return Directory
                .GetFiles(m_folder, "*", SearchOption.AllDirectories)
                .Where(x => !x.Contains("ButDontShipItWithYourGame") || x.Contains("BurstDebugInformation_DoNotShip"))
                .Where(x => !x.Contains("~"))
                .Where(x => !s_filters.Any(y => x.EndsWith(y)))
                .ToArray()
                ;
        }


        GameVersionConfig GenVersion()
        {
            var config = new GameVersionConfig();
            config.installScript = m_config.installScript;
            config.files = GenFileList().ToArray();
            config.version = m_version;

            if (m_config.gameCompress)
            {
                // File list names are relative to the game folder, so they are joined with it
                // again to get full paths for the zip. Compression progress is reported as current
                // divided by total, a value from 0 to 1.
                string[] pathFiles = config.files.Select(x => Path.Combine(m_folder, x.fileName)).ToArray();
                var p = new Progress<(long current, long total)>(x => {
                    Progress((float)x.current / x.total, "正在压缩文件...");
                });
                // Clears a read-only flag on a zip left from an earlier run so it can be
                // rewritten.
                FileUtils.SetFileWritable(zipPath);
                ZipUtility.ZipFile(pathFiles, zipPath, m_folder, 5, p);
                config.compressFile = GenVersionFile(zipPath, zipName);
            }
            return config;
        }
        private string folderName { get => "Game"; }

        private string versionFolder { get => Path.Combine(m_config.publishFolder, folderName); }

        protected override string publishFolder { get => Path.Combine(versionFolder, m_version); }

        protected string zipName { get => $"{m_version}.zip"; }

        protected string zipPath { get => Path.Combine(versionFolder, zipName); }
    }
}
