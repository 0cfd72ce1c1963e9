/*
 * Defines message severities and an immutable record carrying text, severity, an optional
 * exception and a report flag, all of them set only in the constructor.
 */
using System;

namespace Infrastucture.EventNames
{
    public enum MessageType
    {
        Error,
        Exception,
        Warning,
        DEBUG,
        NORMAL_RECORD,
        UserEvent,
        Assert
    }

    /// <summary>
    /// 通过SendMessageEvent发布的一条记录（用户事件、错误、异常等）
    /// </summary>
    public class TrackedMessage
    {
        /// <summary>
        /// With the defaults, a bare message becomes a normal record with no exception that is
        /// still marked for reporting.
        /// </summary>
        public TrackedMessage(string message, MessageType type = MessageType.NORMAL_RECORD, Exception exception = null, bool needReport = true)
        {
            Message = message;
            Type = type;
            Exception = exception;
            NeedReport = needReport;
        }

        public string Message { get; }

        public MessageType Type { get; }

        public Exception Exception { get; }

        /// <summary>
        /// 是否需要上报，false时只做本地记录
        /// </summary>
        public bool NeedReport { get; }
    }
}
