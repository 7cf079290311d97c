/*
 * Data shapes for a versioned file list, in which each entry holds a hash, a length and a name.
 */
using Newtonsoft.Json;

namespace Star.LauncherCore.Game.XianJIanGame
{
    public class XianJianFileList
    {
        public string version;
        public XianJianFile[] files;
    }


    public class XianJianFile
    {
        public string hash;
        public long len;
        public string name;
    }

}
