/*
 * Holds the settings of one regional service server: an id, a display title, and a set of service
 * host, path and list strings. It does no work of its own beyond giving a default to every field
 * and returning Title from ToString.
 */
namespace BrireNex.Core.Types
{
    public class RegionServerModel
    {
        /// <summary>
        /// Returns Title, so a list or combo box bound to these objects shows the server's title.
        /// </summary>
        public override string ToString()
        {
            return Title;
        }

        /// <summary>
        /// Starts at -1 until a value is assigned.
        /// </summary>
        private int id = -1;
        private string title = string.Empty;
        
        /// <summary>
        /// Every string setting starts empty rather than null, so readers can use them without a
        /// null check until they are filled in.
        /// </summary>
        private string serviceProxyCheckScriptUrlFormat = string.Empty;
        private string serviceDomain = string.Empty;
        private string serviceHostname = string.Empty;
        private string serviceLoginPath = string.Empty;
        private string serviceListPath = string.Empty;
        private string serviceProxyPath = string.Empty;
        private string serviceOwnDNBL = string.Empty;
        private string serviceDbDNBL = string.Empty;
        private string serviceFavorites = string.Empty;
        private string serviceBlocked = string.Empty;

        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        public string ServiceProxyCheckScriptUrlFormat
        {
            get { return serviceProxyCheckScriptUrlFormat; }
            set { serviceProxyCheckScriptUrlFormat = value; }
        }

        public string ServiceDomain
        {
            get { return serviceDomain; }
            set { serviceDomain = value; }
        }

        public string ServiceHostname
        {
            get { return serviceHostname; }
            set { serviceHostname = value; }
        }

        public string ServiceLoginPath
        {
            get { return serviceLoginPath; }
            set { serviceLoginPath = value; }
        }

        public string ServiceListPath
        {
            get { return serviceListPath; }
            set { serviceListPath = value; }
        }

        public string ServiceProxyPath
        {
            get { return serviceProxyPath; }
            set { serviceProxyPath = value; }
        }

        public string ServiceOwnDNBL
        {
            get { return serviceOwnDNBL; }
            set { serviceOwnDNBL = value; }
        }

        public string ServiceDbDNBL
        {
            get { return serviceDbDNBL; }
            set { serviceDbDNBL = value; }
        }

        public string ServiceFavorites
        {
            get { return serviceFavorites; }
            set { serviceFavorites = value; }
        }

        public string ServiceBlocked
        {
            get { return serviceBlocked; }
            set { serviceBlocked = value; }
        }
    }
}
