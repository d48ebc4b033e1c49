/*
 * Keeps a short history of each adapter's address, gateway, DNS and binding settings in a JSON
 * file, and puts an adapter back to a chosen entry. Captures read the live adapter through a
 * reader function, then, under one lock, load the store (held in memory after the first read),
 * find or create that adapter's history, insert the new state at the front and write the whole
 * store back. ApplyAsync resolves the adapter's present name, records the state before reverting,
 * sets address and DNS, restores bindings and then raises AdapterReverted. Preview and ReadCurrent
 * let a caller show the difference before applying.
 */
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using NetWorks.Helpers;
using NetWorks.Models;

namespace NetWorks.Services;

/// <summary>
/// Remembers what an adapter was set to before it was changed, and hands it back on request.
///
/// The JSON file is deliberately plain so a user can read it and delete it; nothing here is secret.
///
/// Thread safety: access to the shared file and its cached contents is serialised on a private lock.
/// </summary>
public sealed class AdapterSnapshotService
{
    /// <summary>
    /// One shared instance, created on first use and backed by adapter-snapshots.json in
    /// SettingsManager.AppDataPath.
    /// </summary>
    public static AdapterSnapshotService Default => _default.Value;

    /// <summary>How many states to keep per adapter.</summary>
    public const int MaxRecent = 10;

    /// <summary>
    /// Repeated captures of the same adapter within this window are one capture.
    /// The window is short enough that a genuine second change of the same adapter is still kept.
    /// </summary>
    public static readonly TimeSpan SameActionWindow = TimeSpan.FromSeconds(10);

    private static readonly Lazy<AdapterSnapshotService> _default =
        new(() => new AdapterSnapshotService(
            Path.Combine(SettingsManager.AppDataPath, "adapter-snapshots.json")));

    /// <summary>
    /// Raised when a revert actually restored an adapter, with the restored adapter's current
    /// name.
    /// </summary>
    public static event Action<string>? AdapterReverted;

    /// <summary>
    /// How long after a snapshot a NIC Properties change may attach its bindings to that snapshot
    /// instead of recording a new one. See <see cref="CaptureBindingsBeforeChange"/>.
    /// </summary>
    public static readonly TimeSpan BindingsAttachWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Indented output keeps the file readable; the same options are used for reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _file;
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Defaults to ReadFromSystem; the constructor accepts another reader and another clock, so
    /// captures can run without live adapters.
    /// </summary>
    private readonly Func<string, AdapterSnapshot?> _read;
    private readonly object _lock = new();
    /// <summary>
    /// Time of the last capture attempt per adapter, keyed by adapter id, or by name when the id is
    /// empty, ignoring case. It lives only in memory, so the window starts afresh when the process
    /// restarts.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastCapture = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Cached contents of the file; null until Load first runs, then replaced by every Save.
    /// </summary>
    private AdapterSnapshotStore? _store;

    public AdapterSnapshotService(string file, Func<DateTime>? clock = null, Func<string, AdapterSnapshot?>? reader = null)
    {
        _file = file;
        _clock = clock ?? (() => DateTime.UtcNow);
        _read = reader ?? ReadFromSystem;
    }

