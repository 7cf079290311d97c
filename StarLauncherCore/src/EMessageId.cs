/*
 * Message identifiers exchanged between Launcher and LauncherCore; None is 0.
 */
namespace Star.LauncherCore
{
    public enum EMessageId
    {
        None = 0,

        //Launcher ←→ LauncherCore
        Init = 1,
    }
}
