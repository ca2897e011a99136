/*
 * A proxy location for a single country, holding its list of regions. The language LCID and name
 * are looked up from CountryCode through Countries on every read. PropertyChanged fires only when
 * OnPropertyChanged is called explicitly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BrireNex.SSCCore.Classes;
using BrireNex.Core.Types;

namespace BrireNex.Models
{
	public class Country : AbstractProxyLocation, INotifyPropertyChanged
	{
		#region Constructors (1)

		public Country()
		{
			// Starts with an empty region list, so Items is never null unless it is reassigned.
			this.Items = new List<Region>();
		}

		#endregion Constructors
		#region Events (1)

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion Events
		#region Methods (1)

		// Public Methods (1) 

		public void OnPropertyChanged(String propName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
			}
		}

		#endregion Methods

		#region Properties (4)

		public String CountryCode
		{
			get;
			set;
		}

		public List<Region> Items
		{
			get;
			set;
		}

		public Int32 LanguageLCID
		{
			get { return Countries.GetCultureLCID(CountryCode); }
		}

		public String Language
		{
			get { return Countries.GetCultureLanguage(CountryCode); }
		}
        #endregion Properties
	}
}
