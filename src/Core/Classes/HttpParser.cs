/*
 * Splits a raw HTTP answer into its status code, reason, headers and body; a chunked body is
 * joined back together. The text is taken as one character a byte (as the checker reads it).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BrireNex.Core.Classes
{
    public class HttpParser
    {
        public enum HTTP_RESPONSE_CODE
        {
            HTTP_UNKNOWN = 0,
            HTTP_OK = 200
        }

        public HTTP_RESPONSE_CODE nResponseCode = HTTP_RESPONSE_CODE.HTTP_UNKNOWN;
        public string sResponseDescription = string.Empty;
        public Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string sContentData = string.Empty;

        /// <summary>
        /// Example: "HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nhi" gives HTTP_OK, "OK", one
        /// header and "hi". An answer without a status line leaves HTTP_UNKNOWN.
        /// </summary>
        public HttpParser(string sRawAnswer)
        {
            int nHeadEnd = sRawAnswer.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string sHead = nHeadEnd < 0 ? sRawAnswer : sRawAnswer.Substring(0, nHeadEnd);
            string sBody = nHeadEnd < 0 ? string.Empty : sRawAnswer.Substring(nHeadEnd + 4);

            string[] lines = sHead.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            string[] status = lines[0].Split(new char[] { ' ' }, 3);
            int nCode;

            if (status.Length < 2 || !status[0].StartsWith("HTTP/") || !int.TryParse(status[1], out nCode))
                return;

            nResponseCode = (HTTP_RESPONSE_CODE)nCode;
            sResponseDescription = status.Length > 2 ? status[2] : string.Empty;

            for (int i = 1; i < lines.Length; i++)
            {
                int nColon = lines[i].IndexOf(':');
                if (nColon > 0)
                    headers[lines[i].Substring(0, nColon).Trim()] = lines[i].Substring(nColon + 1).Trim();
            }

            string sEncoding;
            sContentData = headers.TryGetValue("Transfer-Encoding", out sEncoding) && sEncoding.ToLowerInvariant().Contains("chunked")
                ? Dechunk(sBody) : sBody;
        }

        /// <summary>
        /// Each chunk is a hex size line (extensions after ';' ignored), the data and CRLF; size
        /// zero ends the body. A cut-off chunk keeps what arrived.
        /// </summary>
        static string Dechunk(string sBody)
        {
            StringBuilder sb = new StringBuilder();
            int pos = 0;

            while (pos < sBody.Length)
            {
                int nLineEnd = sBody.IndexOf("\r\n", pos, StringComparison.Ordinal);
                if (nLineEnd < 0) break;

                string sSize = sBody.Substring(pos, nLineEnd - pos).Split(';')[0].Trim();
                int nSize;
                if (!int.TryParse(sSize, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nSize) || nSize == 0)
                    break;

                pos = nLineEnd + 2;
                nSize = Math.Min(nSize, sBody.Length - pos);
                sb.Append(sBody, pos, nSize);
                pos += nSize + 2;
            }

            return sb.ToString();
        }
    }
}
