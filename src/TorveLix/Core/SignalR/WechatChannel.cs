/*
 * Queues template messages in an unbounded in-memory channel and sends them, one after another, to
 * the WeChat template-send endpoint from a single consumer loop. Producers call Add or AddAsync.
 * Run reads each message, gets an access token through GetToken, which caches it per app id for
 * 1000 seconds, and passes it with the message's recipient list to SendMessage, which posts once
 * per recipient. Complete closes the writer so Run ends once the queue drains, and cancelling the
 * token passed to Run stops it sooner. App id, secret and API base are read from the wechat
 * configuration section into static fields shared by every instance.
 */
using Microsoft.Extensions.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TorveLix.Core.Configuration;
using TorveLix.Core.Extensions;
using TorveLix.Core.Services;
using TorveLix.Core.WeChat;

namespace TorveLix.Core.SignalR
{
    public class WechatChannel
    {
        private  IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// Keyed by platform_appid, so in practice it holds at most one token, and an entry is
        /// written only when the reply carried an access_token.
        /// </summary>
        private Dictionary<string, Access_token> tokenCache = new Dictionary<string, Access_token>();
        /// <summary>
        /// These are static, so every new instance overwrites the values for all instances with the
        /// configuration as it stands at construction.
        /// </summary>
        private static string platform_appid = "";
        private static string platform_secret = "";
        private static string api = "";
        /// <summary>
        /// Unbounded, so writes never wait for space; within this class Run is the only reader.
        /// </summary>
        private readonly System.Threading.Channels.Channel<QueueMessage> _channel = Channel.CreateUnbounded<QueueMessage>();
        
