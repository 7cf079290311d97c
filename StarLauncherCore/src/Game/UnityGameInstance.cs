/*
 * Manages one game install from a CDN release, which is a version.json plus a
 * filelst_{version}.json. Setup downloads either the single archive or every file into temp/{id},
 * unzips or copies into the install folder, and runs an optional install script. Upgrade and
 * Repaire download only the files that NeedDownload selects. Each successful path ends in
 * Installed, which writes files.lst and the version. State changes go through SetState, and a
 * failed Setup or Repaire restores the state it started from.
 */
using Newtonsoft.Json;
using Star.LauncherCore.Config;
using Star.LauncherCore.Setting;
using Star.StarDownloader;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EProgressType = Star.LauncherCore.ProgressChangeNotify.EProgressType;

namespace Star.LauncherCore.Game
{
    /// <summary>
    /// 按GameVersionPipeline在CDN上发布的目录安装、运行、更新与修复游戏
    /// </summary>
    public class UnityGameInstance : IGame
    {
        const string LOCAL_FILE_LIST = "files.lst";

        /// <summary>
        /// LoadRemoteFileList replaces this with the freshly fetched version.json, so cdn and
        /// gameVersion follow the server after the first remote call.
        /// </summary>
        protected LauncherConfig m_config;
        /// <summary>
        /// Null until LoadRemoteFileList runs. Installed and CreatePackages read it, so they depend
        /// on an earlier remote load.
        /// </summary>
        protected GameVersionConfig m_remoteConfig;
        /// <summary>
        /// Holds the contents of files.lst in the install folder, or an empty list when that file
        /// is missing. NeedDownload uses it when files are not checked on disk.
        /// </summary>
        protected FileList m_localFileList;
        private protected GameSetting m_setting;
        /// <summary>
        /// Download sets m_progressType and m_totalSize before subscribing, so
        /// DownloandProgressChange reports under the right type and total.
        /// </summary>
        protected EProgressType m_progressType;
        protected double m_totalSize;
        /// <summary>
        /// The last launched process. isRunning reads it, and Setup, Upgrade and Repaire refuse to
        /// run while it has not exited.
        /// </summary>
        Process m_process;

        public UnityGameInstance(LauncherConfig config)
        {
            m_config = config;
            m_setting = GameSetting.GetSetting(config.gameId);
            m_localFileList = LoadLocalFileList();
        }

        public string id => m_config.gameId;
        public string name => m_config.gameName;
        /// <summary>
        /// Every state except NotInstalled counts as installed, including Downloading and Running.
        /// </summary>
        public bool isInstalled => state != EGameState.NotInstalled;
        public bool isRunning => m_process != null && !m_process.HasExited;
        public string localVersion => m_setting.version;
        public EGameState state => m_setting.gameState;

        /// <summary>
        /// 安装目录，未设置时为默认安装路径
        /// </summary>
        public string saveFolder
        {
            get => string.IsNullOrEmpty(m_setting.saveFolder) ? m_config.defaultInstallPath : m_setting.saveFolder;
            set => m_setting.saveFolder = value;
        }

        string localFileListPath => Path.Combine(saveFolder, LOCAL_FILE_LIST);

        /// <summary>
        /// Relative to the current working directory, as in temp/{id}. Each operation downloads
        /// into its own subfolder there.
        /// </summary>
        string tempFolder => Path.Combine(LauncherConfig.tempDirectory, id);

        public void SetSaveFolder(string folder)
        {
            // The folder must change before files.lst is reloaded from it; the new folder is then
            // persisted.
            saveFolder = folder;
            m_localFileList = LoadLocalFileList();
            SaveSetting();
        }

        public void SaveSetting()
        {
            m_setting.Save();
        }

        public Task NotifyState()
        {
            return APIService.Notify(new GameStateNotify { id = id, state = state, localVersion = localVersion });
        }

        protected void SetState(EGameState state)
        {
            // The setting is saved before the page is notified, so what the page is told is
            // already on disk. The notify task is not awaited.
            m_setting.gameState = state;
            SaveSetting();
            NotifyState();
        }

        public virtual async Task<LauncherConfig> GetConfig()
        {
            return await WebUtil.LoadWebJsonConfigAsync<LauncherConfig>(m_config.cdn, "version.json");
        }

