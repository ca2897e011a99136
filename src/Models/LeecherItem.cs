/*
 * A site of the proxy leecher: its URL, the parser that reads it and the last result.
 */
using System;
using System.ComponentModel;

namespace BrireNex.Models
{
	public class LeecherItem : INotifyPropertyChanged
	{
		String lastCheck = String.Empty;
		String lastCount = String.Empty;

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(String propName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
			}
		}

		public String URL { get; set; }

		/// <summary>
		/// Uid of the parser in LeecherParserManager.ParserRegistry.
		/// </summary>
		public String ParserUnid { get; set; }

		public String LastCheck
		{
			get { return lastCheck; }
			set { lastCheck = value; OnPropertyChanged("LastCheck"); }
		}

		public String LastCount
		{
			get { return lastCount; }
			set { lastCount = value; OnPropertyChanged("LastCount"); }
		}
	}
}
