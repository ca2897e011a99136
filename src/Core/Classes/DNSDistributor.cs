/*
 * The one name resolver all gates share (ProxyStorage passes it to every gate by ref). It turns a
 * target name into an IPv4 address when a gate needs an address; an address is returned as it is.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace BrireNex.Core.Classes
{
    public class DNSDistributor
    {
        /// <summary>
        /// Returns the first IPv4 address of the name; throws when the name has none.
        /// </summary>
        public string Resolve(string sHostName)
        {
            IPAddress address;
            if (IPAddress.TryParse(sHostName, out address))
                return address.ToString();

            IPAddress found = Dns.GetHostAddresses(sHostName).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (found == null)
                throw new Exception("[DNS] No IPv4 address for " + sHostName);

            return found.ToString();
        }
    }
}
