/*
 * Opens the requested folder in Windows Explorer, blocking until the started explorer.exe process
 * exits. When the folder does not exist it throws FolderNotFound, and no process is started.
 */
using System.IO;
using System.Threading.Tasks;

namespace Star.LauncherCore.API.Ack.App
{
    //ack
    internal class OpenExplorerReq : BaseReq<BaseResp>
    {
        public string folder;
        protected override async Task<BaseResp> ExecInner()
        {
            if (Directory.Exists(folder))
            {
                var p = System.Diagnostics.Process.Start("explorer.exe", folder);
                p.WaitForExit();
            }
            else
            {
                throw new ErrorCodeException(EErrorCode.FolderNotFound);
            }
            await Task.Yield();
            return new BaseResp();
        }
    }
}
