// Stand-in for the SIPSorcery package, which the package registry here does not serve: SDP text
// parsed into lines and written back with CRLF line ends.
using System.Collections.Generic;
using System.Linq;

namespace SIPSorcery.Net
{
    public class SDP
    {
        private List<string> _lines;

        /// <summary>
        /// Replaces the text of the s= line.
        /// </summary>
        public string SessionName
        {
            set { _lines[_lines.FindIndex(line => line.StartsWith("s="))] = "s=" + value; }
        }

        public static SDP ParseSDPDescription(string sdpDescription)
        {
            return new SDP
            {
                _lines = sdpDescription.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Length > 0).ToList()
            };
        }

        /// <summary>
        /// The value after the first line that starts with prefix, or null.
        /// </summary>
        internal string Find(string prefix)
        {
            return _lines.Find(line => line.StartsWith(prefix))?.Substring(prefix.Length);
        }

        public override string ToString()
        {
            return string.Concat(_lines.Select(line => line + "\r\n"));
        }
    }
}
