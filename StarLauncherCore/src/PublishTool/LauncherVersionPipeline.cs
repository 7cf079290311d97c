/*
 * Builds, packages and publishes the desktop launcher. OnStart first clears
 * publishFolder/Launcher/<version>, compiles the launcher with msbuild, optionally signs its
 * executable, and compiles the setup tool. It then writes config.json into the build output, lists
 * the files, and runs the setup tool to produce the installer. Finally it writes the file list and
 * version config, uploads them, and optionally signs the installer. m_folder and m_version are set
 * only inside OnStart, so baseFolder, publishFolder and CollectFiles depend on OnStart having
 * begun.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace Star.LauncherCore.PublishTool
{
    public class LauncherVersionPipeline : BasePipeline
    {
        protected override string baseFolder => m_folder;

        private string folderName { get => "Launcher"; }

        private string versionFolder { get => Path.Combine(m_config.publishFolder, folderName); }

        protected override string publishFolder { get => Path.Combine(versionFolder, m_version); }

        string m_folder;

        string m_version;

        public LauncherVersionPipeline(PublishConfig config) : base(config)
        {


        }

        /// <summary>
        /// Only projectFolder is checked here; the launcher version is validated later, in OnStart.
        /// </summary>
        protected override void CheckConfig()
        {
            base.CheckConfig();
            if (!Directory.Exists(m_config.projectFolder))
            {
                throw new InvalidOperationException("projectFolder 不存在");
            }
             
        }

        protected override async Task OnStart()
        {
            // Build output folder: CompileLauncher writes into it and CollectFiles reads from it.
            m_folder = Path.Combine(m_config.projectFolder, @"Build\publish");
            m_version = m_config.launcherVersion;

            if (string.IsNullOrEmpty(m_version))
            {
                throw new InvalidOperationException("version 不能为空");
            }

            // The version folder is wiped and recreated so no files from an earlier publish of the
            // same version stay in it.
            if (Directory.Exists(this.publishFolder))
            {
                FileUtils.DeleteDirectory(this.publishFolder, true);
            }

            if (!Directory.Exists(this.publishFolder))
            {
                Directory.CreateDirectory(this.publishFolder);
            }



            Logger.Info($"编译Launcher");
            CompileLauncher();




            Logger.Info($"签名{m_config.isSign}|{m_config.fingerPrint}");
            // Signing needs both isSign and a non-empty certificate thumbprint. The executable is
            // signed before the files are listed by GenVersion.
            if (m_config.isSign && !string.IsNullOrEmpty(m_config.fingerPrint))
            {
                SignFile(Path.GetFullPath(Path.Combine(m_config.projectFolder, @"Build\publish\LauncherGame.exe")), "http://timestamp.digicert.com", m_config.fingerPrint);               
            }        



            this.CompileSetup();
            ApplicationConfig appConfig = new ApplicationConfig();
            appConfig.version = m_version;
            appConfig.development = m_config.development;
            appConfig.width = m_config.appWidth;
            appConfig.height = m_config.appHeight;
            appConfig.cdn = m_config.cdn;
            appConfig.reportUrl = m_config.reportUrl;
            appConfig.buildType = m_config.buildType;
            appConfig.channel = m_config.channel;
            appConfig.application_id = m_config.package_id;
            appConfig.subpackage_id = m_config.subpackage_id;
            appConfig.appKey = "Launcher_"+ m_config.gameId;
            appConfig.productCode = m_config.guid;
            // Written into the build output before GenVersion so that config.json is among the
            // listed files. appKey is Launcher_ followed by gameId.
            FileUtils.WriteAllText(m_folder + "/config.json", JsonConvert.SerializeObject(appConfig));
            var config = GenVersion();
            string msg = $"导出$filelst_{m_version}.json";
            Progress(0.99f, msg);

            this.BuildSetup();

            var json = JsonConvert.SerializeObject(config, Formatting.Indented);
            var fileListPath = Path.Combine(versionFolder, $"filelst_{m_version}.json");
            FileUtils.WriteAllText(fileListPath, json);

            Logger.Info(msg);
            this.ExportVersionConfig();
            

            await Task.Yield();
            UploadToRemote(publishFolder, $"{folderName}/{m_version}/");
            UploadToRemote(fileListPath, $"{folderName}/filelst_{m_version}.json");




            // The installer is expected in BuildSetup's output folder, publishFolder/Setup, and is
            // named after launcherVersion.
            var msiPath = Path.GetFullPath(Path.Combine(m_config.publishFolder, "Setup/" + m_config.launcherVersion + ".exe"));
            UploadToRemote(msiPath, "Setup/" + m_version + ".exe");

            var configPath = Path.Combine(m_config.publishFolder, "version.json");
            UploadToRemote(configPath, "version.json");

            // The installer is signed under the same condition as the executable. This happens
            // after a two-second wait and after the upload calls above.
            if (m_config.isSign && !string.IsNullOrEmpty(m_config.fingerPrint))
            {
                await Task.Delay(2000);
                SignFile(msiPath, "http://timestamp.digicert.com", m_config.fingerPrint);
            }
        }
        /// <summary>
        /// Runs the compiled Setup.exe with the app metadata, the program folder
        /// publishFolder/Launcher/&lt;version&gt; and the output folder publishFolder/Setup. The
        /// argument string begins with Setup.exe's own quoted path. The icon is copied to icon.ico
        /// in the current working directory for the run and deleted afterwards. A non-zero exit
        /// code throws.
        /// </summary>
        private void BuildSetup()
        {
            string icon = Path.GetFullPath("icon.ico");
            Logger.Info("复制Icon：" + m_config.iconPath + " => " + icon);
            FileUtils.CopyFile(m_config.iconPath, icon);

            string exePath = Path.GetFullPath(Path.Combine(m_config.projectFolder, @"Build\Setup\Setup.exe"));
            string appName = m_config.appName;
            string exeName = "LauncherGame.exe";
            string gameName = m_config.gameName;
            string programPath = Path.GetFullPath(this.publishFolder);
            string manufacturer = m_config.manufacturer;
            string outPath = Path.GetFullPath(Path.Combine(m_config.publishFolder, "Setup"));
            string argsStr = "\"" + exePath + "\" -appName \"" + appName + "\" -gameName \"" + gameName + "\" -userAgreement \"" + m_config.userAgreement + "\" -privacyAgreement \"" + m_config.privacyAgreement + "\" -guid \"" + m_config.guid + "\" -exeName \"" + exeName + "\" -version \"" + m_config.launcherVersion + "\" -programPath \"" + programPath + "\" -manufacturer \"" + manufacturer + "\" -version \"" + m_config.launcherVersion + "\" -reportUrl \"" + m_config.reportUrl + "\" -buildType \"" + m_config.buildType + "\" -output \"" + outPath + "\"";
            Logger.Info(argsStr);
            int code = RunPrograme(exePath, argsStr);
            FileUtils.DeleteFile(icon);
            if (code != 0)
            {
                throw new Exception($"打包Msi失败:{code}");
            }
        }

        private void CompileSetup()
        {
            var projectPath = Path.Combine(m_config.projectFolder, "Build/BuildSetup.csproj");
            var outFolder = Path.GetFullPath(Path.Combine(m_config.projectFolder, @"Build\Setup"));
            // Rebuilds BuildSetup.csproj into Build\Setup, the folder BuildSetup later runs
            // Setup.exe from, so this must run first. A non-zero result from RunCommands throws.
            var cmd = "msbuild \"" + projectPath + "\" -t:ReBuild -p:OutputPath=\"" + outFolder + "\" -flp:Encoding=UTF-8;verbosity=minimal;Summary -verbosity:quiet";
            int code = RunCommands(new string[] { cmd });
            Logger.Info($"msbuild:{code}");
            if (code != 0)
            {
                throw new Exception($"编译Setup失败:{code}");
            }
        }

        /// <summary>
        /// Runs signtool from a fixed SDK path to sign filePath. It uses a timestamp server (/tr)
        /// and SHA-256 digests, and picks the certificate by its SHA-1 thumbprint. Standard output
        /// is read to the end before WaitForExit so a full output pipe cannot block the child
        /// process. A non-zero exit throws with that output.
        /// </summary>
        public static void SignFile(string filePath, string timestampServer, string fingerPrint)
        {
            string signTool = @"C:\Program Files (x86)\Windows Kits\10\bin\10.0.19041.0\x64\signtool.exe";
            string argStr = $@" sign /tr {timestampServer} /td sha256 /fd sha256 /sha1 {fingerPrint} ""{filePath}""";
            Process process = new Process();
            process.StartInfo.FileName = signTool;
            process.StartInfo.Arguments = argStr;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.Start();
            string output = process.StandardOutput.ReadToEnd(); //输出流
            process.WaitForExit();
            if (process.ExitCode == 0)
            {
                Console.WriteLine("签名成功");
            }
            else
            {
                throw new Exception("签名失败：" + output);
            }
        }

        private void CompileLauncher()
        {
            // The icon and background are copied into the project sources before the build, each
            // only if its source file exists. CopyFile replaces any existing targets.
            if (File.Exists(m_config.iconPath))
            {
                Logger.Info("复制Icon：" + m_config.iconPath + " => " + Path.Combine(m_config.projectFolder, "Launcher/image/icon.ico"));
                FileUtils.CopyFile(m_config.iconPath, Path.Combine(m_config.projectFolder, "Launcher/image/icon.ico"));
                Logger.Info("复制Icon：" + m_config.iconPath + " => " + Path.Combine(m_config.projectFolder, "Updater/icon.ico"));
                FileUtils.CopyFile(m_config.iconPath, Path.Combine(m_config.projectFolder, "Updater/icon.ico"));
            }
            if (File.Exists(m_config.bgPath))
            {
                Logger.Info("复制Bg：" + m_config.bgPath + " => " + Path.Combine(m_config.projectFolder, "Launcher/image/bg.png"));
                FileUtils.CopyFile(m_config.bgPath, Path.Combine(m_config.projectFolder, "Launcher/image/bg.png"));
            }

            var projectPath = Path.Combine(m_config.projectFolder, "Build/BuildLauncher.csproj");
            var outFolder = Path.GetFullPath(this.m_folder);


            //编译类型
            string publishType = "PreRelease";
            // buildType 0 maps to Debug, 1 to PreRelease and 2 to Release. Any other value keeps
            // PreRelease.
            if (m_config.buildType == "0")
            {
                publishType = "Debug";
            }
            else if (m_config.buildType == "1")
            {
                publishType = "PreRelease";
            }
            else if (m_config.buildType == "2")
            {
                publishType = "Release";
            }



            // OutputPath and DefineConstants share one -p switch, separated by a semicolon. The
            // output goes to m_folder, where CollectFiles later reads it.
            var cmd = "msbuild \"" + projectPath + "\" -t:ReBuild -p:OutputPath=\"" + outFolder + "\";DefineConstants=" + publishType + " -flp:Encoding=UTF-8;verbosity=minimal;Summary -verbosity:quiet";
            int code = RunCommands(new string[] { cmd });
            Logger.Info($"msbuild:{code}");
            if (code != 0)
            {
                throw new Exception($"编译Launcher失败:{code}");
            }

            // The background is copied again, this time into the build output's image folder
            // beside the built files.
            if (File.Exists(m_config.bgPath))
            {
                Logger.Info("复制Bg：" + m_config.bgPath + " => " + Path.Combine(outFolder, "image/bg.png"));
                FileUtils.CopyFile(m_config.bgPath, Path.Combine(outFolder, "image/bg.png"));
            }
        }

        /// <summary>
        /// Lists the files in the build output, with three kinds of skips: paths containing
        /// app.publish, .pdb and .log files, and .xml, .manifest or .config files whose base name
        /// has a matching .dll in the same folder. For example, Newtonsoft.Json.xml beside
        /// Newtonsoft.Json.dll is dropped. LauncherGame.exe.config is kept unless a
        /// LauncherGame.exe.dll sits beside it.
        /// </summary>
        protected override string[] CollectFiles()
        {
            string[] allFiles = Directory.GetFiles(this.m_folder, "*", SearchOption.AllDirectories);
            var dllFiles = allFiles.Where(x => x.EndsWith(".dll"));

            List<string> result = new List<string>();
            foreach (var file in allFiles)
            {
                if(file.Contains("app.publish"))
                {
                    continue;
                }

                if (file.EndsWith(".pdb"))
                {
                    continue;
                }

                if (file.EndsWith(".log"))
                {
                    continue;
                }

                if (file.EndsWith(".xml") || file.EndsWith(".manifest") || file.EndsWith(".config"))
                {
                    var fileName = Path.GetFileNameWithoutExtension(file);
                    var dir = Path.GetDirectoryName(file);
                    var dllPath = Path.Combine(dir, fileName + ".dll");
                    if (dllFiles.Contains(dllPath))
                    {
                        continue;
                    }
                }

                result.Add(file);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Unlike the game pipeline, no compressed file is made here, so the config holds only the
        /// version and the file list.
        /// </summary>
        private LauncherVersionConfig GenVersion()
        {
            var config = new LauncherVersionConfig();
            config.version = m_version;
            config.files = GenFileList().ToArray();

            return config;
        }
    }
}
