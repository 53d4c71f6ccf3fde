/*
 * Routes network log messages to replaceable delegates that by default write to standard error or
 * standard output with a [Network] prefix.
 */
using System;

namespace VContainerFramework.Framework
{
    /// <summary>网络日志辅助类。</summary>
    public static class NetworkLog
    {
        /// <summary>
        /// Public fields, so a host can redirect output; setting one to null silences that level,
        /// because Error and Info invoke through a null-conditional call.
        /// </summary>
        public static Action<string> OnError = DefaultError;
        public static Action<string> OnInfo = DefaultInfo;

        private static void DefaultError(string msg) => Console.Error.WriteLine("[Network] " + msg);
        private static void DefaultInfo(string msg) => Console.WriteLine("[Network] " + msg);

        public static void Error(string msg) => OnError?.Invoke(msg);
        public static void Info(string msg) => OnInfo?.Invoke(msg);
    }
}
