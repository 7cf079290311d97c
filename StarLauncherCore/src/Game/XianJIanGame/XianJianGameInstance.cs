/*
 * Checks and repairs an installation of this Unity game by comparing two remote manifests against
 * disk: the app file list loaded into m_remoteConfig, and an asset list (flist.json) whose version
 * and CDN hosts come from the middle-platform patch response. Mismatched files are downloaded into
 * a per-game repaire folder under the temp directory, copied into saveFolder, and the temp folder
 * is then removed. The state is Repairing during the download and Installed afterwards, and a
 * failure restores the earlier state. FullUpdate runs Setup and then a repair that trusts local
 * manifests instead of hashing files.
 */
using Newtonsoft.Json;
using Star.LauncherCore.Config;
using Star.StarDownloader;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Star.LauncherCore.PublishTool;
using ICSharpCode.SharpZipLib.GZip;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;

namespace Star.LauncherCore.Game.XianJIanGame
{
    public class XianJianGameInstance : UnityGameInstance
    {
        public const string GAME_CLASS = "XianJianGame";

        /// <summary>
        /// Remote and local asset manifests. The local one stays null when flist.json is missing or
        /// cannot be parsed, and both are cleared at each LoadResouceVersion.
        /// </summary>
        protected XianJianFileList m_remoteResouceFileList;
        protected XianJianFileList m_localResouceFileList;

        /// <summary>
        /// Asset CDN hosts split from the '|'-separated cdn_url; passed as cdnList on every asset
        /// download package.
        /// </summary>
        protected string[] m_resouceCDNList;

        /// <summary>
        /// Local asset manifest path; a null saveFolder concatenates as empty, leaving a path that
        /// starts at the root.
        /// </summary>
        protected string resounceFileListPath => saveFolder + "/zero_PC_Data/DataCache/flist.json";

        /// <summary>
        /// Version id from the patch response; it selects both the remote flist.json and every
        /// asset address.
        /// </summary>
        protected string m_resourceVersion;

        public XianJianGameInstance(LauncherConfig config) : base(config) 
        {
            // Task.Run puts the async load on the thread pool, so Wait here does not wait on a
            // continuation queued to the caller's synchronization context. A failure is only
            // logged, since the 0 or 1 returned by Run is ignored.
            Run(() => LoadXianjianConfig());
        }

        private async Task LoadXianjianConfig()
        {
            // Uses the overridden GetConfig, so the stored gameVersion is the middle-platform one
            // whenever that is non-empty.
            m_config = await GetConfig();
        }

        protected async Task LoadResouceVersion()
        {
            // Cleared first so that a failed call cannot leave lists from an earlier call in use.
            m_remoteResouceFileList = null;
            m_localResouceFileList = null;

            try
            {
                // A read or parse failure is only a warning; with no local manifest, every asset
                // is treated as outdated in a non-hashing repair.
                m_localResouceFileList = JsonConvert.DeserializeObject<XianJianFileList>(File.ReadAllText(resounceFileListPath));
            }
            catch (Exception ex)
            {
                Logger.Warning(ex.Message);
            }

            var patchResp = await MiddlePlatformPostSystem.SendMiddlePlatformPatchPost(m_config.channel);
            if (patchResp.code != 200)
            {
                Logger.Error($"中台获取数据错误,code:{patchResp.code}");
                throw new ErrorCodeException(EErrorCode.RepairGameConfigDataError);
            }
            string cdnListStr = patchResp.data.content["cdn_url"].ToString();
            m_resourceVersion = patchResp.data.versionId;

            // cdn_url is '|'-separated while the web loader takes ';', e.g. "a|b" becomes the
            // array [a, b] and the string "a;b".
            m_resouceCDNList = cdnListStr.Split('|');
            cdnListStr = string.Join(";", m_resouceCDNList);
            m_remoteResouceFileList = await WebUtil.LoadWebJsonConfigAsync<XianJianFileList>(cdnListStr, $"Windows/Assets/{m_resourceVersion}/flist.json", true);
        }

