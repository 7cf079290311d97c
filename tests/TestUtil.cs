/*
 * Shared setup for launcher tests: fresh temporary folders, one lazily created StarServer on a
 * loopback port shared by all tests, a tiny shell-script game, and helpers that publish that game
 * with GameVersionPipeline under the server root and then register it from the published
 * version.json. Publish must run before RegisterGame, whose cdn argument is the URL that Publish
 * returns. RecordingBridge hooks into APIService so a test can send requests and read back the
 * JSON replies.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Star.LauncherCore;
using Star.LauncherCore.PublishTool;
using Star.LauncherCore.Setting;
using Star.Stubs;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Star.Tests
{
    /// <summary>
    /// 测试共用：临时目录、本机上的服务器替身、发布游戏、注册游戏、记录消息的桥
    /// </summary>
    static class TestUtil
    {
        /// <summary>
        /// Built on the first access of cdnRoot or cdnUrl, so one server, root folder and port
        /// serve the whole test run.
        /// </summary>
        static readonly Lazy<(StarServer server, string root, string url)> s_cdn = new Lazy<(StarServer, string, string)>(() =>
        {
            string root = NewFolder();
            int port = FreePort();
            return (new StarServer(root, port), root, $"http://127.0.0.1:{port}");
        });

        public static string cdnRoot => s_cdn.Value.root;
        public static string cdnUrl => s_cdn.Value.url;

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "star-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port; the listener is stopped right away so
            // the number can be handed to StarServer.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string RepoFolder()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                // The base directory may end with '/', and without trimming it GetDirectoryName
                // would return the same folder, so the loop would never move up.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        public static void WriteFile(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        /// <summary>
        /// 一个小游戏：启动脚本Game.sh把参数写进ran.txt，另有子目录中的文件
        /// </summary>
        public static string NewGameFolder()
        {
            string dir = NewFolder();
            WriteFile(Path.Combine(dir, "Game.sh"), "#!/bin/sh\necho \"$@\" > ran.txt\n");
            WriteFile(Path.Combine(dir, "Data", "a.txt"), "data a");
            WriteFile(Path.Combine(dir, "Data", "Sub", "b.txt"), "data b");
            return dir;
        }

        /// <summary>
        /// 大于两个下载分块的文件
        /// </summary>
        public static byte[] WriteBigFile(string path)
        {
            // Two full blocks of minChunkSize plus 12345 more bytes, so a chunked download needs a
            // third, partial chunk; the fixed seed 7 gives the same content every run.
            var bytes = new byte[2 * LauncherConfig.minChunkSize + 12345];
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return bytes;
        }

        /// <summary>
        /// 像命令行一样用GameVersionPipeline把游戏发布到服务器替身的cdnName目录下，返回该CDN的地址
        /// </summary>
        public static string Publish(string gameFolder, string cdnName, string version, bool compress, string gameClass = "None")
        {
            // The publish folder is cdnRoot/cdnName and the URL is cdnUrl/cdnName, so one segment
            // names both the folder on disk and its address on the server.
            string cdn = $"{cdnUrl}/{cdnName}";
            var config = PublishConfig.LoadFromArgs(new[] {
                "-gameFolder", gameFolder, "-publishFolder", Path.Combine(cdnRoot, cdnName), "-gameVersion", version,
                "-gameCompress", compress.ToString(), "-cdn", cdn, "-gameId", cdnName, "-gameExe", "Game.sh",
                "-gameClass", gameClass, "-gameUserData", "userdata" });
            new GameVersionPipeline(config).Start().GetAwaiter().GetResult();
            return cdn;
        }

        /// <summary>
        /// 像UpgradeManager.Init一样创建并注册游戏；Mono上的设置不分游戏且跨进程保留，先设好测试依赖的状态
        /// </summary>
        public static IGame RegisterGame(string cdn, string installFolder, EGameState state = EGameState.NotInstalled)
        {
            var config = WebUtil.LoadWebJsonConfig<LauncherConfig>(cdn, "version.json");
            var setting = GameSetting.GetSetting(config.gameId);
            setting.gameState = state;
            // An empty version means no installed version is recorded, whatever an earlier run
            // left behind.
            setting.version = "";
            var game = GameFactory.CreateGame(config);
            game.SetSaveFolder(installFolder);
            GameDepository.RegistGame(game);
            return game;
        }
    }

    /// <summary>
    /// 代替浏览器的IMessageBridge，记录回复与通知
    /// </summary>
    class RecordingBridge : IMessageBridge
    {
        public readonly ConcurrentQueue<string> resps = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<object> notifies = new ConcurrentQueue<object>();
        int m_id;

        public RecordingBridge()
        {
            // Registers this bridge with APIService as soon as it is built, so replies to Send are
            // recorded in resps.
            APIService.InitBrige(this);
        }

        public Task Resp(MessageConvert<BaseResp> resp)
        {
            resps.Enqueue(JsonConvert.SerializeObject(resp));
            return Task.CompletedTask;
        }

        public Task Notify<T>(T notify)
        {
            notifies.Enqueue(notify);
            return Task.CompletedTask;
        }

        /// <summary>
        /// 像H5一样发送请求，返回回复的JSON
        /// </summary>
        public async Task<JObject> Send(string name, object data = null)
        {
            // Ids start at 1 and rise with each call on this bridge, so each reply can be matched
            // to its request.
            int id = ++m_id;
            await APIService.HandMessage(JsonConvert.SerializeObject(new { id, name, data }));
            // Takes the newest recorded reply, which assumes HandMessage has responded by the time
            // its task completes; the asserts then check that its id and name match this request.
            var resp = JObject.Parse(resps.Last());
            Assert.Equal(id, (int)resp["id"]);
            Assert.Equal(name, (string)resp["name"]);
            return resp;
        }

        public static EErrorCode Code(JObject resp)
        {
            return (EErrorCode)(int)resp["data"]["code"];
        }

        public void Dispose()
        {
        }
    }
}
