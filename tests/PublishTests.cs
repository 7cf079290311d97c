/*
 * Tests of the publishing tools. GameVersionPipeline writes file lists, versioned files, a zip and
 * version.json under the CDN root. H5Pipeline copies a frontend. The tests also cover the
 * ZipUtility extract methods, BasePipeline.RunPrograme, and PublishConfig.LoadConfig merging
 * values from a published CDN.
 */
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Star.LauncherCore;
using Star.LauncherCore.PublishTool;
using Star.StarDownloader;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Star.Tests
{
    /// <summary>
    /// 发布流程
    /// </summary>
    public class PublishTests
    {
        [Fact]
        public async Task GameVersionPipelinePublishesGameFolder()
        {
            string source = TestUtil.NewGameFolder();
            // Beside the default game files, the source gains a big file that should be chunked, a
            // Unity .meta file that should be left out and an empty file that should be kept.
            TestUtil.WriteBigFile(Path.Combine(source, "big.bin"));
            TestUtil.WriteFile(Path.Combine(source, "Data", "a.txt.meta"), "unity meta");
            TestUtil.WriteFile(Path.Combine(source, "Data", "empty.txt"), "");
            string publish = Path.Combine(TestUtil.cdnRoot, "publish");

            TestUtil.Publish(source, "publish", "1.2", true);

            var list = JsonConvert.DeserializeObject<GameVersionConfig>(File.ReadAllText(Path.Combine(publish, "Game", "filelst_1.2.json")));
            // The names are sorted ordinally, so Data/Sub/b.txt comes before Data/a.txt because
            // 'S' (0x53) is below 'a' (0x61).
            Assert.Equal(new[] { "Data/Sub/b.txt", "Data/a.txt", "Data/empty.txt", "Game.sh", "big.bin" }, list.files.Select(x => x.fileName).OrderBy(x => x, System.StringComparer.Ordinal));
            foreach (var file in list.files)
            {
                string published = Path.Combine(publish, "Game", "1.2", file.fileName);
                Assert.Equal(HashUtils.ComputeMD5(Path.Combine(source, file.fileName)), file.md5);
                // The md5 is taken from the source file, while the size is read from the published
                // copy.
                Assert.Equal(new FileInfo(published).Length, file.fileSize);
                // Only big.bin is split, into two chunks; the small files carry an empty chunk
                // array.
                Assert.Equal(file.fileName == "big.bin" ? 2 : 0, file.chunks.Length);
            }
            string unzip = TestUtil.NewFolder();
            ZipUtility.UnZipDirectory(Path.Combine(publish, "Game", "1.2.zip"), unzip);
            Assert.Equal("data b", File.ReadAllText(Path.Combine(unzip, "Data", "Sub", "b.txt")));
            Assert.False(File.Exists(Path.Combine(unzip, "Data", "a.txt.meta")));
            Assert.Equal("1.2.zip", list.compressFile.fileName);
            var version = JsonConvert.DeserializeObject<LauncherConfig>(File.ReadAllText(Path.Combine(publish, "version.json")));
            Assert.Equal("1.2", version.gameVersion);
            Assert.Equal("Game.sh", version.exePath);

            var noFolder = PublishConfig.LoadFromArgs(new[] { "-publishFolder", TestUtil.NewFolder() });
            // Args naming only an empty publish folder make Start throw FileNotFoundException.
            await Assert.ThrowsAsync<FileNotFoundException>(() => new GameVersionPipeline(noFolder).Start());
        }

        [Fact]
        public async Task H5PipelineCopiesFrontendWithoutSharedProjectFiles()
        {
            string project = TestUtil.NewFolder();
            TestUtil.WriteFile(Path.Combine(project, "Frontend", "index.html"), "<html></html>");
            TestUtil.WriteFile(Path.Combine(project, "Frontend", "js", "app.js"), "app");
            TestUtil.WriteFile(Path.Combine(project, "Frontend", "Frontend.shproj"), "");
            TestUtil.WriteFile(Path.Combine(project, "Frontend", "Frontend.projitems"), "");
            string publish = TestUtil.NewFolder();

            await new H5Pipeline(PublishConfig.LoadFromArgs(new[] { "-projectFolder", project, "-publishFolder", publish })).Start();

            Assert.Equal("app", File.ReadAllText(Path.Combine(publish, "H5", "js", "app.js")));
            // GetFiles lists only the top level, so finding index.html alone there shows the
            // .shproj and .projitems files were not copied; js is a subfolder.
            Assert.Equal(new[] { "index.html" }, Directory.GetFiles(Path.Combine(publish, "H5")).Select(Path.GetFileName));

            //不是smb的远程地址不会上传，本地的发布文件要保留
            await new H5Pipeline(PublishConfig.LoadFromArgs(new[] { "-projectFolder", project, "-publishFolder", publish, "-enableRemote", "True", "-remoteHost", "ftp://127.0.0.1/h5" })).Start();
            Assert.Equal("app", File.ReadAllText(Path.Combine(publish, "H5", "js", "app.js")));
        }

        [Fact]
        public void UnZipExtractsEntriesAfterAnEmptyFile()
        {
            //别的压缩工具把空文件存为不压缩的0字节条目
            string zip = Path.Combine(TestUtil.NewFolder(), "game.zip");
            using (var s = new ZipOutputStream(File.Create(zip)))
            {
                // A Stored entry of size 0 is followed by a normal entry, so extraction must carry
                // on past the empty one.
                s.PutNextEntry(new ZipEntry("empty.txt") { CompressionMethod = CompressionMethod.Stored, Size = 0 });
                s.PutNextEntry(new ZipEntry("Data/a.txt"));
                s.Write(Encoding.UTF8.GetBytes("data a"), 0, 6);
            }

            string unzip = TestUtil.NewFolder();
            ZipUtility.UnZipDirectory(zip, unzip);
            Assert.Equal("", File.ReadAllText(Path.Combine(unzip, "empty.txt")));
            Assert.Equal("data a", File.ReadAllText(Path.Combine(unzip, "Data", "a.txt")));
            string flat = TestUtil.NewFolder() + "/";
            // UnZipFile drops the entry folders: Data/a.txt is read back as the target text plus
            // a.txt, with the target given a trailing slash.
            ZipUtility.UnZipFile(zip, flat);
            Assert.Equal("data a", File.ReadAllText(flat + "a.txt"));
        }

        [Fact]
        public void RunProgrameWaitsForExitCodeWhenProgramWritesToStderr()
        {
            // The child writes to stderr and sleeps a second before exiting with 3, so getting 3
            // back shows RunPrograme waited for the exit.
            Assert.Equal(3, BasePipeline.RunPrograme("sh", "-c \"echo warning >&2; sleep 1; exit 3\""));
        }

        [Fact]
        public void LoadConfigMergesVersionFromCdn()
        {
            string cdn = TestUtil.Publish(TestUtil.NewGameFolder(), "merge", "3.1", false);
            string path = Path.Combine(TestUtil.NewFolder(), "publishConfig.json");
            File.WriteAllText(path, JsonConvert.SerializeObject(new { cdn, gameVersion = "0.1", gameId = "local" }));

            // The config file's version 0.1 and id local are replaced by the values published
            // under the CDN: version 3.1, the CDN name merge, and Game.sh as the exe.
            var config = PublishConfig.LoadConfig(path, true);

            Assert.Equal("3.1", config.gameVersion);
            Assert.Equal("merge", config.gameId);
            Assert.Equal("Game.sh", config.gameExe);
        }
    }
}
