// Stand-in for the proxy service, for tests and local runs: the data file's shape and the in-memory account state.
using System.Collections.Generic;

namespace ServiceStub
{
    /// <summary>
    /// Contents of service-data.json.
    /// </summary>
    public class ServiceData
    {
        public List<AccountData> Accounts { get; set; } = new List<AccountData>();
        public List<ProxyData> Proxies { get; set; } = new List<ProxyData>();
        /// <summary>
        /// Own (non-service) addresses and how many block lists list them; others count 0.
        /// </summary>
        public Dictionary<string, int> OwnDnbl { get; set; } = new Dictionary<string, int>();
        /// <summary>
        /// Place answered by the check page for a caller's address.
        /// </summary>
        public Dictionary<string, PlaceData> Places { get; set; } = new Dictionary<string, PlaceData>();
        public PlaceData DefaultPlace { get; set; } = new PlaceData();
    }

    public class AccountData
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public string LicenceExpired { get; set; }
        public string DbExpired { get; set; }
        public int Left { get; set; }
        public int Today { get; set; }

        // In-memory state, not read from the file.
        public string Session = string.Empty;
        public HashSet<uint> Favorites = new HashSet<uint>();
        public HashSet<uint> Blocked = new HashSet<uint>();
        public SortedDictionary<string, int> ObtainedPerDay = new SortedDictionary<string, int>();
    }

    public class ProxyData
    {
        public uint Id { get; set; }
        /// <summary>
        /// "internal", "device" or "external".
        /// </summary>
        public string Kind { get; set; }
        public string Ip { get; set; }
        public string Hostname { get; set; }
        public string CountryCode { get; set; }
        public string Region { get; set; }
        public string City { get; set; }
        public int Ping { get; set; }
        public string Uptime { get; set; }
        /// <summary>
        /// External proxies only.
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// Internal and device proxies only.
        /// </summary>
        public string RedirectIp { get; set; }
        public int RedirectPort { get; set; }
        public int Dnbl { get; set; }
    }

    public class PlaceData
    {
        /// <summary>
        /// Empty: the address itself is answered as the hostname.
        /// </summary>
        public string Hostname { get; set; } = string.Empty;
        public string CountryCode { get; set; }
        public string Region { get; set; }
        public string City { get; set; }
        public int Timezone { get; set; }
    }
}