        /// <summary>
        /// 读取CDN上当前版本的文件列表
        /// </summary>
        protected async Task LoadRemoteFileList()
        {
            // The file list name uses gameVersion from the new version.json, so gameVersion 1.2
            // loads Game/filelst_1.2.json.
            m_config = await GetConfig();
            m_remoteConfig = await WebUtil.LoadWebJsonConfigAsync<GameVersionConfig>(m_config.cdn, $"Game/filelst_{m_config.gameVersion}.json");
        }

        FileList LoadLocalFileList()
        {
            if (!File.Exists(localFileListPath))
            {
                return new FileList();
            }
            return JsonConvert.DeserializeObject<FileList>(File.ReadAllText(localFileListPath));
        }

        /// <summary>
        /// 把远端文件列表保存为安装目录下的files.lst
        /// </summary>
        protected void SaveRemoveFileList()
        {
            // Stores the whole remote list, not only the downloaded files, so afterwards the
            // files.lst comparison treats every listed file as current.
            m_localFileList = new FileList { version = m_remoteConfig.version, files = m_remoteConfig.files.ToList() };
            File.WriteAllText(localFileListPath, JsonConvert.SerializeObject(m_localFileList));
        }

        protected void DispatchProgressNoti(EProgressType type, long current, long total, double speed)
        {
            ProgressChangeNotify.Notify(type, current, total, speed);
        }

        protected void DownloandProgressChange(object sender, DownloadProgressChangedEventArgs e)
        {
            // Reports against the total that Download enlarged, not the manager's own total.
            DispatchProgressNoti(m_progressType, e.receivedBytesSize, (long)m_totalSize, e.averageBytesPerSecondSpeed);
        }

        public async Task Setup()
        {
            if (isRunning)
            {
                throw new ErrorCodeException(EErrorCode.GameIsRunning);
            }
            await LoadRemoteFileList();
            // Captured after the remote load, so a network failure during that load leaves the
            // state unchanged and needs no restore.
            EGameState previousState = state;
            SetState(EGameState.Downloading);
            try
            {
                VersionFile zip = m_remoteConfig.compressFile;
                string folder = Path.Combine(tempFolder, "setup");
                if (zip != null)
                {
                    string zipPath = Path.Combine(folder, zip.fileName);
                    // The archive is fetched from Game/{fileName} with no version folder, unlike
                    // per-file downloads under Game/{version}/.
                    await Download(DownloadTaskKey.GAME_ZIP, EProgressType.DownloadGame, new[] { CreatePackage(zip, "Game/" + zip.fileName, zipPath) });
                    // Setuping is set only once the transfer completes, so the page sees the
                    // switch from downloading to unpacking.
                    SetState(EGameState.Setuping);
                    ZipUtility.UnZipDirectory(zipPath, saveFolder);
                }
                else
                {
                    await Download(DownloadTaskKey.GAME, EProgressType.DownloadGame, CreatePackages(m_remoteConfig.files, folder));
                    SetState(EGameState.Setuping);
                    CopyFiles(m_remoteConfig.files, folder);
                }

                if (!string.IsNullOrEmpty(m_remoteConfig.installScript))
                {
                    string installFolder = Path.GetFullPath(saveFolder);
                    // The full path keeps the script path and working directory valid when
                    // saveFolder is relative. UseShellExecute false starts the file directly.
                    var startInfo = new ProcessStartInfo(Path.Combine(installFolder, m_remoteConfig.installScript)) { WorkingDirectory = installFolder, UseShellExecute = false };
                    using (var process = Process.Start(startInfo))
                    {
                        // Blocks the calling thread until the script exits. A non-zero exit code
                        // fails the setup, and the catch below restores the earlier state.
                        process.WaitForExit();
                        if (process.ExitCode != 0)
                        {
                            Logger.Error($"安装脚本失败:{process.ExitCode}");
                            throw new ErrorCodeException(EErrorCode.SetupGameFail);
                        }
                    }
                }
            }
            catch
            {
                //下载或安装失败，恢复之前的状态
                SetState(previousState);
                throw;
            }
            Installed();
        }