        public WechatChannel(IHttpClientFactory httpClientFactory)
        {
            this._httpClientFactory = httpClientFactory;

            platform_appid = AppSetting.GetSection("wechat")["platform_appid"];
            platform_secret = AppSetting.GetSection("wechat")["platform_secret"];
            // Falls back to a default base address when the api setting is missing.
            api = AppSetting.GetSection("wechat")["api"] ?? "https://api.weixin.qq.com";
        }
        public void Add(QueueMessage message)
        {
            // TryWrite on an unbounded channel succeeds unless the writer has been completed; its
            // false result is ignored, so a message added after Complete is dropped without
            // notice.
            _channel.Writer.TryWrite(message);
        }
        public async Task AddAsync(QueueMessage message)
        {
            // Unlike Add, this throws ChannelClosedException if Complete has already been called.
            await _channel.Writer.WriteAsync(message);
        }
        public async Task Run(CancellationToken stoppingToken = default)
        {
            Console.WriteLine("微信公众号消息推送服务已启动");
            try
            {
                // ReadAllAsync waits for items and finishes after Complete once the queue is
                // empty; if stoppingToken is cancelled while it waits, the
                // OperationCanceledException lands in the outer filtered catch.
                await foreach (var data in _channel.Reader.ReadAllAsync(stoppingToken))
                {
                    if (stoppingToken.IsCancellationRequested)
                    {
                        break;
                    }

                    Console.WriteLine($"收到消息：{data}");

                    try
                    {
                        // A token is requested for every message, but GetToken returns the cached
                        // one while it is under 1000 seconds old; a null token is still passed on.
                        var token = await GetToken();
                        await SendMessage(token, data, data.unionOpenids);
                         
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure, including one from GetToken, is logged and the loop
                        // moves on, so one bad message does not stop the service.
                        Console.WriteLine( ex.Message + ex.StackTrace);
                        Logger.AddAsync("微信消推送异常:" + ex.Message + ex.StackTrace);
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        }

        /// <summary>
        /// 完成写入
        /// </summary>
        public void Complete()
        {
            
            // TryComplete returns false on a second call, so calling Complete twice is harmless.
            _channel.Writer.TryComplete();
        }
        
        public async Task<string> GetToken()
        {
            Access_token token = null;

            if (tokenCache.ContainsKey(platform_appid))
            {
                token = tokenCache[platform_appid];
            }
            //先从缓存里面去查看下是否存在              
            if (token == null || token.CreateTime.AddSeconds(1000) < DateTime.Now)
            {
                // Refreshes when nothing is cached or the cached token is too old: one stored at
                // time t is reused until t + 1000 s, and the first call after that fetches a new
                // one.
                string grant_type = "client_credential";
                var url = String.Format("{0}/cgi-bin/token?grant_type={1}&appid={2}&secret={3}", api, grant_type, platform_appid, platform_secret);//直接网络上获取json token信息   

                var data = await this._httpClientFactory.GetAsync(url, null, null, "application/x-www-form-urlencoded");  
                // If the response carries errcode instead of a token, access_token is null and
                // nothing is cached, so the next call asks again.
                token = data.DeserializeObject<Access_token>();
                // CreateTime is stamped locally after the reply is read, so the 1000-second window
                // starts then rather than at any time the server reports.
                token.CreateTime = DateTime.Now;
                if (token.access_token != null) tokenCache[platform_appid] = token;
            }
            return token?.access_token;
        }

        /// <summary>
        /// Every recipient gets the same template id and data with a different touser; the result
        /// is true whenever the method returns, and Run ignores it.
        /// </summary>
        private async Task<bool> SendMessage(string strtoken, QueueMessage data, List<string> oplist)
        {
            string url_send = api + "/cgi-bin/message/template/send?access_token=" + strtoken;
            foreach (var d in oplist)
            {

                // Null or empty recipients are skipped without logging.
                if (string.IsNullOrEmpty(d))
                {
                    continue;
                }
                var messageTemplateSendDto = new MessageTemplateSendDto();
                messageTemplateSendDto.template_id = data.TempalteId;
                messageTemplateSendDto.touser = d;
                messageTemplateSendDto.data = data.Data;
               
                // Each recipient has its own try block, so a failed post is logged as a failure
                // and the remaining recipients are still sent.
                try
                {
                    var result = await this._httpClientFactory.PostAsync(url_send, messageTemplateSendDto,null, "application/x-www-form-urlencoded");
                   
                    // The reply is logged as received, under the success heading, whatever errcode
                    // it carries.
                    string logstr = "模板" +  messageTemplateSendDto.Serialize() + "，结果：" + result;

                    Console.WriteLine(logstr);
                    Logger.AddAsync("消息推送", logstr);
                }
                catch (Exception ex)
                {
                    string logstr = "模板" + messageTemplateSendDto.Serialize() + "，结果：" + ex.Message + ex.StackTrace;

                    Console.WriteLine(logstr);
                    Logger.AddAsync("消息推送失败", logstr);
                }

            }
            return true;
        }


    }

    /// <summary>
    /// 模板消息请求实体
    /// </summary>
    public class MessageTemplateSendDto
    {
        /// <summary>
        /// openid
        /// </summary>
        public string touser { get; set; }
        /// <summary>
        /// 模板Id
        /// </summary>
        public string template_id { get; set; }

        /// <summary>
        /// 模板数据
        /// </summary>
        public object data { get; set; }
        /// <summary>
        /// SendMessage sets neither color nor client_msg_id.
        /// </summary>
        public string color { get; set; }

        public string client_msg_id { get; set; }
    }

    /// <summary>
    /// 模板消息内容实体
    /// </summary>
    public class MessageTemplateSendDataDto
    {
       /// <summary>
       /// Each of the four fields holds one value-and-color pair for a template slot.
       /// </summary>
       public MessageTemplateSendDataContentDto first { get; set; }
       public MessageTemplateSendDataContentDto keyword1 { get; set; }
       public MessageTemplateSendDataContentDto keyword2 { get; set; }
       public MessageTemplateSendDataContentDto keyword3 { get; set; }
    }

    /// <summary>
    /// 模版内容详情
    /// </summary>
    public class MessageTemplateSendDataContentDto
    {
        /// <summary>
        /// 数据内容
        /// </summary>
        public string value { get; set; }

        /// <summary>
        /// 颜色
        /// </summary>
        public string color { get; set; }
    }

    /// <summary>
    /// 获取错误信息
    /// </summary>
    public class WxOpenidCodeState
    {
        /// <summary>
        /// 返回状态 0表示成功
        /// </summary>
        public string errcode { get; set; }
        /// <summary>
        /// 描述字符串
        /// </summary>
        public string errmsg { get; set; }
    }

    public class PostTage
    {
        public int tagid { get; set; }
        public string next_openid { get; set; }
    }

    public class Data
    {
        public List<string> openid { get; set; }
    }

    public class TagUserList
    {
        public int count { get; set; }
        public Data data { get; set; }
        public string next_openid { get; set; }
    }
    /// <summary>
    /// Filled from the token endpoint's reply: access_token and expires_in on success, errcode and
    /// errmsg on failure; GetToken judges freshness by CreateTime, not expires_in.
    /// </summary>
    public class Access_token
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }

        public string errcode { get; set; }
        public string errmsg { get; set; }
        public DateTime CreateTime { get; set; }
    }


    public class Tags
    {
        public int id { get; set; }
        public string name { get; set; }
        public int count { get; set; }
    }

    public class Root
    { 
        public List<Tags> tags { get; set; }
    }
}
