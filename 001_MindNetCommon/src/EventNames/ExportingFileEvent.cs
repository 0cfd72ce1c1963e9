using Microsoft.Practices.Prism.Events;

namespace MindNetCommon
{
    /// <summary>
    /// 正在导出文件的事件：导出开始时为true，结束时为false
    /// </summary>
    public class ExportingFileEvent : CompositePresentationEvent<bool> { }
}
