/*
 * Parses pasted text into proxies, one a line as "ip:port" or "ip:port:user:password"; lines that
 * are not proxies are skipped.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace BrireNex.Classes
{
    public class BulkAddProxyHelper
    {
        /// <summary>
        /// One parsed proxy.
        /// </summary>
        public class StackData
        {
            public string ip;
            public ushort port;
            public string username = string.Empty;
            public string password = string.Empty;
            public bool withAuth;

            public override string ToString()
            {
                return ip + ":" + port;
            }
        }

        static readonly Regex ipv4 = new Regex(@"^\d{1,3}(\.\d{1,3}){3}$");

        List<StackData> stack = new List<StackData>();

        public event EventHandler ParseDataReady;

        private void OnParseDataReady()
        {
            if (ParseDataReady != null)
            {
                ParseDataReady(this, new EventArgs());
            }
        }

        /// <summary>
        /// The proxies of the last Parse, in the order of the text.
        /// </summary>
        public IEnumerable<StackData> StackAddresses { get { return stack; } }

        /// <summary>
        /// Fills StackAddresses from the text and raises ParseDataReady.
        /// </summary>
        public void Parse(string raw)
        {
            stack = new List<StackData>();

            foreach (string line in raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The password is the rest of the line, so it may hold ':' itself.
                string[] parts = line.Trim().Split(new[] { ':' }, 4);
                IPAddress address;
                ushort port;

                if ((parts.Length != 2 && parts.Length != 4) || !ipv4.IsMatch(parts[0]) || !IPAddress.TryParse(parts[0], out address)
                    || !ushort.TryParse(parts[1], out port) || port == 0)
                {
                    continue;
                }

                var data = new StackData { ip = parts[0], port = port };
                if (parts.Length == 4)
                {
                    data.username = parts[2];
                    data.password = parts[3];
                    data.withAuth = true;
                }
                stack.Add(data);
            }

            OnParseDataReady();
        }
    }
}
