/*
 * Fixed string keys that name download tasks; repair downloads in XianJianGameInstance use
 * GAME_REPAIRE.
 */
namespace Star.LauncherCore
{
    public static class DownloadTaskKey
    {
        public const string LAUNCHER = "Launcher";
        public const string GAME = "Game";
        public const string GAME_ZIP = "Game_ZIP";
        public const string GAME_PATCH = "Game_Patch";
        public const string GAME_REPAIRE = "Game_Repaire";
    }
}
