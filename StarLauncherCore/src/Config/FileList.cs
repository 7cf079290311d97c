/*
 * Serializable manifest pairing a version string, null by default, with VersionFile entries.
 */
using System.Collections.Generic;

namespace Star.LauncherCore.Config
{
    [System.Serializable]
    public class FileList
    {
        public string version = null;
        public List<VersionFile> files = new List<VersionFile>();
    }
}
