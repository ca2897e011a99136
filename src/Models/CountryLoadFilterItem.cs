/*
 * Represents one country row in the proxy country filter. Setting IsSelected adds the code to, or
 * removes it from, the comma-separated Settings.Default.SelectedCountries and then reapplies the
 * filter through MainViewModel.WindowSettings. The constructors write the fields directly, so an
 * item built as selected leaves the settings untouched until IsSelected is assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrireNex.Commands;
using System.Windows.Input;
using BrireNex.ViewModels;
using BrireNex.Properties;

namespace BrireNex.Models
{
	public class CountryLoadFilterItem : UiBundleBase
	{
		#region Fields (4)

		private DelegateCommand _toggleSelected;

		private Boolean isSelected;

		private String code = String.Empty;

		private String fullName = String.Empty;

		private Int32 amount;

		#endregion Fields

		#region Constructors (3)

		public CountryLoadFilterItem()
		{
			;
		}

		public CountryLoadFilterItem(String code, String name)
		{
			this.code = code;
			this.fullName = name;
		}

		public CountryLoadFilterItem(String code, String name, Boolean selected, Int32 amount)
		{
			this.code = code;
			this.fullName = name;
			this.isSelected = selected;
			this.amount = amount;
		}

		#endregion Constructors
		#region Properties (4)

		public String Code
		{
			get
			{
				return this.code;
			}
			set
			{
				this.code = value;
				this.OnPropertyChanged("Code");
			}
		}

		public String FullName
		{
			get
			{
				return this.fullName;
			}
			set
			{
				this.fullName = value;
				this.OnPropertyChanged("FullName");
			}
		}

		public Int32 Amount
		{
			get
			{
				return this.amount;
			}
			set
			{
				this.amount = value;
				this.OnPropertyChanged("Amount");
			}
		}

		private void doToggleSelected()
		{
			IsSelected = !IsSelected;
		}

		public ICommand ToggleSelected
		{
			get
			{
				return _toggleSelected ?? (_toggleSelected = new DelegateCommand(() => doToggleSelected()));
			}
		}

		public Boolean SuppressAutoApply
		{
			get;
			set;
		}

		public Boolean IsSelected
		{ 
			get
			{
				return this.isSelected;
			}
			 // Every assignment, even one that repeats the current value, rewrites the settings
			 // string and reapplies the filter.
			 set
			{
				this.isSelected = value;
				this.OnPropertyChanged("IsSelected");
				ChangedSettingsCountriesFilter(value);
			}
		}

		private void ChangedSettingsCountriesFilter(Boolean isSelected)
		{
			// Example: with "DE,FR", selecting US gives "US,DE,FR". Deselecting DE from "US,DE,FR"
			// leaves "US,,FR", which the ",," step turns into "US,FR". Deselecting US from "US,FR"
			// leaves ",FR", and the leading comma is then dropped, giving "FR". A trailing comma is
			// dropped too: selecting US in an empty list gives "US", deselecting FR from "US,FR"
			// gives "US".
			var str = Settings.Default.SelectedCountries;

			if(isSelected)
			{
				if (str.Contains(code))
				{
					return;
				}
				else
				{
					str = "{0},{1}".FormatFor(code, str);
				}
			}
			else
			{
				if (str.Contains(code))
				{
					str = str.Replace(code, "");
				}
			}

			if (!String.IsNullOrEmpty(str))
			{
				if (str.Contains(",,"))
				{
					str = str.Replace(",,", ",");
				}

				if (str.IndexOf(",") == 0)
				{
					str = str.Remove(0, 1);
				}

				if (str.EndsWith(","))
				{
					str = str.Remove(str.Length - 1);
				}
			}

			Settings.Default.SelectedCountries = str;

			// Needs the static MainViewModel.WindowSettings to exist whenever a selection changes.
			MainViewModel.WindowSettings.CustomFilterActivation();
		}

		#endregion Properties
	}
}
