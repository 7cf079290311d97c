/*
 * Describes published file lists. Each VersionFile gives a relative path, an md5 and a size, plus
 * optional chunks that are fetched by range and checked by CRC.
 */
namespace Star.LauncherCore
{
    [System.Serializable]
    public class VersionFileChunk
    {
        public long start;
        public long size;
        public uint crc;
    }

    [System.Serializable]
    public class VersionFile
    {
        public string fileName;
        public string md5;
        public long fileSize;
        /// <summary>
        /// The empty-array default stays when the JSON omits the field, and CreatePackage turns an
        /// empty array into a single whole-file request.
        /// </summary>
        public VersionFileChunk[] chunks = new VersionFileChunk[0];
    }

    /// <summary>
    /// 游戏的filelst_{version}.json
    /// </summary>
    [System.Serializable]
    public class GameVersionConfig
    {
        public string version;
        public string installScript;
        public VersionFile[] files = new VersionFile[0];
        public VersionFile compressFile;    //压缩包，为空则逐个文件下载
    }

    /// <summary>
    /// 启动器的filelst_{version}.json
    /// </summary>
    [System.Serializable]
    public class LauncherVersionConfig
    {
        public string version;
        public VersionFile[] files = new VersionFile[0];
    }
}
