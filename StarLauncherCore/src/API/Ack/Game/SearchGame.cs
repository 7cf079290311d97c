/*
 * Looks for an existing game installation under the given folders. It takes the executable's file
 * name from the game config and searches each folder in order for that name together with
 * files.lst, returning the first hit. The search runs on the thread pool, and when nothing is
 * found, result stays null.
 */
using System.IO;
using System.Threading.Tasks;

namespace Star.LauncherCore.API.Ack.Game
{
    //ack
    internal class SearchGameReq : BaseReq<SearchGameResp>
    {
        public string[] targetFolders;
        protected override async Task<SearchGameResp> ExecInner()
        {
            var game = GameDepository.GetDefault();
            var config = await game.GetConfig();

            string exeName = Path.GetFileName(config.exePath);

            string[] searchFileName = { exeName, "files.lst" };

            string target = await Task.Run(() =>
            {
                foreach (var t in targetFolders)
                {
                    string file = PublishTool.FileUtils.SearchFile(t, searchFileName);
                    if (!string.IsNullOrEmpty(file))
                    {
                        return file;
                    }
                }
                // An empty targetFolders array also ends here, with no hit.
                return string.Empty;
            });

            var resp = new SearchGameResp();
            if (!string.IsNullOrEmpty(target))
            {
                resp.result = target;
            }

            return resp;
        }
    }

    //resp
    internal class SearchGameResp : BaseResp
    {
        public string result;
    }
}
