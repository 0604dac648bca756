/*
 * Writes log lines to the console through one shared static instance. Each line starts with local
 * time to the millisecond and a level tag, [I] for information or [E] for error.
 */
using System;

namespace CommunicateTool
{
    /// <summary>
    /// 日志，每条日志以时间和级别为首写一行到控制台
    /// </summary>
    public class LogInstance
    {
        /// <summary>
        /// 日志对象
        /// </summary>
        public static readonly LogInstance Log = new LogInstance();

        /// <summary>
        /// 记录信息
        /// </summary>
        public void I(string message)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [I] " + message);
        }

        /// <summary>
        /// 记录错误
        /// </summary>
        public void E(string message)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [E] " + message);
        }
    }
}