    /// <summary>
    /// Record the adapter's *current* state before it is changed, when it differs from what was
    /// last recorded. Returns the captured state, or null when nothing could be read or the
    /// capture fell within <see cref="SameActionWindow"/> of the previous one.
    /// </summary>
    public AdapterSnapshot? CaptureBeforeChange(string adapterName, string reason, bool force = false)
    {
        try
        {
            // The adapter is read before the lock is taken, so a slow system query does not hold
            // up other callers.
            var snap = _read(adapterName);
            if (snap is null) return null;
            snap.Reason = reason;

            lock (_lock)
            {
                var now = _clock();
                snap.TakenUtc = now;
                var key = string.IsNullOrEmpty(snap.AdapterId) ? adapterName : snap.AdapterId;

                // The window slides: a skipped capture still moves the last time forward. With
                // captures at 0 s, 8 s and 16 s, the second is dropped (8 < 10) and sets the time
                // to 8 s, so the third is dropped as well (16 − 8 = 8). force skips the check but
                // still records the time.
                if (!force
                    && _lastCapture.TryGetValue(key, out var last)
                    && now - last < SameActionWindow)
                {
                    _lastCapture[key] = now;
                    return null;
                }
                _lastCapture[key] = now;

                var store = Load();
                // Matches by id when the new snapshot has one, otherwise by name ignoring case, so
                // a renamed adapter keeps its history as long as its id is unchanged.
                var existing = store.Adapters.FirstOrDefault(a => a.AdapterId == snap.AdapterId && snap.AdapterId != "")
                               ?? store.Adapters.FirstOrDefault(a => string.Equals(a.Name, snap.Name, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                {
                    existing = new AdapterHistory { AdapterId = snap.AdapterId, Name = snap.Name };
                    store.Adapters.Add(existing);
                }
                // An empty id never overwrites one already known; the name always follows the
                // adapter's current name.
                existing.AdapterId = snap.AdapterId != "" ? snap.AdapterId : existing.AdapterId;
                existing.Name = snap.Name;
                // Set only once. It is a copy so that attaching bindings to a Recent entry later
                // does not alter the first-seen state.
                existing.FirstSeen ??= Clone(snap);

                // Skip to avoid storing the same configuration twice in a row.
                if (!snap.SameConfigAs(existing.Recent.FirstOrDefault()))
                {
                    existing.Recent.Insert(0, snap);
                    // Trims the oldest entries: with 11 entries, RemoveRange(10, 1) drops the last
                    // one.
                    if (existing.Recent.Count > MaxRecent)
                        existing.Recent.RemoveRange(MaxRecent, existing.Recent.Count - MaxRecent);
                }
                // Saved even when the state matched the newest entry, because the id and name may
                // have been refreshed. The snapshot is returned in either case.
                Save(store);
                return snap;
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.WriteLogAsync($"AdapterSnapshot capture failed for '{adapterName}': {ex.Message}", LogLevel.WARNING);
            return null;
        }
    }

    /// <summary>
    /// True when <paramref name="wanted"/>, what the user asked to be in effect, differs from
    /// <paramref name="current"/>, what is on the adapter now.
    /// </summary>
    public static bool WouldChangeBindings(
        IEnumerable<NicBindingInfo> current,
        IEnumerable<NicBindingInfo> wanted)
        => AdapterSnapshot.BindingChanges(ToSnapshotBindings(current), ToSnapshotBindings(wanted)).Count > 0;

    /// <summary>The bindings in the form a snapshot stores them.</summary>
    public static List<SnapshotBinding> ToSnapshotBindings(IEnumerable<NicBindingInfo> bindings)
        => bindings
            .Select(b => new SnapshotBinding { ComponentId = b.ComponentId, DisplayName = b.DisplayName, Enabled = b.Enabled })
            .ToList();

    /// <summary>
    /// Record the adapter's NIC Properties bindings before they are changed.
    ///
    /// When the newest snapshot for the adapter was taken within <see cref="BindingsAttachWindow"/>
    /// and has no bindings of its own, the bindings are attached to it; otherwise a new snapshot
    /// carrying them is recorded.
    /// </summary>
    public void CaptureBindingsBeforeChange(
        string adapterName,
        string reason,
        IEnumerable<NicBindingInfo> currentBindings)
    {
        try
        {
            var set = ToSnapshotBindings(currentBindings);
            // An empty binding list records nothing and leaves the history unchanged.
            if (set.Count == 0) return;

            lock (_lock)
            {
                // Unlike CaptureBeforeChange, this read runs inside the lock, and the result is
                // never checked against SameActionWindow or the newest entry's configuration.
                var current = _read(adapterName);
                if (current is null) return;

                var now = _clock();
                var store = Load();
                var existing = Find(store, current.AdapterId, current.Name);
                var newest = existing?.Recent.FirstOrDefault();

                // Attaches only to a newest entry that has no bindings of its own and is at most
                // BindingsAttachWindow old. A snapshot taken 90 seconds earlier gets the bindings
                // added; one taken three minutes earlier is left as it is and a new entry is
                // recorded.
                if (newest is not null
                    && newest.Bindings.Count == 0
                    && now - newest.TakenUtc <= BindingsAttachWindow)
                {
                    newest.Bindings = set;
                    Save(store);
                    return;
                }

                current.Reason = reason;
                current.TakenUtc = now;
                current.Bindings = set;

                if (existing is null)
                {
                    existing = new AdapterHistory { AdapterId = current.AdapterId, Name = current.Name };
                    store.Adapters.Add(existing);
                }
                existing.AdapterId = current.AdapterId != "" ? current.AdapterId : existing.AdapterId;
                existing.Name = current.Name;
                existing.FirstSeen ??= Clone(current);

                // Always inserted at the front, even when the address settings match the newest
                // entry, because this entry carries the bindings.
                existing.Recent.Insert(0, current);
                if (existing.Recent.Count > MaxRecent)
                    existing.Recent.RemoveRange(MaxRecent, existing.Recent.Count - MaxRecent);

                Save(store);
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.WriteLogAsync(
                $"AdapterSnapshot NIC Properties capture failed for '{adapterName}': {ex.Message}",
                LogLevel.WARNING);
        }
    }

    /// <summary>Recent states for an adapter, newest first.</summary>
    public IReadOnlyList<AdapterSnapshot> History(string? adapterId, string adapterName)
    {
        // Returns a new list, so later inserts do not show up in it. It is empty when the adapter
        // has no history.
        lock (_lock) return Find(Load(forReading: true), adapterId, adapterName)?.Recent.ToList() ?? [];
    }

    public AdapterSnapshot? Latest(string? adapterId, string adapterName)
        => History(adapterId, adapterName).FirstOrDefault();

    public AdapterSnapshot? FirstSeen(string? adapterId, string adapterName)
    {
        // The earliest state recorded for the adapter, or null when it has none.
        lock (_lock) return Find(Load(forReading: true), adapterId, adapterName)?.FirstSeen;
    }

    /// <summary>
    /// What the restore would restore, versus what the adapter has now, and whether the
    /// restore would change anything at all.
    /// </summary>
    public static RevertPreview Preview(AdapterSnapshot? current, AdapterSnapshot target)
    {
        // Given a null current, the binding text is whatever DescribeBindingChanges gives for a
        // missing current state.
        var nicChanges = target.DescribeBindingChanges(current);

        // NothingToChange is false whenever the current state is unknown, so the caller still
        // offers the restore.
        return new RevertPreview
        {
            CurrentText = current?.Describe() ?? "(unknown)",
            RestoreText = target.Describe(),
            TakenUtc = target.TakenUtc,
            NicChanges = nicChanges,
            NothingToChange = current is not null && current.SameConfigAs(target)
        };
    }

    /// <summary>The adapter as it is now, for the preview. Null when it is not present.</summary>
    public AdapterSnapshot? ReadCurrent(string adapterName)
    {
        // Any failure while reading is reported as the adapter being absent.
        try { return _read(adapterName); } catch { return null; }
    }

    /// <summary>
    /// Put an adapter back the way it was.
    ///
    /// The current state is itself captured first ("Before revert"), so the restore can be
    /// undone from the same history.
    ///
    /// A snapshot that recorded NIC Properties bindings also has them put back; a snapshot
    /// without bindings leaves them alone.
    /// </summary>
    public async Task<CommandResult> ApplyAsync(NetworkAdapterService svc, AdapterSnapshot target)
    {
        // The snapshot's name may be out of date. An empty result means the adapter could not be
        // found, and nothing is changed.
        var name = ResolveCurrentName(target);
        if (string.IsNullOrEmpty(name))
            return new CommandResult { Success = false, Error = "That adapter is no longer present." };
        if (!SecurityValidator.IsSafeAdapterName(name))
            return new CommandResult { Success = false, Error = "That adapter name cannot be used." };

        List<NicBindingInfo>? bindingsNow = null;
        // Bindings are read only when the target recorded some. If the read fails, bindings are
        // neither captured nor restored, but the address part of the revert still runs.
        if (target.Bindings.Count > 0)
        {
            try { bindingsNow = await svc.GetAdapterBindingsAsync(name).ConfigureAwait(false); }
            catch { bindingsNow = null; }
        }

        // force bypasses SameActionWindow so the state before the revert is always considered,
        // even right after another capture. The binding capture that follows usually attaches to
        // this new entry, because it has no bindings and was just taken.
        CaptureBeforeChange(name, "Before revert", force: true);
        if (bindingsNow is { Count: > 0 })
            CaptureBindingsBeforeChange(name, "Before revert", bindingsNow);

        CommandResult res;
        if (target.IsDhcp)
        {
            res = await svc.SetDhcpAsync(name).ConfigureAwait(false);
            // Only the first two DNS entries are applied, and only when the snapshot recorded DNS
            // as set by hand.
            if (res.Success && target.DnsIsStatic && target.Dns.Count > 0)
                await svc.SetDnsServersAsync(name, target.Dns.ElementAtOrDefault(0), target.Dns.ElementAtOrDefault(1)).ConfigureAwait(false);
        }
        else
        {
            // An empty or blank gateway is passed as null.
            res = await svc.SetStaticIpAsync(name, target.IPv4, target.SubnetMask, string.IsNullOrWhiteSpace(target.Gateway) ? null : target.Gateway).ConfigureAwait(false);
            if (res.Success)
            {
                if (target.DnsIsStatic && target.Dns.Count > 0)
                    await svc.SetDnsServersAsync(name, target.Dns.ElementAtOrDefault(0), target.Dns.ElementAtOrDefault(1)).ConfigureAwait(false);
                else
                    await svc.SetDnsServersAsync(name, null, null).ConfigureAwait(false);
            }
        }

        // Bindings are restored only after the address step succeeded and the current bindings
        // were read. The result returned is that of the address call alone.
        if (res.Success && bindingsNow is not null)
            await RestoreBindingsAsync(svc, name, bindingsNow, target).ConfigureAwait(false);

        if (res.Success)
        {
            // Raised with the name the adapter has now, not the name in the snapshot.
            try { AdapterReverted?.Invoke(name); } catch { /* a subscriber must not break the revert */ }
        }
        return res;
    }

    private static async Task RestoreBindingsAsync(
        NetworkAdapterService svc, string adapterName, List<NicBindingInfo> now, AdapterSnapshot target)
    {
        try
        {
            // Only the differences from the current bindings to the target are applied. b.To is
            // the enabled state to set, and components the target never recorded are left alone.
            var changes = AdapterSnapshot.BindingChanges(
                ToSnapshotBindings(now),
                target.Bindings);

            var done = 0;
            var failed = 0;
            foreach (var b in changes)
            {
                var r = await svc.SetAdapterBindingAsync(adapterName, b.ComponentId, b.To).ConfigureAwait(false);
                if (r.Success) done++; else failed++;
            }

            // Nothing is logged when the bindings already matched. Errors are logged and never
            // thrown, so they cannot turn a successful address restore into a failure.
            if (changes.Count > 0)
            {
                LogService.Instance.WriteLogAsync(
                    failed == 0
                        ? $"Revert: put {done} NIC Properties setting(s) back on '{adapterName}'."
                        : $"Revert: {done} NIC Properties setting(s) put back on '{adapterName}', {failed} failed (NetWorks may need to run as Administrator).",
                    failed == 0 ? LogLevel.INFO : LogLevel.WARNING);
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.WriteLogAsync(
                $"Revert: NIC Properties could not be restored on '{adapterName}': {ex.Message}",
                LogLevel.WARNING);
        }
    }

    /// <summary>The adapter's name as it is now, which may have changed since the snapshot was taken.</summary>
    private string ResolveCurrentName(AdapterSnapshot target)
    {
        try
        {
            // The id is tried first because it survives a rename; the name is the fallback for
            // snapshots without an id or whose id is no longer present.
            if (!string.IsNullOrEmpty(target.AdapterId))
            {
                var byId = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => string.Equals(n.Id, target.AdapterId, StringComparison.OrdinalIgnoreCase));
                if (byId is not null) return byId.Name;
            }
            return NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => string.Equals(n.Name, target.Name, StringComparison.OrdinalIgnoreCase))?.Name ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Id match ignores case and wins when found. With no id match and an empty name, the result is
    /// null rather than the first adapter without a name.
    /// </summary>
    private static AdapterHistory? Find(AdapterSnapshotStore store, string? id, string name)
    {
        var hit = !string.IsNullOrEmpty(id)
            ? store.Adapters.FirstOrDefault(a => string.Equals(a.AdapterId, id, StringComparison.OrdinalIgnoreCase))
            : null;
        if (hit is not null) return hit;
        if (string.IsNullOrEmpty(name)) return null;
        return store.Adapters.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Copies the DNS and binding lists, so changes to the original snapshot's lists do not reach
    /// the copy.
    /// </summary>
    private static AdapterSnapshot Clone(AdapterSnapshot s) => new()
    {
        AdapterId = s.AdapterId,
        Name = s.Name,
        TakenUtc = s.TakenUtc,
        Reason = s.Reason,
        IsDhcp = s.IsDhcp,
        IPv4 = s.IPv4,
        SubnetMask = s.SubnetMask,
        Gateway = s.Gateway,
        DnsIsStatic = s.DnsIsStatic,
        Dns = [.. s.Dns],
        Bindings = s.Bindings.Select(b => new SnapshotBinding { ComponentId = b.ComponentId, DisplayName = b.DisplayName, Enabled = b.Enabled }).ToList()
    };

    /// <summary>
    /// Callers hold _lock. The file is read at most once per instance, so changes made to the file
    /// from outside are not seen afterwards. A missing file or one that does not parse gives an
    /// empty store, which the next Save writes over the file. A file that cannot be read throws
    /// for a capture and gives an empty store <paramref name="forReading"/>; either way nothing is
    /// cached, so the next call reads it again.
    /// </summary>
    private AdapterSnapshotStore Load(bool forReading = false)
    {
        if (_store is not null) return _store;
        try
        {
            if (File.Exists(_file))
                _store = JsonSerializer.Deserialize<AdapterSnapshotStore>(File.ReadAllText(_file), JsonOptions);
        }
        catch (JsonException) { _store = null; }
        catch when (forReading) { return new AdapterSnapshotStore(); }
        return _store ??= new AdapterSnapshotStore();
    }

    private void Save(AdapterSnapshotStore store)
    {
        // The cache is updated first, so later loads return what was just saved.
        _store = store;
        var dir = Path.GetDirectoryName(_file);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The full text is written to a side file and then swapped in with File.Replace, or moved
        // into place on the first save. A write that stops partway leaves the previous file
        // untouched.
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(store, JsonOptions));
        if (File.Exists(_file)) File.Replace(tmp, _file, null);
        else File.Move(tmp, _file);
    }

    /// <summary>
    /// Reads the named adapter's current state on this machine. Null when it is not present.
    /// </summary>
    public static AdapterSnapshot? ReadFromSystem(string adapterName)
    {
        var nic = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => string.Equals(n.Name, adapterName, StringComparison.OrdinalIgnoreCase));
        if (nic is null) return null;

        var props = nic.GetIPProperties();
        var v4Addrs = props.UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork).ToList();
        // Prefers an address outside 169.254, the link-local range used when no address was
        // assigned, and falls back to the first IPv4 address.
        var ipv4 = v4Addrs.FirstOrDefault(u => !u.Address.ToString().StartsWith("169.254", StringComparison.Ordinal))
                   ?? v4Addrs.FirstOrDefault();

        bool isDhcp = false;
        try
        {
            // Left false when the adapter has no IPv4 or when the query throws.
            isDhcp = nic.Supports(NetworkInterfaceComponent.IPv4) && props.GetIPv4Properties()?.IsDhcpEnabled == true;
            // Origin is the fallback: a static address can survive DHCP being switched on.
            if (isDhcp && ipv4 is not null && ipv4.PrefixOrigin == PrefixOrigin.Manual) isDhcp = false;
        }
        catch (NetworkInformationException) { }

        bool dnsIsStatic = false;
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + nic.Id);
            // A non-empty NameServer value under the adapter's Tcpip interface key is taken to
            // mean DNS was set by hand. A missing key or a read error leaves the value false.
            dnsIsStatic = !string.IsNullOrWhiteSpace(key?.GetValue("NameServer") as string);
        }
        catch { }

        return new AdapterSnapshot
        {
            AdapterId = nic.Id,
            Name = nic.Name,
            IsDhcp = isDhcp,
            IPv4 = ipv4?.Address.ToString() ?? "",
            SubnetMask = ipv4?.IPv4Mask?.ToString() ?? "",
            Gateway = props.GatewayAddresses
                .FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))?.Address.ToString() ?? "",
            DnsIsStatic = dnsIsStatic,
            Dns = props.DnsAddresses.Where(d => d.AddressFamily == AddressFamily.InterNetwork).Select(d => d.ToString()).ToList()
        };
    }
}

/// <summary>What the restore would restore, versus what the adapter has now.</summary>
public sealed class RevertPreview
{
    public string CurrentText { get; init; } = "";
    public string RestoreText { get; init; } = "";
    public DateTime TakenUtc { get; init; }
    /// <summary>
    /// True only when the current state was read and has the same configuration as the target.
    /// </summary>
    public bool NothingToChange { get; init; }

    /// <summary>NIC Properties changes the restore would make (empty when the snapshot recorded none).</summary>
    public List<string> NicChanges { get; init; } = new();
}
