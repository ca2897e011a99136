/*
 * Adds a site to the proxy leecher: the user types its URL and asks for the parsers that handle it
 * (EnumerateParsers); the owner answers through SetParserSelectorItems, possibly from a worker
 * thread; OK raises ParserSelected with the URL and the chosen parser's uid and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using BrireNex.SSCCore.Types;

namespace BrireNex.Views
{
    public partial class AddLeecherSite
    {
        /// <summary>
        /// The URL the listed parsers were asked for; OK adds the site under this URL.
        /// </summary>
        private string enumeratedUrl;

        public AddLeecherSite()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Asks for the parsers that handle e.Message (the URL); sender is this window.
        /// </summary>
        public event EventHandler<MessageEventArgs> EnumerateParsers;

        /// <summary>
        /// e.DataObject is Tuple&lt;string, string&gt;(URL, parser uid).
        /// </summary>
        public event EventHandler<ObjectEventArgs> ParserSelected;

        protected void OnEnumerateParsers(string url)
        {
            if (EnumerateParsers != null)
                EnumerateParsers(this, new MessageEventArgs() { Message = url });
        }

        protected void OnParserSelected(string url, string parserUid)
        {
            if (ParserSelected != null)
                ParserSelected(this, new ObjectEventArgs() { DataObject = new Tuple<string, string>(url, parserUid) });
        }

        /// <summary>
        /// Lists the parsers, uid -> (name, description), and selects the first. Safe to call from
        /// any thread.
        /// </summary>
        public void SetParserSelectorItems(Dictionary<string, Tuple<string, string>> items)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                lstParsers.ItemsSource = items;
                lstParsers.SelectedIndex = items.Count > 0 ? 0 : -1;
            }));
        }

        private void btnFindParsers_Click(object sender, RoutedEventArgs e)
        {
            string url = txtUrl.Text.Trim();
            if (url == string.Empty) return;

            lstParsers.ItemsSource = null;
            enumeratedUrl = url;
            OnEnumerateParsers(url);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (lstParsers.SelectedItem == null) return;

            OnParserSelected(enumeratedUrl, ((KeyValuePair<string, Tuple<string, string>>)lstParsers.SelectedItem).Key);
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
