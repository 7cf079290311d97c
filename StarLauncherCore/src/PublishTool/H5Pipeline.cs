/*
 * Publishes the project's Frontend folder. It empties publishFolder/H5, then copies every file
 * except shared-project metadata into it with the same relative layout, and finally uploads that
 * folder under H5.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Star.LauncherCore.PublishTool;

namespace Star.LauncherCore.PublishTool
{
    public class H5Pipeline : BasePipeline
    {

        public H5Pipeline(PublishConfig config) : base(config)
        {
        }

        private string folderName { get => "H5"; }

        protected override string baseFolder { get => Path.Combine(m_config.projectFolder, "Frontend"); }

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
            var dir = Path.Combine(m_config.publishFolder, folderName);

            if (Directory.Exists(dir))
            {
                FileUtils.DeleteDirectory(dir, true);
            }

            // This check is always true after the delete above, so the folder is recreated empty.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            Console.WriteLine("开始收集文件");
            var files = CollectFiles();

            Console.WriteLine("开始复制文件");
            foreach (var file in files)
            {
                // Strips the base folder prefix and normalizes separators. For base C:\p\Frontend
                // and file C:\p\Frontend\js\app.js, this gives /js/app.js and then js/app.js. The
                // leading slash is removed because Path.Combine would treat /js/app.js as rooted
                // and drop the publish folder.
                var fileName = file.Substring(baseFolder.Length).Replace('\\', '/');

                if (fileName.StartsWith("/")) fileName = fileName.Substring(1);

                var destFile = Path.Combine(m_config.publishFolder, folderName, fileName);

                var destDir = Path.GetDirectoryName(destFile);

                // Nested folders are created on demand so the copy has a directory to land in.
                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                FileUtils.CopyFile(file, destFile);
            }

            UploadToRemote(dir, folderName);

            await Task.Yield();

        }

        private static string[] s_filters = new string[] { ".shproj", ".shproj.user", ".projitems" };

        protected override string[] CollectFiles()
        {
            string[] allFiles = Directory.GetFiles(this.baseFolder, "*", SearchOption.AllDirectories);
            return allFiles
                .Where(x => !s_filters.Any(y => x.EndsWith(y)))
                .ToArray();
        }
    }
}
