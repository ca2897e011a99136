/*
 * Program-wide state of the service connection: the service address (from the ServiceDomain
 * setting), the service's paths, the session key, the check page and the program's identity, plus
 * the main window's dispatcher (set at start-up), and the region servers (serverManager).
 */
using System;
using System.Reflection;

namespace BrireNex
{
    public static class CommonStorage
    {
        /// <summary>
        /// Set at start-up; the only WPF member here.
        /// </summary>
        public static System.Windows.Threading.Dispatcher MainDispatcher;

        /// <summary>
        /// "host:port" that InetWorker connects to.
        /// </summary>
        public static string sServiceDomain = Properties.Settings.Default.ServiceDomain;
        /// <summary>
        /// Host header of every service query.
        /// </summary>
        public static string sServiceHostname = Properties.Settings.Default.ServiceDomain;

        public static string sServiceLoginPath = "/login";
        public static string sServiceGetListPath = "/list";
        public static string sServiceGetProxyPath = "/proxy";
        public static string sServiceGetSessionPath = "/session";
        public static string sServiceFavoritesManager = "/favorites";
        public static string sServiceBlocked = "/blocked";
        public static string sServicePrivateStatPath = "/stat";
        public static string sServiceCheckOwnDNBL = "/dnbl/own";
        public static string sServiceCheckEscortDbDNBL = "/dnbl/db";
        public static string sServiceProxyCheckPath = "/check";

        /// <summary>
        /// The region servers; choosing one sets the Host header and paths above.
        /// </summary>
        public static Core.Classes.ServerManager serverManager = new Core.Classes.ServerManager();

        public static string sAccountSessionKey = string.Empty;
        public static bool bIsLocalRedirectAvailable = false;

        /// <summary>
        /// "host/path" of the check page, without scheme: the host of the connect address without its
        /// port ("127.0.0.1:8080" gives "127.0.0.1/check"); the checker asks it on port 80.
        /// </summary>
        public static string GetProxyCheckUrl()
        {
            return sServiceDomain.Split(':')[0] + sServiceProxyCheckPath;
        }

        /// <summary>
        /// Selects the region server whose domain is given (as MainView's server combo names them)
        /// and tells ServerChanged's subscribers; an unknown domain changes nothing.
        /// </summary>
        public static void ChangeServerDomain(string domain)
        {
            Core.Types.RegionServerModel model = serverManager.RegionServers.Find(s => s.ServiceDomain == domain);
            if (model != null)
            {
                serverManager.setSelectedServerById(model.Id);
                serverManager.OnServerChanged();
            }
        }

        public static string GetAppVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public static string GetAppUserAgent()
        {
            return "TalriLix/" + GetAppVersion();
        }

        /// <summary>
        /// One header line naming the program to the service; the checker appends " check".
        /// </summary>
        public static string GetSecurityHeader()
        {
            return "X-TalriLix-Client: " + GetAppVersion();
        }
    }
}
