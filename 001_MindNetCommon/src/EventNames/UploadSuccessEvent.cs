using Microsoft.Practices.Prism.Events;

namespace MindNetCommon.EventNames
{
    /// <summary>
    /// 上传成功的事件
    /// </summary>
    public class UploadSuccessEvent : CompositePresentationEvent<bool> { }
}
