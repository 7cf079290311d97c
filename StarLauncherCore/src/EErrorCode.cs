/*
 * Declares the repair outcome and the numeric error codes carried by ErrorCodeException.
 */
namespace Star.LauncherCore
{
    /// <summary>
    /// Repaire returns NotRequireRepair when every file already matches, and Completed after
    /// mismatched files were downloaded and copied in.
    /// </summary>
    public enum ERepaireResult
    {
        NotRequireRepair,
        Completed,
    }

    /// <summary>
    /// Success is 0, and every error code lies from 10001 upward, one value per failure kind.
    /// </summary>
    public enum EErrorCode
    {
        Success = 0,
        UndefinedError = 10001,
        DowloandFail = 10002,
        SetupGameFail = 10003,
        RunGameFail = 10004,
        ExeNotFound = 10005,
        GameIsNewest = 10006,
        LauncherIsNewest = 10007,
        NetError = 10008,
        OpenUrlFail = 10009,
        TaskIsRunning = 10010,
        ArgsError = 10011,
        GameIsRunning = 10012,
        DownloaderSetUpOutOfSpace = 10013,
        DownLoaderHotterError = 10014,
        GameHotterError = 10015,
        GameSetupOutOfSpace = 10016,
        DowmLoaderSetupInsufficientPermissions = 10017,
        GameSetupInsufficientPermissions = 10018,
        GameDownLoaderMD5Error = 10019,
        DownLoaderIOError = 10020,
        RepairGameConfigDataError = 10021,
        GameNotInstalled = 10022,
        PathIsToLong = 10023,
        DownloadWebError = 10024,
        MoveGameFolderNotEmpty = 10025,
        FolderNotFound = 10026,
        FolderNotValid = 10027,
    }
}
