using CefSharp;
using CefSharp.Handler;
using CefSharp.Wpf;
using Newtonsoft.Json;
using Star.LauncherCore;
using Star.StarDownloader;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Region = System.Drawing.Region;

namespace Star.Launcher
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Every resource request gets a handler carrying the bridge init script; JavascriptManager
        /// decides which responses are filtered.
        /// </summary>
        public class MyRequestHander : RequestHandler
        {
            private string m_injection;

            public MyRequestHander(string injection)
            {
                m_injection = injection;
            }
            protected override IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
            {
                return new JavascriptManager() { injection = m_injection };
            }
        }

        public class JavascriptManager : ResourceRequestHandler
        {
            public string injection;

            protected override CefSharp.IResponseFilter GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response)
            {
                // Only the top-level document of the main frame is filtered, so scripts, images
                // and subframes pass through untouched.
                if (frame.IsMain && request.ResourceType == ResourceType.MainFrame)
                    return new JavascriptInjectionFilter(injection, JavascriptInjectionFilter.Locations.head);
                else
                    return null;
            }
        }

        /// <summary>
        /// A CefSharp response filter that injects a javascript string, wrapped in a
        /// script tag, directly after the &lt;head&gt; (or &lt;body&gt;) tag of the given document.
        /// </summary>
        /// <remarks>
        /// This filter takes the following steps to perform the substitution:
        /// 
        ///     1. Copy any data from dataIn to dataOut.
        ///     2. When a '&lt;head&gt;' element is encountered (case-insensitive), copy it to dataOut also.
        ///     3. Inject the specified string into dataOut directly after '&lt;head&gt;'.
        ///     4. If there is space available in dataOut, resume copying data from dataIn to dataOut.
        ///     5. If there is no space available in dataOut, save any remaining data in an internal overflow
        ///        buffer that is written out on the next call.
        /// 
        /// The filter assumes the data is proper UTF8 without a preceding BOM. If the data has a BOM or is non-UTF8
        /// then the scripts might not be injected properly.
        /// </remarks> 
        public class JavascriptInjectionFilter : IResponseFilter
        {
            /// <summary>
            /// The locations to inject.
            /// </summary>
            public enum Locations
            {
                head,
                body
            }

            private string injection;
            private string location;
            private int offset = 0;
            private List<byte> overflow = new List<byte>();

            /// <summary>
            /// Creates a new filter.
            /// </summary>
            /// <param name="injection">The JavaScript to inject into the head.</param>
            public JavascriptInjectionFilter(string injection, Locations location = Locations.head)
            {
                // The script goes into the HTML as an inline script element right after the
                // matched tag.
                this.injection = "<script>" + injection + "</script>";
                switch (location)
                {
                    case Locations.head:
                        this.location = "<head>";
                        break;
                    case Locations.body:
                        this.location = "<body>";
                        break;
                    default:
                        this.location = "<head>";
                        break;
                }
            }

            public void Dispose()
            {
            }

            /// <summary>
            /// Input is copied byte by byte; whatever does not fit in dataOut goes to overflow and
            /// is written first on the next call. offset holds how many tag characters have matched
            /// so far and survives between calls, so a tag split across two chunks is still found.
            /// </summary>
            public FilterStatus Filter(Stream dataIn, out long dataInRead, Stream dataOut, out long dataOutWritten)
            {
                if (dataIn == null)
                {
                    dataInRead = 0L;
                }
                else
                {
                    dataInRead = dataIn.Length;
                }

                dataOutWritten = 0L;

                // If we had overflow from previous replies, place that into the
                // beginning of the stream.
                if (overflow.Count > 0)
                {
                    // Copy as much of the overflow as we can to the output stream.
                    int length = Math.Min(overflow.Count, (int) dataOut.Length);
                    dataOut.Write(overflow.ToArray(), 0, length);

                    // Keep track of how much of the stream did we write out.
                    dataOutWritten += length;

                    // Remove the bits that we already sent.
                    if (length < overflow.Count)
                    {
                        overflow.RemoveRange(0, length);
                    }
                    else
                    {
                        overflow.Clear();
                    }
                }

                // Look for head tags in the stream
                // and insert there.
                for (int i=0; i<dataInRead; i++)
                {
                    // Convert the read byte to Char.
                    var value = (byte) dataIn.ReadByte();
                    // Each byte is compared as one char, lowercased, so "<HEAD>" matches too.
                    // Bytes of multi-byte UTF-8 characters never equal the ASCII tag characters.
                    var character = Convert.ToChar(value);
                    var outputSlotsRemaining = dataOut.Length - dataOutWritten;

                    // Pass the bytes over as we read them.
                    if (outputSlotsRemaining > 0)
                    {
                        dataOut.WriteByte(value);
                        dataOutWritten++;
                    }
                    else
                    {
                        overflow.Add(value);
                    }

                    // If we can match the next character in the match
                    // Increment we pattern match (search) stage.
                    if (Char.ToLower(character) == location[this.offset])
                    {
                        this.offset++;

                        // If this is a full match, reset search and
                        // write out our javascript.
                        if (this.offset >= this.location.Length)
                        {
                            // offset is reset before writing so that a later occurrence of the tag
                            // in the same document is matched again.
                            this.offset = 0;

                            // Write the data out. How much can we write without overflowing?
                            var injectText = System.Text.Encoding.UTF8.GetBytes(injection);
                            // Example: a 50-byte injection with 20 slots left writes 20 bytes now,
                            // and the other 30 go to overflow.
                            outputSlotsRemaining = Math.Min(injectText.Length, dataOut.Length - dataOutWritten);
                            if (outputSlotsRemaining > 0)
                            {
                                dataOut.Write(injectText, 0, (int)outputSlotsRemaining);
                                dataOutWritten += outputSlotsRemaining;
                            }

                            // If we didn't write fully, but the injection count,
                            // write the rest out to the overflow buffer and 
                            // new data after that. Also ok to overflow. We keep this
                            // pattern until we either get some free spots in the dataOut
                            if (outputSlotsRemaining < injectText.Length)
                            {
                                // Once dataOut is full, later input bytes are also appended to
                                // overflow after the injection, so output order is kept.
                                overflow.AddRange(injectText.Skip((int)outputSlotsRemaining));
                            }

                        }
                        // If we succeed, keep going... no need to reset search.
                    }
                    else
                    {
                        // Start the search over
                        this.offset = 0;
                    }
                }

                // If we have overflow data to write, the send the NeedsMoreInput, because
                // we don't want the runtime to keep sending us more data if we are overflowing
                //   If you don't do this, the BrowserProcess memory will grow continuously until
                //   we stop getting data.
                if (overflow.Count > 0 || (this.offset > 0 && dataIn != null))
                {
                    return FilterStatus.NeedMoreData;
                }

                // If we made it here, we had enough room, so return OK.
                return FilterStatus.Done;
            }

            public bool InitFilter()
            {
                return true;
            }
        }

        public class CustomRequestHandler : RequestHandler
        {
            protected override bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
            {
                request.Headers.Add("Cache-Control", "no-cache");

                return true;
            }
        }

        #region Member
        private CEFMessageBridge m_messageBridge;
        private LauncherConfig m_config;
        /// <summary>
        /// IsConnectInternet returns only the call's result; the connection flags in dwFlag are not
        /// used.
        /// </summary>
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(ref int Description, int ReservedValue);
        #endregion
        #region Property
        private string bgPath
        {
            get { return System.IO.Path.GetFullPath("image/bg.png"); }
        }
        private string newBgPath
        {
            get { return System.IO.Path.GetFullPath("image/bg_new.png"); }
        }

        #endregion
        #region Function
        public static bool IsConnectInternet()
        {
            int dwFlag = 0;
            if (!InternetGetConnectedState(ref dwFlag, 0))
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        #endregion
        #region Method
        public MainWindow()
        {
            Title = ApplicationConfig.config.windowTitle;

            // A background saved to bg_new.png by DownloadBG replaces bg.png here, before ShowBG
            // reads it. The old file is deleted first because File.Move fails when the target
            // exists.
            if (File.Exists(newBgPath))
            {
                if (File.Exists(bgPath))
                {
                    File.Delete(bgPath);
                }
                File.Move(newBgPath, bgPath);
            }
            InitNotifyIcon();
            // Cef.Initialize has to run before InitializeComponent creates the browser declared in
            // XAML, so the browser starts with these settings.
            InitCEF();
            InitializeComponent();
            App.Current.MainWindow.ShowInTaskbar = true;
            //窗口自适应 宽高
            if (UserSetting.defaultSetting.appWidth == 0)
            {
                UserSetting.defaultSetting.appWidth = ApplicationConfig.config.width;
            }
            if (UserSetting.defaultSetting.appHeight == 0)
            {
                UserSetting.defaultSetting.appHeight = ApplicationConfig.config.height;
            }
            Width = UserSetting.defaultSetting.appWidth;
            Height = UserSetting.defaultSetting.appHeight;
            grid.Width = Width;
            grid.Height = Height;

            CefSharpSettings.ConcurrentTaskExecution = true;

            browser.AllowDrop = true;
            browser.MenuHandler = new MenuHandler();
            var dragDropHandler = new DragDropHandler();
            dragDropHandler.regionsChanged += OnDragHandlerRegionsChanged;
            browser.DragHandler = dragDropHandler;
            // A null converter leaves .NET member names unchanged in JavaScript.
            browser.JavascriptObjectRepository.NameConverter = null;
            browser.FrameLoadEnd += FrameLoadEndHandler;
            browser.FrameLoadStart += FrameLoadHandler;
            browser.JavascriptMessageReceived += OnBrowserJavascriptMessageReceived;
            Closing += OnClosingHandler;

            // The bridge is registered with APIService before any page loads. Its init script goes
            // to the request handler so that every main document gets window.starLauncher in its
            // head.
            m_messageBridge = new CEFMessageBridge(browser);
            APIService.InitBrige(m_messageBridge);
            ShowBG();
            browser.RequestHandler = new MyRequestHander(m_messageBridge.GetInitScript());
            browser.BrowserSettings = new BrowserSettings(false)
            {
                DefaultEncoding = "utf-8",
                BackgroundColor = 0
            };
        }

        private void OnDragHandlerRegionsChanged(Region region)
        {
            // While region is null, OnBrowserMouseLeftButtonDown returns at once, so dragging is
            // off.
            if (region != null)
            {
                if (this.region == null)
                {
                    browser.PreviewMouseLeftButtonDown += OnBrowserMouseLeftButtonDown;
                }
                this.region = region;
            }
            else
            {
                this.region = null;
            }
        }

        private Region region;
        /// <summary>
        /// Any failure leaves the background unset without reporting.
        /// </summary>
        private void ShowBG()
        {
            try
            {
                string localBG = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "image", "bg.png");
                if (File.Exists(localBG))
                {
                    var uri = new Uri(localBG);
                    var mapImage = new BitmapImage(uri);
                    bg.Source = mapImage;
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// The bridge is disposed first so nothing calls into the page, then the browser, and only
        /// then Cef.Shutdown, which needs all browsers gone. Settings are saved in finally so they
        /// persist even if cleanup throws.
        /// </summary>
        private void OnClosingHandler(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                m_messageBridge.Dispose();
                browser.Dispose();
                Cef.Shutdown();
                m_notifyIcon.Icon.Dispose();
                m_notifyIcon.Dispose();
            }
            catch (Exception exp)
            {
                Star.LauncherCore.Logger.Exception(exp);
            }
            finally
            {

                UserSetting.defaultSetting.Save();
                GameDepository.SaveSetting();
            }
        }
        private void OpenWindow()
        {
            // Restores the window from minimized or hidden-to-tray state and brings it to the
            // front.
            Application.Current.MainWindow.WindowState = WindowState.Normal;
            Application.Current.MainWindow.ShowInTaskbar = true;
            Application.Current.MainWindow.Show();
            Application.Current.MainWindow.Activate();
        }
        private void InitNotifyIcon()
        {

            m_notifyIcon.Icon = Properties.Resources.icon;
            m_notifyIcon.Visible = true;
            m_notifyIcon.DoubleClick += (obj, evt) =>
            {
                OpenWindow();
            };
            m_notifyIcon.ContextMenu = new System.Windows.Forms.ContextMenu();

            var item = new System.Windows.Forms.MenuItem();
            item.Text = "打开主界面";
            item.Click += (obj, evt) =>
            {
                OpenWindow();
            };
            m_notifyIcon.ContextMenu.MenuItems.Add(item);

            item = new System.Windows.Forms.MenuItem();
            item.Text = "退出";
            item.Click += (obj, evt) =>
            {
                // Application shutdown closes the main window, which raises Closing and runs the
                // cleanup above.
                System.Windows.Application.Current.Shutdown();
            };
            m_notifyIcon.ContextMenu.MenuItems.Add(item);
        }
        private void InitCEF()
        {
            try
            {
                CefSettings settings = new CefSettings();
                // Relative to the current working directory, not the executable folder.
                settings.CachePath = Path.GetFullPath("GPMDP");
                settings.WindowlessRenderingEnabled = true;

                // CEF runs its own UI thread, so browser events arrive off the WPF thread;
                // incoming messages are marshalled with Dispatcher.Invoke.
                settings.MultiThreadedMessageLoop = true;

                settings.CefCommandLineArgs.Add("enable-smooth-scrolling", "1");
                settings.CefCommandLineArgs.Add("enable-overlay-scrollbar", "1");
                settings.CefCommandLineArgs.Add("high-dpi-support", "1");
                settings.CefCommandLineArgs.Add("no-proxy-server", "1");
                Cef.Initialize(settings);
            }
            catch (Exception e)
            {
                Star.LauncherCore.Logger.Exception(e);
                MessageBox.Show("请下载VC ");
                // Rethrown so the window does not open without a browser engine.
                throw;
            }
        }
        /// <summary>
        /// Loads the config and then the first page host. Any failure retries up to 3 more times (4
        /// attempts in all) before showing an error and exiting. Retries are not awaited.
        /// </summary>
        async void ShowUI(int tryCount = 0)
        {
            try
            {
                m_config = await UpgradeManager.instance.LoadConfig();
                while (Cef.IsInitialized == false)
                {
                    InitCEF();
                }
                // h5Host is a ';'-separated list with blanks dropped, e.g. "a; ;b" gives
                // ["a","b"]. An empty list throws at [0] and takes the retry path.
                h5Hosts = m_config.h5Host.Split(';').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToArray();
                browser.Load(h5Hosts[0]);
                browser.Focus();
            }
            catch (Exception e)
            {
                Star.LauncherCore.Logger.Exception(e);
                if (tryCount < 3)
                {
                    ShowUI(tryCount + 1);
                }
                else
                {
                    ShowErrorMessageBoxAndExit("游戏维护中，稍后再试:E1,Exp:" + e.Message + "," + e.StackTrace);

                }
            }
        }
        void ShowErrorMessageBoxAndExit(string msg)
        {
            // ServiceNotification shows the box even when no window of this app is active.
            System.Windows.MessageBox.Show(msg, "", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
#pragma warning disable CS4014 // 由于此调用不会等待，因此在调用完成前将继续执行当前方法
            // Shutdown is queued on the dispatcher so the current handler finishes before the app
            // closes.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                App.Current.Shutdown();
            }));
#pragma warning restore CS4014 // 由于此调用不会等待，因此在调用完成前将继续执行当前方法
        }
        private void FrameLoadHandler(object sender, FrameLoadStartEventArgs e)
        {
            // Runs UpgradeManager.Init once, on the first load start. m_config was set by ShowUI
            // before it called Load.
            if (m_isFirstLoad)
            {
                UpgradeManager.instance.Init(m_config);
                m_isFirstLoad = false;
            }
        }

        private async void OnBrowserJavascriptMessageReceived(object sender, JavascriptMessageReceivedEventArgs e)
        {
            if (e.Message == null)
                return;
            // Invoke returns the task from the async lambda, so awaiting it waits for the reply to
            // be handled on the UI thread.
            await this.Dispatcher.Invoke(async () =>
            {
                await m_messageBridge.HandMessage(e.Message.ToString());
            });
        }

        bool m_isFirstLoad = true;
        private int h5Index = 0;
        private string[] h5Hosts;
        private void FrameLoadEndHandler(object sender, FrameLoadEndEventArgs e)
        {
            if (e.Frame.IsMain)
            {
                // A non-200 main document switches to the next host in order. With 3 hosts, the
                // third failure makes h5Index 3 and the app exits.
                if (e.HttpStatusCode != 200)
                {
                    h5Index++;
                    if (h5Index >= h5Hosts.Length)
                    {
                        ShowErrorMessageBoxAndExit("游戏维护中，稍后再试:E2");
                        return;
                    }
                    browser.Load(h5Hosts[h5Index]);
                    return;
                }
                else
                {
                    // On success, InitAfter runs on the thread pool about 100 ms later, not on the
                    // UI thread.
                    Task.Run(async () =>
                    {
                        await Task.Delay(100);
                        UpgradeManager.instance.InitAfter();
                    });
                }
            }
        }

        private void DownloadBG(string path)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    // The file becomes the background at the next start, when the constructor
                    // swaps it in.
                    client.DownloadFile(path, newBgPath);
                }
            }
            catch (Exception)
            {
                Debugger.Break();
            }
        }
        private void InitJavaScript(IFrame frame)
        {
            var task = frame.EvaluateScriptAsync(m_messageBridge.GetInitScript());
            task.ContinueWith(x => Star.LauncherCore.Logger.Info(x.Result.ToString()));
        }

        private void OnBrowserMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (region == null)
                return;
            var point = e.GetPosition(browser);
            // Only presses inside the page's draggable area move the window. Handled keeps the
            // press from reaching the page.
            if (region.IsVisible((float)point.X, (float)point.Y))
            {
                Window window = Window.GetWindow(this);
                window.DragMove();
                e.Handled = true;
            }
        }

        #endregion
        #region WPF

        /// <summary>
        /// Created at field initialization so InitNotifyIcon, called from the constructor, can use
        /// it.
        /// </summary>
        private System.Windows.Forms.NotifyIcon m_notifyIcon = new System.Windows.Forms.NotifyIcon();

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ShowUI(0);
        }
        #endregion
    }
}
