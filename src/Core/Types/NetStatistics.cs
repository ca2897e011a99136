/*
 * Collects the bytes sent and received between calls to Flush, then turns each period into speeds,
 * a speed history and running totals. Network code adds to the period counters through
 * UpdateReceived, UpdateSended or UpdateStatistics, all under one lock. Flush reads and zeroes
 * those counters, halves them into per-second values, appends them to two history lists of at most
 * 50 entries, and adds them to the totals. The total setters choose a 1024-based unit and a value
 * rounded to two places, and raise PropertyChanged so bound views refresh. The speed strings are
 * rebuilt on each read from the per-second byte speeds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace BrireNex.Core.Types
{
    /// <summary>
    /// Implementation class for network traffic accounting by the application.
    /// </summary>
    public class NetStatistics : INotifyPropertyChanged
    {
        #region Speed Units

        /// <summary>
        /// Units for bytes per second.
        /// </summary>
        public const string SPEED_UNIT_BYTES_PER_SECOND = "B/S";

        /// <summary>
        /// Unit for kilobytes per second.
        /// </summary>
        public const string SPEED_UNIT_KILOBYTES_PER_SECOND = "KB/S";

        /// <summary>
        /// Unit for megabytes per second.
        /// </summary>
        public const string SPEED_UNIT_MEGABYTES_PER_SECOND = "MB/S";

        /// <summary>
        /// Unit for gigabytes per second.
        /// </summary>
        public const string SPEED_UNIT_GIGABYTES_PER_SECOND = "GB/S";

        #endregion

        #region Data Units

        /// <summary>
        /// Unit for bytes.
        /// </summary>
        public const string DATA_AMOUNT_UNIT_BYTES = "B";

        /// <summary>
        /// Unit for kilobytes.
        /// </summary>
        public const string DATA_AMOUNT_UNIT_KILOBYTES = "KB";

        /// <summary>
        /// Unit for megabytes.
        /// </summary>
        public const string DATA_AMOUNT_UNIT_MEGABYTES = "MB";

        /// <summary>
        /// Unit for gigabytes.
        /// </summary>
        public const string DATA_AMOUNT_UNIT_GIGABYTES = "GB";

        /// <summary>
        /// Unit for terabytes.
        /// </summary>
        public const string DATA_AMOUNT_UNIT_TERABYTES = "TB";

        #endregion

        /// <summary>
        /// Current speed for downloading.
        /// </summary>
        string downloadSpeedString;
        /// <summary>
        /// Current speed for uploading.
        /// </summary>
        string uploadSpeedString;
        /// <summary>
        /// List of download speeds in bytes per second.
        /// </summary>
        List<double> downloadNodes = new List<double>();
        /// <summary>
        /// List of upload speeds in bytes per second.
        /// </summary>
        List<double> uploadNodes = new List<double>();
        /// <summary>
        /// Max amount of nodes in download and upload list.
        /// </summary>
        const int maxNodes = 50;
        /// <summary>
        /// Locker.
        /// </summary>
        object lockSection = new object();

        public NetStatistics()
        {
        }

        /// <summary>
        /// This is a collection for downloading static.
        /// </summary>
        public List<double> DownloadNodes
        {
            // Returns the live list that Flush appends to, not a copy; the newest speed is always
            // last.
            get { return downloadNodes; }
        }

        /// <summary>
        /// This is a collection for uploading static
        /// </summary>
        public List<double> UploadNodes
        {
            get { return uploadNodes; }
        }

        /// <summary>
        /// Keeps a sliding window of at most maxNodes (50) values: once the list is full, the
        /// oldest entry at index 0 is removed before the new one is appended. Negative values are
        /// ignored. Flush is the only caller and holds lockSection while calling it.
        /// </summary>
        private void AddDownloadNode(double val)
        {
            if (val < 0) return;
            if (downloadNodes.Count >= maxNodes) downloadNodes.RemoveAt(0);
            downloadNodes.Add(val);
        }

        /// <summary>
        /// Same 50-entry sliding window as AddDownloadNode, for the upload history.
        /// </summary>
        private void AddUploadNode(double val)
        {
            if (val < 0) return;
            if (uploadNodes.Count >= maxNodes) uploadNodes.RemoveAt(0);
            uploadNodes.Add(val);
        }

        /// <summary>
        /// Raw count of all bytes received across every Flush; the unit and display value are
        /// derived from it in the setter.
        /// </summary>
        double ntotalBytesReceived;
        /// <summary>
        /// Amount of all received bytes
        /// </summary>
        public double nTotalBytesReceived
        {
            get
            {
                return ntotalBytesReceived;
            }

            set
            {
                // Stores the raw count, then picks the unit. Up to 1024 bytes the count is shown
                // as is; above that it is divided by 1024, 1048576, 1073741824 or 1099511627776 and
                // rounded to two places. For example, 2,500,000 is above 1048576, so it shows as
                // 2.38 MB.
                // Each upper bound is inclusive, so exactly 1024 still shows as 1024 B.
                ntotalBytesReceived = value;
                // calculate in needed type
                if (nTotalBytesReceived <= 1024)
                {
                    TotalDownloadUnit = DATA_AMOUNT_UNIT_BYTES;
                    TotalDownloaded = nTotalBytesReceived;
                }

                if (nTotalBytesReceived > 1024 && nTotalBytesReceived <= 1048576)
                {
                    TotalDownloadUnit = DATA_AMOUNT_UNIT_KILOBYTES;
                    TotalDownloaded = Math.Round(nTotalBytesReceived / 1024, 2);
                }
                if (nTotalBytesReceived > 1048576 && nTotalBytesReceived <= 1073741824)
                {
                    TotalDownloadUnit = DATA_AMOUNT_UNIT_MEGABYTES;
                    TotalDownloaded = Math.Round(nTotalBytesReceived / 1048576, 2);
                }

                if (nTotalBytesReceived > 1073741824 && nTotalBytesReceived <= 1099511627776)
                {
                    TotalDownloadUnit = DATA_AMOUNT_UNIT_GIGABYTES;
                    TotalDownloaded = Math.Round(nTotalBytesReceived / 1073741824, 2);
                }

                if (nTotalBytesReceived > 1099511627776)
                {
                    TotalDownloadUnit = DATA_AMOUNT_UNIT_TERABYTES;
                    TotalDownloaded = Math.Round(nTotalBytesReceived / 1099511627776, 2);
                }
                // Raised last, after TotalDownloadUnit and TotalDownloaded have each raised their
                // own notification.
                OnPropertyChanged("nTotalBytesReceived");
            }
        }
        string totalUploadUnit = string.Empty;
        /// <summary>
        /// Current unit of total uploaded.
        /// </summary>
        public string TotalUploadUnit
        {
            get { return totalUploadUnit; }
            set
            {
                totalUploadUnit = value;
                OnPropertyChanged("TotalUploadUnit");
            }
        }
        /// <summary>
        /// Current unit of total downloaded.
        /// </summary>
        public string totalDownloadUnit = string.Empty;
        public string TotalDownloadUnit
        {
            get { return totalDownloadUnit; }
            set
            {
                totalDownloadUnit = value;
                OnPropertyChanged("TotalDownloadUnit");
            }
        }

        double totalDownloaded;
        /// <summary>
        /// Amount of total downloaded.
        /// </summary>
        public double TotalDownloaded
        {
            get { return totalDownloaded; }
            set
            {
                totalDownloaded = value;
                OnPropertyChanged("TotalDownloaded");
            }
        }

        double totalUploaded;
        /// <summary>
        /// Amount of total uploaded.
        /// </summary>
        public double TotalUploaded
        {
            get { return totalUploaded; }
            set
            {
                totalUploaded = value;
                OnPropertyChanged("TotalUploaded");
            }
        }

        double ntotalBytesSended;
        /// <summary>
        /// Amount of all sended bytes
        /// </summary>
        public double nTotalBytesSended
        {
            get
            {
                return ntotalBytesSended;
            }

            set
            {
                // calculate in needed type
                ntotalBytesSended = value;
                // Same thresholds and rounding as nTotalBytesReceived, writing TotalUploadUnit and
                // TotalUploaded. For example, 5000 bytes is above 1024 and at most 1048576, so it
                // becomes 5000 / 1024 = 4.88 KB.
                if (nTotalBytesSended <= 1024)
                {
                    TotalUploadUnit = DATA_AMOUNT_UNIT_BYTES;
                    TotalUploaded = nTotalBytesSended;
                }

                if (nTotalBytesSended > 1024 && nTotalBytesSended <= 1048576)
                {
                    TotalUploadUnit = DATA_AMOUNT_UNIT_KILOBYTES;
                    TotalUploaded = Math.Round(nTotalBytesSended / 1024, 2);
                }
                if (nTotalBytesSended > 1048576 && nTotalBytesSended <= 1073741824)
                {
                    TotalUploadUnit = DATA_AMOUNT_UNIT_MEGABYTES;
                    TotalUploaded = Math.Round(nTotalBytesSended / 1048576, 2);
                }

                if (nTotalBytesSended > 1073741824 && nTotalBytesSended <= 1099511627776)
                {
                    TotalUploadUnit = DATA_AMOUNT_UNIT_GIGABYTES;
                    TotalUploaded = Math.Round(nTotalBytesSended / 1073741824, 2);
                }

                if (nTotalBytesSended > 1099511627776)
                {
                    TotalUploadUnit = DATA_AMOUNT_UNIT_TERABYTES;
                    TotalUploaded = Math.Round(nTotalBytesSended / 1099511627776, 2);
                }
                OnPropertyChanged("nTotalBytesSended");
            }
        }

        /// <summary>
        /// Bytes received since the last Flush. UpdateReceived and UpdateStatistics add to it under
        /// lockSection, and Flush sets it back to zero.
        /// </summary>
        uint nReceivedInPeriod;
        /// <summary>
        /// Amount of received bytes in period.
        /// </summary>
        public uint ReceivedInPeriod
        {
            get
            {
                return nReceivedInPeriod;
            }
            set
            {
                nReceivedInPeriod = value;
            }
        }

        uint nSendedInPeriod;
        /// <summary>
        /// Amount of sended bytes in period.
        /// </summary>
        public uint SendedInPeriod
        {
            get
            {
                uint retval;
                // Reads the counter under lockSection, so the read is ordered with the Update
                // methods and with the reset in Flush.
                lock (lockSection)
                {
                    retval = nSendedInPeriod;
                }
                return retval;
            }
        }

        /// <summary>
        /// Update the received bytes amounts.
        /// </summary>
        /// <param name="bytes">Amount of bytes for accounting.</param>
        public void UpdateReceived(uint bytes)
        {
            // Takes the same lock that Flush holds while it reads and zeroes the counter. Bytes
            // added here therefore fall either into the current period or the next one.
            lock (lockSection)
            {
                nReceivedInPeriod += bytes;
            }
        }

        /// <summary>
        /// Update the sended bytes amounts.
        /// </summary>
        /// <param name="bytes">Amount of bytes for accounting.</param>
        public void UpdateSended(uint bytes) 
        {
            lock (lockSection)
            {
                nSendedInPeriod += bytes;
            }
        }

        /// <summary>
        /// Update the received and sended bytes amounts.
        /// </summary>
        /// <param name="received">Received bytes.</param>
        /// <param name="sended">Sended bytes.</param>
        public void UpdateStatistics(uint received, uint sended)
        {
            // Adds both counts inside one lock, so Flush never sees the received count updated
            // without the sent count.
            lock (lockSection)
            {
                nReceivedInPeriod += received;
                nSendedInPeriod += sended; 
            }
        }

        double receiveSpeedInBytes;
        /// <summary>
        /// Speed of downloads in bytes/sec.
        /// </summary>
        public double DownloadSpeedInBytes
        {
            // Set only by Flush, without raising a notification; DownloadSpeedString reads it on
            // demand.
            get { return receiveSpeedInBytes; }
            set { receiveSpeedInBytes = value; }
        }

        double uploadSpeedInBytes;
        /// <summary>
        /// Speed of uploads in bytes/sec.
        /// </summary>
        public double UploadSpeedInBytes
        {
            get { return uploadSpeedInBytes; }
            set { uploadSpeedInBytes = value; }
        }

        /// <summary>
        /// Constructs current speed for downloading in another types.
        /// </summary>
        public string DownloadSpeedString
        {
            get
            {
                // Recomputed on every read. Up to 1024 the value is shown as whole bytes; up to
                // 1048576 it is shown in KB/S, up to 1073741824 in MB/S and above in GB/S, each
                // rounded to two places. For example, 1500 is above 1024, so it becomes 1500 / 1024
                // = 1.4648, rounded to 1.46 KB/S. The text is also kept in downloadSpeedString.
                double matchDownloadSpeedForString;
                if (DownloadSpeedInBytes <= 1024)
                {
                    downloadSpeedString = DownloadSpeedInBytes.ToString() + " " + SPEED_UNIT_BYTES_PER_SECOND;
                }
                else if (DownloadSpeedInBytes > 1024 && DownloadSpeedInBytes <= 1048576)
                {
                    matchDownloadSpeedForString = Math.Round(DownloadSpeedInBytes / 1024, 2);
                    downloadSpeedString = matchDownloadSpeedForString.ToString() + " " + SPEED_UNIT_KILOBYTES_PER_SECOND;
                }
                else if (DownloadSpeedInBytes > 1048576 && DownloadSpeedInBytes <= 1073741824)
                {
                    matchDownloadSpeedForString = Math.Round(DownloadSpeedInBytes / 1048576, 2);
                    downloadSpeedString = matchDownloadSpeedForString.ToString() + " " + SPEED_UNIT_MEGABYTES_PER_SECOND;
                }
                else
                {
                    matchDownloadSpeedForString = Math.Round(DownloadSpeedInBytes / 1073741824, 2);
                    downloadSpeedString = matchDownloadSpeedForString.ToString() + " " + SPEED_UNIT_GIGABYTES_PER_SECOND;
                }
                return downloadSpeedString;
            }
        }

        /// <summary>
        /// Constructs current speed for uploading in another types.
        /// </summary>
        public string UploadSpeedString
        {
            get
            {
                // Same thresholds and rounding as DownloadSpeedString, applied to
                // UploadSpeedInBytes.
                double matchUploadSpeedForString;
                if (UploadSpeedInBytes <= 1024)
                {
                    uploadSpeedString = UploadSpeedInBytes.ToString() + " " + SPEED_UNIT_BYTES_PER_SECOND;
                }
                else if (UploadSpeedInBytes > 1024 && UploadSpeedInBytes <= 1048576)
                {
                    matchUploadSpeedForString = Math.Round(UploadSpeedInBytes / 1024, 2);
                    uploadSpeedString = matchUploadSpeedForString.ToString() + " " + SPEED_UNIT_KILOBYTES_PER_SECOND;
                }
                else if (UploadSpeedInBytes > 1048576 && UploadSpeedInBytes <= 1073741824)
                {
                    matchUploadSpeedForString = Math.Round(UploadSpeedInBytes / 1048576, 2);
                    uploadSpeedString = matchUploadSpeedForString.ToString() + " " + SPEED_UNIT_MEGABYTES_PER_SECOND;
                }
                else
                {
                    matchUploadSpeedForString = Math.Round(UploadSpeedInBytes / 1073741824, 2);
                    uploadSpeedString = matchUploadSpeedForString.ToString() + " " + SPEED_UNIT_GIGABYTES_PER_SECOND;
                }
                return uploadSpeedString;
            }
        }

        /// <summary>
        /// Download speed in KB/s, rounded to two places; Flush sets it through the property, so it
        /// raises DownloadSpeed.
        /// </summary>
        double receiveSpeed;
        /// <summary>
        /// Speed of download in KB/S.
        /// </summary>
        public double DownloadSpeed
        {
            get { return receiveSpeed; }
            set {
                receiveSpeed = value;
                OnPropertyChanged("DownloadSpeed");
            }
        }

        double uploadSpeed;
        /// <summary>
        /// Speed of uploads in KB/S.
        /// </summary>
        public double UploadSpeed
        {
            get { return uploadSpeed; }
            set { 
                uploadSpeed = value;
                OnPropertyChanged("UploadSpeed");
            }
        }

        /// <summary>
        /// Apply changes.
        /// </summary>
        public void Flush()
        {
            // The counters are read, turned into speeds, added to the totals and zeroed inside one
            // lock. Bytes counted by a concurrent Update call are never lost between the read and
            // the reset. Handlers for the DownloadSpeed, UploadSpeed and total notifications run
            // while this lock is still held.
            lock (lockSection)
            {
                // Halves the period count and rounds it to whole bytes; 3000 bytes in the period
                // gives 1500.
                DownloadSpeedInBytes = Math.Round(nReceivedInPeriod / 2d, 0);
                UploadSpeedInBytes = Math.Round(nSendedInPeriod / 2d, 0);

                // The same halved count divided by 1024 for KB/s; 3000 bytes gives 1500 / 1024 =
                // 1.46.
                DownloadSpeed = Math.Round(nReceivedInPeriod / 2d / 1024, 2);
                UploadSpeed = Math.Round(nSendedInPeriod / 2d / 1024, 2);
                // The history gets the whole-byte per-second value, not the KB/s one. It is never
                // negative here, because the counters are unsigned.
                AddDownloadNode(DownloadSpeedInBytes);
                AddUploadNode(UploadSpeedInBytes);

                // Going through the property setters recomputes the display unit and value for the
                // new total.
                nTotalBytesReceived += nReceivedInPeriod;
                nTotalBytesSended += nSendedInPeriod;

                // Starts the next period. This must stay after the totals are updated, or this
                // period's bytes would never reach them.
                nSendedInPeriod = nReceivedInPeriod = 0;
            }
            // Raised after the lock is released.
            OnPropertyChanged("DownloadSpeedString");
            OnPropertyChanged("UploadSpeedString");
            OnPropertyChanged("nTotalBytesReceived"); 
            OnPropertyChanged("nTotalBytesSended");
        }

        public double sendSpeed;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name only when a handler is attached; otherwise it
        /// does nothing.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void DefinitionSpeedDownload()
        { 

        }
    }
}
