using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Star.StarDownloader;

namespace Star.LauncherCore.PublishTool
{
   
    public abstract class BasePipeline
    {
        private ChunkHub m_chunkHub;
        protected PublishConfig m_config;

        /// <summary>
        /// Prefix cut from each collected path to form its relative name; with this empty default
        /// the relative name is the full source path minus any leading slash.
        /// </summary>
        protected virtual string baseFolder { get => ""; }
        /// <summary>
        /// GenFileList copies into this folder, but Start and ExportVersionConfig read
        /// m_config.publishFolder directly, so an override of this property does not reach them.
        /// </summary>
        protected virtual string publishFolder {get=> m_config.publishFolder; }

        public event Action<float,string> onProgressEvent;

        public BasePipeline(PublishConfig config)
        {
            m_config = config;
            m_chunkHub = DownloadManager.instance.chunkHub;
        }

        /// <summary>
        /// Throws ArgumentNullException naming the first of these settings that is null or empty,
        /// in this order. reportUrl, channel, remoteHost and the remaining settings are not checked
        /// here.
        /// </summary>
        protected virtual void CheckConfig() {

            if (String.IsNullOrEmpty(m_config.publishFolder))
            {
                throw new ArgumentNullException("publishFolder");                
            }

            if (String.IsNullOrEmpty(m_config.launcherVersion))
            {
                throw new ArgumentNullException("launcherVersion");                
            }

            if (String.IsNullOrEmpty(m_config.h5Host))
            {
                throw new ArgumentNullException("h5Host");                
            }

            if (String.IsNullOrEmpty(m_config.gameId))
            {
                throw new ArgumentNullException("gameId");               
            }

            if (String.IsNullOrEmpty(m_config.gameName))
            {
                throw new ArgumentNullException("gameName");                
            }

            if (String.IsNullOrEmpty(m_config.gameVersion))
            {
                throw new ArgumentNullException("gameVersion");                
            }
            if (String.IsNullOrEmpty(m_config.cdn))
            {
                throw new ArgumentNullException("cdn");                
            }

            if (String.IsNullOrEmpty(m_config.gameExe))
            {
                throw new ArgumentNullException("gameExe");                
            }
            if (String.IsNullOrEmpty(m_config.defaultInstallPath))
            {
                throw new ArgumentNullException("defaultInstallPath");                
            }         
           
        }

        public async Task Start()
        {
            CheckConfig();
            await OnStart();
            if (m_config.enableRemote && m_config.deleteFileAfterUpload && m_config.remoteHost?.StartsWith("smb://") == true)
            {
                Logger.Info("清除本地文件:" + m_config.publishFolder);
                FileUtils.DeleteDirectory(m_config.publishFolder, true);
            }
        }

        protected abstract Task OnStart();

        protected void Progress(float percentage, string msg)
        {
            onProgressEvent?.Invoke(percentage, msg);
        }

        /// <summary>
        /// At most dop calls of body are in flight at once. The partitioner splits source into dop
        /// partitions, and each partition awaits its items one after another. The returned task
        /// completes when every partition is done, and it faults if any body throws.
        /// </summary>
        public static Task ParallelForEachAsync<T>(IEnumerable<T> source, int dop, Func<T, Task> body)
        {
            async Task RunPartition(IEnumerator<T> partition)
            {
                using (partition)
                    while (partition.MoveNext())
                        await body(partition.Current);
            }

            return Task.WhenAll(
                from partition in Partitioner.Create(source).GetPartitions(dop).AsParallel()
                select RunPartition(partition));
        }

        /// <summary>
        /// 收集发布要处理的文件
        /// </summary>
        protected abstract string[] CollectFiles();

        /// <summary>
        /// Everything is derived from one open stream: the MD5 of the whole content, its length,
        /// and a CRC32 per chunk. The recorded fileName is the relative name passed in, not
        /// filePath.
        /// </summary>
        protected VersionFile GenVersionFile(string filePath, string fileName)
        {
            using (var stream = File.OpenRead(filePath))
            {
                var versionFile = new VersionFile();
                versionFile.md5 = HashUtils.ComputeMD5(stream);
                versionFile.fileName = fileName;
                versionFile.fileSize = stream.Length;
                versionFile.chunks = GetFileChunks(stream).ToArray();
                return versionFile;
            }
        }

