/*
 * Runs Updater.exe under mono in a scratch launcher folder, then checks on disk that the files
 * named in temp/updateFileList.json were moved from temp/Update into place and that the list was
 * deleted.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Star.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void UpdaterMovesListedFilesIntoLauncherFolder()
        {
            string launcher = Path.Combine(TestUtil.NewFolder(), "launcher");
            Directory.CreateDirectory(Path.Combine(launcher, "log"));
            TestUtil.WriteFile(Path.Combine(launcher, "a.txt"), "old a");
            TestUtil.WriteFile(Path.Combine(launcher, "temp", "Update", "a.txt"), "new a");
            TestUtil.WriteFile(Path.Combine(launcher, "temp", "Update", "sub", "b.txt"), "new b");
            TestUtil.WriteFile(Path.Combine(launcher, "temp", "x"), "from update");
            // This file lies outside the launcher folder and is listed as ../x; the assert below
            // expects it to keep its old content.
            TestUtil.WriteFile(Path.Combine(launcher, "..", "x"), "outside");
            File.WriteAllLines(Path.Combine(launcher, "temp", "updateFileList.json"), new[] { "a.txt", "sub/b.txt", "../x" });

            // The id of a process that has already exited is passed to the updater as its
            // argument.
            var ended = Process.Start("true");
            ended.WaitForExit();

            var startInfo = new ProcessStartInfo("mono", $"\"{Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Updater.exe")}\" {ended.Id}")
            {
                WorkingDirectory = launcher,
                UseShellExecute = false,
            };
            using (var updater = Process.Start(startInfo))
            {
                // Fails the test if the updater has not exited within 30 seconds.
                Assert.True(updater.WaitForExit(30000));
            }

            Assert.Equal("new a", File.ReadAllText(Path.Combine(launcher, "a.txt")));
            Assert.Equal("new b", File.ReadAllText(Path.Combine(launcher, "sub", "b.txt")));
            Assert.Equal("outside", File.ReadAllText(Path.Combine(launcher, "..", "x")));
            Assert.False(File.Exists(Path.Combine(launcher, "temp", "updateFileList.json")));
        }
    }
}
