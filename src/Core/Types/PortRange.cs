/*
 * A TCP port range held as two unsigned 16-bit numbers, with a length, an array of its ports and a
 * text form. By default it spans 0 to 65535. Start and End are stored as given, without
 * reordering.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrireNex.Core.Types
{
    /// <summary>
    /// TCP port range
    /// </summary>
    public class PortRange
    {
        /// <summary>
        /// Start port number
        /// </summary>
        public UInt16 Start { get; set; }

        /// <summary>
        /// End port number
        /// </summary>
        public UInt16 End { get; set; }

        /// <summary>
        /// Port range length 
        /// </summary>
        public int Length
        {
            get
            {
                // The subtraction is done in int, so it cannot wrap. The length counts both ends:
                // 1000 to 1005 gives 6.
                return Math.Abs(Start - End) + 1;
            }
        }

        /// <summary>
        /// Constructor from string
        /// </summary>
        /// <param name="RangeStartValue">Start port</param>
        /// <param name="RangeEndValue">End port</param>
        public PortRange(string RangeStartValue, string RangeEndValue):this(UInt16.Parse(RangeStartValue),UInt16.Parse(RangeEndValue)) {}

        /// <summary>
        /// Constructor from UInt16
        /// </summary>
        /// <param name="RangeStartValue">Start port</param>
        /// <param name="RangeEndValue">End port</param>
        public PortRange(UInt16 RangeStartValue, UInt16 RangeEndValue)
        {
            // Stores both values as passed. The string constructor first parses each with
            // UInt16.Parse, which throws on text that is not a number or lies outside 0 to 65535.
            this.Start = RangeStartValue;
            this.End = RangeEndValue;
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public PortRange():this(0,UInt16.MaxValue){}

        /// <summary>
        /// Make a list of ports
        /// </summary>
        /// <returns>List of ports in this range</returns>
        public UInt16[] GetRange()
        {
            // The array has Length slots, one per port from the lower end upward. For 1000 to 1005
            // it holds 1000 to 1005.
            UInt16[] retval = new UInt16[Length];
            Length.Times(delegate(int x)
            {
                try
                {
                    // Slot x receives the lower end + x, cast back to UInt16.
                    retval[x] = (UInt16)(Math.Min(Start, End) + x);
                }
                catch (ArgumentOutOfRangeException ) 
                {
                    return;
                }
                catch (OverflowException ) 
                {
                    return;
                }
                catch
                {
                    return;
                }
            });
            return retval;
        }

        /// <summary>
        /// Build a string representation of port range
        /// </summary>
        /// <returns>The string in the format: 12345-54321</returns>
        public override string ToString()
        {
            // Formats both ends joined by a hyphen, in stored order.
            return "{0}-{1}".FormatFor(Start, End);
        }
    }
}
