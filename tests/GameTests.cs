/*
 * End-to-end tests of a game instance. Each test publishes a game folder under a CDN name with
 * TestUtil.Publish and registers it against an install folder. It then drives Setup, Run, Upgrade,
 * FullUpdate or a RepaireGameReq through a RecordingBridge. It checks the files on disk, the
 * state, the local version and the error codes. The XianJianGameInstance test also writes the
 * resource list and the mg/patch.json that the local server answers patch queries with.
 */
using Newtonsoft.Json;
using Star.LauncherCore;
using Star.LauncherCore.Game.XianJIanGame;
using Star.StarDownloader;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Star.Tests
{
    /// <summary>
    /// 游戏的安装、运行、更新与修复，对着服务器替身上由GameVersionPipeline发布的目录
    /// </summary>
    public class GameTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task SetupInstallsPublishedGame(bool compress)
        {
            // The CDN name includes the flag, so the zipped and unzipped runs publish to separate
            // folders.
            string cdn = TestUtil.Publish(TestUtil.NewGameFolder(), "setup" + compress, "1.0", compress);
            string install = TestUtil.NewFolder();
            var game = TestUtil.RegisterGame(cdn, install);
            var bridge = new RecordingBridge();

            await game.Setup();

            Assert.Equal("data b", File.ReadAllText(Path.Combine(install, "Data", "Sub", "b.txt")));
            Assert.True(File.Exists(Path.Combine(install, "Game.sh")));
            // files.lst names three files: Data/a.txt, Data/Sub/b.txt and Game.sh.
            Assert.Equal(3, JsonConvert.DeserializeObject<Star.LauncherCore.Config.FileList>(File.ReadAllText(Path.Combine(install, "files.lst"))).files.Count);
            Assert.Equal(EGameState.Installed, game.state);
            Assert.Equal("1.0", game.localVersion);
            Assert.Contains(bridge.notifies, x => x is GameStateNotify n && n.state == EGameState.Downloading);
            Assert.Contains(bridge.notifies, x => x is ProgressChangeNotify n && n.type == ProgressChangeNotify.EProgressType.DownloadGame);
        }

        [Fact]
        public async Task SetupFailsWhenAFileCannotBeDownloaded()
        {
            string cdn = TestUtil.Publish(TestUtil.NewGameFolder(), "setupfail", "1.0", false);
            // Removing one published file from the server root makes its request return 404. Setup
            // then throws DowloandFail and the game is left not installed.
            File.Delete(Path.Combine(TestUtil.cdnRoot, "setupfail", "Game", "1.0", "Data", "a.txt"));
            var game = TestUtil.RegisterGame(cdn, TestUtil.NewFolder());

            var e = await Assert.ThrowsAsync<ErrorCodeException>(() => game.Setup());

            Assert.Equal(EErrorCode.DowloandFail, e.errorCode);
            Assert.False(game.isInstalled);
        }

        [Fact]
        public async Task RunStartsGameUntilItExits()
        {
            string cdn = TestUtil.Publish(TestUtil.NewGameFolder(), "run", "1.0", false);
            string install = TestUtil.NewFolder();
            var game = TestUtil.RegisterGame(cdn, install);
            Assert.Equal(EErrorCode.GameNotInstalled, (await Assert.ThrowsAsync<ErrorCodeException>(() => game.Run("-x"))).errorCode);
            await game.Setup();
            // The downloaded script is made executable before Run starts it.
            Process.Start("chmod", "+x " + Path.Combine(install, "Game.sh")).WaitForExit();

            await game.Run("-x");

            // Run returns while the game may still be running, so the state is polled up to 100
            // times at 100 ms, about 10 seconds, until it is back to Installed.
            for (int i = 0; i < 100 && game.state != EGameState.Installed; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(EGameState.Installed, game.state);
            // The script records its arguments: the -x passed to Run followed by userdata.
            Assert.Equal("-x userdata", File.ReadAllText(Path.Combine(install, "ran.txt")).Trim());
        }

        [Fact]
        public async Task UpgradeDownloadsOnlyChangedFiles()
        {
            string source = TestUtil.NewGameFolder();
            string cdn = TestUtil.Publish(source, "upgrade", "1.0", true);
            string install = TestUtil.NewFolder();
            var game = TestUtil.RegisterGame(cdn, install);
            await game.Setup();
            var old = new DateTime(2020, 1, 1);
            // The old write time on a.txt must survive the upgrade, which shows the unchanged file
            // was not rewritten.
            File.SetLastWriteTimeUtc(Path.Combine(install, "Data", "a.txt"), old);

            File.WriteAllText(Path.Combine(source, "Data", "Sub", "b.txt"), "data b, version 2");
            TestUtil.Publish(source, "upgrade", "2.0", true);

            // Only b.txt changed, so the patch size is its new length of 17 bytes, even though 2.0
            // is also published as a zip.
            Assert.Equal("data b, version 2".Length, await game.GetPatchSize());
            await game.Upgrade();

            Assert.Equal("data b, version 2", File.ReadAllText(Path.Combine(install, "Data", "Sub", "b.txt")));
            Assert.Equal(old, File.GetLastWriteTimeUtc(Path.Combine(install, "Data", "a.txt")));
            Assert.Equal("2.0", game.localVersion);
            var e = await Assert.ThrowsAsync<ErrorCodeException>(() => game.Upgrade());
            Assert.Equal(EErrorCode.GameIsNewest, e.errorCode);
        }

        [Fact]
        public async Task RepaireRestoresDeletedAndCorruptedFiles()
        {
            string cdn = TestUtil.Publish(TestUtil.NewGameFolder(), "repaire", "1.0", false);
            string install = TestUtil.NewFolder();
            var game = TestUtil.RegisterGame(cdn, install);
            await game.Setup();
            var bridge = new RecordingBridge();
            File.Delete(Path.Combine(install, "Data", "a.txt"));
            // "data c" has the same 6 bytes as "data b", so finding this damage cannot rest on
            // file size alone.
            File.WriteAllText(Path.Combine(install, "Data", "Sub", "b.txt"), "data c");

            var resp = await bridge.Send("RepaireGameReq");

            Assert.Equal(ERepaireResult.Completed, (ERepaireResult)(int)resp["data"]["result"]);
            Assert.Equal("data a", File.ReadAllText(Path.Combine(install, "Data", "a.txt")));
            Assert.Equal("data b", File.ReadAllText(Path.Combine(install, "Data", "Sub", "b.txt")));
            resp = await bridge.Send("RepaireGameReq");
            Assert.Equal(ERepaireResult.NotRequireRepair, (ERepaireResult)(int)resp["data"]["result"]);

            //下载失败时恢复修复前的状态
            File.Delete(Path.Combine(install, "Data", "a.txt"));
            // With the file gone from both the install and the server, the repair fails with
            // DowloandFail and the state returns to Installed.
            File.Delete(Path.Combine(TestUtil.cdnRoot, "repaire", "Game", "1.0", "Data", "a.txt"));
            resp = await bridge.Send("RepaireGameReq");
            Assert.Equal(EErrorCode.DowloandFail, RecordingBridge.Code(resp));
            Assert.Equal(EGameState.Installed, game.state);
        }

        [Fact]
        public async Task XianJianGameRepairesResourcesNamedByMiddlePlatform()
        {
            string root = TestUtil.cdnRoot;
            TestUtil.WriteFile(Path.Combine(root, "res", "Windows", "Assets", "r1", "ui.ab"), "ui bundle");
            // The list gives the lower-case MD5 and the length 9 of "ui bundle". The '|'-separated
            // cdn_url names a missing /none path before the real /res path.
            var flist = new XianJianFileList { version = "r1", files = new[] { new XianJianFile { name = "ui.ab", len = 9, hash = HashUtils.ComputeStrMD5("ui bundle").ToLower() } } };
            TestUtil.WriteFile(Path.Combine(root, "res", "Windows", "Assets", "r1", "flist.json"), JsonConvert.SerializeObject(flist));
            TestUtil.WriteFile(Path.Combine(root, "mg", "patch.json"),
                JsonConvert.SerializeObject(new { gameUid = "xj", versionId = "r1", content = new { cdn_url = TestUtil.cdnUrl + "/none|" + TestUtil.cdnUrl + "/res", game_version = "1.0" } }));
            // The patch query goes to the same local server, whose POST /mg/patch/query answer
            // carries the content of mg/patch.json.
            MiddlePlatformPostSystem.ADDRESS = TestUtil.cdnUrl;
            string cdn = TestUtil.Publish(TestUtil.NewGameFolder(), "xianjian", "1.0", true, XianJianGameInstance.GAME_CLASS);
            TestUtil.Publish(TestUtil.NewGameFolder(), "xianjian", "0.9", true, XianJianGameInstance.GAME_CLASS);
            string install = TestUtil.NewFolder();
            var game = TestUtil.RegisterGame(cdn, install);
            Assert.IsType<XianJianGameInstance>(game);
            var bridge = new RecordingBridge();

            await game.FullUpdate();

            // The resource lands under zero_PC_Data/DataCache in the install folder, beside the
            // game files from the published zip.
            string resource = Path.Combine(install, "zero_PC_Data", "DataCache", "ui.ab");
            Assert.Equal("ui bundle", File.ReadAllText(resource));
            Assert.Equal("data a", File.ReadAllText(Path.Combine(install, "Data", "a.txt")));
            File.Delete(resource);
            var resp = await bridge.Send("RepaireGameReq");
            Assert.Equal(ERepaireResult.Completed, (ERepaireResult)(int)resp["data"]["result"]);
            Assert.Equal("ui bundle", File.ReadAllText(resource));

            //不校验文件时按保存的资源列表对比，没有变化的资源不再下载
            var old = new DateTime(2020, 1, 1);
            File.SetLastWriteTimeUtc(resource, old);
            await game.FullUpdate();
            Assert.Equal(old, File.GetLastWriteTimeUtc(resource));
        }
    }
}
