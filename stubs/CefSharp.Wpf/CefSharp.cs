// 替身：CefSharp 浏览器。包源中拿不到 CefSharp，这里只放启动器代码调用的类型和成员，
// 让启动器能在这里编译；它不加载网页，也不显示任何东西。
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Threading.Tasks;

namespace CefSharp
{
    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        public static bool Initialize(CefSettings settings)
        {
            // Real CefSharp starts the browser process from these settings and can report failure;
            // this stub ignores the settings and always returns true.
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            // Only the flag is reset here; the real call also tears down the browser process.
            IsInitialized = false;
        }
    }

    public class CefSettings
    {
        public string CachePath { get; set; }
        public bool WindowlessRenderingEnabled { get; set; }
        public bool MultiThreadedMessageLoop { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public static class CefSharpSettings
    {
        public static bool ConcurrentTaskExecution { get; set; }
    }

    public class BrowserSettings
    {
        public BrowserSettings(bool autoDispose)
        {
        }

        public string DefaultEncoding { get; set; }
        public uint BackgroundColor { get; set; }
    }

    public class JavascriptObjectRepository
    {
        public object NameConverter { get; set; }
    }

    public class JavascriptResponse
    {
    }

    public interface IWebBrowser
    {
        IBrowser GetBrowser();
    }

    public interface IBrowser
    {
        IFrame MainFrame { get; }
    }

    public interface IFrame
    {
        bool IsMain { get; }
        Task<JavascriptResponse> EvaluateScriptAsync(string script);
    }

    public enum ResourceType
    {
        MainFrame,
    }

    public interface IRequest
    {
        ResourceType ResourceType { get; }
        NameValueCollection Headers { get; }
    }

    public interface IResponse
    {
    }

    public enum FilterStatus
    {
        NeedMoreData,
        Done,
    }

    public interface IResponseFilter : IDisposable
    {
        bool InitFilter();
        FilterStatus Filter(Stream dataIn, out long dataInRead, Stream dataOut, out long dataOutWritten);
    }

    public interface IRequestHandler
    {
    }

    public interface IResourceRequestHandler
    {
    }

    public interface IMenuModel
    {
        bool Clear();
    }

    public interface IContextMenuParams
    {
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
    }

    public struct DraggableRegion
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool Draggable { get; set; }
    }

    public interface IDragHandler
    {
        void OnDraggableRegionsChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IList<DraggableRegion> regions);
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
        public int HttpStatusCode { get; set; }
    }

    public class JavascriptMessageReceivedEventArgs : EventArgs
    {
        public object Message { get; set; }
    }
}

namespace CefSharp.Handler
{
    public class RequestHandler : IRequestHandler
    {
        protected virtual IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            return null;
        }

        protected virtual bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            return false;
        }
    }

    public class ResourceRequestHandler : IResourceRequestHandler
    {
        protected virtual IResponseFilter GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            return null;
        }
    }
}

namespace CefSharp.Wpf
{
    /// <summary>
    /// 浏览器控件的替身：接受设置与地址，不加载也不显示网页
    /// </summary>
    public class ChromiumWebBrowser : System.Windows.Controls.Control, IWebBrowser, IDisposable
    {
        public IContextMenuHandler MenuHandler { get; set; }
        public IDragHandler DragHandler { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public BrowserSettings BrowserSettings { get; set; }
        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();

        /// <summary>
        /// None of these three events is ever raised in this stub, while the real control raises
        /// them as pages load and scripts post messages.
        /// </summary>
        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<JavascriptMessageReceivedEventArgs> JavascriptMessageReceived;

        /// <summary>
        /// Load does nothing here, whereas the real control navigates to the address.
        /// </summary>
        public void Load(string url)
        {
        }

        public IBrowser GetBrowser()
        {
            // Always null here; the real control returns its browser once it has been created.
            return null;
        }

        public void Dispose()
        {
        }
    }
}
