/*
 * A profile: its gate (a local SOCKS port from ProxyStorage), the proxy installed in it, its
 * socksification rule, its pause state, its automatic proxy change settings and its applications
 * (the cards of AppStorage it owns). Its settings reach the gate it owns; a profile left on the
 * default gate (its own gate could not be made) does not change that gate. A static timer flushes
 * the statistics of every gate every 2 seconds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using BrireNex.Core.Classes;
using BrireNex.Models;
using BrireNex.Properties;

namespace BrireNex.Core.Types
{
    public class Profile : NetStatProvider, INotifyPropertyChanged
    {
        const string STATE_ACTIVE = "active";
        const string STATE_PAUSED = "paused";
        const string STATE_PROCESSING = "processing";

        /// <summary>
        /// The statistics period: NetStatistics.Flush halves a period's bytes.
        /// </summary>
        const int STATISTICS_PERIOD_MS = 2000;

        static readonly Timer statisticsTimer;

        string name;
        string iconPath;
        ProfileGate gate;
        bool isDefault;
        bool isOverrideDns;
        bool isBlockNoProxyConnections;
        bool isPaused;
        Rule socksificationRule;
        ProxyServer proxy;
        ProxyRecordBase proxyRecord;
        bool bIsDeathReported;
        AutochangePolitics proxyAutochangePolitic;
        AutochangeCondition proxyAutoChangeCondition;
        int proxyAutoChangeConditionValue = 60;
        Timer autochangeTimer;
        string state = STATE_ACTIVE;
        string prevState = STATE_ACTIVE;

        static Profile()
        {
            statisticsTimer = new Timer(FlushGates, null, STATISTICS_PERIOD_MS, STATISTICS_PERIOD_MS);
        }

        public Profile() : this(false)
        {
        }

        public Profile(bool isDefault)
        {
            this.isDefault = isDefault;
            this.IconPath = Settings.Default.EmptyIconPath;
        }

        /// <summary>
        /// Raised when the installed proxy dies (ByDieEvent, ByDieAndTimerEvent) and every
        /// ProxyAutoChangeConditionValue seconds after an install (ByDieAndTimerEvent).
        /// </summary>
        public event EventHandler AutochangeNeeded;

        void OnAutochangeNeeded()
        {
            EventHandler handler = this.AutochangeNeeded;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public override string Information
        {
            get { return this.Name; }
        }

        public string Name
        {
            get
            {
                return this.name;
            }

            set
            {
                this.name = value;
                this.OnPropertyChanged("Name");
            }
        }

        public bool IsActive { get; set; }

        public bool IsDefault
        {
            get
            {
                return this.isDefault;
            }

            set
            {
                this.isDefault = value;
                this.ApplyToGate();
            }
        }

        public string IconPath
        {
            get
            {
                return this.iconPath;
            }

            set
            {
                this.iconPath = value;
                this.OnPropertyChanged("IconPath");
            }
        }

        public bool IsOverrideSystemTime { get; set; }

        public bool IsChildProcessesCapturing { get; set; }

        /// <summary>
        /// The gate; setting it gives the gate this profile's settings and proxy.
        /// </summary>
        public ProfileGate Gate
        {
            get
            {
                return this.gate;
            }

            set
            {
                if (this.gate != null)
                {
                    this.gate.ProxyDied -= this.Gate_ProxyDied;
                }

                this.gate = value;
                if (this.gate != null)
                {
                    this.gate.ProxyDied += this.Gate_ProxyDied;
                    this.Statistics = this.gate.Statistics;
                    this.ApplyToGate();
                }

                this.OnPropertyChanged("GatePort");
            }
        }

        /// <summary>
        /// A new port moves the profile to a new started gate from ProxyStorage and stops and
        /// frees the old one; when the new gate cannot be made the profile stays on its gate and
        /// ProfileStorage raises ProfileGateCreationError.
        /// </summary>
        public int GatePort
        {
            get
            {
                return this.gate == null ? 0 : this.gate.GetServerPort;
            }

            set
            {
                if (value == this.GatePort)
                {
                    return;
                }

                ProxyStorage storage = ProxyStorage.DefaultInstance();
                ProfileGate old = this.gate;
                ProfileGate moved = null;
                try
                {
                    moved = storage.NewGate(value, this.name);
                    moved.StartServer();
                }
                catch (Exception ex)
                {
                    if (moved != null)
                    {
                        storage.RemoveGate(moved);
                    }

                    ProfileStorage.DefaultInstance().OnProfileGateCreationError(ex.Message, this);
                    return;
                }

                this.Gate = moved;
                if (this.isDefault)
                {
                    storage.DefaultGate = moved;
                }

                if (old != null && old != storage.DefaultGate)
                {
                    old.StopServer();
                    storage.RemoveGate(old);
                }

                Logger.OnUserLogMessage(this, "Gate moved to port {0}".FormatFor(value));
            }
        }

        public bool IsOverrideDns
        {
            get
            {
                return this.isOverrideDns;
            }

            set
            {
                this.isOverrideDns = value;
                this.ApplyToGate();
            }
        }

        public bool IsBlockNoProxyConnections
        {
            get
            {
                return this.isBlockNoProxyConnections;
            }

            set
            {
                this.isBlockNoProxyConnections = value;
                this.ApplyToGate();
                this.OnPropertyChanged("IsBlockNoProxyConnections");
            }
        }

        /// <summary>
        /// Decides which targets the gate connects directly.
        /// </summary>
        public Rule SocksificationRule
        {
            get
            {
                return this.socksificationRule;
            }

            set
            {
                this.socksificationRule = value;
                this.ApplyToGate();
            }
        }

        public AutochangePolitics ProxyAutochangePolitic
        {
            get
            {
                return this.proxyAutochangePolitic;
            }

            set
            {
                this.proxyAutochangePolitic = value;
                this.OnPropertyChanged("ProxyAutochangePolitic");
            }
        }

        public AutochangeCondition ProxyAutoChangeCondition
        {
            get
            {
                return this.proxyAutoChangeCondition;
            }

            set
            {
                this.proxyAutoChangeCondition = value;
                this.ArmAutochangeTimer();
                this.OnPropertyChanged("ProxyAutoChangeCondition");
            }
        }

        /// <summary>
        /// Seconds between automatic changes (ByDieAndTimerEvent).
        /// </summary>
        public int ProxyAutoChangeConditionValue
        {
            get
            {
                return this.proxyAutoChangeConditionValue;
            }

            set
            {
                this.proxyAutoChangeConditionValue = value;
                this.ArmAutochangeTimer();
                this.OnPropertyChanged("ProxyAutoChangeConditionValue");
            }
        }

        /// <summary>
        /// The cards of AppStorage this profile owns.
        /// </summary>
        public IEnumerable<AppCard> Applications
        {
            get
            {
                ICollection<AppCard> all = AppStorage.DefaultInstance().Applications;
                lock (all)
                {
                    return all.Where(a => a.Owner == this).ToList();
                }
            }
        }

        /// <summary>
        /// The applications running now.
        /// </summary>
        public IEnumerable<AppCard> ActiveApplications
        {
            get { return this.Applications.Where(a => a.IsWorking).ToList(); }
        }

        public bool IsProfilePaused
        {
            get { return this.isPaused; }
        }

        /// <summary>
        /// "active", "paused", or "processing" while pausing or resuming.
        /// </summary>
        public string State
        {
            get { return this.state; }
        }

        public string Prev_state
        {
            get { return this.prevState; }
        }

        public bool IsProxyInstalled
        {
            get { return this.proxyRecord != null; }
        }

        public ProxyRecordBase ProxyRecord
        {
            get { return this.proxyRecord; }
        }

        /// <summary>
        /// Installs the record's proxy at its own address and SOCKS port (an own record's Port).
        /// </summary>
        public void InstallProxy(ProxyRecordBase record)
        {
            ProxyRecordOwn own = record as ProxyRecordOwn;
            ProxyRecordExternal external = record as ProxyRecordExternal;
            this.InstallProxy(record, record.IPAddress, own != null ? own.Port : external != null ? external.SocksPort : 0);
        }

        /// <summary>
        /// Installs the record with the address to connect to (a service proxy's redirect
        /// address): SOCKS4 for a SOCKS4 record, otherwise SOCKS5, with an own record's
        /// credentials when it has them.
        /// </summary>
        public void InstallProxy(ProxyRecordBase record, string ip, int port)
        {
            ProxyRecordOwn own = record as ProxyRecordOwn;
            if (record.Type == PROXY_TYPE.PROXY_SOCKS4)
            {
                this.proxy = new ProxySocks4(ip, port, 0);
            }
            else if (own != null && own.WithAuth)
            {
                this.proxy = new ProxySocks5(ip, port, 0, own.Username, own.Password);
            }
            else
            {
                this.proxy = new ProxySocks5(ip, port, 0);
            }

            this.proxyRecord = record;
            this.bIsDeathReported = false;
            this.ApplyToGate();
            this.ArmAutochangeTimer();
            this.OnPropertyChanged("ProxyRecord");
            this.OnPropertyChanged("IsProxyInstalled");
            Logger.OnUserLogMessage(this, "Proxy {0} installed ({1}:{2})".FormatFor(record.IPAddress, ip, port));
        }

        /// <summary>
        /// The gate stops sending through the proxy.
        /// </summary>
        public void PauseProfile()
        {
            this.SetState(STATE_PROCESSING);
            this.isPaused = true;
            this.ApplyToGate();
            this.SetState(STATE_PAUSED);
            Logger.OnUserLogMessage(this, "Profile paused");
        }

        public void ResumeProfile()
        {
            this.SetState(STATE_PROCESSING);
            this.isPaused = false;
            this.ApplyToGate();
            this.SetState(STATE_ACTIVE);
            Logger.OnUserLogMessage(this, "Profile resumed");
        }

        void SetState(string value)
        {
            this.prevState = this.state;
            this.state = value;
            this.OnPropertyChanged("State");
        }

        /// <summary>
        /// True when the gate is this profile's own, not the default gate it was left on.
        /// </summary>
        bool IsOwnGate
        {
            get { return this.gate != null && (this.isDefault || this.gate != ProxyStorage.DefaultInstance().DefaultGate); }
        }

        void ApplyToGate()
        {
            if (!this.IsOwnGate)
            {
                return;
            }

            this.gate.IsOverrideDns = this.isOverrideDns;
            this.gate.IsBlockNoProxyConnections = this.isBlockNoProxyConnections;
            this.gate.IsPaused = this.isPaused;
            this.gate.IsDirectTarget = this.socksificationRule == null ? null : new Func<string, int, bool>(this.socksificationRule.IsDirect);
            this.gate.Proxy = this.proxy;
        }

        void Gate_ProxyDied(object sender, EventArgs e)
        {
            if (!this.IsOwnGate || this.proxyRecord == null || this.bIsDeathReported)
            {
                return;
            }

            this.bIsDeathReported = true;
            Logger.OnUserLogMessage(this, "Proxy {0} died".FormatFor(this.proxyRecord.IPAddress));
            if (this.proxyAutoChangeCondition != AutochangeCondition.None)
            {
                this.OnAutochangeNeeded();
            }
        }

        /// <summary>
        /// With ByDieAndTimerEvent and a proxy installed, AutochangeNeeded comes every
        /// ProxyAutoChangeConditionValue seconds counted from the last change of either.
        /// </summary>
        void ArmAutochangeTimer()
        {
            int ms = this.proxyAutoChangeCondition == AutochangeCondition.ByDieAndTimerEvent && this.proxyRecord != null && this.proxyAutoChangeConditionValue > 0
                ? this.proxyAutoChangeConditionValue * 1000 : Timeout.Infinite;
            if (this.autochangeTimer == null && ms != Timeout.Infinite)
            {
                this.autochangeTimer = new Timer(o => this.OnAutochangeNeeded());
            }

            if (this.autochangeTimer != null)
            {
                this.autochangeTimer.Change(ms, ms);
            }
        }

        static void FlushGates(object o)
        {
            ProxyStorage storage = ProxyStorage.DefaultInstance();
            List<ProfileGate> gates;
            lock (storage.Gates)
            {
                gates = new List<ProfileGate>(storage.Gates);
            }

            // the default gate is in Gates too once the default profile moved its port: flush it once
            if (!gates.Contains(storage.DefaultGate))
            {
                gates.Add(storage.DefaultGate);
            }
            foreach (ProfileGate g in gates)
            {
                g.Statistics.Flush();
            }
        }
    }
}
