/*
 * A node of the proxy tree: a country or a region.
 */
using System;

namespace BrireNex.Models
{
	public abstract class AbstractProxyLocation
	{
		public String Name { get; set; }
	}
}
