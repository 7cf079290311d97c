/*
 * Handles a repair request for the default game. It rejects the request while the game runs;
 * otherwise it awaits the game's own Repaire and returns whether files were replaced (Completed)
 * or nothing needed repair.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace Star.LauncherCore.API.Ack.Game
{
    //ack
    internal class RepaireGameReq : BaseReq<RepaireGameResp>
    {
        protected override async Task<RepaireGameResp> ExecInner()
        {
            var game = GameDepository.GetDefault();

            if (game.isRunning)
            {
                throw new ErrorCodeException(EErrorCode.GameIsRunning);
            }

            ERepaireResult result = await game.Repaire();

            return new RepaireGameResp { result = result };
        }
    }

    //resp
    internal class RepaireGameResp : BaseResp
    {
        public ERepaireResult result;
    }
}
