/*
 * Downloads JSON documents from a list of CDN base URLs and deserializes them with Json.NET,
 * trying each base in order until one succeeds. WebClientWithTimeout limits both the underlying
 * WebRequest and the awaited string transfer, so a stalled request ends in a TimeoutException that
 * the loop treats like any other failure.
 */
namespace Star.LauncherCore
{
    using Newtonsoft.Json;
    using Star.StarDownloader;
    using System;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading.Tasks;

    public static class WebUtil
    {
        static WebUtil()
        {
        }

        public class WebClientWithTimeout: WebClient

        {
            /// <summary>
            /// Milliseconds; used for the request timeout and for the Task.Delay race.
            /// </summary>
            public int Timeout { get; set; } = 10000; 

            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest w = base.GetWebRequest(uri);
                w.Timeout = Timeout;
                return w;
            }

            /// <summary>
            /// These versions are the ones called, because LoadWebJsonConfigAsync holds the client
            /// in a WebClientWithTimeout variable.
            /// </summary>
            public async Task<string> DownloadStringTaskAsync(Uri address)
            {
                return await RunWithTimeout(base.DownloadStringTaskAsync(address));
            }
            public async Task<string> UploadStringTaskAsync(string address, string data)
            {
                return await RunWithTimeout(base.UploadStringTaskAsync(address, data));
            }

            async Task<T> RunWithTimeout<T>(Task<T> task)
            {
                // Whichever task finishes first wins. On timeout the transfer is cancelled and the
                // unfinished task is left behind.
                if (task == await Task.WhenAny(task, Task.Delay(Timeout)))
                    return await task;
                else
                {
                    this.CancelAsync();
                    throw new TimeoutException();
                }
            }
        }
        /// <summary>
        /// 加载失败会抛出异常
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static T LoadWebJsonConfig<T>(string cdnList, string path)
        {
            // Blocks the calling thread until the async load finishes and rethrows its exception
            // directly.
            return LoadWebJsonConfigAsync<T>(cdnList, path, true).GetAwaiter().GetResult();
        }
        public static async Task<T> LoadWebJsonConfigAsync<T>(string cdnList, string path, bool randomArg = true)
        {
            // Example: "a.cdn; ;b.cdn" yields a.cdn, then b.cdn.
            var cdns = cdnList.Split(new char[] { ';' }).Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x));
            Exception lastExp = null;
            foreach (var cdn in cdns)
            {
                try
                {
                    string url = cdn + "/" + path;
                    // A fresh GUID query string makes every request URL distinct, so caches cannot
                    // return an older copy.
                    if (randomArg)
                        url += "?" + Guid.NewGuid();
                    Logger.Info("send url:"+url);
                    using (var client = new WebClientWithTimeout())
                    {
                        client.Timeout = 5000;
                        client.Encoding = Encoding.UTF8;
                        // A null proxy sends the request directly instead of through the system
                        // proxy.
                        client.Proxy = null;
                        var str = await client.DownloadStringTaskAsync(new Uri(url));
                        return JsonConvert.DeserializeObject<T>(str);
                    }
                }
                catch (Exception e)
                {
                    Logger.Exception(e);
                    lastExp = e;
                }
            }
            // Only the last failure is thrown. With no usable entries lastExp stays null, and
            // throwing it raises a NullReferenceException.
            throw lastExp;
        }
    }
}
