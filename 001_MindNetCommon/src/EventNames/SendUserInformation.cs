using Microsoft.Practices.Prism.Events;

namespace MindNetCommon
{
    /// <summary>
    /// 发送用户信息的事件（如密码修改成功后）
    /// </summary>
    public class SendUserInformation : CompositePresentationEvent<UserInformation> { }
}
