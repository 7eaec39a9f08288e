/*
 * Defines a plain record pairing a success flag with two reason strings.
 */
namespace SimpleWifi.Win32.Interop
{  
    public struct Result
    {
        public string reason;
        public bool success;
        public string gaReason;
    }    
}
