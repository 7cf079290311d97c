/*
 * Clears each context menu model before it is shown, so right-clicking the page opens no menu.
 */
using CefSharp;

namespace Star.Launcher
{
    /// <summary>
    /// 页面不显示右键菜单
    /// </summary>
    public class MenuHandler : IContextMenuHandler
    {
        public void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            model.Clear();
        }
    }
}
