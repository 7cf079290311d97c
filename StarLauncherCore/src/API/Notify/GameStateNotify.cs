/*
 * Payload sent to the page by NotifyState when a game's state changes.
 */
namespace Star.LauncherCore
{
    /// <summary>
    /// 游戏状态通知
    /// </summary>
    public class GameStateNotify
    {
        public string id;
        public EGameState state;
        public string localVersion;
    }
}
