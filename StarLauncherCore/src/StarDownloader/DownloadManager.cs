/*
 * Downloads a task's packages one after another on a thread-pool thread, writing each one straight
 * into its target file. A package tries each CDN in turn until one succeeds. Failures are logged
 * and leave isSaveComplete false instead of throwing, so callers must check that flag. Progress
 * counters live in instance fields that each StartTask resets, and reports are throttled to one
 * per interval.
 */
using Star.LauncherCore;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Star.StarDownloader
{
    /// <summary>
    /// 按HTTP下载任务中的文件：分块的文件用Range请求，逐块校验crc，整个文件校验md5；
    /// 一个CDN失败时依次尝试下一个
    /// </summary>
    public class DownloadManager
    {
        /// <summary>
        /// One shared instance, so every subscriber to downloadProgressChanged sees every task's
        /// progress.
        /// </summary>
        public static readonly DownloadManager instance = new DownloadManager();

        public readonly ChunkHub chunkHub = new ChunkHub();

        public event EventHandler<DownloadProgressChangedEventArgs> downloadProgressChanged;

        const int NOTIFY_INTERVAL = 200;

        long m_receivedBytes;
        long m_totalBytes;
        int m_lastNotifyTime;
        Stopwatch m_stopwatch;

        public async Task StartTask(DownloadTask task)
        {
            m_receivedBytes = 0;
            m_totalBytes = task.packages.Sum(x => x.totalFileSize);
            m_stopwatch = Stopwatch.StartNew();
            // "a/; b" gives ["a/", "b"]. A null cdn gives no hosts, so every package is left
            // incomplete unless it has its own cdnList.
            string[] cdns = (task.cdn ?? string.Empty).Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();

            await Task.Run(() =>
            {
                foreach (var package in task.packages)
                {
                    package.isSaveComplete = false;
                    foreach (var cdn in package.cdnList ?? cdns)
                    {
                        // Saves the count from before this attempt, so the partial bytes of a
                        // failed CDN are taken back out and the next host counts from the same
                        // base.
                        long received = m_receivedBytes;
                        try
                        {
                            // Trailing slashes on the host are dropped, so "a/" and "x/y" join as
                            // "a/x/y".
                            DownloadPackage(cdn.TrimEnd('/') + "/" + package.address, package);
                            package.isSaveComplete = true;
                            break;
                        }
                        catch (Exception e)
                        {
                            Logger.Error($"[{task.key}]下载失败:{cdn}/{package.address} {e.Message}");
                            m_receivedBytes = received;
                        }
                    }
                }
            });
            ReportProgress(true);
        }

        void DownloadPackage(string url, DownloadPackage package)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(package.fileName));
            Directory.CreateDirectory(dir);
            // FileMode.Create truncates whatever an earlier attempt wrote, so a retry on the next
            // CDN rewrites the whole file.
            using (var file = new FileStream(package.fileName, FileMode.Create, FileAccess.ReadWrite))
            {
                if (package.chunks == null)
                {
                    Fetch(url, null, file);
                }
                else
                {
                    foreach (var chunk in package.chunks)
                    {
                        // Each chunk is written at its own offset, so the order of chunks in the
                        // list does not change the result.
                        file.Seek(chunk.start, SeekOrigin.Begin);
                        Fetch(url, chunk, file);
                        // Rejects a response of the wrong length: a chunk from 0 to 3 must leave
                        // the stream at position 4.
                        if (file.Position != chunk.end + 1)
                        {
                            throw new IOException($"分块大小错误:{chunk.start}-{chunk.end}");
                        }
                        // A crc of 0 skips the check; otherwise the bytes just written are read
                        // back and hashed.
                        if (chunk.crc != 0 && HashUtils.ComputeCRC32(file, chunk.start, chunk.length) != chunk.crc)
                        {
                            throw new IOException($"分块校验错误:{chunk.start}-{chunk.end}");
                        }
                    }
                }
                // Rewinds so the md5 covers the whole file. A null or empty md5 skips the check,
                // and the comparison ignores case.
                file.Seek(0, SeekOrigin.Begin);
                if (!string.IsNullOrEmpty(package.md5) && !string.Equals(HashUtils.ComputeMD5(file), package.md5, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("md5校验错误");
                }
            }
        }

        void Fetch(string url, Chunk chunk, Stream output)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            // A null proxy sends requests directly instead of through the system proxy.
            request.Proxy = null;
            if (chunk != null)
            {
                request.AddRange(chunk.start, chunk.end);
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var input = response.GetResponseStream())
            {
                // A server that ignores Range answers 200 with the whole file, which would be
                // written at the chunk offset, so that response is refused.
                if (chunk != null && response.StatusCode != HttpStatusCode.PartialContent)
                {
                    throw new WebException("不支持Range请求:" + response.StatusCode);
                }
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    m_receivedBytes += read;
                    ReportProgress(false);
                }
            }
        }

        void ReportProgress(bool done)
        {
            // Outside the final report, a read within NOTIFY_INTERVAL milliseconds of the last
            // report raises no event.
            if (!done && Environment.TickCount - m_lastNotifyTime < NOTIFY_INTERVAL)
            {
                return;
            }
            m_lastNotifyTime = Environment.TickCount;
            // Clamped to 1 ms so an early report never divides by zero. Speed is the average since
            // StartTask, so 2,000,000 bytes in 4 s gives 500,000 bytes per second.
            double seconds = Math.Max(m_stopwatch.Elapsed.TotalSeconds, 0.001);
            // The percentage is a 0 to 1 fraction capped at 1, or 0 when the total is 0. The final
            // report forces it to 1 even if some packages failed.
            downloadProgressChanged?.Invoke(this, new DownloadProgressChangedEventArgs
            {
                receivedBytesSize = m_receivedBytes,
                totalBytesToReceive = m_totalBytes,
                progressPercentage = done ? 1 : (m_totalBytes > 0 ? Math.Min(1, (double)m_receivedBytes / m_totalBytes) : 0),
                averageBytesPerSecondSpeed = m_receivedBytes / seconds,
            });
        }
    }
}
