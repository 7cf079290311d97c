/*
 * Tests of the download engine. PublishBigFile publishes one large file as version 1.0 and loads
 * the published file list. Package turns that list entry into a DownloadPackage. The tests run
 * tasks through the shared DownloadManager and check the written files, the completion flags and
 * the progress.
 */
using Star.LauncherCore;
using Star.StarDownloader;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Star.Tests
{
    /// <summary>
    /// 下载引擎，对着服务器替身上由GameVersionPipeline发布的文件
    /// </summary>
    public class DownloaderTests
    {
        static async Task<(string cdn, VersionFile file, byte[] bytes)> PublishBigFile(string cdnName)
        {
            string source = TestUtil.NewFolder();
            byte[] bytes = TestUtil.WriteBigFile(Path.Combine(source, "big.bin"));
            string cdn = TestUtil.Publish(source, cdnName, "1.0", false);
            var list = await WebUtil.LoadWebJsonConfigAsync<GameVersionConfig>(cdn, "Game/filelst_1.0.json");
            return (cdn, list.files.Single(), bytes);
        }

        static DownloadPackage Package(VersionFile file, string fileName)
        {
            return new DownloadPackage
            {
                address = "Game/1.0/" + file.fileName,
                fileName = fileName,
                totalFileSize = file.fileSize,
                md5 = file.md5,
                chunks = file.chunks.Select(x => new Chunk(x.start, x.start + x.size - 1) { crc = x.crc }).ToArray(),
            };
        }

        [Fact]
        public async Task ChunkedFileDownloadsByRangesPastDeadCdn()
        {
            var (cdn, file, bytes) = await PublishBigFile("download");
            var package = Package(file, Path.Combine(TestUtil.NewFolder(), "sub", "big.bin"));
            // The first address uses a port from TestUtil.FreePort. The file arrives only if the
            // engine moves on to the next address in the ';' list.
            var task = new DownloadTask(DownloadTaskKey.GAME) { cdn = $"http://127.0.0.1:{TestUtil.FreePort()};{cdn}", packages = new[] { package } };
            double progress = 0;
            DownloadManager.instance.downloadProgressChanged += (sender, e) => progress = e.progressPercentage;

            await DownloadManager.instance.StartTask(task);

            Assert.Equal(2, file.chunks.Length);
            Assert.True(package.isSaveComplete);
            Assert.Equal(bytes, File.ReadAllBytes(package.fileName));
            Assert.Equal(1, progress);
        }

        [Fact]
        public async Task MismatchedMd5OrCrcLeavesPackageIncomplete()
        {
            var (cdn, file, _) = await PublishBigFile("mismatch");
            string folder = TestUtil.NewFolder();
            var good = Package(file, Path.Combine(folder, "good.bin"));
            var badMd5 = Package(file, Path.Combine(folder, "md5.bin"));
            badMd5.md5 = HashUtils.ComputeStrMD5("other");
            var badCrc = Package(file, Path.Combine(folder, "crc.bin"));
            badCrc.md5 = null;
            // With the md5 cleared, this package must fail on the second chunk, whose crc has its
            // lowest bit flipped.
            badCrc.chunks[1].crc ^= 1;

            // The three packages share one task, and the good one still completes beside the two
            // that fail.
            await DownloadManager.instance.StartTask(new DownloadTask(DownloadTaskKey.GAME) { cdn = cdn, packages = new[] { good, badMd5, badCrc } });

            Assert.True(good.isSaveComplete);
            Assert.False(badMd5.isSaveComplete);
            Assert.False(badCrc.isSaveComplete);
        }
    }
}
