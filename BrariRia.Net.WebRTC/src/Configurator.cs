using BrariRia.Net.WebRTC.Utils;
using log4net;

namespace BrariRia.Net.WebRTC
{
    /// <summary>
    /// log 配置
    /// </summary>
    public class Configurator
    {
        /// <summary>
        /// 设置 log
        /// </summary>
        /// <param name="logger">外部 log4net 传入的 logger</param>
        /// <param name="debug">是否显示 debug 级别的 log</param>
        /// <param name="tag">log 的 tag</param>
        public static void InitLogger(ILog logger, bool debug = false, string tag = "RTC")
        {
            // Replaces the static logger used by every Connector in the process, so the last call
            // wins; tag and debug flag are likewise shared globally.
            Logger.LoggerInstance = logger;
            Logger.DebugEnable = debug;
            Logger.LogTag = tag;
        }
    }
}
