/*
 * The service's own proxies: backconnect ones reached through a redirect server with sessions
 * (internal) and device ones (no sessions). The obtain answer fills their address and DNBL result.
 */
using System;

namespace BrireNex.Models
{
	public class ProxyRecordInternal : ProxyRecordBase
	{
	}

	public class ProxyRecordInternalDevice : ProxyRecordBase
	{
		public override String ProxyRecordBorderStyle
		{
			get { return "Device"; }
		}
	}
}
