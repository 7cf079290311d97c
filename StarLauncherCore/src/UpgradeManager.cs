/*
 * Drives self-updating of the launcher. Init swaps in a staged Updater.exe, reconciles user
 * settings and registers the game. GetPatchSize and Upgrade compare the remote launcherVersion
 * from version.json with the one saved in user settings. For a different version they select files
 * whose local MD5 differs. Upgrade downloads those into the temp Update folder, records their
 * names in updateFileList.json and saves the new version. Reboot then starts Updater.exe with this
 * process id and shuts the application down.
 */
namespace Star.LauncherCore
{
    using Star.StarDownloader;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;

    /// <summary>
    /// 启动器升级管理
    /// </summary>
    public class UpgradeManager
    {
        LauncherConfig m_config;
        public LauncherConfig config
        {
            get
            {
                return m_config;
            }
        }
        static UpgradeManager s_instance = null;
        public static UpgradeManager instance
        {
            get
            {
                // Created on first access; the private constructor keeps other code from making
                // more instances.
                return s_instance ?? (s_instance = new UpgradeManager());
            }
        }
        public bool inited
        {
            get
            {
                return m_inited;
            }
        }
        private UpgradeManager()
        {
            s_applicationLocation = Application.ResourceAssembly.Location;
        }

        string updateFolder
        {
            get
            {
                // Staging folder for downloaded files; Init also looks here for a new Updater.exe.
                return Path.Combine(LauncherConfig.tempDirectory, "Update");
            }
        }
        string updaterExe
        {
            get
            {
                // Resolved against the current working directory, like the local files checked in
                // GetPatchSize and Upgrade.
                return Path.GetFullPath("Updater.exe");
            }
        }

        string updateFileList
        {
            get
            {
                // Written by Upgrade with one relative file name per line.
                return Path.Combine(LauncherConfig.tempDirectory, "updateFileList.json");
            }
        }
        List<VersionFile> m_localFiles;

        static string s_applicationLocation;

