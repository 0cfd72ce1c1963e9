using Microsoft.Practices.Prism.Events;

namespace WPFControls.EventNames
{
    /// <summary>
    /// 焦点交回正在编辑的节点的事件
    /// </summary>
    public class SetFocusEvent : CompositePresentationEvent<bool> { }
}
