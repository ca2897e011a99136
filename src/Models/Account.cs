/*
 * Account carries the login and password and raises login-completed, login-failed and
 * proxy-list-failed events through its On methods, doing nothing when there are no subscribers.
 * AccountDataProvider owns one shared Account and returns it as a one-item list for IDataProvider.
 * Clearing blanks the fields on the same Account object, so references held elsewhere remain
 * valid.
 */
using System;
using System.Collections.Generic;
using BrireNex.Core.Interfaces;
using BrireNex.Core.Types;

using BrireNex.SSCCore.Types;
using BrireNex.Properties;

namespace BrireNex.Models
{
	public class Account
	{

		public String Login
		{
			get;
			set;
		}

		public String Password
		{
			get;
			set;
		}

		public event EventHandler<String> LoginCompleted;
		public void OnLoginCompleted(String url)
		{
			if (LoginCompleted != null)
			{
				LoginCompleted(this, url);
			}
		}

		public event EventHandler LoginFailed;
		public void OnLoginFailed()
		{
			if (LoginFailed != null)
			{
				LoginFailed(this, EventArgs.Empty);
			}
		}

		public event EventHandler<MessageEventArgs> LoadProxyListFailed;
        public void OnLoadProxyListFailed(String msg)
		{
			if (LoadProxyListFailed != null)
			{
                LoadProxyListFailed(this, new MessageEventArgs { Message = msg });
			}
		}
	}



	class AccountDataProvider : IDataProvider<Account>
	{
		static AccountDataProvider _instance;

		public static AccountDataProvider DefaultInstance()
		{
			if (_instance == null)
			{
				_instance = new AccountDataProvider();
			}

			return _instance;
		}

		private AccountDataProvider()
		{
			credentials = new Account();
			Clear();
		}

		Account credentials; 
		public Account CredentialsData
		{
			get
			{
				return credentials;
			}
			// Replaces the held Account. Later Clear calls and GetData then use the new object.
			set
			{
				credentials = value;
			}
		}

		public void Clear()
		{
			credentials.Login = String.Empty;
			credentials.Password = String.Empty;
		}

		public void ClearAll()
		{
			Clear();
		}

		public List<Account> GetData()
		{
			// Returns a new list on each call, but it always contains the same Account object.
			return new List<Account> { credentials };
		}
	}
}