        protected List<VersionFile> GenFileList()
        {
            List<VersionFile> versions = new List<VersionFile>();

            //1.检查publish目录
            string[] files = CollectFiles();
            int file_i = 0;
            
            // The folder is cleared after CollectFiles has built its list, so only this run's
            // copies end up in it.
            if (Directory.Exists(publishFolder))
            {
                Directory.Delete(publishFolder, true);
            }

            //2.检查需要打包文件
            foreach (var file in files)
            {
                ++file_i;

                // Example: baseFolder C:\game and file C:\game\bin\a.dll give \bin\a.dll, then
                // /bin/a.dll, then bin/a.dll.
                string relaPath = file.Substring(baseFolder.Length).Replace('\\', '/');
                if (relaPath.StartsWith("/")) relaPath = relaPath.Substring(1);
               
                string newFilePath = Path.Combine(publishFolder, relaPath);
                string dirPath = Path.GetDirectoryName(newFilePath);
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }

                FileUtils.CopyFile(file, newFilePath);

                // Version data is computed from the source file, not from the copy just written.
                VersionFile vf = GenVersionFile(file, relaPath);
                if (vf != null)
                {
                    versions.Add(vf);
                }
                
                // Sent after each copy: the 3rd of 4 files reports 0.75. An empty list reports
                // nothing.
                Progress((float)file_i / files.Length, file);
            }
           
            return versions;
        }

        protected List<VersionFileChunk> GetFileChunks(Stream stream)
        {
            // This is integer division, so a file shorter than minChunkSize asks ChunkHub for 0
            // chunks.
            int chunkCount = (int)(stream.Length / LauncherConfig.minChunkSize);
            var chunks = m_chunkHub.ChunkFile(stream.Length, chunkCount, 0);
            // One chunk or none yields an empty list, so such a file is described only by its MD5
            // and size. Otherwise each chunk keeps its start and length and gets a CRC32 over that
            // byte range.
            if (chunks.Length > 1)
            {
                return chunks.Select(x => new VersionFileChunk() { start = x.start, size = x.length, crc = chunks.Length == 1 ? 0 : HashUtils.ComputeCRC32(stream, x.start, x.length) }).ToList();
            }
            else 
            {
                return new List<VersionFileChunk>();
            }
        }

        /// <summary>
        /// Writes version.json into m_config.publishFolder, storing gameExe as exePath.
        /// PublishConfig.MergeToRemote reads the same file name back from the cdn.
        /// </summary>
        protected void ExportVersionConfig()
        {
            var config = new LauncherConfig();
            config.launcherVersion = m_config.launcherVersion;
            config.h5Host = m_config.h5Host;

            config.gameId = m_config.gameId;
            config.gameName = m_config.gameName;
            config.defaultInstallPath = m_config.defaultInstallPath;
            config.exePath = m_config.gameExe;
            config.gameVersion = m_config.gameVersion;
            config.cdn = m_config.cdn;
            config.reportUrl = m_config.reportUrl;
            config.buildType = m_config.buildType;
            config.channel = m_config.channel;
           
            config.gameClass = m_config.gameClass;
            config.gameUserData = m_config.gameUserData;
            string path = Path.Combine(m_config.publishFolder, "version.json");
            Progress(0.99f, "导出" + path);
            FileUtils.WriteAllText(path, JsonConvert.SerializeObject(config, Formatting.Indented));
        }

        protected void UploadWithSmb(string source, string dest)
        {
            var host = m_config.remoteHost.Substring(4);
            host = host.Replace("/", "\\");
            dest = dest.Replace("/", "\\");
            string xArgs;
            if (File.Exists(source))
            {
                // /y overwrites without asking and /f lists full paths. The trailing * stops xcopy
                // from asking whether a single-file target is a file or a directory.
                xArgs = $"\"{source}\" \"{host}/{dest}*\" /y/f";
            }
            else 
            {
                // A trailing backslash makes xcopy treat the destination as a folder, and /e also
                // copies subdirectories, including empty ones.
                if(!dest.EndsWith("\\")) 
                {
                    dest += "\\";
                }
                xArgs = $"\"{source}\" \"{host}/{dest}\" /y/f/e";
            }
            int res = RunPrograme("net", $"use \"{host}\" \"{m_config.remotePassword}\" /user:\"{m_config.remoteUser}\"");
            if (res == 0)
            {
                res = RunPrograme("xcopy", xArgs);
            }
            if (res != 0) 
            {
                throw new Exception("发布到远程服务器失败：" + res);
            }
        }

