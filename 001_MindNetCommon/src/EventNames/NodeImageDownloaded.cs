using Business.BusinessModel;
using Microsoft.Practices.Prism.Events;

namespace MindNetCommon
{
    /// <summary>
    /// 节点图片下载完成的事件
    /// </summary>
    public class NodeImageDownloaded : CompositePresentationEvent<NodeModel> { }
}