        public async Task Run(string args)
        {
            if (!isInstalled)
            {
                throw new ErrorCodeException(EErrorCode.GameNotInstalled);
            }
            if (isRunning)
            {
                throw new ErrorCodeException(EErrorCode.GameIsRunning);
            }
            // exePath is relative to the install folder. The existence check turns a missing
            // executable into ExeNotFound before any state changes.
            string exe = Path.GetFullPath(Path.Combine(saveFolder, m_config.exePath));
            if (!File.Exists(exe))
            {
                throw new ErrorCodeException(EErrorCode.ExeNotFound);
            }

            var process = new Process { EnableRaisingEvents = true };
            process.StartInfo.FileName = exe;
            // Caller arguments come first, then gameUserData. Trim drops the separating space when
            // either is empty, so args "" and gameUserData "-x" give "-x".
            process.StartInfo.Arguments = $"{args} {m_config.gameUserData}".Trim();
            process.StartInfo.WorkingDirectory = Path.GetDirectoryName(exe);
            process.StartInfo.UseShellExecute = false;
            // With EnableRaisingEvents set, this handler puts the state back to Installed when the
            // game exits, running on a thread-pool thread.
            process.Exited += (sender, e) => SetState(EGameState.Installed);
            // Running is set before Start so the page sees it at once. A failed start disposes the
            // process and reverts the state to Installed.
            SetState(EGameState.Running);
            try
            {
                process.Start();
            }
            catch (Exception e)
            {
                Logger.Exception(e);
                process.Dispose();
                SetState(EGameState.Installed);
                throw new ErrorCodeException(EErrorCode.RunGameFail);
            }
            // Only a process that started replaces the previous one, and the previous one is
            // disposed first.
            m_process?.Dispose();
            m_process = process;
            await Task.Yield();
        }

        public async Task Upgrade()
        {
            if (!isInstalled)
            {
                throw new ErrorCodeException(EErrorCode.GameNotInstalled);
            }
            if (isRunning)
            {
                throw new ErrorCodeException(EErrorCode.GameIsRunning);
            }
            await LoadRemoteFileList();
            // When the remote and local versions are equal, the page gets GameIsNewest and nothing
            // is downloaded.
            if (m_config.gameVersion == localVersion)
            {
                throw new ErrorCodeException(EErrorCode.GameIsNewest);
            }

            // Compares md5 values against files.lst instead of hashing the disk. Only files that
            // are missing locally or whose recorded md5 differs are downloaded.
            var files = m_remoteConfig.files.Where(x => NeedDownload(x, false)).ToList();
            string folder = Path.Combine(tempFolder, "patch");
            await Download(DownloadTaskKey.GAME_PATCH, EProgressType.UpgradeGame, CreatePackages(files, folder));
            CopyFiles(files, folder);
            Installed();
        }

        public async Task<long> GetPatchSize()
        {
            await LoadRemoteFileList();
            if (m_config.gameVersion == localVersion)
            {
                return 0;
            }
            // Uses the same selection as Upgrade and sums fileSize, so changed files of 10 and 30
            // bytes give 40. An unchanged version returns 0 without checking any files.
            return m_remoteConfig.files.Where(x => NeedDownload(x, false)).Sum(x => x.fileSize);
        }

        /// <summary>
        /// The public entry always verifies files on disk by size and md5.
        /// </summary>
        public Task<ERepaireResult> Repaire()
        {
            return Repaire(true);
        }

        /// <summary>
        /// 检查每个文件，checkFile时校验大小与md5，否则对比files.lst中的md5，下载有问题的文件
        /// </summary>
        protected virtual async Task<ERepaireResult> Repaire(bool checkFile = true)
        {
            if (isRunning)
            {
                throw new ErrorCodeException(EErrorCode.GameIsRunning);
            }
            if (!isInstalled)
            {
                throw new ErrorCodeException(EErrorCode.GameNotInstalled);
            }
            await LoadRemoteFileList();

            long current = 0;
            // Progress here counts files, not bytes. The Where lambda fires once per listed file
            // while ToList enumerates, giving reports such as 3 of 120.
            long total = m_remoteConfig.files.Length;
            var files = m_remoteConfig.files.Where(x =>
            {
                DispatchProgressNoti(EProgressType.RepairCheckGame, ++current, total, 0);
                return NeedDownload(x, checkFile);
            }).ToList();
            // Returns before any state change, so a healthy install keeps its state and the temp
            // folder is untouched.
            if (files.Count == 0)
            {
                return ERepaireResult.NotRequireRepair;
            }

            EGameState previousState = state;
            SetState(EGameState.Repairing);
            try
            {
                string folder = Path.Combine(tempFolder, "repaire");
                await Download(DownloadTaskKey.GAME_REPAIRE, EProgressType.RepairDownloadGame, CreatePackages(files, folder));
                CopyFiles(files, folder);
            }
            catch
            {
                //下载或复制失败，恢复之前的状态
                SetState(previousState);
                throw;
            }
            Installed();
            return ERepaireResult.Completed;
        }

