/*
 * Thin static wrappers over System.Diagnostics.Trace. Both error methods use the same format, the
 * message followed by the exception, and a null exception formats as empty text.
 */
using System;
using System.Diagnostics;

namespace Infrastucture
{
    /// <summary>
    /// 程序的日志：写入Trace，由宿主程序决定输出位置
    /// </summary>
    public static class Logger
    {
        public static void LogException(string message, Exception ex)
        {
            Trace.TraceError("{0} {1}", message, ex);
        }

        public static void LogError(string message, Exception ex = null)
        {
            Trace.TraceError("{0} {1}", message, ex);
        }

        public static void LogInfo(string message)
        {
            Trace.TraceInformation(message);
        }
    }
}
