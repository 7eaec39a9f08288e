/*
 * Static wrapper over a log4net logger that puts "[tag]" in front of every message.
 * Configurator.InitLogger replaces the logger, the debug switch and the tag, which are shared by
 * all callers.
 */
using System;
using System.Reflection;
using log4net;

namespace BrariRia.Net.WebRTC.Utils
{
    /// <summary>
    /// log4net 包装
    /// </summary>
    internal static class Logger
    {
        /// <summary>
        /// Defaults to a logger named after this class, found by reflection.
        /// </summary>
        public static ILog LoggerInstance = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        public static bool DebugEnable = false;

        /// <summary>
        /// A null tag is printed as an empty prefix, "[]".
        /// </summary>
        public static string LogTag = null;

        public static void Info(string message)
        {
            LoggerInstance.Info($"[{LogTag}] {message}");
        }

        public static void Debug(string message)
        {
            // Debug messages are dropped here unless enabled, whatever level log4net itself
            // allows.
            if (!DebugEnable) return;
            LoggerInstance.Debug($"[{LogTag}] {message}");
        }

        public static void Error(string message)
        {
            LoggerInstance.Error($"[{LogTag}] {message}");
        }

        public static void Error(string message, Exception ex)
        {
            LoggerInstance.Error($"[{LogTag}] {message}", ex);
        }

        public static void Warn(string message)
        {
            LoggerInstance.Warn($"[{LogTag}] {message}");
        }
    }
}
