/*
 * Connects the launcher to the H5 page shown in a CefSharp browser. The page posts JSON through
 * CefSharp.PostMessage, and HandMessage passes it to APIService. Replies and notifications go back
 * by evaluating a call to window.starLauncher.resp or notify in the main frame. The script from
 * GetInitScript must already be in the page, because it defines those callbacks and the ids that
 * pair each reply with its pending Promise.
 */
using CefSharp;
using CefSharp.Wpf;
using Newtonsoft.Json;
using Star.LauncherCore;
using System.Threading.Tasks;

namespace Star.Launcher
{
    /// <summary>
    /// 启动器与H5页面之间的消息桥：页面的消息交给APIService，回复与通知调用页面中的回调
    /// </summary>
    public class CEFMessageBridge : IMessageBridge
    {
        private ChromiumWebBrowser m_browser;

        public CEFMessageBridge(ChromiumWebBrowser browser)
        {
            m_browser = browser;
        }

        /// <summary>
        /// 注入页面head的脚本：starLauncher.send(name, data)发送请求并返回回复的Promise，starLauncher.onNotify接收通知
        /// </summary>
        public string GetInitScript()
        {
            // Each send takes the next seq as its id and parks the Promise's resolve under that
            // id. resp looks the id up, deletes it and then resolves, so a reply with an unknown
            // or repeated id is dropped.
            return @"window.starLauncher = {
    seq: 0, callbacks: {}, onNotify: null,
    send: function (name, data) {
        var id = ++this.seq, callbacks = this.callbacks;
        return new Promise(function (resolve) {
            callbacks[id] = resolve;
            CefSharp.PostMessage(JSON.stringify({ id: id, name: name, data: data || {} }));
        });
    },
    resp: function (msg) { var cb = this.callbacks[msg.id]; delete this.callbacks[msg.id]; if (cb) cb(msg); },
    notify: function (msg) { if (this.onNotify) this.onNotify(msg); }
};";
        }

        public Task HandMessage(string message)
        {
            return APIService.HandMessage(message);
        }

        public Task Resp(MessageConvert<BaseResp> resp)
        {
            return CallPage("resp", resp);
        }

        public Task Notify<T>(T notify)
        {
            // The notification name is the C# type name, so a GameStateNotify reaches onNotify
            // with name "GameStateNotify".
            return CallPage("notify", new MessageConvert<T> { name = typeof(T).Name, data = notify });
        }

        private Task CallPage(string callback, object msg)
        {
            // The message is serialized into the script text as a JSON literal argument.
            return m_browser.GetBrowser().MainFrame.EvaluateScriptAsync($"window.starLauncher.{callback}({JsonConvert.SerializeObject(msg)})");
        }

        public void Dispose()
        {
            m_browser = null;
        }
    }
}
