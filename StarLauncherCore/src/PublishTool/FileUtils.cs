/*
 * Filesystem helpers for publishing. They move and delete directory trees, search for a folder
 * that holds a given set of files, and copy, write or delete files. SetFileWritable is the shared
 * step that clears a read-only flag, which lets the other helpers replace or remove protected
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Star.LauncherCore.PublishTool
{
    public static class FileUtils
    {

        /// <summary> 
        /// 移动文件到目标目录 
        /// </summary> 
        /// <param name="sourceDir">源文件目录</param> 
        /// <param name="destDir">目标文件目录</param> 
        public static void MoveDirectory(string sourceDir, string destDir, Action<string> progress = null)
        {
            if (!Directory.Exists(sourceDir))
            {
                throw new DirectoryNotFoundException("Source directory " + "\"" + sourceDir + "\"" + " does not exist or could not be found.");
            }
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            //移动文件 
            List<Task> tasks = new List<Task>();
            // Each file and each subdirectory moves on its own Task, and subdirectories recurse
            // the same way. As a result, progress is invoked from worker threads, in no set order,
            // with each destination file path.
            DirectoryInfo dir = new DirectoryInfo(sourceDir);
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                tasks.Add(Task.Run(() => {
                    string destPath = Path.Combine(destDir, file.Name);
                    // File.Move throws when destPath already exists, and that failure surfaces
                    // from WaitAll.
                    File.Move(file.FullName, destPath);
                    progress?.Invoke(destPath);
                }));
            }

            //移动目录
            DirectoryInfo[] subDirs = dir.GetDirectories();
            foreach (DirectoryInfo subDir in subDirs)
            {
                tasks.Add(Task.Run(() => {
                    string destPath = Path.Combine(destDir, subDir.Name);
                    MoveDirectory(subDir.FullName, destPath, progress);
                }));
            }

            // If any move failed, WaitAll throws an AggregateException and the source directory
            // stays in place. Otherwise the source is empty by now, which the non-recursive
            // Directory.Delete requires.
            Task.WaitAll(tasks.ToArray());

            Directory.Delete(sourceDir);
        }

        /// <summary>
        /// Depth-first search that returns the first directory containing every name in fileNames,
        /// checking dir itself before its subfolders, or an empty string if none matches. An empty
        /// fileNames array matches dir at once. Any exception, such as an unreadable folder, makes
        /// that branch return empty, and the search moves on to its siblings.
        /// </summary>
        public static string SearchFile(string dir, string[] fileNames)
        {
            try
            {
                string[] directories = Directory.GetDirectories(dir, "*.*", SearchOption.TopDirectoryOnly);
                bool found = true;
                foreach (var fileName in fileNames)
                {
                    if (!File.Exists(dir + "/" + fileName))
                    {
                        found = false;
                        break;
                    }
                }
                if (found)
                {
                    return dir;
                }
                foreach (var directory in directories)
                {
                    string result = FileUtils.SearchFile(directory, fileNames);
                    if (!string.IsNullOrEmpty(result))
                    {
                        return result;
                    }
                }
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
        public static void CopyFile(string source, string dest)
        {
            if (File.Exists(source))
            {
                // File.Delete fails on a read-only file, and File.Copy without overwrite fails if
                // dest exists. So dest is made writable and removed first. A missing source does
                // nothing.
                SetFileWritable(dest);
                if (File.Exists(dest))
                {
                    File.Delete(dest);
                }
                File.Copy(source, dest);
            }
        }
        public static void SetFileWritable(string path)
        {
            if (File.Exists(path))
            {
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    // XOR flips the ReadOnly bit, which the check above guarantees is set. So this
                    // clears the bit and keeps all other attributes.
                    File.SetAttributes(path, attributes ^ FileAttributes.ReadOnly);
                }
            }
        }
        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                SetFileWritable(path);
                File.Delete(path);
            }
        }

        public static void WriteAllText(string path, string content)
        {
            // Clears the read-only flag first so File.WriteAllText can overwrite an existing
            // protected file.
            SetFileWritable(path);
            File.WriteAllText(path, content);
        }
        /// <summary>
        /// With recursive set, subdirectories are removed first so the final Directory.Delete finds
        /// an empty folder. With recursive false, any subdirectory makes that call throw, after the
        /// top-level files are already deleted.
        /// </summary>
        public static void DeleteDirectory(string path, bool recursive)
        {
            if (recursive)
            {
                // 递归删除目录中的所有文件和子目录
                string[] directories = Directory.GetDirectories(path);
                foreach (string directory in directories)
                {
                    DeleteDirectory(directory, recursive);
                }
            }

            // 删除目录中的所有文件
            string[] files = Directory.GetFiles(path);
            foreach (string file in files)
            {                
                SetFileWritable(file);
                File.Delete(file);
            }

            // 删除当前目录
            Directory.Delete(path);
        }
    }

}
