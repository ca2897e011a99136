/*
 * An IPv4-only range built on IPRange. It maps each four-byte address to an unsigned integer, most
 * significant octet first, so a range can be expanded by counting from start to end. isRangeValid
 * checks that both ends are IPv4 and that Start, as that integer, is not above End.
 * Range and ToString throw when that check fails.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;

namespace BrireNex.Core.Types
{
    /// <summary>
    /// IPv4 range or IPv4 network class
    /// </summary>
    public class IPv4Range:IPRange
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public IPv4Range() { }

        /// <summary>
        /// Constructor from IPAddress
        /// </summary>
        /// <param name="start">Start address for IP range or IP network</param>
        /// <param name="end">End address for IP range or IP network</param>
        public IPv4Range(IPAddress start, IPAddress end)
        {
            Start = start;
            End = end;
        }

        /// <summary>
        /// Constructor from string
        /// </summary>
        /// <param name="start">Start address for IP range or IP network in string</param>
        /// <param name="end">End address for IP range or IP network in string</param>
        public IPv4Range(string start, string end)
        {
            // A string that does not parse leaves its end null, and isRangeValid then returns
            // false.
            setStart(start);
            setEnd(end);
        }

        /// <summary>
        /// Set IP range address as unsigned integer from array of octets
        /// </summary>
        public uint IntegerStart
        {
           get
           {
               return (uint)CompressByteArray(Start.GetAddressBytes());;
           }
        }

        /// <summary>
        /// Set IP network address as unsigned integer from array of octets
        /// </summary>
        public uint IntegerEnd
        {
            get
            {
                return (uint)CompressByteArray(End.GetAddressBytes()); ;
            }
        }

        /// <summary>
        /// Set start address for IP network from four octets
        /// </summary>
        /// <param name="Octet1">IP address first octet</param>
        /// <param name="Octet2">IP address second octet</param>
        /// <param name="Octet3">IP address third octet</param>
        /// <param name="Octet4">IP address fourth octet</param>
        public void setStart(byte Octet1,byte Octet2,byte Octet3,byte Octet4)
        {
            // Builds the address from four octets in the order written, first octet first.
            Start = new IPAddress(new byte[]{Octet1, Octet2, Octet3, Octet4});
        }

        /// <summary>
        /// Set end address for IP network from four octets
        /// </summary>
        /// <param name="Octet1">IP address first octet</param>
        /// <param name="Octet2">IP address second octet</param>
        /// <param name="Octet3">IP address third octet</param>
        /// <param name="Octet4">IP address fourth octet</param>
        public void setEnd(byte Octet1, byte Octet2, byte Octet3, byte Octet4)
        {
            End = new IPAddress(new byte[] { Octet1, Octet2, Octet3, Octet4 });
        }

        /// <summary>
        /// Map four octets array of IP address to unsigned integer 
        /// </summary>
        /// <param name="bytes">IP address bytes</param>
        /// <returns>Integer representation of IP address</returns>
        private int CompressByteArray(byte[] bytes)
        {
            //  Check format
            if (bytes.Length != 4)
            {
                throw new FormatException("Wrong IPv4 address");
            }
            // Map
            int retval = 0;
            byte b = 0;
            for (int i = bytes.Length - 1; i >= 0; i--)
            {
                retval += bytes[i] << b;
                b += 8;
            }
            return retval;
        }

        /// <summary>
        /// Map IP address from integer to four octets
        /// </summary>
        /// <param name="ip">IP address in integer</param>
        /// <returns>Array of four octets</returns>
        private byte[] DecompressByteArray(int ip)
        {
            // On a little-endian machine, GetBytes puts the least significant byte first.
            // Reversing it gives the first-octet-first order that CompressByteArray reads.
            byte[] retval = BitConverter.GetBytes(ip);
            Array.Reverse(retval);
            return retval;

        }

        /// <summary>
        /// Expand IP range
        /// </summary>
        /// <param name="RangeFirst">IP range start</param>
        /// <param name="RangeLast">IP range end</param>
        /// <returns>Array of IP addresses</returns>
        private IPAddress[] ExpandIpRange(IPAddress RangeFirst, IPAddress RangeLast)
        {
            uint Min = (uint)CompressByteArray(RangeFirst.GetAddressBytes());
            uint Max = (uint)CompressByteArray(RangeLast.GetAddressBytes()) - Min;
            // Counted in long, so the whole address space neither wraps the length to zero nor
            // loops forever: its 2^32 addresses are more than an array holds, and that throws.
            IPAddress[] retval = new IPAddress[(long)Max+1];
            for (long x = 0; x <= Max; x++)
            {
                try
                {
                    // Each address is rebuilt from Min plus the offset. If rebuilding fails, that
                    // slot is left null.
                    retval[x] = (new IPAddress(DecompressByteArray((int)(Min + x))));
                }
                catch
                {
                }
            }
            return retval;
        }

        /// <summary>
        /// IP address array from range or IP network
        /// </summary>
        public IPAddress[] Range
        {
            get
            {
                // Expansion runs only after the validity check, so Range throws instead of
                // building from a null or non-IPv4 end.
                if (isRangeValid)
                {
                    return ExpandIpRange(Start, End);
                }
                else
                {
                    throw new Exception("IP range is invalid");
                }
            }
        }

        /// <summary>
        /// Is IP range or IP network valid 
        /// </summary>
        public bool isRangeValid
        {
            get
            {
                try
                {
                    // A null Start or End throws here, and the catch below turns that into false.
                    byte[] ip1 = Start.GetAddressBytes();
                    byte[] ip2 = End.GetAddressBytes();
                    if (ip1.Length != 4 || ip2.Length != 4)
                    {
                        return false;
                    }
                    if (IntegerStart > IntegerEnd)
                    {
                        return false;
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Build a string representation of IP range or IP network
        /// </summary>
        /// <returns>The string in the format: 192.168.0.0-192.168.0.255</returns>
        public override string ToString()
        {
            // Throws for an invalid range before the base class formats it. A valid single-address
            // range still prints as one address.
            if (!isRangeValid)
            {
                throw new Exception("Range is invalid");
            }
            return base.ToString();
        }
    }
}
