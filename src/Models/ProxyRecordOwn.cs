/*
 * A proxy of the user's own list: its single port, credentials, comment and check status.
 */
using System;

namespace BrireNex.Models
{
	public class ProxyRecordOwn : ProxyRecordExternal
	{
		Int32 port;
		DateTime lastChecked;
		OwnProxyStatus status = OwnProxyStatus.NOT_CHECKED;

		public ProxyRecordOwn()
		{
			// Own records show their own Type rather than the service's description.
			IsOwn = true;
			Comment = String.Empty;
			Username = String.Empty;
			Password = String.Empty;
		}

		public Int32 Port
		{
			get { return port; }
			set { Set(ref port, value, "Port"); }
		}

		public String Comment { get; set; }

		public String Username { get; set; }

		public String Password { get; set; }

		public Boolean WithAuth { get; set; }

		public DateTime LastChecked
		{
			get { return lastChecked; }
			set { Set(ref lastChecked, value, "LastChecked"); }
		}

		public OwnProxyStatus Status
		{
			get { return status; }
			set { Set(ref status, value, "Status"); }
		}

		/// <summary>
		/// The proxy's time zone from the check page; 999 when the page gave none.
		/// </summary>
		public Int32 Timezone { get; set; }
	}
}
