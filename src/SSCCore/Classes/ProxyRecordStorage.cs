/*
 * The tree of countries and regions that holds every proxy record: the service's list and the own
 * proxies. Changes to the tree are made while holding the lock on Countries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using BrireNex.Core.Types;
using BrireNex.Models;

namespace BrireNex.SSCCore.Classes
{
    public class ProxyRecordStorage : INotifyPropertyChanged
    {
        static ProxyRecordStorage _instance;

        List<Country> countries = new List<Country>();

        private ProxyRecordStorage()
        {
        }

        public static ProxyRecordStorage DefaultInstance()
        {
            if (_instance == null)
            {
                _instance = new ProxyRecordStorage();
            }

            return _instance;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        /// <summary>
        /// The live list of countries, also the lock for every change to the tree.
        /// </summary>
        public List<Country> Countries { get { return countries; } }

        /// <summary>
        /// Drops regions without records and then the countries that this leaves without regions;
        /// a new country whose first region is not added yet stays.
        /// </summary>
        public void ReduceTree()
        {
            lock (countries)
            {
                List<Country> emptied = new List<Country>();
                foreach (var country in countries)
                {
                    if (country.Items.RemoveAll(r => r.Items.Count == 0) > 0)
                    {
                        country.OnPropertyChanged("Items");
                        if (country.Items.Count == 0)
                        {
                            emptied.Add(country);
                        }
                    }
                }

                if (countries.RemoveAll(emptied.Contains) > 0)
                {
                    OnPropertyChanged("Countries");
                }
            }
        }

        /// <summary>
        /// Adds one line of the service's proxy list,
        /// id#kind#ip#hostname#countryCode#region#city#ping#uptime#favorite, to the tree. Kind
        /// internal gives a ProxyRecordInternal, device a ProxyRecordInternalDevice, external a
        /// ProxyRecordExternal. Returns the record, or null for a line that is not a proxy.
        /// </summary>
        public ProxyRecordBase AddServiceRecord(string line)
        {
            string[] f = line.Trim().Split('#');
            if (f.Length < 10) return null;

            ProxyRecordBase rec;
            switch (f[1])
            {
                case "internal":
                    rec = new ProxyRecordInternal { Type = PROXY_TYPE.PROXY_BACKCONNECT };
                    break;
                case "device":
                    rec = new ProxyRecordInternalDevice { Type = PROXY_TYPE.PROXY_DEVICE };
                    break;
                case "external":
                    rec = new ProxyRecordExternal { Type = PROXY_TYPE.PROXY_ESCORT };
                    break;
                default:
                    return null;
            }

            uint id;
            int ping;
            if (!uint.TryParse(f[0], out id) || !int.TryParse(f[7], out ping)) return null;

            rec.Id = id;
            rec.IPAddress = f[2];
            rec.HostName = f[3];
            rec.City = f[6];
            rec.Ping = ping;
            rec.Uptime = f[8];
            rec.IsFavorite = f[9] == "1";

            lock (countries)
            {
                rec.HostCountry = OwnProxyStorage.GetOrCreateCountry(string.Empty, f[4]);
                rec.CountryName = rec.HostCountry.Name;
                rec.CountryCode = rec.HostCountry.CountryCode;
                rec.HostRegion = GetOrCreateRegion(rec.HostCountry, f[5]);
                rec.RegionName = rec.HostRegion.Name;
                rec.HostRegion.Items.Add(rec);
            }
            rec.HostRegion.OnPropertyChanged("Items");

            return rec;
        }

        /// <summary>
        /// The best proxy of the tree (by ProxyRecordBaseAutochangeComparer) to replace the current
        /// one under the politic: any proxy, or one in the same city, region or country. Null for
        /// the politic None or when no other proxy fits.
        /// </summary>
        public ProxyRecordBase FindAutochangeProxy(ProxyRecordBase current, AutochangePolitics politic)
        {
            if (politic == AutochangePolitics.None) return null;

            lock (countries)
            {
                return countries.SelectMany(c => c.Items).SelectMany(r => r.Items)
                    .Where(r => r != current && (current == null || politic == AutochangePolitics.Anybody
                        || (r.CountryCode == current.CountryCode
                            && (politic == AutochangePolitics.SameCountry
                                || (r.RegionName == current.RegionName
                                    && (politic == AutochangePolitics.SameRegion || r.City == current.City))))))
                    .OrderBy(r => r, new ProxyRecordBaseAutochangeComparer())
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Takes every service record out of the tree (own proxies stay), so that a new list
        /// replaces the previous one, and reduces the tree.
        /// </summary>
        public void ClearServiceRecords()
        {
            lock (countries)
            {
                foreach (var region in countries.SelectMany(c => c.Items))
                {
                    if (region.Items.RemoveAll(p => !(p is ProxyRecordOwn)) > 0)
                    {
                        region.OnPropertyChanged("Items");
                    }
                }

                ReduceTree();
            }
        }

        /// <summary>
        /// The region of the name in the country; an empty name is "N/A", as for own proxies.
        /// </summary>
        static Region GetOrCreateRegion(Country host, string name)
        {
            if (name == string.Empty) name = "N/A";

            Region region = host.Items.FirstOrDefault(r => r.Name == name);
            if (region == null)
            {
                region = new Region { Name = name, HostCountry = host };
                host.Items.Add(region);
                host.OnPropertyChanged("Items");
            }

            return region;
        }
    }
}
