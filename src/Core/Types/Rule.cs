/*
 * A profile's socksification rule: the targets (addresses and ports, each list taken as given or
 * as everything except it) whose connections the rule's Action applies to. Socksificate sends the
 * matching targets through the profile's proxy and the others directly; Ignore does the reverse.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace BrireNex.Core.Types
{
    public class Rule
    {
        public Rule()
        {
            this.Addresses = new List<IPv4Range>();
            this.Ports = new List<PortRange>();
        }

        public string Name { get; set; }

        public bool IsActive { get; set; }

        public ProcessingCommand Action { get; set; }

        public ProcessingMethod AddressProcessingMethod { get; set; }

        public ProcessingMethod PortProcessingMethod { get; set; }

        public List<IPv4Range> Addresses { get; private set; }

        public List<PortRange> Ports { get; private set; }

        /// <summary>
        /// True when the target (an IPv4 address or a name, names are in no range) is to be
        /// reached directly; an inactive rule sends everything through the proxy.
        /// </summary>
        public bool IsDirect(string address, int port)
        {
            IPAddress ip;
            byte[] b = IPAddress.TryParse(address, out ip) ? ip.GetAddressBytes() : new byte[0];
            bool bIsIp = b.Length == 4;
            uint nAddress = bIsIp ? (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]) : 0;

            bool bIsAddressListed = bIsIp && this.Addresses.Any(r => r.isRangeValid && r.IntegerStart <= nAddress && nAddress <= r.IntegerEnd);
            bool bIsPortListed = this.Ports.Any(r => r.Start <= port && port <= r.End);
            bool bIsMatched = (bIsAddressListed != (this.AddressProcessingMethod == ProcessingMethod.ProcessExceptFolowing))
                && (bIsPortListed != (this.PortProcessingMethod == ProcessingMethod.ProcessExceptFolowing));

            return this.IsActive && bIsMatched != (this.Action == ProcessingCommand.Socksificate);
        }
    }
}