        public virtual Task FullUpdate()
        {
            return Setup();
        }

        /// <summary>
        /// A missing file always needs a download. With checkFile, a size mismatch short-circuits,
        /// so the md5 is computed only for files of the right size.
        /// </summary>
        bool NeedDownload(VersionFile file, bool checkFile)
        {
            string localFile = Path.Combine(saveFolder, file.fileName);
            if (!File.Exists(localFile))
            {
                return true;
            }
            if (checkFile)
            {
                return new FileInfo(localFile).Length != file.fileSize || HashUtils.ComputeMD5(localFile) != file.md5;
            }
            // Without checkFile the disk contents are not read. A file absent from files.lst, or
            // recorded with a different md5, counts as outdated.
            var localFileConfig = m_localFileList.files.FirstOrDefault(x => x.fileName == file.fileName);
            return localFileConfig == null || localFileConfig.md5 != file.md5;
        }

        /// <summary>
        /// Chunk ends are inclusive, so start 0 with size 4 becomes 0-3. A file with no chunks gets
        /// null, which DownloadManager fetches in one request.
        /// </summary>
        static DownloadPackage CreatePackage(VersionFile file, string address, string fileName)
        {
            return new DownloadPackage
            {
                address = address,
                fileName = fileName,
                totalFileSize = file.fileSize,
                md5 = file.md5,
                chunks = file.chunks.Length == 0 ? null : file.chunks.Select(x => new Chunk(x.start, x.start + x.size - 1) { crc = x.crc }).ToArray()
            };
        }

        DownloadPackage[] CreatePackages(IEnumerable<VersionFile> files, string folder)
        {
            // Sources live under Game/{version}/ on the CDN, and each one keeps its relative
            // fileName inside the target folder.
            return files.Select(x => CreatePackage(x, $"Game/{m_remoteConfig.version}/{x.fileName}", Path.Combine(folder, x.fileName))).ToArray();
        }

        /// <summary>
        /// 下载到临时目录，有文件未完成时DowloandFail
        /// </summary>
        async Task Download(string key, EProgressType type, DownloadPackage[] packages)
        {
            var task = new DownloadTask(key) { cdn = m_config.cdn, packages = packages };
            m_progressType = type;
            // The total is 1.01 times the bytes to fetch, so 1000 bytes give 1010 and a finished
            // transfer reports 1000 of 1010.
            m_totalSize = packages.Sum(x => x.totalFileSize) * 1.01f;
            // The handler is removed in finally, so a failed download leaves no subscription that
            // would report later tasks under this game.
            DownloadManager.instance.downloadProgressChanged += DownloandProgressChange;
            try
            {
                await DownloadManager.instance.StartTask(task);
            }
            finally
            {
                DownloadManager.instance.downloadProgressChanged -= DownloandProgressChange;
            }
            // StartTask does not throw when a package fails on every CDN; this check turns that
            // case into DowloandFail.
            if (!packages.All(x => x.isSaveComplete))
            {
                throw new ErrorCodeException(EErrorCode.DowloandFail);
            }
        }

        void CopyFiles(IEnumerable<VersionFile> files, string folder)
        {
            foreach (var file in files)
            {
                string destFile = Path.Combine(saveFolder, file.fileName);
                // Creates nested folders for paths such as Data/a.bin before copying, and
                // File.Copy overwrites existing files.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destFile)));
                File.Copy(Path.Combine(folder, file.fileName), destFile, true);
            }
        }

        /// <summary>
        /// 保存files.lst与版本，删除临时目录
        /// </summary>
        void Installed()
        {
            // A failed cleanup of the temp folder is only logged, so it cannot undo a completed
            // install.
            try
            {
                Directory.Delete(tempFolder, true);
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
            }
            SaveRemoveFileList();
            // The version comes from the downloaded list and is set before SetState, so both the
            // saved setting and the notification carry it.
            m_setting.version = m_remoteConfig.version;
            SetState(EGameState.Installed);
        }

        public void Dispose()
        {
            // Removing the handler again has no effect if Download already removed it.
            DownloadManager.instance.downloadProgressChanged -= DownloandProgressChange;
            m_process?.Dispose();
        }
    }
}
