/*
 * Sends signed JSON POST requests to a remote platform service and reads the game version from its
 * patch query reply. GetGameVersion calls SendMiddlePlatformPatchPost, which puts the channel into
 * the shared static reqPatchDatas and passes it to SendMiddlePlatformPost. That method stamps
 * appId, timestamp and nonce, then calls AddOrder, CreateSignature and CreateContent in that
 * order, because the signature is built from orders and the sent content includes the signature.
 * The serialized content dictionary becomes the request body, and the reply is deserialized into
 * the requested RspPost subtype.
 */
using Newtonsoft.Json;

using Star.StarDownloader;

using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

using Star.LauncherCore;

namespace Star.LauncherCore.Game.XianJIanGame
{
    public class MiddlePlatformPostSystem
    {
        public static string ADDRESS = "https://mp.gameplatform.example"; //服务器域名，这是外网的域名
        public const string CLIENT_KEY = "YOUR_CLIENT_KEY";
        public const string ROUTE = "/mg/notice/list";
        public const string SEND_TYPE = "POST";
        public const int TIME_OUT = 5000;
        public const string DOWNLOAD_IMAGE = "/DownLoad/Image/";
        public static string APPID = "YOUR_APP_ID";

        /// <summary>
        /// One cryptographic generator serves every call and supplies the four random bytes behind
        /// each request nonce.
        /// </summary>
        private static readonly RandomNumberGenerator s_rnd = RandomNumberGenerator.Create();

        #region 数据结构

        /// <summary>
        /// Request envelope in two parts. orders holds the signed fields, sorted by key so the
        /// signature string always has the same field order. content holds what is actually sent.
        /// Subclasses extend both through AddOrder, CreateContent and Data.
        /// </summary>
        public class ReqPost
        {
            public string appId = string.Empty;
            public long timestamp;
            public int nonce;
            public string signature = string.Empty;
            public SortedDictionary<string, object> orders = new SortedDictionary<string, object>();
            public Dictionary<string, object> content = new Dictionary<string, object>();

            public virtual object Data() { return null; }

            public virtual void AddOrder()
            {
                orders.Add("appId", appId);
                orders.Add("timestamp", timestamp);
                orders.Add("nonce", nonce);
            }

            /// <summary>
            /// Joins orders as key=value pairs separated by &amp; in key order, appends
            /// key=CLIENT_KEY, then passes the text to HashUtils.ComputeStrMD5 and lowercases the
            /// result. For a patch request the text reads
            /// appId=…&amp;clientId=10000&amp;nonce=…&amp;timestamp=…&amp;key=…. Every value must
            /// be non-null, because each one goes through ToString.
            /// </summary>
            public void CreateSignature()
            {
                signature = string.Empty;
                foreach (var pair in orders)
                {
                    if (string.IsNullOrEmpty(signature)) signature = pair.Key + "=" + pair.Value.ToString();
                    else signature = signature + "&" + pair.Key + "=" + pair.Value.ToString();
                }
                signature = signature + "&" + "key=" + CLIENT_KEY;
                signature = HashUtils.ComputeStrMD5(signature).ToLower();
            }

            /// <summary>
            /// Must run after CreateSignature, because it copies the current signature.
            /// Dictionary.Add throws on a repeated key, so content has to be empty first.
            /// </summary>
            public virtual void CreateContent()
            {
                content.Add("appId", appId);
                content.Add("timestamp", timestamp);
                content.Add("nonce", nonce);
                content.Add("signature", signature);
            }
        }


        [JsonObject]
        public class RspPost
        {
            public int code;
        }

        #endregion

        public static string platformId;
        public static string GetPlatformId()
        {
            return "3";
        }

