/*
 * Keeps the single process-wide set of local proxy gateway profiles and the ports they hold.
 * DefaultInstance builds the one instance on first call. Building it reads the default gate port,
 * creates DefaultGate on that port with the shared DnsHost, and reserves that port and the
 * incoming-connection port. NewGate refuses any reserved port, then adds a gate built on the same
 * DnsHost and reserves its port. Add, remove, clear and dispose all lock the gates collection, and
 * Dispose stops the server of every gate in it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;

namespace BrireNex.Core.Classes
{
    public class ProxyStorage : IDisposable, Interfaces.IStorage
    {
        public event EventHandler StorageCleaned;
        private void OnStorageCleaned()
        {
            if (this.StorageCleaned != null)
                this.StorageCleaned(this, EventArgs.Empty);
        }

        public const int MAXIMUM_GATE_COUNT = 50;

        static ProxyStorage _instance;

        /// <summary>
        /// Passed by ref to every ProfileGate built here, so all gates share this one
        /// DNSDistributor field.
        /// </summary>
        public DNSDistributor DnsHost;

        // Объекты профилей GATE
        ObservableCollection<ProfileGate> gates = new ObservableCollection<ProfileGate>();

        #region Port Helpers
        /// <summary>
        /// Читаем порт шлюза по умолчанию из файла профилей
        /// </summary>
        /// <returns>Порт из файла профиля</returns>
        static int ReadDefaultGatePort()
        {
            System.IO.TextReader rd = null;
            // Starts as the settings value. Any failure is caught and only logged, so this value
            // stays when the file is missing, has no default_profile element or gatePort
            // attribute, or holds a non-integer. Example: a default_profile child with
            // gatePort="8080" yields 8080.
            int port = Properties.Settings.Default.defaultGatePort;

            try
            {
                const string profileFile = @"Data\profiles.xml";
                rd = new System.IO.StreamReader(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, profileFile), Encoding.UTF8);
                System.Xml.Linq.XElement root = System.Xml.Linq.XElement.Load(rd);
                port = int.Parse(root.Element("default_profile").Attribute("gatePort").Value);
            }
            catch (Exception ex)
            {
                "Can't read default profile gate port: {0} / {1}".ToLog(ex.Message, ex.Source);
            }
            finally
            {
                // Closing inside its own try keeps a failed close from escaping the finally block
                // and losing the port result.
                try
                {
                    if (rd != null) rd.Close();
                }
                catch
                {
                    "Unable to close file reader.".ToLog();
                }
            }

            "Default gate port is: {0}".ToLog(port);

            return port;
        }
        /// <summary>
        /// Evaluated per instance before the constructor body runs, so the constructor can already
        /// use it.
        /// </summary>
        public readonly int DEF_GATE_PORT = ReadDefaultGatePort();

        #endregion


        /// <summary>
        /// Ports that NewGate refuses. MAXIMUM_GATE_COUNT only sets its starting capacity here.
        /// </summary>
        List<int> unavailablePorts = new List<int>(MAXIMUM_GATE_COUNT);

        ProxyStorage()
        {
            DnsHost = new DNSDistributor();

            // The first DefaultGate is kept apart and is not added to the gates collection, so
            // Dispose, Clear and RemoveGate do not touch it. A gate that the default profile moves
            // to (Profile.GatePort) comes from NewGate and so is in the collection.
            this.DefaultGate = new ProfileGate(DEF_GATE_PORT, ref this.DnsHost, "Default");

            unavailablePorts.Add(DEF_GATE_PORT);
            unavailablePorts.Add(Properties.Settings.Default.IncomingConnectionPort);
        }

        public static ProxyStorage DefaultInstance()
        {
            if (_instance == null) _instance = new ProxyStorage();

            return _instance;
        }

        public bool IsPortAvailable(int port)
        {
            return !unavailablePorts.Contains(port);
        }

        private void AddGate(ProfileGate gate)
        {
            lock (gates)
            {
                this.gates.InsertUnique(gate);
            }
        }

        public ProfileGate NewGate(int port, string profileName)
        {
            // A duplicate port throws before any gate is built. This includes the default gate
            // port and the incoming-connection port.
            if (unavailablePorts.Contains(port))
                throw new Exception("Profile with specified port number allready exists, you can try to specify other port number");

            AddGate(new ProfileGate(port, ref this.DnsHost, profileName));
            unavailablePorts.Add(port);

            // Returns whatever element is last in the collection after the insert.
            return this.gates.Last();
        }

        private void AddGateRange(IEnumerable<ProfileGate> Range)
        {
            lock (gates)
            {
                this.gates.InsertUniqueRange(Range);
            }
        }

        public ProfileGate DefaultGate { get; set; }
        public ObservableCollection<ProfileGate> Gates
        {
            get { return gates; }
            set { gates = value; }
        }

        public void Dispose()
        {
            lock (gates)
            {
                this.gates.IfNotNullOrEmpty(() =>
                    {
                        foreach (ProfileGate g in gates)
                            g.StopServer();
                    });
            }
        }

        public void Clear()
        {
            lock (gates)
            {
                foreach (ProfileGate g in gates) unavailablePorts.Remove(g.GetServerPort);   // their ports are free again
                gates.Clear();
            }
            OnStorageCleaned();
        }

        public void RemoveGate(ProfileGate gate)
        {
            lock (gates)
            {
                if (gates.Remove(gate)) unavailablePorts.Remove(gate.GetServerPort);   // the port is free again
            }
        }

        public void SaveToFile(string FileName)
        {
            throw new NotSupportedException();
        }

        public void LoadFromFile(string FileName)
        {
            throw new NotSupportedException();
        }
    }
}
