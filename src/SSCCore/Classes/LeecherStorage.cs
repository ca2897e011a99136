/*
 * The sites of the proxy leecher, saved to and loaded from a data file beside the program.
 * Events are raised on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.IO;

using BrireNex.Core.Classes;
using BrireNex.Core.Interfaces;
using BrireNex.Models;

namespace BrireNex.SSCCore.Classes
{
    public class LeecherStorage : IStorage
    {
        static LeecherStorage _instance;

        /// <summary>
        /// The data file beside the program that the sites are kept in.
        /// </summary>
        public static readonly string DataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "leecher.xml");

        List<LeecherItem> items = new List<LeecherItem>();

        private LeecherStorage()
        {
        }

        public static LeecherStorage DefaultInstance()
        {
            if (_instance == null)
            {
                _instance = new LeecherStorage();
            }

            return _instance;
        }

        #region [  E V E N T S ]

        public event EventHandler DataUpdated;

        private void OnDataUpdated()
        {
            if (DataUpdated != null)
            {
                DataUpdated(this, new EventArgs());
            }
        }

        public event EventHandler StorageCleaned;

        private void OnStorageCleaned()
        {
            if (StorageCleaned != null)
            {
                StorageCleaned(this, new EventArgs());
            }
        }

        #endregion

        /// <summary>
        /// The live list of sites.
        /// </summary>
        public List<LeecherItem> Items { get { return items; } }

        public void AddItem(LeecherItem item)
        {
            lock (this)
            {
                items.Add(item);
            }

            OnDataUpdated();
        }

        public void RemoveItems(List<LeecherItem> toRemove)
        {
            RemoveItems(toRemove, false);
        }

        /// <summary>
        /// Removes the sites. isListChange is true when the call comes from the view model's own
        /// list change: that list already shows the removal, so DataUpdated is not raised.
        /// </summary>
        public void RemoveItems(List<LeecherItem> toRemove, bool isListChange)
        {
            lock (this)
            {
                items.RemoveAll(toRemove.Contains);
            }

            if (!isListChange)
            {
                OnDataUpdated();
            }
        }

        public void Clear()
        {
            lock (this)
            {
                items.Clear();
            }

            OnStorageCleaned();
        }

        public void SaveToFile(string FileName)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FileName)));

            lock (this)
            {
                using (var stream = File.Create(FileName))
                {
                    XmlSerializerCache.GetSerializer(typeof(List<LeecherItem>)).Serialize(stream, items);
                }
            }
        }

        /// <summary>
        /// Replaces the sites with the file's and raises DataUpdated; a missing or unreadable file
        /// leaves the list as it is.
        /// </summary>
        public void LoadFromFile(string FileName)
        {
            try
            {
                if (File.Exists(FileName))
                {
                    List<LeecherItem> loaded;
                    using (var stream = File.OpenRead(FileName))
                    {
                        loaded = (List<LeecherItem>)XmlSerializerCache.GetSerializer(typeof(List<LeecherItem>)).Deserialize(stream);
                    }

                    lock (this)
                    {
                        items.Clear();
                        items.AddRange(loaded);
                    }
                }
            }
            catch (Exception e)
            {
                "[LEECHER] Sites not loaded from {0}: {1}".ToLog(FileName, e.Message);
            }

            OnDataUpdated();
        }
    }
}
