/*
 * Waits for the process whose id is the first argument to exit, then moves each file named in the
 * list file from the staging folder into the working directory and starts the launcher. Nothing
 * happens unless the list file exists. Relative paths resolve against the current working
 * directory, and all errors go to the updater log.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Star.Updater
{
    class Program
    {
        static string updateFolder
        {
            get
            {
                return Path.Combine("temp", "Update");
            }
        }
        static string launcherExe
        {
            get
            {
                return Path.GetFullPath("LauncherGame.exe");
            }
        }
        static string updateFileList
        {
            get
            {
                return Path.Combine("temp", "updateFileList.json");
            }
        }
        private static bool IsUnderFolder(string path, string folder)
        {
            // The trailing separator stops a sibling such as "C:\app2" from counting as inside
            // "C:\app"; the match ignores case.
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        static void WriteLog(string msg)
        {
            File.AppendAllText("log/updater.log", msg + "\n");
        }
        static void Main(string[] args)
        {
            try
            {
                if (File.Exists(updateFileList))
                {
                    // A missing or non-numeric argument throws here, and the outer catch logs it,
                    // so no files are moved.
                    var processId = int.Parse(args[0]);
                    WriteLog(string.Format("processId:{0}", processId));
                    while (true)
                    {
                        try
                        {
                            // Once the process has exited this call throws, and the catch below
                            // ends the wait; until then the loop polls every 100 ms.
                            var p = Process.GetProcessById(processId);
                            if (p != null)
                            {
                                WriteLog("wait exit:" + p.ProcessName);
                            }
                            else
                            {
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(100); 
                    }
                    
                    // Each line is read as a path relative to both the staging folder and the
                    // working directory.
                    var files = File.ReadAllLines(updateFileList);
                    foreach (var file in files)
                    {
                        // The match is exact and case-sensitive, so only that spelling is skipped.
                        if (file == "Updater.exe") continue;
                        try
                        {
                            string src = Path.Combine(updateFolder, file);
                            string dest = Path.GetFullPath(file);
                            // Entries such as "../x.dll" or absolute paths resolve outside the
                            // allowed folders and are skipped.
                            if (!IsUnderFolder(dest, ".") || !IsUnderFolder(src, updateFolder))
                            {
                                WriteLog("skip file:" + file);
                                continue;
                            }
                            var dir = Path.GetDirectoryName(dest);
                            if (!Directory.Exists(dir))
                            {
                                Directory.CreateDirectory(dir);
                            }
                            if (File.Exists(dest))
                            {
                                // File.Move throws if the target exists, so the old copy is
                                // removed first.
                                File.Delete(dest);
                            }
                            File.Move(src, dest);
                        }
                        catch (Exception ex)
                        {
                            // A failure affects only this entry; the remaining files are still
                            // moved.
                            WriteLog(ex.Message + "\n" + ex.StackTrace);
                        }
                    }
                    // The list is removed even if some moves failed, so those files are not
                    // retried on a later run.
                    File.Delete(updateFileList);
                    WriteLog("delete file list ");
                    var p2 = new Process();
                    p2.StartInfo.FileName = launcherExe;
                    p2.StartInfo.UseShellExecute = true;
                    p2.StartInfo.CreateNoWindow = false;
                    p2.Start();
                    WriteLog("run launcher");
                }
            }
            catch(Exception ex)
            {
                WriteLog(ex.Message + "\n" + ex.StackTrace);
            }
           
            // The exit code is 0 whether or not the update succeeded.
            Environment.Exit(0);
        }
    }
}
