/*
 * Creates and extracts zip archives with SharpZipLib. The ZipFile overloads store either given
 * files named relative to a base path or one file under its own name. ZipDerctory walks a
 * directory tree with GetFileList and keeps the directory's own name at the front of each entry.
 * UnZipFile extracts every entry flat into one folder, while UnZipDirectory restores the stored
 * folder structure and passes each path through GetEntryPath so nothing lands outside the target.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace Star.LauncherCore
{
    public class ZipUtility
    {
        /// <summary>
        /// Every method copies data in 2048-byte steps through this one static buffer, writing out
        /// each read before the next.
        /// </summary>
        static byte[] buffer = new byte[2048];

        /// <summary>
        /// 将文件添加到压缩包
        /// </summary>
        /// <param name="filesToZip">需要压缩的文件列表</param>
        /// <param name="zipedFile">zip文件名</param>
        /// <param name="compressionLevel">1-9 值越大压缩效果越好,执行效率越低. 通常5比较合适，兼顾效率</param>
        public static void ZipFile(string[] filesToZip, string zipedFile, string basePath, int compressionLevel = 5, IProgress<(long, long)> progress = null)
        {
            using (ZipOutputStream s = new ZipOutputStream(File.Create(zipedFile)))
            {
                // Registers code-page encodings, which .NET Core leaves out by default, so the zip
                // library can use them for entry names.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                int total = filesToZip.Length;
                int cur = 0;
                foreach (string file in filesToZip)
                {
                    // Reported before each file, so 3 files send (0,3), (1,3), (2,3) and never
                    // (3,3).
                    progress?.Report((cur, total));
                    cur++;
                    // Entry names use forward slashes with no leading one: basePath C:\pkg and
                    // file C:\pkg\data\a.bin give data/a.bin.
                    string relatePath = file.Substring(basePath.Length).Replace('\\', '/');
                    if (relatePath.StartsWith("/")) relatePath = relatePath.Substring(1);

                    ZipEntry entry = new ZipEntry(relatePath);
                    s.PutNextEntry(entry);
                    // The level applies to the entry just started, so it is set again for every
                    // entry.
                    s.SetLevel(compressionLevel);

                    using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                    {
                        while (true)
                        {
                            int count = fs.Read(buffer, 0, buffer.Length);
                            if (count < 1)
                            {
                                break;
                            }
                            s.Write(buffer, 0, count);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// 将文件压缩成ZIP
        /// </summary>
        /// <param name="fileToZip">待压缩的文件路径，绝对路径</param>
        /// <param name="zipedFile">压缩后的压缩包名字，绝对路径Z</param>
        /// <param name="compressionLevel">1-9 值越大压缩效果越好,执行效率越低. 通常5比较合适，兼顾效率</param>
        public static void ZipFile(string fileToZip, string zipedFile, int compressionLevel = 5)
        {
            // Checked before File.Create, so a missing source leaves no empty archive behind.
            if(!File.Exists(fileToZip))
            {
                throw new FileNotFoundException("The specified file " + fileToZip + " could not be found.");
            }
            using (ZipOutputStream s = new ZipOutputStream(File.Create(zipedFile)))
            {
                string fileName = Path.GetFileName(fileToZip);
                // Only the file name is stored, so extraction puts the file at the archive root.
                ZipEntry entry = new ZipEntry(fileName);
                s.PutNextEntry(entry);
                s.SetLevel(compressionLevel);
                using (FileStream fs = new FileStream(fileToZip, FileMode.Open, FileAccess.Read))
                {
                    while (true)
                    {
                        int count = fs.Read(buffer, 0, buffer.Length);
                        if (count < 1)
                        {
                            break;
                        }
                        s.Write(buffer, 0, count);
                    }
                }
            }
        }

        /// <summary>
        /// 压缩指定目录结构下的所有文件
        /// </summary>
        /// <param name="directoryToZip">待压缩原目录</param>
        /// <param name="zipedFileName">压缩后的压缩包名字，绝对路径</param>
        /// <param name="compressionLevel">1-9 值越大压缩效果越好,执行效率越低. 通常5比较合适，兼顾效率</param>
        public static void ZipDerctory(string directoryToZip, string zipedFileName, int compressionLevel = 5)
        {
            using (ZipOutputStream s = new ZipOutputStream(File.Create(zipedFileName)))
            {
                ArrayList fileList = GetFileList(directoryToZip);
                //计算目录的 全路径名 ，即 d:\a\b ，然后后面用来截取压缩包内的相对路径，
                //解压时方便将对应的文件解压到期初放入压缩包时的相对路径，
                //Directory.GetParent( directoryToZip ) :获取directoryToZip的父目录
                //.ToString():返回父目录层级字符串，假如directoryToZip是d:\a\b,则ParentName 为d:\a

                int parentLength = Directory.GetParent(directoryToZip).ToString().Length;

                // Set once for the whole archive, unlike the ZipFile overloads, which set it per
                // entry.
                s.SetLevel(compressionLevel);
                //ZipEntry：压缩包内的条目，可以是文件或目录，在 SharpZipLib 的实现中，使用相对路径表示
                //SharpZipLib该类允许你将一个条目指定为一个文件或是目录，具体取决于你命名它的方式。
                //如果该条目以一个"/"结尾，则认为是目录，否则认为是文件
                ZipEntry entry = null;
                //FileStream：用来读取指定文件流，然后写入压缩包
                FileStream fs = null;
                //循环压缩目录下的所有文件
                foreach (string file in fileList)
                {
                    //条目名
                    //entryName会是这样：a\b.txt 或 a\c   （如果c目录下存在1.txt, 则压缩文件内还存在 a\c\1.txt）
                    //entryName.Remove(0,parentLength),最后达到的目的是去掉entryName前面的 d:\a.即一个相对路径
                    //例如：d:\a\b.txt，去掉前面部分的d:\a后，剩下的是 \b.txt
                    entry = new ZipEntry(file.Remove(0, parentLength));
                    s.PutNextEntry(entry);

                    //当entry是目录时，目录条目是不需要写入文件流的，否则会出现错误
                    if (!file.EndsWith("/"))
                    {
                        using (fs = File.OpenRead(file))
                        {
                            while (true)
                            {
                                int count = fs.Read(buffer, 0, buffer.Length);
                                if (count < 1)
                                {
                                    break;
                                }
                                s.Write(buffer, 0, count);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 获得文件列表
        /// </summary>
        /// <param name="directory">目录</param>
        private static ArrayList GetFileList(string directory)
        {
            // Depth-first: a directory's own files come before those of its subdirectories. A
            // directory holding only subdirectories gets no entry, since its files' paths recreate
            // it.
            ArrayList all = new ArrayList();
            //进入标志，默认为true
            bool enter = true;
            //遍历文件，返回完整路径文件字符串
            foreach (string file in Directory.GetFiles(directory))
            {
                all.Add(file);
                enter = false;
            }
    
            //如果enter为true,则说明该目录下没有文件，该目录可能为空目录，也可能包含子目录
            if (enter)
            {
                //如果为空目录则添加到列表中
                if (Directory.GetDirectories(directory).Length == 0)
                {
                    // A forward slash is appended on every platform, and it is the mark
                    // ZipDerctory tests with EndsWith("/") to avoid reading the entry as a file.
                    all.Add(directory + "/");
                }
            }
            //递归遍历子目录下的文件夹
            foreach (string directory1 in Directory.GetDirectories(directory))
            {
                foreach (object obj in GetFileList(directory1))
                {
                    all.Add(obj);
                }
            }
    
            return all;
        }

        /// <summary>
        /// 解压单个文件到指定路径
        /// </summary>
        /// <param name="zipFilePath">被解压文件</param>
        /// <param name="unZipFilePatah">解压缩地址</param>
        public static void UnZipFile(string zipFilePath, string unZipFilePatah)
        {
            // Output paths are built by plain concatenation, so unZipFilePatah needs a trailing
            // separator: out\ plus a.txt gives out\a.txt, but out gives outa.txt.
            if (!Directory.Exists(unZipFilePatah)) Directory.CreateDirectory(unZipFilePatah);//创建目录
            using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFilePath)))
            {
                ZipEntry theEntry;
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    // Only the last path segment is kept, so same-named files from different
                    // folders overwrite one another and the last one wins. Directory entries have
                    // no file name and are skipped.
                    string fileName = Path.GetFileName(theEntry.Name);
                    if (string.IsNullOrEmpty(fileName)) continue;
                    //以下路径为全路径
                    using (FileStream streamWriter = File.Create(unZipFilePatah + fileName))
                    {
                        while (true)
                        {
                            int size = s.Read(buffer, 0, buffer.Length);
                            if (size > 0)
                            {
                                streamWriter.Write(buffer, 0, size);
                            }
                            else
                            {
                                break;
                            };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 解压整个目录
        /// </summary>
        /// <param name="zipDirectoryPath">压缩文件路径</param>
        /// <param name="unZipDirecotyPath">解压文件到指定目录</param>
        public static void UnZipDirectory(string zipDirectoryPath, string unZipDirecotyPath, IProgress<(long, long)> progress = null)
        {
            if (!Directory.Exists(unZipDirecotyPath))Directory.CreateDirectory(unZipDirecotyPath);//创建目录

            using (var fs = File.OpenRead(zipDirectoryPath))
            {
                long length = fs.Length;
                using (ZipInputStream s = new ZipInputStream(fs))
                {
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    ZipEntry ze;
                    while ((ze = s.GetNextEntry()) != null)
                    {
                        // The entry's folder is created before its file, so archives without
                        // separate directory entries still extract correctly. A root-level entry
                        // resolves to the target folder itself, and a directory entry such as dir/
                        // is handled only by this step, because its file name is empty.
                        string directoryName = Path.GetDirectoryName(ze.Name);
                        string fileName = Path.GetFileName(ze.Name);
                        directoryName = GetEntryPath(unZipDirecotyPath, directoryName);
                        if (!string.IsNullOrEmpty(directoryName))
                        {
                            //创建文件目录
                            Directory.CreateDirectory(directoryName);
                        }

                        if (!string.IsNullOrEmpty(fileName))
                        {
                            string entryPath = GetEntryPath(unZipDirecotyPath, ze.Name);

                            if (ze.IsDirectory)
                            {
                                directoryName = Path.GetDirectoryName(entryPath);
                                Directory.CreateDirectory(directoryName);
                            }

                            // File.Create truncates any existing file, so files already in the
                            // target are overwritten.
                            using (FileStream streamWriter = File.Create(entryPath))
                            {
                                while (true)
                                {
                                    // Progress is the read position in the compressed file. The
                                    // report after the loop sends (length, length) to mark
                                    // completion.
                                    progress?.Report((fs.Position, fs.Length));
                                    int size = s.Read(buffer, 0, buffer.Length);
                                    if (size > 0)
                                    {
                                        streamWriter.Write(buffer, 0, size);
                                    }
                                    else
                                    {
                                        break;
                                    };
                                }
                            }
                        }
                    }
                    progress?.Report((length, length));
                }
            }
        }

        /// <summary>
        /// 获得条目在解压目录下的完整路径，路径必须位于解压目录内
        /// </summary>
        private static string GetEntryPath(string baseFolder, string entryName)
        {
            // The trailing separator makes the prefix test compare whole folder names. With base
            // C:\out, the entry ../x.txt resolves to C:\x.txt, and an entry resolving into
            // C:\outer is rejected too, because neither path starts with C:\out\. An absolute
            // entry name replaces root in Path.Combine and is caught the same way.
            string root = Path.GetFullPath(baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(Path.Combine(root, entryName));
            // The separator is added to fullPath so an entry that resolves to the root itself
            // still passes. The comparison ignores case.
            if (!(fullPath + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Zip entry is outside of the target directory: " + entryName);
            }
            return fullPath;
        }
    }
}
