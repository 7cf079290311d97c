/*
 * A request class derives from BaseReq<TResp> and implements ExecInner with a typed response. Exec
 * widens the result to BaseResp so APIService can run any request the same way. A response's code
 * defaults to Success.
 */
using System.Threading.Tasks;

namespace Star.LauncherCore
{
    /// <summary>
    /// H5的请求，公有字段即请求参数
    /// </summary>
    public abstract class BaseReq
    {
        public abstract Task<BaseResp> Exec();
    }

    public abstract class BaseReq<TResp> : BaseReq where TResp : BaseResp
    {
        public override async Task<BaseResp> Exec()
        {
            return await ExecInner();
        }

        protected abstract Task<TResp> ExecInner();
    }

    public class BaseResp
    {
        public EErrorCode code = EErrorCode.Success;
    }

    /// <summary>
    /// 与H5之间的消息包
    /// </summary>
    public class MessageConvert<T>
    {
        public long id;
        public string name;
        public T data;
    }
}