        protected override async Task<ERepaireResult> Repaire(bool checkFile = true)
        {
            // These checks sit outside the try, so they throw without the state restore below.
            if (this.state == EGameState.Running)
            {
                throw new ErrorCodeException(EErrorCode.GameIsRunning);
            }

            if (this.state == EGameState.NotInstalled)
            {
                throw new ErrorCodeException(EErrorCode.GameNotInstalled);
            }

            // Kept so that every failure path can put the state back via SetState.
            EGameState previousState = state;
            try
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                // LoadRemoteFileList fills m_remoteConfig, which is null-checked below; the asset
                // manifest is loaded only after that check.
                await LoadRemoteFileList();
                List<VersionFile> needDownloadFiles = new List<VersionFile>();

                //app文件校验
                if (m_remoteConfig == null)
                {
                    Logger.Error("filelist配置文件下载错误");
                    throw new ErrorCodeException(EErrorCode.RepairGameConfigDataError);
                }

                await LoadResouceVersion();

                // Both manifests are vetted before any file is checked: an entry such as ../x.dll
                // that resolves outside its base folder fails the whole repair.
                string resourceFolder = Path.Combine(saveFolder ?? string.Empty, @"zero_PC_Data/DataCache");
                if (m_remoteConfig.files.Any(x => !IsInsideFolder(saveFolder, x.fileName))
                    || m_remoteResouceFileList.files.Any(x => !IsInsideFolder(resourceFolder, x.name)))
                {
                    Logger.Error("filelist文件路径错误");
                    throw new ErrorCodeException(EErrorCode.RepairGameConfigDataError);
                }

                // One counter spans both passes, so progress keeps counting up: 100 app files and
                // 400 assets give a total of 500, and the asset pass reports from 101.
                long totalCount = m_remoteConfig.files.Length + m_remoteResouceFileList.files.Length;
                long current = 0;


                // Files are checked in parallel; Interlocked gives each file a unique index,
                // though notifications can arrive out of order.
                m_remoteConfig.files.AsParallel().ForAll(versionFile =>
                {
                    bool needDownload = false;
                    long index = Interlocked.Increment(ref current);

                    Logger.Info($"检测中..{versionFile.fileName}  {index}/{totalCount}");
                    DispatchProgressNoti(ProgressChangeNotify.EProgressType.RepairCheckGame, index, totalCount, 0.0);

                    string localFile = Path.Combine(saveFolder, versionFile.fileName);

                    if (!File.Exists(localFile))
                    {
                        needDownload = true;
                    }
                    else
                    {
                        // With checkFile, the size is compared first, so the MD5 is only computed
                        // for files of the right length. Without it, the entry in m_localFileList
                        // decides, and a missing entry or a differing md5 means the file is
                        // downloaded.
                        if (checkFile)
                        {
                            FileInfo fileInfo = new FileInfo(localFile);
                            if (fileInfo.Length != versionFile.fileSize || HashUtils.ComputeMD5(localFile) != versionFile.md5)
                            {
                                needDownload = true;
                            }
                        }
                        else
                        {
                            var localFileConfig = m_localFileList.files.FirstOrDefault(x => x.fileName == versionFile.fileName);
                            if (localFileConfig == null || localFileConfig.md5 != versionFile.md5)
                            {
                                needDownload = true;
                            }
                        }
                    }

                    if (needDownload == true)
                    {
                        Logger.Info("文件需要更新:" + localFile);
                        // List<T> is not thread-safe, so additions from parallel workers are
                        // locked.
                        lock (needDownloadFiles)
                        {
                            needDownloadFiles.Add(versionFile);
                        }
                    }
                });

                List<XianJianFile> needLoadGameFiles = new List<XianJianFile>();
                m_remoteResouceFileList.files.AsParallel().ForAll(gameFile =>
                {
                    long index = Interlocked.Increment(ref current);
                    Logger.Info($"检测中..{gameFile.name}  {index}/{totalCount}");
                    DispatchProgressNoti(ProgressChangeNotify.EProgressType.RepairCheckGame, index, totalCount, 0.0);

                    bool needDownload = false;
                    // The remote entry is uppercased in place for the exact comparison with
                    // ComputeMD5 and for the package md5; the list is lowercased again before it
                    // is saved.
                    gameFile.hash = gameFile.hash.ToUpper();
                    
                    string localFile = Path.Combine(saveFolder, @"zero_PC_Data/DataCache", gameFile.name);
                    if (!File.Exists(localFile))
                    {
                        needDownload = true;
                    }
                    else
                    {
                        if (checkFile)
                        {
                            FileInfo fileInfo = new FileInfo(localFile);
                            if (fileInfo.Length != gameFile.len || HashUtils.ComputeMD5(localFile) != gameFile.hash)
                            {
                                needDownload = true;
                            }
                        }
                        else
                        {
                            // Without a local manifest no comparison is possible, so the asset is
                            // downloaded.
                            if (m_localResouceFileList != null)
                            {
                                var localFileConfig = m_localResouceFileList.files.FirstOrDefault(x => x.name == gameFile.name);
                                if (localFileConfig == null || !string.Equals(localFileConfig.hash, gameFile.hash, StringComparison.OrdinalIgnoreCase))
                                {
                                    needDownload = true;
                                }
                            }
                            else
                            {
                                needDownload = true;
                            }
                        }
                    }

                    if (needDownload == true)
                    {
                        Logger.Info("文件需要更新:" + localFile);
                        lock (needLoadGameFiles)
                        {
                            needLoadGameFiles.Add(gameFile);
                        }
                    }
                });

                sw.Stop();
                Logger.Info($"检查花费:{sw.Elapsed.TotalSeconds}s");

                sw.Reset();
                sw.Restart();

                if (needDownloadFiles.Count > 0 || needLoadGameFiles.Count > 0)
                {
                    // App files come from the config's CDN under Game/{gameVersion}. Chunk ends
                    // are inclusive, so start 0 and size 1024 give 0..1023, and a file with no
                    // chunks gets null.
                    var allGameAppFiles = needDownloadFiles.Select(file => new DownloadPackage
                    {
                        address = $"Game/{m_config.gameVersion}/{file.fileName}",
                        fileName = LauncherConfig.tempDirectory + $"/{m_config.gameId}/repaire/" + file.fileName,
                        totalFileSize = file.fileSize,
                        md5 = file.md5,
                        chunks = file.chunks.Length == 0 ? null : file.chunks.Select(x => new Chunk(x.start, x.start + x.size - 1) { crc = x.crc }).ToArray()
                    });

                    // Assets use their own CDN list and one chunk covering the whole file, e.g.
                    // len 500 gives 0..499.
                    var allGameAssetFiles = needLoadGameFiles.Select(file => new DownloadPackage
                    {
                        cdnList = m_resouceCDNList,
                        address = $"Windows/Assets/{m_resourceVersion}/{file.name}",
                        fileName = LauncherConfig.tempDirectory + $"/{m_config.gameId}/repaire/assets/" + file.name,
                        totalFileSize = file.len,
                        md5 = file.hash,
                        chunks = new Chunk[] { new Chunk(0, file.len - 1) },
                    });

                    DownloadTask downloadTask = new DownloadTask(DownloadTaskKey.GAME_REPAIRE) { packages = allGameAppFiles.Concat(allGameAssetFiles).ToArray() };

                    // Repairing is saved and announced before the download so that the state is
                    // visible while it runs.
                    m_setting.gameState = EGameState.Repairing;
                    Logger.Info("EGameState.Repairing  !!!");
                    SaveSetting();
                    NotifyState();
                    downloadTask.cdn = m_config.cdn;
                    m_progressType = ProgressChangeNotify.EProgressType.RepairDownloadGame;
                    // Removing the handler before adding it keeps a single subscription; the
                    // finally removes it even when the download throws.
                    DownloadManager.instance.downloadProgressChanged -= DownloandProgressChange;
                    DownloadManager.instance.downloadProgressChanged += DownloandProgressChange;

                    // Sum of package sizes scaled by 1.01, e.g. 1,000,000 bytes gives 1,010,000.
                    m_totalSize = downloadTask.packages.Sum(x => x.totalFileSize) * 1.01f;
                    try
                    {
                        await DownloadManager.instance.StartTask(downloadTask);
                    }
                    finally
                    {
                        DownloadManager.instance.downloadProgressChanged -= DownloandProgressChange;
                    }
                    sw.Stop();

                    Logger.Info($"下载花费:{sw.Elapsed.TotalSeconds}s");

                    Logger.Info($"正在安装游戏");
                    sw.Reset();
                    sw.Restart();


                    // Downloads are copied over the installed files only after the whole task has
                    // finished, creating missing directories and overwriting existing files.
                    foreach (VersionFile file in needDownloadFiles)
                    {
                        string sourceFile = LauncherConfig.tempDirectory + $"/{m_config.gameId}/repaire/" + file.fileName;
                        string destFile = saveFolder + "/" + file.fileName;
                        string dir = Path.GetDirectoryName(destFile);
                        if (!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                        File.Copy(sourceFile, destFile, true);
                    }

                    foreach (XianJianFile file in needLoadGameFiles)
                    {
                        string sourceFile = LauncherConfig.tempDirectory + $"/{m_config.gameId}/repaire/assets/" + file.name;
                        string destFile = saveFolder + "/zero_PC_Data/DataCache/" + file.name;
                        string dir = Path.GetDirectoryName(destFile);
                        if (!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                        File.Copy(sourceFile, destFile, true);
                    }

                    // A failure to delete the temp repaire folder is logged and does not fail the
                    // repair.
                    try
                    {
                        //删除缓存文件
                        Directory.Delete(LauncherConfig.tempDirectory + $"/{m_config.gameId}/repaire", true);
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex);
                    }

                    // flist.json is rewritten only when assets changed. Hashes go back to lower
                    // case, and the written list becomes the local manifest for later non-hashing
                    // repairs.
                    if (needLoadGameFiles.Count > 0)
                    {
                        string fileListPath = resounceFileListPath;
                        foreach (var item in m_remoteResouceFileList.files)
                        {
                            item.hash = item.hash.ToLower();
                        }   
                        
                        File.WriteAllText(fileListPath, JsonConvert.SerializeObject(m_remoteResouceFileList));
                        m_localResouceFileList = m_remoteResouceFileList;
                        Logger.Info("写入:" + fileListPath);
                    }

                    // Installed is set before saving so that the stored setting and the
                    // notification agree.
                    m_setting.gameState = EGameState.Installed;

                    SaveRemoveFileList();
                    SaveSetting();
                    NotifyState();

                    Logger.Info($"安装花费:{sw.Elapsed.TotalSeconds}s");
                    return ERepaireResult.Completed;
                }
                else
                {
                    // When nothing needs fetching, the state is still reset to Installed,
                    // replacing whatever state it had before.
                    m_setting.gameState = EGameState.Installed;
                    SaveSetting();
                    NotifyState();
                }

                return ERepaireResult.NotRequireRepair;
            }
            catch (WebException webExp)
            {
                Logger.Exception(webExp);
                //修复失败，恢复之前的状态
                SetState(previousState);
                throw new ErrorCodeException(EErrorCode.DownloadWebError);
            }
            catch(Exception ex)
            {
                // ErrorCodeExceptions are rethrown as they are and anything else becomes
                // UndefinedError, after the state is restored as in the web case.
                Logger.Exception(ex);
                SetState(previousState);
                throw ex as ErrorCodeException ?? new ErrorCodeException(EErrorCode.UndefinedError);
            }
        }

