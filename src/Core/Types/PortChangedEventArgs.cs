using System;

namespace BrireNex.Core.Types
{
	/// <summary>
	/// Arguments for PortChanged event
	/// </summary>
	public class PortChangedEventArgs:EventArgs
	{
        /// <summary>
        /// Constructor
        /// </summary>
		public PortChangedEventArgs()
		{

		}

        /// <summary>
        /// New listening port
        /// </summary>
		public int Port{ get; set; }
	}
}
