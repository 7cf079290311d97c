using System.Windows;

namespace Star.Launcher
{
    /// <summary>
    /// 程序入口，启动后打开MainWindow
    /// </summary>
    public partial class App : Application
    {
    }
}