        public override async Task FullUpdate()
        {
            // Setup runs first; the repair after it passes false, trusting the local manifests
            // instead of hashing every file.
            await Setup();
            await Repaire(false);
        }

        private static bool IsInsideFolder(string baseFolder, string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }
            // The root gets exactly one trailing separator, so C:\game does not accept C:\game2\x;
            // an empty base uses the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Path.Combine returns a rooted fileName unchanged, so absolute entries are checked
            // too. For example, root C:\game\ with ..\x.dll resolves to C:\x.dll and fails.
            string full = Path.GetFullPath(Path.Combine(root, fileName));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private async void LoadMiddlePlatformPostSystem()
        {
            // Fetches the patch response only to log its content.
            var patchResp = await MiddlePlatformPostSystem.SendMiddlePlatformPatchPost(m_config.channel);
            Logger.Info(patchResp.data.content.ToString());
        }

        /// <summary>
        /// 获取任务结果，根据结果返回int。
        /// </summary>
        static int Run(Func<Task> fun)
        {
            // Wait wraps a task failure in AggregateException, and its first inner exception is
            // logged. Returns 0 on success and 1 on any failure.
            try
            {
                Task.Run(fun).Wait();
                return 0;
            }
            catch (AggregateException exception)
            {
                Logger.Exception(exception.InnerException);
                return 1;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
                return 1;
            }
        }

        public override async Task<LauncherConfig> GetConfig()
        {
            LauncherConfig launcherConfig = await base.GetConfig();
            // A null or empty middle-platform version keeps the gameVersion from the base config.
            string gameVersion = await MiddlePlatformPostSystem.GetGameVersion(launcherConfig.channel);
            if (!string.IsNullOrEmpty(gameVersion))
            {
                launcherConfig.gameVersion = gameVersion;
            }
            return launcherConfig;
        }
    }
}
