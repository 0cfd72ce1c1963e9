using System.Collections.Generic;
using Business.BusinessModel;
using Microsoft.Practices.Prism.Events;

namespace MindNetCommon
{
    /// <summary>
    /// 节点图片的服务器地址更新后的事件，地图据此重绘这些插图节点
    /// </summary>
    public class NodeImageURIUpdated : CompositePresentationEvent<List<NodeModel>> { }
}