        /// <summary>
        /// 运行单个命令行，返回退出码
        /// </summary>
        /// <param name="programe">程序名</param>
        /// <param name="args">参数</param>
        /// <param name="workingDirectory">工作目录</param>
        public static int RunPrograme(string programe, string args, string workingDirectory="")
        {
            // Blocks with no timeout until the program exits, then returns its exit code. Each
            // stdout line is logged as info and each stderr line as error, both decoded as UTF-8.
            // An empty workingDirectory means the current directory.
            Process process = new Process(); // 创建进程对象
            ProcessStartInfo startInfo = new ProcessStartInfo();

            startInfo.FileName = programe; // 设定需要执行的命令
            startInfo.RedirectStandardInput = true;//重定向输入
            startInfo.RedirectStandardOutput = true; //重定向输出
            startInfo.RedirectStandardError = true;
            startInfo.StandardErrorEncoding = System.Text.Encoding.UTF8;
            startInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;
            startInfo.CreateNoWindow = true; // 隐藏命令行窗口
            startInfo.Arguments = args;
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = workingDirectory;
            process.StartInfo = startInfo;
            process.Start();
            process.OutputDataReceived += (object sender, DataReceivedEventArgs e) =>
            {
                Logger.Info(e.Data);
            };

            process.ErrorDataReceived += (object sender, DataReceivedEventArgs e) =>
            {                
                Logger.Error(e.Data);
            };
            // Asynchronous reading starts only here, after both handlers are attached, so no line
            // is missed.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            int code = process.ExitCode;
            process.Dispose();
            return code;
        }

        /// <summary>
        /// 执行多个命令行，返回结果
        /// </summary>
        /// <param name="cmds">命令行</param>
        /// <param name="workingDirectory">工作目录,为空则在主目录中运行</param>
        public static int RunCommands(string[] cmds, string workingDirectory="")
        {
            // The commands go through standard input of one cmd.exe rather than as arguments, so
            // they share one shell session: a cd affects the commands after it.
            Process process = new Process(); // 创建进程对象
            ProcessStartInfo startInfo = new ProcessStartInfo();           

            startInfo.FileName = "cmd.exe"; // 设定需要执行的命令
            startInfo.RedirectStandardInput = true;//重定向输入
            startInfo.RedirectStandardOutput = true; //重定向输出
            startInfo.RedirectStandardError = true;
            startInfo.StandardErrorEncoding = System.Text.Encoding.UTF8;
            startInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;
            startInfo.CreateNoWindow = true; // 隐藏命令行窗口
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = workingDirectory;
            process.StartInfo = startInfo;
            process.Start();
            process.OutputDataReceived += (object sender, DataReceivedEventArgs e) =>
            {
                Logger.Info(e.Data);
            };

            process.ErrorDataReceived += (object sender, DataReceivedEventArgs e) =>
            {                
                Logger.Error(e.Data);
            };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();


            using (StreamWriter sw = process.StandardInput)
            {
                foreach (var cmd in cmds)
                {
                    var commandBytes = System.Text.Encoding.UTF8.GetBytes(cmd + "\n");
                    sw.BaseStream.Write(commandBytes, 0, commandBytes.Length);
                    sw.WriteLine();
                }
                // cmd.exe exits with the error level of the last command run, which becomes the
                // returned code. Closing the writer then ends its input.
                sw.WriteLine("exit /B %ERRORLEVEL%");
            }
            process.WaitForExit();
            int code = process.ExitCode;
            process.Dispose();
            return code;
        }


        protected void UploadToRemote(string source, string dest)
        {
            if(m_config.enableRemote && !String.IsNullOrEmpty(m_config.remoteHost)) 
            {
                Logger.Info("开始上传文件");
                if(m_config.remoteHost.StartsWith("smb://")) 
                {
                    UploadWithSmb(source, dest);
                }
            }
        }

    }
}
