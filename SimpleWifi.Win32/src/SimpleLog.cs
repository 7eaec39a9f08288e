/*
 * Forwards log messages to one shared static callback, dropping them silently when no handler is
 * attached.
 */
namespace SimpleWifi.Win32
{
    public class SimpleLog
    {
        //log callback 
        public delegate void PrintWifiConnectionLog(string log, bool printMac);
        public static PrintWifiConnectionLog OnPrintWifiConnectionLog;

        public static void log(string msg, bool printMac)
        {
            // Without this check, logging before a handler is set would throw.
            if (OnPrintWifiConnectionLog == null) return;

            OnPrintWifiConnectionLog(msg, printMac);
        }
    }
}
