namespace Star.LauncherCore
{
    /// <summary>
    /// Stored as a byte; members after NotInstalled count up implicitly, so order matters.
    /// </summary>
    public enum EGameState : byte
    {
        NotInstalled = 0,      //未安装游戏
        Installed,             //已经安装游戏
        Downloading,           //正在下载游戏
        Setuping,              //正在安装游戏
        Running,               //游戏正在运行
        NewVersion,            //有游戏新版本等待下载更新
        PauseDownloading,      //游戏暂停下载
        Repairing,             //游戏正在修复
    }
}