        string localFileListPath
        {
            get
            {
                return Path.GetFullPath("filelist.bin");
            }
        }
        public async Task<LauncherConfig> LoadConfig()
        {
            // Uses the semicolon-separated cdn list from the application config;
            // ConfigureAwait(false) lets the continuation run off the UI thread.
            return await WebUtil.LoadWebJsonConfigAsync<LauncherConfig>(ApplicationConfig.config.cdn, "version.json").ConfigureAwait(false);
        }
        public async Task Reboot()
        {
            var process = new System.Diagnostics.Process();
            process.StartInfo.FileName = updaterExe;
            // The only argument is this process id in decimal.
            process.StartInfo.Arguments = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            // Shutdown runs on the dispatcher thread, whichever thread calls Reboot.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {

                Application.Current.Shutdown();
            });
        }
        public async Task<long> GetPatchSize()
        {
            var config = await LoadConfig();
            // Equal versions give 0. Example: file A (100 bytes, local MD5 matches) and file B
            // (250 bytes, missing locally) sum to 250.
            if (config.launcherVersion != UserSetting.defaultSetting.launcherVersion)
            {
                var filelist = await WebUtil.LoadWebJsonConfigAsync<GameVersionConfig>(config.cdn, "Launcher/filelst_" + config.launcherVersion + ".json");
                var size = filelist.files.Select(file =>
                {
                    var localFile = Path.GetFullPath(file.fileName);
                    var md5 = "";
                    try
                    {
                        // A missing or unreadable file leaves md5 empty, so it counts as changed.
                        md5 = HashUtils.ComputeMD5(localFile);
                    }
                    catch
                    {

                    }
                    if (File.Exists(localFile) && md5 == file.md5)
                    {
                        return 0L;
                    }
                    return file.fileSize;
                }).Sum();
                return size;
                
            }
            return 0;
        }
        public async Task<bool> Upgrade()
        {
            var config = await LoadConfig();
            if (config.launcherVersion != UserSetting.defaultSetting.launcherVersion)
            {
                var filelist = await WebUtil.LoadWebJsonConfigAsync<GameVersionConfig>(config.cdn, "Launcher/filelst_" + config.launcherVersion + ".json");
                DownloadTask downloadTask = new DownloadTask(DownloadTaskKey.LAUNCHER);
                downloadTask.cdn = config.cdn;
                List<VersionFile> needUpdateFiles = new List<VersionFile>();
                // The MD5 pass runs on a thread-pool thread. The Select lambda also adds to
                // needUpdateFiles, which happens once per file because ToArray enumerates it a
                // single time.
                await Task.Run(() =>
                {
                    downloadTask.packages = filelist.files.Select(file =>
                    {
                        var localFile = Path.GetFullPath(file.fileName);
                        var md5 = "";
                        try
                        {
                            md5 = HashUtils.ComputeMD5(localFile);
                        }
                        catch
                        {
                        }
                        if (File.Exists(localFile) && md5 == file.md5)
                        {
                            return null;
                        }
                        else
                        {
                            Logger.Info("更新:" + file.fileName);
                            needUpdateFiles.Add(file);
                            // Chunks turn start/size into an inclusive range, so start 0 with size
                            // 1024 becomes Chunk(0, 1023); an empty chunk list becomes null.
                            return new DownloadPackage
                            {
                                address = "Launcher/" + config.launcherVersion + "/" + file.fileName,
                                fileName = Path.Combine(updateFolder, file.fileName),
                                totalFileSize = file.fileSize,
                                md5 = file.md5,
                                chunks = (file.chunks.Length > 0) ? file.chunks.Select(x => new Chunk(x.start, x.start + x.size - 1)
                                {
                                    crc = x.crc
                                }).ToArray() : null
                            };
                        }
                    }).Where(x => x != null).ToArray();
                }).ConfigureAwait(false);

                // Removing before adding keeps the handler from being attached twice if an earlier
                // Upgrade ended without detaching it.
                DownloadManager.instance.downloadProgressChanged -= DownloandProgressChange;
                DownloadManager.instance.downloadProgressChanged += DownloandProgressChange;
                await DownloadManager.instance.StartTask(downloadTask);
                DownloadManager.instance.downloadProgressChanged -= DownloandProgressChange;
                // All is true for an empty package list, so when every file already matches, the
                // new version is still saved and an empty list written.
                if (downloadTask.packages.All(x => x.isSaveComplete))
                {
                    // Saved only after every package reports isSaveComplete; otherwise the old
                    // version stays and a later call selects the files again.
                    UserSetting.defaultSetting.launcherVersion = config.launcherVersion;
                    UserSetting.defaultSetting.Save();
                    string[] fileList = needUpdateFiles.Select(x => x.fileName).ToArray();
                    File.WriteAllLines(updateFileList, fileList);
                    return true;
                }
                else
                {
                    Logger.Info("更新失败 --- ");
                    return false;
                }
            }
            // Reached only when the remote version equals the saved one.
            throw new ErrorCodeException(EErrorCode.LauncherIsNewest);
        }
        void DownloandProgressChange(object sender, DownloadProgressChangedEventArgs e)
        {
            // Adding one keeps total above zero even when totalBytesToReceive is 0.
            long total = e.totalBytesToReceive + 1;
            // Notifies at most about once per second, plus whenever progressPercentage is 1 or
            // more, so the final state is not dropped by the throttle.
            if (Environment.TickCount - m_lastNotifProgressTime > 1000 || e.progressPercentage >= 1)
            {
                var notify = new ProgressChangeNotify
                {
                    current = e.receivedBytesSize,
                    total = total,
                    speed = e.averageBytesPerSecondSpeed,
                    type = ProgressChangeNotify.EProgressType.DowloadLauncher
                };
                notify.Exec();
                m_lastNotifProgressTime = Environment.TickCount;
            }
        }

        /// <summary>
        /// Holds Environment.TickCount at the last notification; starting at 0 lets the first event
        /// through once the tick count exceeds 1000.
        /// </summary>
        double m_lastNotifProgressTime = 0;

        bool m_inited = false;
        public void Init(LauncherConfig config)
        {
            // A new Updater.exe staged by an earlier upgrade replaces the one in the working
            // directory. The old file is deleted first because File.Move does not overwrite.
            var updaterExeFile = Path.Combine(updateFolder, "Updater.exe");
            if (File.Exists(updaterExeFile))
            {
                var oldUpdater = updaterExe;
                if (File.Exists(oldUpdater))
                {
                    File.Delete(oldUpdater);
                }
                File.Move(updaterExeFile, oldUpdater);
                Logger.Info("Updater.exe 发生更新");
            }
            var appConfig = ApplicationConfig.config;

            var bSaveConfig = false;

            // Reloaded from the registry on every Init; the new-GUID fallback applies only when
            // that returns empty.
            UserSetting.defaultSetting.clientId = AppUtils.GetLauncherUid();
            if (string.IsNullOrEmpty(UserSetting.defaultSetting.clientId))
            {
                UserSetting.defaultSetting.clientId = Guid.NewGuid().ToString();
                bSaveConfig = true;
            }

            if (string.IsNullOrEmpty(UserSetting.defaultSetting.channel))
            {
                UserSetting.defaultSetting.channel = config.channel;
                bSaveConfig = true;
            }

            // When the installed application version differs from the one last recorded, both the
            // local and the comparison version reset to it, so later checks compare the remote
            // version against what is installed.
            if (appConfig.version != UserSetting.defaultSetting.localLauncherVersion)
            {
                UserSetting.defaultSetting.localLauncherVersion = appConfig.version;
                UserSetting.defaultSetting.launcherVersion = appConfig.version;
                bSaveConfig = true;
            }

            // Runs on every Init, keeping the uninstall entry's DisplayVersion equal to the saved
            // launcherVersion.
            AppUtils.SetDisplayVersion(UserSetting.defaultSetting.launcherVersion);

            if (bSaveConfig)
                UserSetting.defaultSetting.Save();

            m_config = config;

            // inited becomes true only after the game is registered; an exception earlier in Init
            // leaves it false.
            GameDepository.RegistGame(GameFactory.CreateGame(config));

            m_inited = true;
        }
        public void InitAfter()
        {
            // The registry write runs on a background task; its boolean result is discarded, and
            // failures are only logged inside AppUtils.
            Task.Run(() =>
            {
                if (UserSetting.defaultSetting.autoRun)
                {
                    AppUtils.SetAutoRun();
                }
                else
                {
                    AppUtils.CancleAutoRun();
                }
            });
        }
    }
}