        private static bool isRegister = false;
        private static bool isSend = false;
        public static string channelSortId = "E1_1_1";
        public static string Zone_ID = "15615";
        /// <summary>
        /// One request object is reused by every patch query, and each call rewrites its clientId,
        /// orders, content and envelope fields.
        /// </summary>
        public static ReqPatchDatas reqPatchDatas = new ReqPatchDatas();

        
        //获取游戏内部版本号
        public static async System.Threading.Tasks.Task<string> GetGameVersion(string channelId)
        {

            var resp = await SendMiddlePlatformPatchPost(channelId);
            // A reply code other than 200 is logged and raised as ErrorCodeException with
            // RepairGameConfigDataError.
            if (resp.code != 200)
            {
                Logger.Error($"中台获取数据错误,code:{resp.code}");
                throw new ErrorCodeException(EErrorCode.RepairGameConfigDataError);
            }
            string gameVersion = string.Empty;          
            // When game_version is missing, TryGetValue resets gameVersion to null, so the caller
            // gets null rather than an empty string.
            resp.data.content.TryGetValue("game_version", out gameVersion);
            return gameVersion;
        }

        //获取中台补丁信息

        #region 【补丁】发送中台服务器
        /// <summary>  
        /// 拉取中台补丁信息
        /// </summary>
        /// <param name="channelId">渠道号</param>
        /// <returns></returns>
        public static async System.Threading.Tasks.Task<RspPatchDatas> SendMiddlePlatformPatchPost(string channelId)
        {
            // A null channel falls back to 10000, which keeps the signed clientId value non-null.
            if (channelId == null) channelId = "10000";

            isSend = true;
            reqPatchDatas.data.clientId = channelId;

            return await SendMiddlePlatformPost<ReqPatchDatas, RspPatchDatas>(reqPatchDatas, "/mg/patch/query", ADDRESS);
        }

        public class ReqPatchData
        {
            public string clientId;         
        }
        public class ReqPatchDatas : ReqPost
        {
            public ReqPatchData data = new ReqPatchData();
            public override object Data()
            {
                return data;
            }
            /// <summary>
            /// Adds clientId to the base keys, so it becomes part of the signed string.
            /// </summary>
            public override void AddOrder()
            {
                base.AddOrder();
                orders.Add("clientId", data.clientId);              
            }

            public override void CreateContent()
            {
                base.CreateContent();
                content.Add("data", data);
            }
        }
        public class RspPatchDatas : RspPost
        {
            public RspPatchData data;
        }
        public class RspPatchData
        {
            public string gameUid;
            public string clientId;
            public string versionId;
            public Dictionary<string, string> content;
        }
        #endregion

        public static async System.Threading.Tasks.Task<TResp> SendMiddlePlatformPost<TReq, TResp>(ReqPost post, string route = ROUTE, string address = null) where TReq : ReqPost where TResp : RspPost
        {
            DateTime timeNow = System.DateTime.Now;
            // The DateTimeOffset carries the local offset, so the result is true Unix milliseconds
            // even though it starts from local time.
            long milliseconds = new DateTimeOffset(timeNow).ToUnixTimeMilliseconds();//毫秒
            post.appId = APPID;
            post.timestamp = milliseconds;
            byte[] nonceBytes = new byte[4];
            s_rnd.GetBytes(nonceBytes);
            // Masking with int.MaxValue clears the sign bit, which keeps the nonce between 0 and
            // 2147483647. For example, bytes that read as -5 give 2147483643.
            post.nonce = BitConverter.ToInt32(nonceBytes, 0) & int.MaxValue;
            // Both dictionaries are cleared because Add throws on keys left from an earlier call
            // on the same object, as happens with the shared reqPatchDatas.
            post.orders.Clear();
            post.content.Clear();
            post.AddOrder();
            post.CreateSignature();
            post.CreateContent();

            // The body is the content dictionary, not the post object itself.
            string content = JsonConvert.SerializeObject(post.content);
            Logger.Info(content);
            byte[] contentBytes = Encoding.UTF8.GetBytes(content);
            string url = (address ?? ADDRESS) + route;
            byte[] resp;
            using (WebClient webClient = new WebClient())
            {
                webClient.Headers.Add("Content-Type", "application/json");
                // WebClient raises WebException for a non-success HTTP status, so only a
                // successful reply body reaches deserialization. Fields missing from that reply
                // keep their defaults, such as code 0.
                resp = await webClient.UploadDataTaskAsync(url, SEND_TYPE, contentBytes);//不压缩
            }
            string respStr = Encoding.UTF8.GetString(resp);
            Logger.Info(respStr);
            Logger.Info(url);
            return JsonConvert.DeserializeObject<TResp>(respStr);

        }







    }


}
