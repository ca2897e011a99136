/*
 * The proxy service's region servers (Main and its mirrors), read from Data/servers.xml, and the
 * one selected. Selecting a server copies its Host header name and paths into CommonStorage; the
 * address the program connects to stays the ServiceDomain setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrireNex.Core.Types;

namespace BrireNex.Core.Classes
{
    public class ServerManager
    {
        public static readonly string DataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "servers.xml");

        /// <summary>
        /// Loads the servers; the first one is shown as selected, while CommonStorage keeps the
        /// setting's host until a server is chosen.
        /// </summary>
        public ServerManager()
        {
            using (FileStream stream = File.OpenRead(DataFile))
            {
                RegionServers = (List<RegionServerModel>)XmlSerializerCache.GetSerializer(typeof(List<RegionServerModel>)).Deserialize(stream);
            }
            SelectedServer = RegionServers[0];
        }

        public List<RegionServerModel> RegionServers { get; private set; }

        public RegionServerModel SelectedServer { get; private set; }

        public event EventHandler ServerChanged;

        public void OnServerChanged()
        {
            if (ServerChanged != null)
            {
                ServerChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Selects the server of the id and copies its Host header name and paths into
        /// CommonStorage (sServiceDomain, the connect address, is left as it is). An unknown id
        /// changes nothing. Raises nothing: the caller calls OnServerChanged.
        /// </summary>
        public void setSelectedServerById(int id)
        {
            RegionServerModel model = RegionServers.Find(s => s.Id == id);
            if (model == null)
            {
                return;
            }
            SelectedServer = model;
            CommonStorage.sServiceHostname = model.ServiceHostname;
            CommonStorage.sServiceProxyCheckPath = model.ServiceProxyCheckScriptUrlFormat;
            CommonStorage.sServiceLoginPath = model.ServiceLoginPath;
            CommonStorage.sServiceGetListPath = model.ServiceListPath;
            CommonStorage.sServiceGetProxyPath = model.ServiceProxyPath;
            CommonStorage.sServiceCheckOwnDNBL = model.ServiceOwnDNBL;
            CommonStorage.sServiceCheckEscortDbDNBL = model.ServiceDbDNBL;
            CommonStorage.sServiceFavoritesManager = model.ServiceFavorites;
            CommonStorage.sServiceBlocked = model.ServiceBlocked;
        }
    }
}
