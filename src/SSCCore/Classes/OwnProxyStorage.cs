/*
 * Keeps the user's own proxy list in two linked forms and saves it to and loads it from an XML
 * file. One form is a flat list of ProxyRecordOwn records, the other a country, region and proxy
 * tree held in ProxyRecordStorage's shared Countries collection. Adding finds or creates each
 * record's country and region and hangs the record under it; removing, clearing and loading take
 * records out of both forms, then call ReduceTree. The records list and the Countries collection
 * serve as locks, with records taken first wherever both are held at once. Removing, clearing and
 * loading run off the calling thread, and change notices are posted to the main dispatcher; two
 * comparers order proxy records by uptime then ping, or at random.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Threading;
using System.Windows.Threading;

using BrireNex.Models;
using BrireNex.SSCCore.Types;
using BrireNex.Core.Types;
using BrireNex.Core.Interfaces;

namespace BrireNex.SSCCore.Classes
{
    /// <summary>
    /// Shared storage: DefaultInstance creates it on first call and hands back that same object
    /// afterwards.
    /// </summary>
    public class OwnProxyStorage : IDisposable, IStorage
    {
        /// <summary>
        /// Set both by the constructor and by DefaultInstance, so every later DefaultInstance call
        /// returns the first object made.
        /// </summary>
        static OwnProxyStorage _instance;
        /// <summary>
        /// When true, SaveToFile writes on the caller's thread, so the file is written before the
        /// call returns; set through IsExitPreparing.
        /// </summary>
        bool isExitPreparing = false;

        /// <summary>
        /// Flat list of all own proxies and also the lock object for every read or change of it;
        /// each entry is also expected in the Items of its HostRegion.
        /// </summary>
        List<ProxyRecordOwn> records = new List<ProxyRecordOwn>();

        /// <summary>
        /// Remembers the path last passed to LoadFromFile.
        /// </summary>
        string _filename = string.Empty;

        private OwnProxyStorage()
        {
            _instance = this;
        }

        public static OwnProxyStorage DefaultInstance()
        {
            if (_instance == null)
            {
                _instance = new OwnProxyStorage();
            }

            return _instance;
        }

        #region [  E V E N T S ]

        /// <summary>
        /// DataSaved and DataSavingFailed are raised directly on the saving thread; DataLoaded,
        /// DataLoadingFailed and DataUpdated are queued on the main dispatcher.
        /// </summary>
        public event EventHandler DataSaved;
        public event EventHandler<MessageEventArgs> DataSavingFailed;
        public event EventHandler DataLoaded;

        /// <summary>
        /// BeginInvoke only queues the action, so handlers run later on the dispatcher's thread,
        /// with DataUpdated raised right after DataLoaded in the same action; errors while queueing
        /// are swallowed.
        /// </summary>
        private void OnDataLoaded()
        {
            try
            {
                CommonStorage.MainDispatcher.BeginInvoke(new Action(() =>
                {
                    if (DataLoaded != null)
                    {
                        DataLoaded(this, new EventArgs());
                    }

                    OnDataUpdated();
                }
                ));
            }
            catch { }
        }

        public event EventHandler<MessageEventArgs> DataLoadingFailed;

        private void OnDataLoadingFailed(string msg)
        {
            try
            {
                CommonStorage.MainDispatcher.BeginInvoke(new Action(() =>
                {
                    if (DataLoadingFailed != null)
                    {
                        DataLoadingFailed(this, new MessageEventArgs { Message = msg });
                    }
                }
                ));
            }
            catch { }
        }

		public event EventHandler DataUpdated;

		/// <summary>
		/// Public so other code can request a refresh; like the other raisers it only queues the
		/// event and returns at once.
		/// </summary>
		public void OnDataUpdated()
		{
            try
            {
                CommonStorage.MainDispatcher.BeginInvoke(new Action(() =>
                {
                    if (DataUpdated != null)
                    {
                        DataUpdated(this, new EventArgs());
                    }
                }
                ));
            }
            catch { }
        }

        #endregion

        /// <summary>
        /// Добавление 1 прокси
        /// </summary>
        public void AddProxy(ProxyRecordOwn proxy)
        {
            // Country and region are resolved only when the record has none yet, so a record
            // already carrying a HostRegion is added there unchanged. The records lock is taken
            // only after this one is released, so the two are never held together here.
            lock (ProxyRecordStorage.DefaultInstance().Countries)
            {
                if (proxy.HostCountry == null)
                {
                    proxy.HostCountry = OwnProxyStorage.GetOrCreateCountry(proxy.CountryName, proxy.CountryCode);
                }

                if (proxy.HostRegion == null)
                {
                    proxy.HostRegion = OwnProxyStorage.GetOrCreateRegion(proxy.HostCountry, proxy.RegionName);
                }

                proxy.HostRegion.Items.Add(proxy);
            }
            
            lock (records)
            {
                records.Add(proxy);
            }

            OnDataUpdated();
        }

        /// <summary>
        /// Добавление пакета прокси
        /// </summary>
        public void BulkAddProxy(IEnumerable<ProxyRecordOwn> proxies)
        {
            // The caller's collection is locked too, so code that locks the same collection cannot
            // change it during the loop.
            lock (proxies)
            {
                // records before Countries, in the order that Clear, the file load and Reload take them
                lock (records)
                lock (ProxyRecordStorage.DefaultInstance().Countries)
                {
                    foreach (var proxy in proxies)
                    {
                        if (proxy.HostCountry == null)
                        {
                            proxy.HostCountry = OwnProxyStorage.GetOrCreateCountry(proxy.CountryName, proxy.CountryCode);
                        }

                        if (proxy.HostRegion == null)
                        {
                            proxy.HostRegion = OwnProxyStorage.GetOrCreateRegion(proxy.HostCountry, proxy.RegionName);
                        }

                        proxy.HostRegion.Items.Add(proxy);
                        records.Add(proxy);
                    }

                    // ReduceTree runs once after the whole batch rather than once per record.
                    ProxyRecordStorage.DefaultInstance().ReduceTree();
                }
            }

            // Raised after all locks are released.
            OnDataUpdated();
        }

        /// <summary>
        /// Иключение прокси
        /// </summary>
        public void RemoveProxy(ProxyRecordOwn proxy)
        {
            // The work runs on a new thread, so the record may still be in Proxies when this
            // method returns; records is unlocked before the tree is searched.
            new Thread(new ThreadStart(() =>
            {
                lock (records)
                {
                    records.Remove(proxy);
                }

                RemoveAndCleanup(proxy);
                ProxyRecordStorage.DefaultInstance().ReduceTree();
                OnDataUpdated();
            }
            )).Start();
        }

        /// <summary>
        /// Удаление пакета прокси
        /// </summary>
        public void RemoveProxyRange(IEnumerable<ProxyRecordOwn> data)
        {
            // data is enumerated twice on the worker thread after this method has returned, so it
            // must not change meanwhile and must yield the same items both times.
            new Thread(new ThreadStart(() =>
            {
                lock (records)
                {
                    foreach (var p in data)
                    {
                        records.Remove(p);
                    }
                }

                foreach (var p in data)
                {
                    RemoveAndCleanup(p);
                }

                ProxyRecordStorage.DefaultInstance().ReduceTree();
                OnDataUpdated();
            }
            )).Start();
        }

        // Удаление и очистка по пути
        private void RemoveAndCleanup(ProxyRecordOwn proxy)
        {            
            // Every region of every country is searched by reference instead of going straight to
            // proxy.HostRegion, so the record is removed wherever it was added.
            lock (ProxyRecordStorage.DefaultInstance().Countries)
            {
                foreach (var country in ProxyRecordStorage.DefaultInstance().Countries)
                {
                    foreach (var region in country.Items)
                    {
                        // Walking backwards keeps RemoveAt from shifting entries not yet visited;
                        // every copy of the same reference is removed, e.g. with matches at 1 and
                        // 3, index 3 goes first, then 1.
                        for (int i = region.Items.Count - 1; i >= 0; i--)
                        {
                            if (region.Items[i] == proxy)
                            {
                                try
                                {
                                    // A failed removal is swallowed and the scan goes on.
                                    region.Items.RemoveAt(i);
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Очистка записей
        /// </summary>
        public void Clear()
        {
            // records is held for the whole clear, and Countries is taken inside RemoveAndCleanup;
            // the list is emptied only after the loop, because the loop enumerates it.
            new Thread(new ThreadStart(() =>
            {
                lock (records)
                {
                    foreach (var p in records)
                    {
                        RemoveAndCleanup(p);
                    }

                    ProxyRecordStorage.DefaultInstance().ReduceTree();
                    records.Clear();
                }

                OnDataUpdated();
            }
            )).Start();
        }

        /// <summary>
        /// Сохранение списка собственных прокси в файл
        /// </summary>
        public void SaveToFile(string FileName)
        {
            // While exit is being prepared the save runs right here and finishes before this
            // returns; otherwise FileName is handed to PushToThread with ThreadedSave and this
            // returns at once.
            if (!isExitPreparing)
                FileName.PushToThread(ThreadedSave);
            else
                ThreadedSave(FileName);
        }

        /// <summary>
        /// Загрузка из файла списка собственных прокси
        /// </summary>
        public void LoadFromFile(string FileName)
        {
            // The path is stored before the load is started.
            _filename = FileName;
            FileName.PushToThread(ThreadedLoad);
        }

        public void Reload()
        {
            // Each record's country and region are resolved again from its stored names and code,
            // and the record is added to that region's Items; nothing is removed from the tree
            // here. Countries is locked inside the two lookups while records stays held.
            lock (records)
            {
                foreach (var p in records)
                {
                    try
                    {
                        "Record #{0} - {1}".ToLog(p.CountryName, p.CountryCode);
                    }
                    catch { }

                    p.HostCountry = GetOrCreateCountry(p.CountryName, p.CountryCode);
                    p.HostRegion = GetOrCreateRegion(p.HostCountry, p.RegionName);
                    p.HostRegion.Items.Add(p);
                }
            }

            OnDataUpdated();
        }

        private void ThreadedSave(object data)
        {
            // The whole document is built in memory: an OwnProxies root with one OwnProxy element
            // per record, each field an attribute.
            var x = new XDocument();

            XElement ProxyList = new XElement("OwnProxies");

            // records is locked only while the elements are built; the file is written after the
            // lock is released.
            lock (records)
            {
                foreach (var recorditem in records)
                {
                    XElement el = new XElement("OwnProxy");
                    el.Add(new XAttribute("Address", recorditem.IPAddress));
                    el.Add(new XAttribute("Hostname", recorditem.HostName));
                    el.Add(new XAttribute("Port", recorditem.Port));
                    // Enum values are stored as their byte value, and ThreadedLoad casts them back
                    // from byte.Parse.
                    el.Add(new XAttribute("Type", (byte)recorditem.Type));
                    el.Add(new XAttribute("Country", recorditem.CountryName));
                    el.Add(new XAttribute("CountryCode", recorditem.CountryCode));
                    el.Add(new XAttribute("Region", recorditem.RegionName));
                    el.Add(new XAttribute("City", recorditem.City));
                    el.Add(new XAttribute("Speed", recorditem.Ping));
                    // Dates are written with ToString() in the current culture, and ThreadedLoad
                    // reads them back with DateTime.Parse, which also uses the current culture.
                    el.Add(new XAttribute("AddingDate", recorditem.AddingDate.ToString()));
                    el.Add(new XAttribute("LastChecked", recorditem.LastChecked.ToString()));
                    // A record in the middle of a check is stored as NOT_CHECKED, so CHECKING is
                    // never written to the file.
                    el.Add(new XAttribute("Status",
                        (byte)(recorditem.Status == OwnProxyStatus.CHECKING ? OwnProxyStatus.NOT_CHECKED : recorditem.Status)));
                    el.Add(new XAttribute("Comment", recorditem.Comment));
                    el.Add(new XAttribute("IsFavorite", recorditem.IsFavorite));
                    el.Add(new XAttribute("WithAuth", recorditem.WithAuth));
                    el.Add(new XAttribute("Username", recorditem.Username));
                    el.Add(new XAttribute("Password", recorditem.Password));

                    ProxyList.Add(el);
                }
            }

            x.Add(ProxyList);

            try
            {
                // data is the file name given to SaveToFile; any exception from writing is
                // reported as its message through DataSavingFailed.
                x.Save(data.ToString());
                if (DataSaved != null) DataSaved(this, new EventArgs());
            }
            catch (Exception E)
            {
                if (DataSavingFailed != null) DataSavingFailed(this, new MessageEventArgs { Message = E.Message });
            }
        }

        private void ThreadedLoad(object data)
        {
            // A missing file counts as a load of nothing: DataLoaded is raised and the current
            // records stay as they are.
            if (!File.Exists(data.ToString()))
            {
                OnDataLoaded();
                return;
            }

            XDocument x = null;
            try
            {
                // A file that contains a DTD fails to load, and no XmlResolver is set for external
                // references.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (var reader = XmlReader.Create(data.ToString(), settings))
                {
                    x = XDocument.Load(reader);
                }
            }
            catch (Exception e)
            {
                OnDataLoadingFailed(e.Message);
                return;
            }

            IEnumerable<XElement> res = null;

            try
            {
                res = x.Descendants("OwnProxies");
            }
            catch (Exception e)
            {
                OnDataLoadingFailed(e.Message);
                return;
            }

            // Exactly one OwnProxies element must exist anywhere in the document; zero or several
            // fail the load before any record is touched.
            if (res.Count() != 1)
            {
                OnDataLoadingFailed("Invalid data file, app can't read data");
                return;
            }

            // Set once a record has been added; it decides whether a later fatal error still
            // counts as a load.
            bool readed = false;

            try
            {
                // The query is deferred: its attribute reads and bool.Parse calls run only inside
                // the foreach below, outside the per-record try. A missing attribute or a bad
                // IsFavorite or WithAuth value therefore ends the whole load at that element and
                // lands in the outer catch.
                var RecIn =
                    from p in res.Descendants("OwnProxy")
                    select new
                    {
                        IP = p.Attribute("Address").Value,
                        Hostname = p.Attribute("Hostname").Value,
                        Port = p.Attribute("Port").Value,
                        Type = p.Attribute("Type").Value,
                        Country = p.Attribute("Country").Value,
                        CountryCode = p.Attribute("CountryCode").Value,
                        Region = p.Attribute("Region").Value,
                        City = p.Attribute("City").Value,
                        Speed = p.Attribute("Speed").Value,
                        AddingDate = p.Attribute("AddingDate").Value,
                        LastChecked = p.Attribute("LastChecked").Value,
                        Status = p.Attribute("Status").Value,
                        Comment = p.Attribute("Comment").Value,
                        IsFavorite = bool.Parse(p.Attribute("IsFavorite").Value),
                        WithAuth = bool.Parse(p.Attribute("WithAuth").Value),
                        Username = p.Attribute("Username").Value,
                        Password = p.Attribute("Password").Value
                    };

                lock (records)
                {
                    // The existing records are taken out of the tree and cleared before parsing
                    // begins. If parsing stops early, only the entries read so far remain.
                    foreach (var p in records)
                    {
                        RemoveAndCleanup(p);
                    }

                    // Done under the records lock, with Countries taken inside RemoveAndCleanup
                    // and inside the lookups below.
                    ProxyRecordStorage.DefaultInstance().ReduceTree();
                    records.Clear();

                    foreach (var entry in RecIn)
                    {
                        // Errors in this block, such as a bad Port, Type, date or Status, skip
                        // only this element.
                        try
                        {
                            ProxyRecordOwn rec = new ProxyRecordOwn();

                            rec.IPAddress = entry.IP;
                            rec.HostName = entry.Hostname;
                            rec.Port = int.Parse(entry.Port);
                            rec.City = entry.City;
                            rec.Type = (PROXY_TYPE)byte.Parse(entry.Type);

                            // CountryCode takes the resolved country's code, while CountryName
                            // keeps the raw text from the file.
                            rec.HostCountry = OwnProxyStorage.GetOrCreateCountry(
                                entry.Country, entry.CountryCode);
                            rec.CountryName = entry.Country;
                            rec.CountryCode = rec.HostCountry.CountryCode;

                            rec.HostRegion = OwnProxyStorage.GetOrCreateRegion(
                                rec.HostCountry, entry.Region);
                            // RegionName takes the region's name, so an empty Region attribute
                            // becomes N/A.
                            rec.RegionName = rec.HostRegion.Name;

                            try
                            {
                                // An unreadable Speed sets Ping to 0 instead of dropping the
                                // record.
                                rec.Ping = int.Parse(entry.Speed);
                            }
                            catch
                            {
                                rec.Ping = 0;
                            }

                            rec.AddingDate = DateTime.Parse(entry.AddingDate);
                            rec.LastChecked = DateTime.Parse(entry.LastChecked);
                            rec.Status = (OwnProxyStatus)byte.Parse(entry.Status);
                            rec.Comment = entry.Comment;
                            rec.IsFavorite = entry.IsFavorite;
                            rec.WithAuth = entry.WithAuth;
                            rec.Username = entry.Username;
                            rec.Password = entry.Password;

                            // The record joins the list and its region only after every field has
                            // parsed, so a failing element leaves no trace in either.
                            records.Add(rec);
                            rec.HostRegion.Items.Add(rec);

                            if (!readed) readed = true;
                        }
                        catch (Exception) { }
                    }
                }

                // Raised after the lock is released, even when every element was skipped.
                OnDataLoaded();
            }
            catch (Exception)
            {
                string msg = "Corrupted data, can't load data.";

                // If at least one record was added before the fatal error, the partial list is
                // reported as loaded rather than as a failure.
                if (readed)
                    OnDataLoaded();
                else
                    OnDataLoadingFailed(msg);
            }
        }

        /// <summary>
        /// Normalises the name and code through Countries, then finds or creates the tree entry
        /// keyed by code. A valid code replaces the name with the name for that code; a valid name,
        /// checked afterwards, replaces the code with the code for that name.
        /// </summary>
        public static Country GetOrCreateCountry(string CountryName, string CountryCode)
        {
            Country country;

            bool right_cc = false;
            bool right_cn = false;

            // Only a non-empty code is checked; the name check below sees the name as possibly
            // replaced here.
            if (CountryCode != string.Empty)
                if (Countries.IsCountryCodeValid(CountryCode))
                {
                    right_cc = true;
                    CountryName = Countries.GetNameByCode(CountryCode);
                }

            if (CountryName != string.Empty)
                if (Countries.IsCountryNameValid(CountryName))
                {
                    right_cn = true;
                    CountryCode = Countries.GetCodeByName(CountryName);
                }

            // Only when neither check passed, e.g. both values empty, do the fallback code and
            // name replace both values.
            if (!right_cn && !right_cc)
            {
                CountryCode = Countries.GetFallbackCode();
                CountryName = Countries.GetFallbackName();
            }
            else
            {
                if (!right_cc)
                    CountryCode = Countries.GetCodeByName(CountryName);
                else if (!right_cn)
                    CountryName = Countries.GetNameByCode(CountryCode);
            }

            lock (ProxyRecordStorage.DefaultInstance().Countries)
            {
                try
                {
                    // First throws when no country has this code, and the catch turns that into
                    // null so a new one is made. The lookup uses the code alone, so an existing
                    // country keeps the name it was created with.
                    country = ProxyRecordStorage.DefaultInstance().Countries.First(x => x.CountryCode == CountryCode);
                }
                catch
                {
                    country = null;
                }

                if (country == null)
                {
                    country = new Country();

                    country.Name = CountryName;
                    country.CountryCode = CountryCode;

                    // The new country is added and announced under the same Countries lock as the
                    // lookup, so two threads cannot both add it.
                    ProxyRecordStorage.DefaultInstance().Countries.Add(country);
                    ProxyRecordStorage.DefaultInstance().OnPropertyChanged("Countries");
                }
            }

            return country;
        }

        /// <summary>
        /// Finds a region by exact name within Host, or creates and adds one; an empty name maps to
        /// N/A, so all of a country's records without a region share one region.
        /// </summary>
        public static Region GetOrCreateRegion(Country Host, string RegionName)
        {
            Region retval;

            if (RegionName == string.Empty) RegionName = "N/A";

            try
            {
                // Host.Items is read here without taking the Countries lock; First throws when
                // nothing matches, and the catch turns that into null.
                retval = Host.Items.First(x => x.Name == RegionName);
            }
            catch
            {
                retval = null;
            }

            if (retval == null)
            {
                retval = new Region();
                retval.Name = RegionName;
                retval.HostCountry = Host;

                try
                {
                    // The new region is added to Host.Items at once, under the tree's lock, so a
                    // lookup for the same name finds it.
                    lock (ProxyRecordStorage.DefaultInstance().Countries)
                    {
                        Host.Items.Add(retval);
                    }
                    // The change is announced outside the lock; any exception from adding or
                    // announcing is swallowed and the new region is still returned.
                    Host.OnPropertyChanged("Items");
                }
                catch { }
            }

            return retval;
        }

        /// <summary>
        /// Returns the live list, not a copy; code that enumerates it should lock it as this class
        /// does, because worker threads change it.
        /// </summary>
        public List<ProxyRecordOwn> Proxies { get { return records; } }

        #region "Properties"

        public bool IsExitPreparing { set { isExitPreparing = value; } }

        #endregion

        #region "IDisposable"

        public void Dispose()
        {            
        }

        #endregion
    }


    /// <summary>
    /// Puts higher uptime first, with higher Ping breaking ties of uptime; nulls sort before any
    /// record.
    /// </summary>
    public class ProxyRecordBaseAutochangeComparer : IComparer<ProxyRecordBase>
    {
        public int Compare(ProxyRecordBase x, ProxyRecordBase y)
        {
            if (x == null)
            {
                if (y == null) return 0;
                else return -1;
            }
            else
            {
                if (y == null) return 1;
            }

            // Uptime is compared as the number left after removing colons, e.g. 1:02:03 becomes
            // 10203. If y fails to parse, xUP keeps its value and yUP stays 0; if x fails, both
            // stay 0.
            long xUP = 0;
            long yUP = 0;

            try
            {
                xUP = long.Parse(x.Uptime.Replace(":", ""));
                yUP = long.Parse(y.Uptime.Replace(":", ""));
            }
            catch { }

            // Taken together these rows give -1 whenever xUP > yUP and 1 whenever xUP < yUP,
            // whatever the pings; only equal uptimes fall to Ping, larger first. Example: uptimes
            // 500 and 500 with pings 80 and 40 give -1, so the ping 80 record comes first.
            if (x.Ping > y.Ping && xUP > yUP) return -1;
            if (x.Ping < y.Ping && xUP < yUP) return 1;
            if (x.Ping < y.Ping && xUP > yUP) return -1;
            if (x.Ping > y.Ping && xUP < yUP) return 1;
            if (x.Ping == y.Ping && xUP > yUP) return -1;
            if (x.Ping == y.Ping && xUP < yUP) return 1;
            if (x.Ping > y.Ping && xUP == yUP) return -1;
            if (x.Ping < y.Ping && xUP == yUP) return 1;

            return 0;
        }
    }

    /// <summary>
    /// Orders non-null records at random; nulls still sort first.
    /// </summary>
    public class ProxyRecordBaseAutochangeRandomComparer : IComparer<ProxyRecordBase>
    {
        /// <summary>
        /// Seeded once, when the comparer is constructed.
        /// </summary>
        private Random rnd;

        public ProxyRecordBaseAutochangeRandomComparer()
        {
            rnd = new Random();
        }

        #region IComparer<ProxyRecordBase> Members

        public int Compare(ProxyRecordBase x, ProxyRecordBase y)
        {
            if (x == null)
            {
                if (y == null) return 0;
                else return -1;
            }
            else
            {
                if (y == null) return 1;
            }

            // Next's upper bound is exclusive, so each comparison is an independent -1, 0 or 1
            // that does not depend on x or y.
            return rnd.Next(-1, 2);
        }

        #endregion
    }

}
