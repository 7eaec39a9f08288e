/*
 * Names the log channels and the support-file name prefix as compile-time constants.
 */
namespace Product
{
    public static class LogInfo
    {
        /// <summary>
        /// Being const, these values are copied into calling assemblies at compile time, so
        /// changing one means rebuilding the callers.
        /// </summary>
        public const string StdLogName = "UID";
        public const string WifiLogName = "wifi";
        public const string WebrtcLogName = "webrtc";
        public const string ServiceLogName = "Service";
        public const string VpnLogName = "vpn";
        public const string SipLogName = "sip";
        public const string WebsocketLogName = "ws";
        public const string UnasLogName = "unas";
        public const string SupportFileLogNamePrefix = "Identity_Windows_Log_";
    }
}
