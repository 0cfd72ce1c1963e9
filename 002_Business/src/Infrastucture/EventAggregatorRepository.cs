/*
 * Holds one eagerly created singleton that exposes a single Prism event aggregator. Every caller
 * of GetInstance gets the same instance, so publishers and subscribers meet on it.
 */
using Microsoft.Practices.Prism.Events;

namespace Infrastucture
{
    /// <summary>
    /// 全程序共用的一个事件聚合器
    /// </summary>
    public class EventAggregatorRepository
    {
        private static readonly EventAggregatorRepository instance = new EventAggregatorRepository();

        public IEventAggregator eventAggregator { get; } = new EventAggregator();

        public static EventAggregatorRepository GetInstance()
        {
            return instance;
        }
    }
}
