using Business.JsonData;
using Microsoft.Practices.Prism.Events;

namespace WPFControls.EventNames
{
    /// <summary>
    /// 选中一条公式联想后的事件，地图把它插入正在编辑的节点
    /// </summary>
    public class AssociateEvent : CompositePresentationEvent<Associate> { }
}
