/*
 * One row of the own proxy grid: the record, whether the row is selected, the status the record had
 * before a check began (put back when the check is stopped) and the row's DNBL check.
 */
using System;
using System.Windows.Input;
using BrireNex.Commands;
using BrireNex.Core.Classes;
using BrireNex.ViewModels;

namespace BrireNex.Models
{
	public class ProxyBundle : ViewModelBase
	{
		Boolean isSelected;
		ProxyRecordBase proxy;
		DelegateCommand checkDNBL;

		public OwnProxyStatus previousStatus;

		public Boolean IsSelected
		{
			get { return isSelected; }
			set
			{
				isSelected = value;
				OnPropertyChanged("IsSelected");
			}
		}

		public ProxyRecordBase Proxy
		{
			get { return proxy; }
			set
			{
				proxy = value;
				OnPropertyChanged("Proxy");
			}
		}

		/// <summary>
		/// Asks the service whether the record's address is listed (ServiceWorker.CheckInDNBL writes
		/// the answer into the record's DNBLCheck), then announces Proxy again so the row is re-read.
		/// </summary>
		public ICommand CheckDNBL
		{
			get
			{
				return checkDNBL ?? (checkDNBL = new DelegateCommand(() =>
				{
					ServiceWorker.DefaultInstance().CheckInDNBL(Proxy, result => OnPropertyChanged("Proxy"));
				}));
			}
		}
	}
}
