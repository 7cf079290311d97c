/*
 * Dispatches H5 requests to request classes and sends one reply for each message. InitBrige must
 * set the bridge first; until then Notify completes without sending. HandMessage picks the
 * concrete BaseReq subclass whose type name equals the message name, fills its public fields from
 * data, awaits Exec, and replies with the message's id and name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Star.LauncherCore
{
    /// <summary>
    /// 把H5发来的{"id","name","data"}交给同名的请求类执行，并回复结果
    /// </summary>
    public static class APIService
    {
        static IMessageBridge s_bridge;

        /// <summary>
        /// Built once from the assembly that holds BaseReq, keeping only non-abstract subclasses.
        /// </summary>
        static readonly Type[] s_reqTypes = typeof(BaseReq).Assembly.GetTypes()
            .Where(x => !x.IsAbstract && typeof(BaseReq).IsAssignableFrom(x)).ToArray();

        public static void InitBrige(IMessageBridge bridge)
        {
            s_bridge = bridge;
        }

        public static Task Notify<T>(T notify)
        {
            return s_bridge == null ? Task.CompletedTask : s_bridge.Notify(notify);
        }

        public static async Task HandMessage(string message)
        {
            var resp = new MessageConvert<BaseResp>();
            try
            {
                BaseReq req;
                try
                {
                    var msg = JsonConvert.DeserializeObject<MessageConvert<JObject>>(message);
                    resp.id = msg.id;
                    resp.name = msg.name;
                    // Missing data becomes an empty object, so a request with no fields still
                    // binds. An unknown name makes First throw, and like bad JSON this is logged
                    // and turned into ArgsError.
                    req = (BaseReq)(msg.data ?? new JObject()).ToObject(s_reqTypes.First(x => x.Name == msg.name));
                }
                catch (Exception e)
                {
                    Logger.Exception(e);
                    throw new ErrorCodeException(EErrorCode.ArgsError);
                }
                resp.data = await req.Exec();
            }
            catch (ErrorCodeException e)
            {
                // An error code thrown by Exec reaches the page unchanged; any other exception is
                // logged and becomes UndefinedError.
                resp.data = new BaseResp { code = e.errorCode };
            }
            catch (Exception e)
            {
                Logger.Exception(e);
                resp.data = new BaseResp { code = EErrorCode.UndefinedError };
            }
            await s_bridge.Resp(resp);
        }
    }
}
