using Microsoft.Practices.Prism.Events;

namespace Infrastucture.EventNames
{
    /// <summary>
    /// 记录一次用户操作（统计用的操作名，如"Cloud_User_Download"）的事件
    /// </summary>
    public class TrackMessageEvent : CompositePresentationEvent<string> { }
}
