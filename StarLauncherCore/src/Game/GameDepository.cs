/*
 * Keeps registered games by id and treats the most recently registered one as the default.
 * GameFactory chooses the implementation from gameClass and falls back to UnityGameInstance for
 * any other value.
 */
using System.Collections.Generic;
using Star.LauncherCore.Game;
using Star.LauncherCore.Game.XianJIanGame;

namespace Star.LauncherCore
{
    /// <summary>
    /// 已注册的游戏，最后注册的为默认游戏
    /// </summary>
    public static class GameDepository
    {
        static readonly Dictionary<string, IGame> s_games = new Dictionary<string, IGame>();
        static IGame s_default;

        public static void RegistGame(IGame game)
        {
            // Registering an id again replaces the earlier game and also makes it the default.
            s_games[game.id] = game;
            s_default = game;
        }

        public static IGame GetDefault()
        {
            return s_default;
        }

        public static void SaveSetting()
        {
            foreach (var game in s_games.Values)
            {
                game.SaveSetting();
            }
        }
    }

    public static class GameFactory
    {
        public static IGame CreateGame(LauncherConfig config)
        {
            if (config.gameClass == XianJianGameInstance.GAME_CLASS)
            {
                return new XianJianGameInstance(config);
            }
            return new UnityGameInstance(config);
        }
    }
}
