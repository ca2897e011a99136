/*
 * Base of every proxy record (the service's internal, device and external proxies and the own
 * ones): address, place in the country/region tree, ping, uptime, when it was last used and its
 * DNBL result. The values the grids and the tree show raise PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BrireNex.Core.Types;
using BrireNex.SSCCore;

namespace BrireNex.Models
{
	public abstract class ProxyRecordBase : INotifyPropertyChanged
	{
		#region Fields

		/// <summary>
		/// What LastUsed shows, indexed by ProxyLastTimeUsed.
		/// </summary>
		static readonly String[,] lastUsedTexts =
		{
			{ "Never", "Green" }, { "Today", "Red" }, { "Yesterday", "OrangeRed" },
			{ "2 days ago", "Orange" }, { "3 days ago", "Gold" }, { "4 days ago", "YellowGreen" }
		};

		String ipAddress = String.Empty;
		String hostName = String.Empty;
		Int32 ping;
		PROXY_TYPE type = PROXY_TYPE.PROXY_UNKNOWN;
		String city = String.Empty;
		String countryName = String.Empty;
		String countryCode = String.Empty;
		String regionName = String.Empty;
		Boolean isFavorite;
		ProxyLastTimeUsed lastUsed;
		PROXY_LAST_USED lastUsedInfo = new PROXY_LAST_USED(lastUsedTexts[0, 0], lastUsedTexts[0, 1]);
		DNBL_CHECK dnblCheck;

		#endregion Fields

		#region Events

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(String propName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
			}
		}

		/// <summary>
		/// Stores the value and raises PropertyChanged when it differs from the old one.
		/// </summary>
		protected void Set<T>(ref T field, T value, String propName)
		{
			if (EqualityComparer<T>.Default.Equals(field, value)) return;
			field = value;
			OnPropertyChanged(propName);
		}

		#endregion Events

		#region Methods

		/// <summary>
		/// Turns the service's DNBL answer (the number of block lists that list the address, 0 when
		/// clean) into the entry the DNBL column shows; an unreadable answer shows as unknown.
		/// </summary>
		public void ParseDNBLCheckResult(String result)
		{
			Int32 n;
			if (!Int32.TryParse(result, out n) || n < 0)
				DNBLCheck = new DNBL_CHECK("Unknown", "Gray", -1);
			else if (n == 0)
				DNBLCheck = new DNBL_CHECK("Clean", "Green", 0);
			else
				DNBLCheck = new DNBL_CHECK("Listed in " + n, "Red", n);
		}

		#endregion Methods

		#region Properties

		/// <summary>
		/// The service's id of the proxy (own proxies have none).
		/// </summary>
		public UInt32 Id { get; set; }

		public virtual String ProxyType
		{
			get { return Type.ToString(); }
		}

		/// <summary>
		/// Key of the border style the tree and the grids draw the record with.
		/// </summary>
		public virtual String ProxyRecordBorderStyle
		{
			get { return "Internal"; }
		}

		public PROXY_TYPE Type
		{
			get { return type; }
			set
			{
				Set(ref type, value, "Type");
				OnPropertyChanged("ProxyType");
			}
		}

		public String IPAddress
		{
			get { return ipAddress; }
			set { Set(ref ipAddress, value, "IPAddress"); }
		}

		public String HostName
		{
			get { return hostName; }
			set { Set(ref hostName, value, "HostName"); }
		}

		public Int32 Ping
		{
			get { return ping; }
			set { Set(ref ping, value, "Ping"); }
		}

		/// <summary>
		/// "hh:mm:ss" as the service sends it.
		/// </summary>
		public String Uptime { get; set; } = String.Empty;

		public String City
		{
			get { return city; }
			set { Set(ref city, value, "City"); }
		}

		public String CountryName
		{
			get { return countryName; }
			set { Set(ref countryName, value, "CountryName"); }
		}

		public String CountryCode
		{
			get { return countryCode; }
			set { Set(ref countryCode, value, "CountryCode"); }
		}

		public String RegionName
		{
			get { return regionName; }
			set { Set(ref regionName, value, "RegionName"); }
		}

		public Country HostCountry { get; set; }

		public Region HostRegion { get; set; }

		public Boolean IsFavorite
		{
			get { return isFavorite; }
			set { Set(ref isFavorite, value, "IsFavorite"); }
		}

		/// <summary>
		/// Setting it also sets LastUsedInfo, the text and colour shown for it.
		/// </summary>
		public ProxyLastTimeUsed LastUsed
		{
			get { return lastUsed; }
			set
			{
				lastUsed = value;
				LastUsedInfo = new PROXY_LAST_USED(lastUsedTexts[(int)value, 0], lastUsedTexts[(int)value, 1]);
			}
		}

		public PROXY_LAST_USED LastUsedInfo
		{
			get { return lastUsedInfo; }
			private set { Set(ref lastUsedInfo, value, "LastUsedInfo"); }
		}

		/// <summary>
		/// The last DNBL result; null until the proxy is checked.
		/// </summary>
		public DNBL_CHECK DNBLCheck
		{
			get { return dnblCheck; }
			private set { Set(ref dnblCheck, value, "DNBLCheck"); }
		}

		#endregion Properties
	}
}
