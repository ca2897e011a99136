/*
 * What the statistics grid shows for a profile, an application or a process: its name, download
 * and upload speed (KB/s) and downloaded and uploaded totals, taken from a NetStatistics.
 */
using System.ComponentModel;

namespace BrireNex.Core.Types
{
    public abstract class NetStatProvider : INotifyPropertyChanged
    {
        NetStatistics statistics;

        protected NetStatProvider()
        {
            this.Statistics = new NetStatistics();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected internal void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Name shown in the grid's Information column.
        /// </summary>
        public abstract string Information { get; }

        /// <summary>
        /// The counters shown; a profile shows its gate's.
        /// </summary>
        public NetStatistics Statistics
        {
            get
            {
                return this.statistics;
            }

            protected set
            {
                if (this.statistics != null)
                {
                    this.statistics.PropertyChanged -= this.Statistics_PropertyChanged;
                }

                this.statistics = value;
                this.statistics.PropertyChanged += this.Statistics_PropertyChanged;
            }
        }

        /// <summary>
        /// Download speed, KB/s.
        /// </summary>
        public double Download
        {
            get { return this.statistics.DownloadSpeed; }
        }

        /// <summary>
        /// Upload speed, KB/s.
        /// </summary>
        public double Upload
        {
            get { return this.statistics.UploadSpeed; }
        }

        public string Downloaded
        {
            get { return "{0} {1}".FormatFor(this.statistics.TotalDownloaded, this.statistics.TotalDownloadUnit); }
        }

        public string Uploaded
        {
            get { return "{0} {1}".FormatFor(this.statistics.TotalUploaded, this.statistics.TotalUploadUnit); }
        }

        /// <summary>
        /// Each flush of the counters refreshes the columns.
        /// </summary>
        void Statistics_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "DownloadSpeed":
                    this.OnPropertyChanged("Download");
                    break;
                case "UploadSpeed":
                    this.OnPropertyChanged("Upload");
                    break;
                case "TotalDownloaded":
                    this.OnPropertyChanged("Downloaded");
                    break;
                case "TotalUploaded":
                    this.OnPropertyChanged("Uploaded");
                    break;
            }
        }
    }
}
