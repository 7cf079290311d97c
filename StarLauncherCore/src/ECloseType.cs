namespace Star.LauncherCore
{
    /// <summary>
    /// Exit is the default value, 0, because it is declared first.
    /// </summary>
    public enum ECloseType
    {
        Exit,   //100%退出
        Minimize,//最小化 渐隐任务栏图标
    }
}
