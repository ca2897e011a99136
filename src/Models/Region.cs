/*
 * A region of a country in the proxy tree, holding its proxy records. PropertyChanged fires only
 * when OnPropertyChanged is called explicitly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace BrireNex.Models
{
	public class Region : AbstractProxyLocation, INotifyPropertyChanged
	{
		public Region()
		{
			this.Items = new List<ProxyRecordBase>();
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public void OnPropertyChanged(String propName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
			}
		}

		public Country HostCountry { get; set; }

		public List<ProxyRecordBase> Items { get; set; }
	}
}
