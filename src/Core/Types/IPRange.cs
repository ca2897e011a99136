/*
 * Base type for an address range: it holds a Start and an End IPAddress, which can be assigned
 * directly or parsed from strings, and formats the range as text. Parsing never throws; on failure
 * the property keeps its earlier value, or null if none was set. Subclasses check the range and
 * list the addresses in it.
 */
using System;
using System.Linq;
using System.Net;

namespace BrireNex.Core.Types
{
    /// <summary>
    /// Base class for IP range and IP network classes
    /// </summary>
    public abstract class IPRange
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public IPRange() { }

        /// <summary>
        /// Start address for range or network
        /// </summary>
        public IPAddress Start { get; set; }

        /// <summary>
        /// End address for range or network
        /// </summary>
        public IPAddress End { get; set; }

        /// <summary>
        /// Set value from string for Start property
        /// </summary>
        /// <param name="IpAddress">IP address in string</param>
        public void setStart(string IpAddress)
        {
            try
            {
                // Any parse failure, including a null or malformed string, is caught and ignored,
                // so Start is left unchanged.
                Start = IPAddress.Parse(IpAddress);
            }
            catch (ArgumentNullException )
            {
                return;
            }
            catch (FormatException )
            {
                return;
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Set value from string for End property
        /// </summary>
        /// <param name="IpAddress">IP address in string</param>
        public void setEnd(string IpAddress)
        {
            try
            {
                // As in setStart, any failure leaves End unchanged.
                End = IPAddress.Parse(IpAddress);
            }
            catch (ArgumentNullException )
            {
                return;
            }
            catch (FormatException )
            {
                return;
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Build a string representation of IP range or IP network
        /// </summary>
        /// <returns>The string in the format: 192.168.0.0-192.168.0.255</returns>
        public override string ToString()
        {
            // Equals compares the two addresses by value. A single-address range prints one
            // address, and any other range prints both joined by a hyphen. Start must be set.
            if (Equals(Start, End))
            {
                return Start.ToString();
            }
            return "{0}-{1}".FormatFor(Start.ToString(), End.ToString());
        }
    }
}
