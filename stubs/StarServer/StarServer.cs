// 替身：游戏的服务器（CDN与中台）。真正的服务器在这里拿不到，这个小程序只监听127.0.0.1：
// GET 返回根目录下的文件（支持 Range: bytes=a-b），POST /mg/patch/query 按中台的方式校验签名，
// 并返回根目录下 mg/patch.json 中的补丁信息。
// 用法：mono StarServer.exe <根目录> <端口>
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Star.LauncherCore.Game.XianJIanGame;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Star.Stubs
{
    public class StarServer : IDisposable
    {
        readonly HttpListener m_listener = new HttpListener();
        readonly string m_root;

        public StarServer(string root, int port)
        {
            m_root = Path.GetFullPath(root);
            m_listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            m_listener.Start();
            Task.Run(Listen);
        }

        async Task Listen()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var _ = Task.Run(() => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/mg/patch/query")
                {
                    string body;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    var bytes = Encoding.UTF8.GetBytes(QueryPatch(body));
                    response.ContentType = "application/json";
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                    return;
                }

                string path = Path.Combine(m_root, Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/'));
                if (!File.Exists(path))
                {
                    response.StatusCode = 404;
                    return;
                }
                using (var file = File.OpenRead(path))
                {
                    long start = 0;
                    long end = file.Length - 1;
                    string range = request.Headers["Range"];
                    // Only one range of the form bytes=a-b or bytes=a- is read. A suffix range
                    // such as bytes=-500 fails the parse and gets status 500 here, whereas a
                    // server following the HTTP range standard answers it with the last 500 bytes.
                    if (range != null && range.StartsWith("bytes="))
                    {
                        string[] parts = range.Substring(6).Split('-');
                        start = long.Parse(parts[0]);
                        if (parts[1].Length > 0)
                        {
                            end = Math.Min(end, long.Parse(parts[1]));
                        }
                        response.StatusCode = 206;
                        response.AddHeader("Content-Range", $"bytes {start}-{end}/{file.Length}");
                    }
                    response.ContentLength64 = end - start + 1;
                    file.Seek(start, SeekOrigin.Begin);
                    var buffer = new byte[64 * 1024];
                    long left = end - start + 1;
                    int read;
                    while (left > 0 && (read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
                    {
                        response.OutputStream.Write(buffer, 0, read);
                        left -= read;
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        /// <summary>
        /// 按ReqPost.CreateSignature重新签名，一致时返回mg/patch.json的内容与请求的clientId
        /// </summary>
        string QueryPatch(string body)
        {
            var post = JsonConvert.DeserializeObject<MiddlePlatformPostSystem.ReqPatchDatas>(body);
            string signature = post.signature;
            post.AddOrder();
            post.CreateSignature();
            if (post.signature != signature)
            {
                return new JObject { ["code"] = 401 }.ToString();
            }
            var data = JObject.Parse(File.ReadAllText(Path.Combine(m_root, "mg", "patch.json")));
            data["clientId"] = post.data.clientId;
            return new JObject { ["code"] = 200, ["data"] = data }.ToString();
        }

        public void Dispose()
        {
            m_listener.Close();
        }

        static void Main(string[] args)
        {
            using (new StarServer(args[0], int.Parse(args[1])))
            {
                Console.WriteLine($"StarServer: http://127.0.0.1:{args[1]}/ => {Path.GetFullPath(args[0])}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
