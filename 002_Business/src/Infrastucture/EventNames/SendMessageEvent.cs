using Microsoft.Practices.Prism.Events;

namespace Infrastucture.EventNames
{
    /// <summary>
    /// 发送一条记录消息的事件
    /// </summary>
    public class SendMessageEvent : CompositePresentationEvent<TrackedMessage> { }
}
