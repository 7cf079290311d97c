/*
 * Tests of the requests the page sends. Each test builds a RecordingBridge, sends a named request
 * with an anonymous object as its arguments, and checks the error code and data of the JSON answer
 * the bridge records. Games that a request needs are first published under TestUtil's CDN root and
 * registered against an install folder. The move test also reads the progress notifications the
 * bridge keeps.
 */
using Star.LauncherCore;
using Star.LauncherCore.Setting;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Star.Tests
{
    /// <summary>
    /// H5页面经APIService发来的请求
    /// </summary>
    public class ApiTests
    {
        [Fact]
        public async Task GetDeviceInfoAnswersFixedDrives()
        {
            var resp = await new RecordingBridge().Send("GetDeviceInfoReq");

            Assert.Equal(EErrorCode.Success, RecordingBridge.Code(resp));
            // The devices list is expected to include the root folder "/", as on a Unix-like
            // system.
            Assert.Contains("/", resp["data"]["devices"].Select(x => (string)x));
        }

        [Fact]
        public async Task OpenExplorerOpensExistingFolderOnly()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // The repo's stubs folder goes first on the search path, joined with the Unix ':'
            // separator, so programs started by name resolve there first. The finally block
            // restores the old value for other tests.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(TestUtil.RepoFolder(), "stubs") + ":" + path);
            try
            {
                var bridge = new RecordingBridge();
                string folder = TestUtil.NewFolder();

                Assert.Equal(EErrorCode.Success, RecordingBridge.Code(await bridge.Send("OpenExplorerReq", new { folder })));
                Assert.Equal(EErrorCode.FolderNotFound, RecordingBridge.Code(await bridge.Send("OpenExplorerReq", new { folder = Path.Combine(folder, "missing") })));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public async Task SearchGameFindsFolderWithExeAndFileList()
        {
            string cdn = TestUtil.Publish(TestUtil.NewGameFolder(), "search", "1.0", false);
            TestUtil.RegisterGame(cdn, TestUtil.NewFolder());
            var bridge = new RecordingBridge();

            // Only b/d/e holds both Game.sh and files.lst: a has just the executable and b/c just
            // the list. Searching a and b therefore finds the nested folder, while searching a
            // alone succeeds with an empty result rather than an error.
            string root = TestUtil.NewFolder();
            TestUtil.WriteFile(Path.Combine(root, "a", "Game.sh"), "");
            TestUtil.WriteFile(Path.Combine(root, "b", "c", "files.lst"), "");
            TestUtil.WriteFile(Path.Combine(root, "b", "d", "e", "Game.sh"), "");
            TestUtil.WriteFile(Path.Combine(root, "b", "d", "e", "files.lst"), "");

            var found = await bridge.Send("SearchGameReq", new { targetFolders = new[] { Path.Combine(root, "a"), Path.Combine(root, "b") } });
            var none = await bridge.Send("SearchGameReq", new { targetFolders = new[] { Path.Combine(root, "a") } });

            Assert.Equal(Path.Combine(root, "b", "d", "e"), (string)found["data"]["result"]);
            Assert.Equal(EErrorCode.Success, RecordingBridge.Code(none));
            Assert.True(string.IsNullOrEmpty((string)none["data"]["result"]));
        }

        [Fact]
        public async Task MoveGameMovesInstalledGameToEmptyFolder()
        {
            string cdn = TestUtil.Publish(TestUtil.NewGameFolder(), "move", "1.0", false);
            var game = TestUtil.RegisterGame(cdn, TestUtil.NewFolder());
            await game.Setup();
            var bridge = new RecordingBridge();

            string notEmpty = TestUtil.NewFolder();
            TestUtil.WriteFile(Path.Combine(notEmpty, "x.txt"), "x");
            Assert.Equal(EErrorCode.MoveGameFolderNotEmpty, RecordingBridge.Code(await bridge.Send("MoveGameReq", new { destFolder = notEmpty })));

            string dest = TestUtil.NewFolder();
            Assert.Equal(EErrorCode.Success, RecordingBridge.Code(await bridge.Send("MoveGameReq", new { destFolder = dest })));

            Assert.Equal("data b", File.ReadAllText(Path.Combine(dest, "Data", "Sub", "b.txt")));
            Assert.True(File.Exists(Path.Combine(dest, "files.lst")));
            var progress = bridge.notifies.OfType<ProgressChangeNotify>().Where(x => x.type == ProgressChangeNotify.EProgressType.MoveGame).ToList();
            // The highest current value must reach the total of the first report. A total of 4
            // matches the three listed game files plus files.lst, which is checked above.
            Assert.Equal(progress[0].total, progress.Max(x => x.current));
            Assert.Equal(4, progress[0].total);
            GameSetting.GetSetting(game.id).Reload();
            Assert.Equal(dest, game.saveFolder);

            // Setting the state to NotInstalled is enough to make the next move answer
            // GameNotInstalled, without removing any files.
            GameSetting.GetSetting(game.id).gameState = EGameState.NotInstalled;
            Assert.Equal(EErrorCode.GameNotInstalled, RecordingBridge.Code(await bridge.Send("MoveGameReq", new { destFolder = TestUtil.NewFolder() })));
        }

        [Fact]
        public async Task UnknownOrUnreadableMessageAnswersArgsError()
        {
            var bridge = new RecordingBridge();

            Assert.Equal(EErrorCode.ArgsError, RecordingBridge.Code(await bridge.Send("NoSuchReq")));
            // Text that is not JSON is passed straight to HandMessage, and its answer is taken as
            // the last entry in the bridge's resps.
            await APIService.HandMessage("{not json");
            Assert.Equal(EErrorCode.ArgsError, RecordingBridge.Code(Newtonsoft.Json.Linq.JObject.Parse(bridge.resps.Last())));
        }
    }
}
