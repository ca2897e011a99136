/*
 * A proxy record with separate SOCKS and HTTP ports, an ownership flag and the date it was added.
 * It overrides the type text and the border style key used for display.
 */
using System;
using BrireNex.Core.Types;
using BrireNex.Core.Interfaces;

namespace BrireNex.Models
{
	public class ProxyRecordExternal : ProxyRecordBase
	{
		#region Properties (6)

		public Int32 SocksPort
		{
			get;
			set;
		}

		public Int32 HttpPort
		{
			get;
			set;
		}

		public Boolean IsOwn
		{
			get;
			set;
		}

		public DateTime AddingDate
		{
			get;
			set;
		}

		public override string ProxyType
		{
			get
			{
				// Owned records show their Type; all others show a fixed description.
				if (IsOwn)
					return Type.ToString();

				return "Private service. SOCKS5/HTTPS.";
			}
		}

		public override string ProxyRecordBorderStyle
		{
			get
			{
				return "External";
			}
		}

		#endregion Properties
	}
}
