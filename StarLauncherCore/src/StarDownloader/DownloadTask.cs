/*
 * Plain data types for the downloader. A task names its CDN addresses and the packages to fetch.
 * Each package is one file that may be split into inclusive byte chunks with optional CRC values,
 * and ChunkHub produces such chunks. Progress is reported through the event-args type.
 */
namespace Star.StarDownloader
{
    /// <summary>
    /// 一次下载任务，key见DownloadTaskKey
    /// </summary>
    public class DownloadTask
    {
        public readonly string key;
        public string cdn;                  //多个地址以;分隔，依次尝试
        public DownloadPackage[] packages = new DownloadPackage[0];

        public DownloadTask(string key)
        {
            this.key = key;
        }
    }

    /// <summary>
    /// 一个要下载的文件
    /// </summary>
    public class DownloadPackage
    {
        public string address;              //CDN下的路径
        public string fileName;             //本地路径
        public long totalFileSize;
        public string md5;
        public Chunk[] chunks;              //为空则整个文件一次下载
        public string[] cdnList;            //不为空则代替任务的cdn
        public bool isSaveComplete;
    }

    /// <summary>
    /// 文件的一段，end包含在内
    /// </summary>
    public class Chunk
    {
        public long start;
        public long end;
        public uint crc;                    //0表示不校验

        /// <summary>
        /// Both ends count, so start 0 and end 99 give 100 bytes.
        /// </summary>
        public long length { get { return end - start + 1; } }

        public Chunk(long start, long end)
        {
            this.start = start;
            this.end = end;
        }
    }

    public class ChunkHub
    {
        /// <summary>
        /// 把从offset开始的文件分成count段（至少一段）
        /// </summary>
        public Chunk[] ChunkFile(long length, int count, long offset)
        {
            // The count is kept between 1 and the number of bytes left, so each chunk holds at
            // least one byte when bytes remain. The last chunk takes the remainder: length 10,
            // count 3 and offset 0 give size 3 and the chunks 0-2, 3-5 and 6-9.
            count = (int)System.Math.Max(1, System.Math.Min(count, length - offset));
            long size = (length - offset) / count;
            var chunks = new Chunk[count];
            for (int i = 0; i < count; i++)
            {
                long start = offset + i * size;
                chunks[i] = new Chunk(start, i == count - 1 ? length - 1 : start + size - 1);
            }
            return chunks;
        }
    }

    public class DownloadProgressChangedEventArgs : System.EventArgs
    {
        public long receivedBytesSize;
        public long totalBytesToReceive;
        public double progressPercentage;   //0~1，完成时为1
        public double averageBytesPerSecondSpeed;
    }
}
