/*
 * Holds account and licence details as plain settable properties in one shared instance. Setting a
 * property raises nothing, so writers assign the values and then call OnDataChanged, which tells
 * DataChanged subscribers to re-read them.
 */
using System;
using BrireNex.Core.Classes;

namespace BrireNex.Models
{
	public class UserInfoProvider
	{
		#region Fields (1)

		static UserInfoProvider _instance;

		#endregion Fields

		#region Methods (2)

		// Public Methods (1) 

		public static UserInfoProvider DefaultInstance()
		{
			// The instance is created on the first call and returned on every later call.
			if (_instance == null)
			{
				_instance = new UserInfoProvider();
			}

			return _instance;
		}

		// Private Methods (1) 

		private UserInfoProvider()
		{
		}

		#endregion Methods

		public event EventHandler DataChanged;
		public void OnDataChanged()
		{
			if (DataChanged != null)
			{
				DataChanged(this, EventArgs.Empty);
			}
		}

		#region Properties (4)

		public String PrivateRedirectsUsed
		{
			get;
			set;
		}

		public String AccountName
		{
			get;
			set;
		}

		public String License
		{
			get;
			set;
		}

		/// <summary>
		/// Returns LicenseExpired exactly as stored.
		/// </summary>
		public String LicenseExpiredString
		{
			get{ return LicenseExpired; }
		}

		public String LicenseExpired
		{
			get;
			set;
		}

		public String EscortDBExpired
		{
			get;
			set;
		}

		public String EscortDBLicense
		{
			get;
			set;
		}

		public Int32 EscortDBProxiesRemained
		{
			get;
			set;
		}

		public Int32 EscortDBTodayUsed
		{
			get;
			set;
		}

		public Boolean IsAccountActive
		{
			get;
			set;
		}

		#endregion Properties
	}
}
