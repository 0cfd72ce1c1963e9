using Microsoft.Practices.Prism.Events;

namespace Infrastucture.EventNames
{
    /// <summary>
    /// 编辑器切换公式模式的事件
    /// </summary>
    public class FormulaModeChangeEvent : CompositePresentationEvent<bool> { }
}
