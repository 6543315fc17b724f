/*
 * Pushes in-app notifications over SignalR. MessageHub puts each authenticated connection into a
 * group named after the user_id claim. SendMessage addresses those groups by user id and calls the
 * ReceiveMessage client method with the notification.
 */
using Microsoft.AspNetCore.SignalR;
using TorveLix.Core.Enums;
using TorveLix.Core.Extensions.AutofacManager;
using TorveLix.Core.Filters;
using TorveLix.Core.ManageUser;

namespace TorveLix.Core.SignalR
{
    public interface IMessageService
    {
        void SendMessage(MessageChannelData data);
    }

    /// <summary>站内消息：发给 UserIds 中各用户在 MessageHub 上的连接（客户端方法 ReceiveMessage）</summary>
    public class MessageService : IMessageService, IDependency
    {
        private readonly IHubContext<MessageHub> _hubContext;

        public MessageService(IHubContext<MessageHub> hubContext)
        {
            _hubContext = hubContext;
        }

        public void SendMessage(MessageChannelData data)
        {
            if (data?.UserIds == null || data.UserIds.Count == 0) return;
            // Duplicate ids are removed, and each id is turned into the group name used on
            // connect; e.g. [5, 5, 9] targets groups "5" and "9". The call waits for SendAsync to
            // finish, and users without an open connection receive nothing.
            _hubContext.Clients.Groups(data.UserIds.Distinct().Select(x => x.ToString()).ToList())
                .SendAsync("ReceiveMessage", data.MessageNotification).GetAwaiter().GetResult();
        }
    }

    /// <summary>消息连接（需 JWT；浏览器可用查询参数 access_token），按用户 id 分组</summary>
    [JWTAuthorize]
    public class MessageHub : Hub
    {
        public override async Task OnConnectedAsync()
        {
            // Every connection of one user, such as several browser tabs, joins the same group.
            await Groups.AddToGroupAsync(Context.ConnectionId, Context.User.FindFirst(UserContext.UserIdClaim).Value);
            await base.OnConnectedAsync();
        }
    }

    /// <summary>
    /// SendMessage reads UserIds for routing and sends MessageNotification as the payload.
    /// </summary>
    public class MessageChannelData
    {
        public string Code { get; set; }
        public List<int> UserIds { get; set; }
        public MessageNotification MessageNotification { get; set; }
        public bool Status { get; set; }
    }

    public class MessageNotification
    {
        public NotificationType NotificationType { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public string TableKey { get; set; }
        public string TableName { get; set; }
        public string Creator { get; set; }
        public int? CreateID { get; set; }
    }
}
