using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace NetWorks.Services.MicroDhcp
{
    /// <summary>
    /// Lets you plug a device into this PC's Ethernet port and hand it an IP
    /// address, without needing a separate DHCP server.
    /// </summary>
    public sealed class MicroDhcpService : INotifyPropertyChanged
    {
        private static readonly Lazy<MicroDhcpService> _instance =
            new Lazy<MicroDhcpService>(() => new MicroDhcpService(new MicroDhcpDependencies()));

        /// <summary>The shortest session limit that can be chosen.</summary>
        public static readonly TimeSpan MinSessionLimit = TimeSpan.FromMinutes(10);

        /// <summary>The longest session limit that can be chosen.</summary>
        public static readonly TimeSpan MaxSessionLimit = TimeSpan.FromHours(8);

        /// <summary>
        /// Restrains a requested session length to the supported range.
        /// </summary>
        public static TimeSpan ClampSessionLimit(TimeSpan t)
        {
            if (t < MinSessionLimit) return MinSessionLimit;
            if (t > MaxSessionLimit) return MaxSessionLimit;
            return t;
        }

        public static MicroDhcpService Instance => _instance.Value;

        /// <summary>
        /// Stops the service if it is running, waiting until it has been torn down.
        /// </summary>
        public static void ShutdownIfRunning(string reason)
        {
            if (_instance.IsValueCreated && _instance.Value.IsRunning)
                _instance.Value.DisarmBlocking(reason);
        }

        private readonly MicroDhcpDependencies _d;
        private readonly object _gate = new object();

        private Session _session;
        private CancellationTokenSource _armCts;
        private Timer _timer;

        private MicroDhcpState _state = MicroDhcpState.Idle;

        private int _linkGeneration;
        private CancellationTokenSource _linkCts;

        /// <summary>
        /// Duplicate suppression for log messages emitted from the receive loop.
        /// A device that keeps asking would otherwise fill the log inside a minute.
        /// Throttling is per key, and the keys include the device's MAC.
        /// </summary>
        private readonly Dictionary<string, DateTime> _logThrottle = new Dictionary<string, DateTime>();

        public MicroDhcpService(MicroDhcpDependencies deps)
        {
            _d = deps;
            _sessionLimit = deps.SessionLimit;
        }

        // ---- Exposed state (notify for binding) ----

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<ClientInfo> ClientDiscovered;
        public event Action<string> Disarmed;
        public event Action<TimeSpan> SessionEndingSoon;
        public event Action<string, System.Net.IPAddress> LeaseGranted;

        private void Notify([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public MicroDhcpState State
        {
            get => _state;
            private set
            {
                if (_state == value) return;
                _state = value;
                Notify();
                Notify(nameof(IsRunning));
                Notify(nameof(StatusText));
            }
        }

        public bool IsRunning => _state != MicroDhcpState.Idle;

        public string AdapterName { get; private set; }
        public IPAddress ServerIp { get; private set; }
        public IPAddress PoolIp { get; private set; }
        public ClientInfo Client { get; private set; }
        public int OtherDeviceCount { get; private set; }
        public DateTime? SessionEndsUtc { get; private set; }
        public DateTime? LeaseExpiresUtc { get; private set; }
        public IReadOnlyList<string> Warnings { get; private set; } = Array.Empty<string>();

        /// <summary>Why the last session stopped, or empty if none has stopped yet.</summary>
        public string LastDisarmReason { get; private set; } = "";

        /// <summary>The gateway this session tells a device that asks, or null if none.</summary>
        public IPAddress OfferedGateway { get; private set; }

        /// <summary>The DNS servers this session tells a device that asks.</summary>
        public System.Collections.Generic.IReadOnlyList<IPAddress> OfferedDns { get; private set; } = Array.Empty<IPAddress>();

        /// <summary>
        /// The current session's transport counters, for the diagnostic report, or
        /// null while no session is open.
        /// </summary>
        public TransportStats Stats => _session?.Transport.Stats;

        /// <summary>
        /// Whether the current session carries on from one device to the next.
        /// Set each time the service is started.
        /// </summary>
        public bool KeepGoingBetweenDevices { get; private set; }

        public string StatusText
        {
            get
            {
                switch (State)
                {
                    case MicroDhcpState.Idle:
                        return LastDisarmReason.Length > 0 ? "Stopped: " + LastDisarmReason : "Off";
                    case MicroDhcpState.Checking:
                        return "Checking that it is safe to start...";
                    case MicroDhcpState.Armed:
                        return "DHCP SERVER ARMED on " + AdapterName + ": waiting for a device to ask for an address" + DoneSuffix;
                    case MicroDhcpState.WaitingForCable:
                        return "DHCP SERVER ARMED on " + AdapterName + ": cable unplugged. Plug in the next device" + DoneSuffix;
                    case MicroDhcpState.AwaitingConsent:
                        return "A device (" + Client?.Mac + ") is asking for an address: accept or ignore it";
                    case MicroDhcpState.WaitingForDevice:
                        return "Accepted " + Client?.Mac + ": waiting for it to ask again (devices can take up to a minute)";
                    case MicroDhcpState.Serving:
                        return "DHCP SERVER ARMED: " + Client?.Mac + " has " + PoolIp + "";
                    default:
                        return "";
                }
            }
        }

        public TimeSpan SessionLimit => _sessionLimit;

        private TimeSpan _sessionLimit;

        /// <summary>
        /// How long before the session ends the user is warned, once per session
        /// limit or extension.
        /// </summary>
        public static readonly TimeSpan EndingSoonWarning = TimeSpan.FromMinutes(2);
        private bool _warnedEnding;

        /// <summary>
        /// True while a boot-file provider is part of the current session.
        /// </summary>
        public bool IsPxeEnabled { get; private set; }

        /// <summary>
        /// Devices that had an address accepted this session. Not taken from
        /// Client, which is overwritten every time a different device asks.
        /// </summary>
        private readonly List<ServedDevice> _served = new List<ServedDevice>();

        public int DevicesServedCount
        {
            get { lock (_gate) return _served.Count; }
        }

        /// <summary>Devices that had an address accepted this session, in order of being given one.</summary>
        public IReadOnlyList<ServedDevice> ServedDevices
        {
            get { lock (_gate) return _served.ToList(); }
        }

        private string DoneSuffix => DevicesServedCount > 0
            ? " (" + DevicesServedCount + " set up so far)"
            : "";

        // ---- Arming ----

        public Task<ArmResult> ArmAsync(
            string adapterName,
            TimeSpan? sessionLimit = null,
            bool keepGoingBetweenDevices = false,
            CancellationToken ct = default)
            => ArmAsync(adapterName, new ArmOptions { SessionLimit = sessionLimit, KeepGoingBetweenDevices = keepGoingBetweenDevices }, ct);

        /// <summary>
        /// Starts the DHCP server on the given adapter. Refuses and explains why
        /// if any precondition fails.
        /// </summary>
        public async Task<ArmResult> ArmAsync(string adapterName, ArmOptions options, CancellationToken ct = default)
        {
            var sessionLimit = options.SessionLimit;
            var keepGoingBetweenDevices = options.KeepGoingBetweenDevices;
            lock (_gate)
            {
                if (_state != MicroDhcpState.Idle)
                    return ArmResult.Fail("The DHCP server is already running.");
                _armCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                LastDisarmReason = "";
                Client = null;
                OtherDeviceCount = 0;
                LeaseExpiresUtc = null;
                SessionEndsUtc = null;
                _sessionLimit = ClampSessionLimit(sessionLimit ?? _d.SessionLimit);
                _warnedEnding = false;
                KeepGoingBetweenDevices = keepGoingBetweenDevices;
                _served.Clear();
                State = MicroDhcpState.Checking;
            }

            var armCt = _armCts.Token;
            var session = new Session();
            try
            {
                var facts = _d.Snapshot(adapterName);
                if (facts == null) return await Abort(session, $"Adapter '{adapterName}' was not found.");

                var problems = AdapterEligibility.Problems(facts, addressWillBeApplied: false, options.AllowVirtualNics);
                if (problems.Count > 0) return await Abort(session, "This adapter cannot be used: " + string.Join(" ", problems));

                var warnings = AdapterEligibility.OverlapWarnings(facts, _d.AllAdapters());
                var primary = facts.PrimaryAddress.Value;
                var ip = primary.Item1;
                var mask = primary.Item2;

                var offerProblems = OfferValidation.Validate(facts, options);
                if (offerProblems.Count > 0)
                    return await Abort(session, "These settings cannot be used: " + string.Join(" ", offerProblems));

                // An address requested by the caller wins over the ordinary selection.
                var pool = options.OfferAddress ?? AdapterEligibility.PickPoolAddress(ip, mask);
                if (pool == null) return await Abort(session, "The adapter's subnet is too small to hand out an address.");

                if (options.Gateway != null || options.DnsServers.Count > 0)
                {
                    // Said out loud, in the same warnings list the UI shows: the device
                    // will be sent a gateway or DNS servers that this PC does not route for.
                    var more = new List<string>(warnings);
                    more.Add("The device will be told"
                        + (options.Gateway != null ? $" that {options.Gateway} is its gateway" : "")
                        + (options.Gateway != null && options.DnsServers.Count > 0 ? " and" : "")
                        + (options.DnsServers.Count > 0 ? " to use " + string.Join(", ", options.DnsServers) + " for DNS" : "")
                        + ". This PC does not route its traffic.");
                    warnings = more;
                }

                // This PC's own firewall would otherwise swallow the very broadcast this
                // service exists to answer. Prepared before the port is opened, so a
                // firewall call that fails refuses the start. Any rule added is removed
                // again when the session closes.
                var firewall = await _d.Firewall.PrepareAsync(adapterName).ConfigureAwait(false);
                if (!firewall.Ok)
                    return await Abort(session, firewall.Message);

                armCt.ThrowIfCancellationRequested();

                // Listen before believing the cable is empty.
                var others = await _d.Probe.FindServersAsync(facts.IfIndex, _d.ProbeWindow, armCt).ConfigureAwait(false);
                if (others.Count > 0)
                    return await Abort(session, $"Another DHCP server ({string.Join(", ", others)}) answered on this adapter, so this cable is connected to a real network. NetWorks will not start a second one.");

                session.Facts = facts;
                session.Policy = new LeasePolicy(ip, pool, mask, _d.LeaseSeconds, options.Gateway, options.DnsServers, options.Pxe);
                session.Transport = _d.TransportFactory(facts.IfIndex);

                try
                {
                    session.Transport.Open();
                }
                catch (DhcpPortInUseException ex)
                {
                    return await Abort(session, ex.Message);
                }

                lock (_gate)
                {
                    if (_armCts == null || _armCts.Token != armCt)
                    {
                        // Stopped while checking; the stop has already cleaned up the rest.
                        session.Transport.Dispose();
                        return ArmResult.Fail("Cancelled.");
                    }
                    _session = session;
                    AdapterName = adapterName;
                    ServerIp = ip;
                    PoolIp = pool;
                    Warnings = warnings;
                    OfferedGateway = options.Gateway;
                    OfferedDns = options.DnsServers;
                    IsPxeEnabled = options.Pxe != null;
                    SessionEndsUtc = _d.Clock() + _sessionLimit;
                    State = MicroDhcpState.Armed;
                    Notify(nameof(AdapterName));
                    Notify(nameof(ServerIp));
                    Notify(nameof(PoolIp));
                    Notify(nameof(SessionEndsUtc));
                    Notify(nameof(Warnings));
                    Notify(nameof(IsPxeEnabled));
                }

                session.Loop = Task.Run(() => session.Transport.ReceiveLoopAsync(rx => OnPacketAsync(session, rx), session.Cts.Token));
                session.Guard = _d.GuardFactory(facts, keepGoingBetweenDevices);
                session.Guard.Violation += reason => { _ = DisarmAsync(reason); };
                session.Guard.LinkStateChanged += up => { _ = HandleLinkAsync(session, up); };
                session.Guard.Start();

                if (_d.RunTimer)
                    _timer = new Timer(_ => Tick(_d.Clock()), null, 1000, 1000);

                _d.Log($"Armed on '{adapterName}': server {ip}, will offer {pool}/{mask}; " +
                       (options.Gateway != null || options.DnsServers.Count > 0
                           ? $"gateway {options.Gateway?.ToString() ?? "none"}, DNS {(options.DnsServers.Count > 0 ? string.Join(", ", options.DnsServers) : "none")} will be sent as chosen"
                           : "no gateway or DNS will be sent") +
                       $". Session limit {DescribeLimit(_sessionLimit)}." +
                       (keepGoingBetweenDevices ? " Keep going between devices is ON." : ""),
                    LogLevel.INFO);
                foreach (var w in warnings) _d.Log("Warning: " + w, LogLevel.WARNING);

                return new ArmResult { Ok = true, Warnings = warnings, Message = $"Armed. Waiting for a device on '{adapterName}' to ask for an address." };
            }
            catch (OperationCanceledException)
            {
                return await Abort(session, "Cancelled.");
            }
            catch (Exception ex)
            {
                return await Abort(session, "Could not start: " + ex.Message);
            }
        }

        private async Task<ArmResult> Abort(Session session, string message)
        {
            try
            {
                session.Transport?.Dispose();
            }
            catch
            {
                // The socket may never have been created; there is nothing to release.
            }
            await _d.Firewall.RemoveAsync().ConfigureAwait(false);
            lock (_gate)
            {
                if (ReferenceEquals(_session, session)) _session = null;
                _armCts?.Dispose();
                _armCts = null;
                State = MicroDhcpState.Idle;
            }
            _d.Log("Refused to start: " + message, LogLevel.WARNING);
            return ArmResult.Fail(message);
        }

        // ---- Packet handling ----

        private async Task OnPacketAsync(Session s, ReceivedDhcp rx)
        {
            PolicyResult result;
            lock (_gate)
            {
                if (!ReferenceEquals(_session, s)) return;
                if (_state == MicroDhcpState.Checking || _state == MicroDhcpState.WaitingForCable)
                    return; // Not listening, or about to stop.
                result = s.Policy.Handle(rx.Packet);
            }

            var mac = rx.Packet.ClientMac;
            switch (result.Event)
            {
                case PolicyEvent.ClientSeen:
                    var p = rx.Packet;
                    var info = new ClientInfo
                    {
                        Mac = mac,
                        Vendor = NetWorks.Helpers.OuiVendorLookup.Lookup(mac),
                        HostName = p.HostName,
                        VendorClass = p.VendorClass,
                        ParamRequestList = p.ParamRequestList,
                        Fingerprint = DhcpFingerprint.Describe(mac, p.VendorClass, p.HostName),
                        OtherDevicesOnLink = _d.Neighbors(s.Facts.IfIndex, ServerIp ?? IPAddress.Any),
                    };
                    lock (_gate)
                    {
                        if (!ReferenceEquals(_session, s)) break;
                        Client = info;
                        State = MicroDhcpState.AwaitingConsent;
                    }
                    Notify(nameof(Client));
                    _d.Log($"Device {mac} ({info.Fingerprint}; host '{info.HostName}', vendor class '{info.VendorClass}') asked for an address. Waiting for consent. Other devices on the cable: {info.OtherDevicesOnLink.Count}.", LogLevel.INFO);
                    ClientDiscovered?.Invoke(info);
                    break;

                case PolicyEvent.Offered:
                case PolicyEvent.Acked:
                case PolicyEvent.Nak:
                    if (result.Reply != null)
                        await s.Transport.SendBroadcastAsync(result.Reply, s.Cts.Token).ConfigureAwait(false);
                    LogThrottled(result.Event.ToString() + mac, result.Note + " to " + mac);
                    if (result.Event == PolicyEvent.Acked)
                        OnAcked(s, mac);
                    break;

                case PolicyEvent.Released:
                    lock (_gate)
                    {
                        if (!ReferenceEquals(_session, s)) break;
                        LeaseExpiresUtc = null;
                        State = MicroDhcpState.WaitingForDevice;
                    }
                    Notify(nameof(LeaseExpiresUtc));
                    _d.Log($"{mac} released its address.", LogLevel.INFO);
                    break;

                case PolicyEvent.Declined:
                    // The device reports the offered address is already in use on this
                    // cable. Stop rather than hand it out again.
                    await DisarmAsync($"The device reported that {PoolIp} is already in use on this cable, so something else is answering or holding that address. Check the cabling and try again.").ConfigureAwait(false);
                    break;

                case PolicyEvent.RelayedPacket:
                    await DisarmAsync("A relayed DHCP packet arrived. That means this cable leads to a routed network, not a single device.").ConfigureAwait(false);
                    break;

                case PolicyEvent.OtherClientIgnored:
                    lock (_gate)
                    {
                        if (!ReferenceEquals(_session, s)) break;
                        OtherDeviceCount = s.Policy.OtherMacs.Count;
                    }
                    Notify(nameof(OtherDeviceCount));
                    LogThrottled("other" + mac, result.Note, 60);
                    break;

                default:
                    LogThrottled("misc" + result.Event.ToString() + mac, result.Note, 60);
                    break;
            }
        }

        private void OnAcked(Session s, string mac)
        {
            bool first;
            lock (_gate)
            {
                if (!ReferenceEquals(_session, s)) return;

                // Re-requesting the same address is not a different device, and is not
                // counted twice.
                first = State != MicroDhcpState.Serving;
                if (first && !_served.Any(d => d.Mac == mac))
                {
                    var info = Client;
                    _served.Add(new ServedDevice
                    {
                        Mac = mac,
                        Fingerprint = info?.Fingerprint ?? "",
                        HostName = info?.HostName,
                        Address = PoolIp,
                        GrantedUtc = _d.Clock(),
                    });
                }

                var now = _d.Clock();
                var proposed = now.AddSeconds(_d.LeaseSeconds);
                // The lease timer must not outlive the session.
                LeaseExpiresUtc = SessionEndsUtc.HasValue && proposed > SessionEndsUtc.Value
                    ? SessionEndsUtc
                    : proposed;
                State = MicroDhcpState.Serving;
            }
            Notify(nameof(LeaseExpiresUtc));

            if (first)
            {
                Notify(nameof(DevicesServedCount));
                Notify(nameof(ServedDevices));
                _d.Log($"{mac} now holds {PoolIp}.", LogLevel.INFO);
                if (PoolIp != null) LeaseGranted?.Invoke(mac, PoolIp);
            }
        }

        // ---- Link events ----

        private async Task HandleLinkAsync(Session s, bool up)
        {
            var linkCt = default(CancellationToken);
            int linkGeneration;
            lock (_gate)
            {
                if (!ReferenceEquals(_session, s)) return;
                linkGeneration = ++_linkGeneration;
                try
                {
                    _linkCts?.Cancel();
                }
                catch
                {
                }
                _linkCts?.Dispose();
                _linkCts = null;

                if (!up)
                {
                    s.Policy = s.Policy.CloneFresh();
                    Client = null;
                    LeaseExpiresUtc = null;
                    OtherDeviceCount = 0;
                    State = MicroDhcpState.WaitingForCable;
                }
                else
                {
                    State = MicroDhcpState.Checking;
                    _linkCts = CancellationTokenSource.CreateLinkedTokenSource(s.Cts.Token);
                    linkCt = _linkCts.Token;
                }
            }
            Notify(nameof(Client));
            Notify(nameof(LeaseExpiresUtc));
            Notify(nameof(OtherDeviceCount));

            if (!up)
            {
                _d.Log("Cable unplugged. Waiting for the next device.", LogLevel.INFO);
                return;
            }

            _d.Log("Cable connected. Checking the new cable for another DHCP server before listening.", LogLevel.INFO);
            try
            {
                if (_d.LinkSettleDelay > TimeSpan.Zero)
                    await Task.Delay(_d.LinkSettleDelay, linkCt).ConfigureAwait(false);

                var others = await _d.Probe.FindServersAsync(s.Facts.IfIndex, _d.ProbeWindow, linkCt).ConfigureAwait(false);
                lock (_gate)
                {
                    if (!ReferenceEquals(_session, s) || linkGeneration != _linkGeneration) return;
                }

                if (others.Count > 0)
                {
                    await DisarmAsync("Another DHCP server (" + string.Join(", ", others) + ") answered on the new cable, so it leads to a real network. NetWorks stopped its own server.").ConfigureAwait(false);
                    return;
                }

                lock (_gate)
                {
                    if (!ReferenceEquals(_session, s) || linkGeneration != _linkGeneration) return;
                    State = MicroDhcpState.Armed;
                }
                _d.Log("No other DHCP server on the new cable. Waiting for the next device to ask for an address.", LogLevel.INFO);
            }
            catch (OperationCanceledException)
            {
                // A newer link change or a disarm took over.
            }
            catch (Exception ex)
            {
                _d.Log("Could not check the new cable: " + ex.Message, LogLevel.WARNING);
                await DisarmAsync("Could not check the new cable: " + ex.Message).ConfigureAwait(false);
            }
        }

        // ---- Consent ----

        /// <summary>
        /// Marks the pending device as accepted. This PC then answers that device's next
        /// address request, and no other device's.
        /// </summary>
        public bool AcceptClient()
        {
            lock (_gate)
            {
                if (_state != MicroDhcpState.AwaitingConsent || _session == null || Client == null) return false;
                _session.Policy.Allow(Client.Mac);
                State = MicroDhcpState.WaitingForDevice;
            }
            _d.Log("User accepted device " + Client?.Mac + ". It will be answered on its next request, and nothing else will be.", LogLevel.INFO);
            return true;
        }

        public bool IgnoreClient()
        {
            string mac;
            lock (_gate)
            {
                if (_state != MicroDhcpState.AwaitingConsent || _session == null || Client == null) return false;
                mac = Client.Mac;
                _session.Policy.Ignore(mac);
                Client = null;
                State = MicroDhcpState.Armed;
            }
            Notify(nameof(Client));
            _d.Log("User declined device " + mac + ".", LogLevel.INFO);
            return true;
        }

        /// <summary>
        /// Lets the user keep the server going longer than the preset limit. Extends the
        /// session by another full limit from now.
        /// </summary>
        public void ExtendSession()
        {
            lock (_gate)
            {
                if (_session == null) return;
                SessionEndsUtc = _d.Clock() + _sessionLimit;
                _warnedEnding = false;
            }
            Notify(nameof(SessionEndsUtc));
            _d.Log("User extended the session.", LogLevel.INFO);
        }

        // ---- Timer ----

        public void Tick(DateTime nowUtc)
        {
            string expiredReason = null;
            TimeSpan? warnIn = null;
            lock (_gate)
            {
                if (_session == null) return;

                // Session limit first: it is the hard one, and a lease backed by a dead
                // session is of no use regardless of how healthy it looks.
                if (SessionEndsUtc.HasValue && nowUtc >= SessionEndsUtc.Value)
                {
                    expiredReason = "The " + DescribeLimit(_sessionLimit) + " session limit was reached. Start it again if you still need it.";
                }
                else
                {
                    if (SessionEndsUtc.HasValue && !_warnedEnding
                        && SessionEndsUtc.Value - nowUtc <= EndingSoonWarning)
                    {
                        _warnedEnding = true;
                        warnIn = SessionEndsUtc.Value - nowUtc;
                    }

                    if (_state == MicroDhcpState.Serving && LeaseExpiresUtc.HasValue && nowUtc >= LeaseExpiresUtc.Value)
                    {
                        LeaseExpiresUtc = null;
                        State = MicroDhcpState.WaitingForDevice;
                    }
                }
            }
            if (warnIn.HasValue) SessionEndingSoon?.Invoke(warnIn.Value);
            if (expiredReason != null) _ = DisarmAsync(expiredReason);
        }

        // ---- Disarm ----

        /// <summary>
        /// Stops the server and returns to Idle. Every exit path from the armed state
        /// comes through here, including a failed cable check, the session limit, or
        /// the app shutting down.
        /// </summary>
        public void Disarm(string reason = "Stopped by you.") => _ = DisarmAsync(reason);

        public async Task DisarmAsync(string reason)
        {
            Session session;
            CancellationTokenSource armCts;
            lock (_gate)
            {
                if (_state == MicroDhcpState.Idle) return;
                session = _session;
                _session = null;
                armCts = _armCts;
                _armCts = null;
                try
                {
                    _linkCts?.Cancel();
                }
                catch
                {
                }
                _linkCts?.Dispose();
                _linkCts = null;
                _timer?.Dispose();
                _timer = null;
                LastDisarmReason = reason;
                Client = null;
                LeaseExpiresUtc = null;
                SessionEndsUtc = null;
                OtherDeviceCount = 0;
                Warnings = Array.Empty<string>();
                IsPxeEnabled = false;
                State = MicroDhcpState.Idle;
            }

            try
            {
                armCts?.Cancel();
            }
            catch
            {
            }

            if (session != null)
            {
                try { session.Cts.Cancel(); } catch { }
                try { session.Guard?.Dispose(); } catch { }
                try { session.Transport.Dispose(); } catch { }
            }

            await _d.Firewall.RemoveAsync().ConfigureAwait(false);

            Notify(nameof(Client));
            Notify(nameof(LeaseExpiresUtc));
            Notify(nameof(SessionEndsUtc));
            Notify(nameof(LastDisarmReason));
            Notify(nameof(OtherDeviceCount));
            Notify(nameof(IsPxeEnabled));
            _d.Log("Stopped: " + reason, LogLevel.INFO);
            Disarmed?.Invoke(reason);
        }

        public void DisarmBlocking(string reason)
        {
            // For callers that cannot await, such as shutdown.
            DisarmAsync(reason).GetAwaiter().GetResult();
        }

        private sealed class Session
        {
            public AdapterFacts Facts;
            public LeasePolicy Policy;
            public IDhcpTransport Transport;
            public ILinkGuard Guard;
            public Task Loop;
            public CancellationTokenSource Cts = new CancellationTokenSource();
        }

        /// <summary>
        /// Writes a message at most once per key per <paramref name="seconds"/>
        /// window. Called from the receive loop.
        /// </summary>
        private void LogThrottled(string key, string message, int seconds = 15)
        {
            lock (_gate)
            {
                var now = _d.Clock();
                if (_logThrottle.TryGetValue(key, out var last) && (now - last).TotalSeconds < seconds)
                    return;
                _logThrottle[key] = now;
            }
            _d.Log(message, LogLevel.INFO);
        }

        /// <summary>
        /// Whole hours read as hours; anything else reads as minutes.
        /// </summary>
        public static string DescribeLimit(TimeSpan t)
            => t.TotalMinutes >= 60 && t.TotalMinutes % 60 == 0
                ? ((int)t.TotalHours) + "-hour"
                : ((int)t.TotalMinutes) + "-minute";
    }
}
