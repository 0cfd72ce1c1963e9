using Business.BusinessModel;
using Microsoft.Practices.Prism.Events;

namespace Infrastucture.EventNames
{
    /// <summary>
    /// 导图改名（随根节点文字）后的事件
    /// </summary>
    public class MapNameChangedEvent : CompositePresentationEvent<MapModel> { }
}
