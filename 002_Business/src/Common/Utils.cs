/*
 * Holds small helpers: a thread check by managed thread id and a local-time timestamp.
 */
using System;
using System.Threading;

namespace Common
{
    public static class Utils
    {
        /// <summary>
        /// 当前线程是否为程序的主线程（进程的第一个托管线程）
        /// </summary>
        public static bool IsMainThread()
        {
            return Thread.CurrentThread.ManagedThreadId == 1;
        }

        /// <summary>
        /// 当前时间，格式可按字符串排序，也可被DateTime.Parse读取
        /// </summary>
        public static string GetCurrentTimeStamp()
        {
            // Fixed-width, zero-padded fields make string order match time order, down to the
            // millisecond.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
    }
}
