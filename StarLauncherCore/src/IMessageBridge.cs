/*
 * Disposable channel back to the launcher: sends replies wrapped in MessageConvert and pushes
 * unsolicited notifications of any type.
 */
using System;
using System.Threading.Tasks;

namespace Star.LauncherCore
{
    public interface IMessageBridge : IDisposable
    {
        /// <summary>
        /// 无返回值回复
        /// </summary>
        Task Resp(MessageConvert<BaseResp> resp);

        /// <summary>
        /// 调用方主动通知
        /// </summary>
        Task Notify<T>(T notify);
    }
}
