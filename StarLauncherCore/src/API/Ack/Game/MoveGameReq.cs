/*
 * Moves the installed default game's folder to a new location, reporting progress per moved file,
 * then records the new folder in the game's saved settings. It refuses when the game is not
 * installed or is running, and when the destination already holds anything.
 */
using System.IO;
using System.Threading.Tasks;

namespace Star.LauncherCore.API.Ack.Game
{
    //ack
    internal class MoveGameReq : BaseReq<BaseResp>
    {
        public string destFolder;
        protected override async Task<BaseResp> ExecInner()
        {
            var game = GameDepository.GetDefault();


            if (game.state == EGameState.NotInstalled)
            {
                throw new ErrorCodeException(EErrorCode.GameNotInstalled);
            }
            else if (game.isRunning)
            {
                throw new ErrorCodeException(EErrorCode.GameIsRunning);
            }

            // An existing but empty destination is deleted before the move; a non-empty one is
            // rejected so that no unrelated files get mixed into the game folder.
            if (Directory.Exists(destFolder))
            {
                string[] subDirs = Directory.GetDirectories(destFolder);
                string[] files = Directory.GetFiles(destFolder);

                if (subDirs.Length != 0 || files.Length != 0)
                {
                    throw new ErrorCodeException(EErrorCode.MoveGameFolderNotEmpty);
                }
                else
                {
                    Directory.Delete(destFolder);
                }
            }

            // total counts every file under saveFolder recursively, so progress reads
            // current/total; Interlocked keeps the counter exact if callbacks run concurrently.
            int total = Directory.GetFiles(game.saveFolder, "*.*", SearchOption.AllDirectories).Length;
            long current = 0;
            PublishTool.FileUtils.MoveDirectory(game.saveFolder, destFolder, (file) =>
            {
                ProgressChangeNotify.Notify(ProgressChangeNotify.EProgressType.MoveGame, System.Threading.Interlocked.Increment(ref current), total, 0);
            });

            await Task.Yield();

            // The new folder is stored only after the move returns; if the move throws, the saved
            // setting keeps the old path.
            game.saveFolder = destFolder;
            game.SaveSetting();

            return new BaseResp();
        }
    }
}
