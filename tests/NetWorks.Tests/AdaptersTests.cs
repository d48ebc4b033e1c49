/*
 * Tests of the adapters area's logic: adapter kinds and the list's visibility rule, the netsh /
 * ipconfig / powershell jobs of NetworkAdapterService run against the recording stand-ins in
 * stubs/WindowsCommands, presets saved, imported, backed up and restored in the test data folder
 * with the free limit, the snapshot history and revert preview, NicPreview, the IP editor's refresh
 * rule and SecurityValidator's refusals.
 */
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;
using Xunit;

namespace NetWorks.Tests
{
    public class AdaptersTests
    {
        // ── Adapter kinds and visibility ────────────────────────────────────────────────────

        [Theory]
        [InlineData("Ethernet", "Intel(R) Ethernet Connection I219-LM", NetworkInterfaceType.Ethernet, AdapterKind.Physical)]
        [InlineData("Wi-Fi", "Intel(R) Wi-Fi 6 AX201 160MHz", NetworkInterfaceType.Wireless80211, AdapterKind.Wireless)]
        [InlineData("Ethernet 3", "Cisco AnyConnect Secure Mobility Client Virtual Miniport Adapter", NetworkInterfaceType.Ethernet, AdapterKind.Vpn)]
        [InlineData("vEthernet (Default Switch)", "Hyper-V Virtual Ethernet Adapter", NetworkInterfaceType.Ethernet, AdapterKind.HyperVHostOnly)]
        [InlineData("Bluetooth Network Connection", "Bluetooth Device (Personal Area Network)", NetworkInterfaceType.Ethernet, AdapterKind.Bluetooth)]
        [InlineData("Local Area Connection* 2", "WAN Miniport (IP)", NetworkInterfaceType.Ethernet, AdapterKind.Noise)]
        [InlineData("Local Area Connection* 10", "Microsoft Wi-Fi Direct Virtual Adapter", NetworkInterfaceType.Wireless80211, AdapterKind.P2p)]
        public void Classifier_DecidesKindFromNameDescriptionAndType(string name, string description, NetworkInterfaceType type, AdapterKind expected)
        {
            // The VPN and Hyper-V cases both have the Ethernet type, so the name and description,
            // not the interface type alone, decide the kind.
            Assert.Equal(expected, AdapterClassifier.Classify(name, description, type));
        }

        [Fact]
        public void Classifier_HidesOnlyEnabledPhysicalAdaptersWithNoConnector()
        {
            // Only an exact false in the third argument hides the adapter here; null leaves it
            // shown.
            Assert.True(AdapterClassifier.IsGhostWithoutConnector(NetworkInterfaceType.Ethernet, true, false, AdapterKind.Physical));
            Assert.False(AdapterClassifier.IsGhostWithoutConnector(NetworkInterfaceType.Ethernet, true, null, AdapterKind.Physical));
            // The same values with the Vpn kind are not hidden.
            Assert.False(AdapterClassifier.IsGhostWithoutConnector(NetworkInterfaceType.Ethernet, true, false, AdapterKind.Vpn));
        }

        [Fact]
        public void Visibility_ShowsPrimaryAdaptersFirstAndCountsTheHiddenOnes()
        {
            // The input order is VPN, Wi-Fi, Ethernet, Bluetooth. Wi-Fi is Down and the other
            // three are Up.
            var list = new List<NetworkAdapterInfo>
            {
                new() { Name = "VPN", Kind = AdapterKind.Vpn, Status = OperationalStatus.Up },
                new() { Name = "Wi-Fi", Kind = AdapterKind.Wireless, Status = OperationalStatus.Down },
                new() { Name = "Ethernet", Kind = AdapterKind.Physical, Status = OperationalStatus.Up },
                new() { Name = "Bluetooth", Kind = AdapterKind.Bluetooth, Status = OperationalStatus.Up },
            };

            // With default options only Physical and Wireless count as primary. The Bluetooth
            // option is the single difference between the two calls.
            var plain = AdapterVisibility.Apply(list, new AdapterListOptions());
            var withBluetooth = AdapterVisibility.Apply(list, new AdapterListOptions { IncludeBluetooth = true });

            // Ethernet comes out ahead of Wi-Fi even though it follows Wi-Fi in the input.
            Assert.Equal(new[] { "Ethernet", "Wi-Fi" }, plain.Adapters.Select(a => a.Name));
            // The hidden count is 2, for VPN and Bluetooth.
            Assert.Equal(2, plain.HiddenOtherCount);
            Assert.Contains(withBluetooth.Adapters, a => a.Name == "Bluetooth");
            // IncludeBluetooth brings back only Bluetooth; VPN stays hidden.
            Assert.DoesNotContain(withBluetooth.Adapters, a => a.Name == "VPN");
        }

        [Fact]
        public void Visibility_ShowsEverythingWhenNoPrimaryAdapterExists()
        {
            var list = new List<NetworkAdapterInfo> { new() { Name = "VPN", Kind = AdapterKind.Vpn } };

            var result = AdapterVisibility.Apply(list, new AdapterListOptions());

            // With no Physical or Wireless adapter in the list, the lone VPN is shown instead of
            // an empty list, and the flag records that the fallback was used.
            Assert.True(result.UsedZeroAdapterFallback);
            Assert.Single(result.Adapters);
        }

        // ── netsh / ipconfig / powershell through the recording stand-ins ───────────────────

        /// <summary>Runs a job with stubs/WindowsCommands first on PATH and returns the command lines it ran.</summary>
        private static async Task<List<string>> RecordCommandsAsync(Func<NetworkAdapterService, Task> job,
            [System.Runtime.CompilerServices.CallerFilePath] string thisFile = "")
        {
            // This file is tests/NetWorks.Tests/AdaptersTests.cs; the stand-ins are in stubs/ at the root.
            var dir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile), "..", ".."));
            Assert.True(Directory.Exists(Path.Combine(dir, "stubs", "WindowsCommands")));

            // The scripts are copied so they can be marked executable whatever the checkout kept.
            var bin = Path.Combine(TestEnvironment.Root, "bin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(bin);
            foreach (var script in Directory.GetFiles(Path.Combine(dir, "stubs", "WindowsCommands")))
            {
                var copy = Path.Combine(bin, Path.GetFileName(script));
                File.Copy(script, copy);
                // SetUnixFileMode needs a Unix-like system, so these command tests are meant to
                // run there.
                File.SetUnixFileMode(copy, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }

            var log = Path.Combine(bin, "commands.log");
            var oldPath = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + oldPath);
            // This names the log that the test reads back; each logged line is one command that
            // was run.
            Environment.SetEnvironmentVariable("NW_CMD_LOG", log);
            try
            {
                await job(new NetworkAdapterService());
            }
            finally
            {
                // Restored even when the job throws, so later tests see the original PATH.
                Environment.SetEnvironmentVariable("PATH", oldPath);
                Environment.SetEnvironmentVariable("NW_CMD_LOG", null);
            }
            // If no log file exists, no command was run, and the result is an empty list.
            return File.Exists(log) ? File.ReadAllLines(log).ToList() : new List<string>();
        }

        [Fact]
        public async Task Service_SetsStaticIpWithDns()
        {
            var lines = await RecordCommandsAsync(async svc =>
            {
                // The address is set first and must succeed before the DNS servers are written.
                var r = await svc.SetStaticIpAsync("Lab LAN", "192.168.50.10", "255.255.255.0", "192.168.50.1");
                Assert.True(r.Success);
                await svc.SetDnsServersAsync("Lab LAN", "192.168.50.1", "192.168.50.2");
            });

            // The first DNS server replaces the list with "set dns … static", and the second is
            // appended with "add dns … index=2". Both use validate=no.
            Assert.Equal(new[]
            {
                "netsh interface ip set address Lab LAN static 192.168.50.10 255.255.255.0 192.168.50.1",
                "netsh interface ip set dns Lab LAN static 192.168.50.1 validate=no",
                "netsh interface ip add dns Lab LAN 192.168.50.2 index=2 validate=no",
            }, lines);
        }

        [Fact]
        public async Task Service_SwitchesToDhcp()
        {
            var lines = await RecordCommandsAsync(svc => svc.SetDhcpAsync("Lab LAN"));

            // Both the address and DNS go back to DHCP through netsh before the PowerShell step.
            Assert.Equal("netsh interface ip set address Lab LAN dhcp", lines[0]);
            Assert.Equal("netsh interface ip set dns Lab LAN dhcp", lines[1]);
            // Only the start of the line is checked, because the PowerShell command goes on past
            // this prefix.
            Assert.StartsWith("powershell -Command Set-NetIPInterface -InterfaceAlias 'Lab LAN' -Dhcp Enabled", lines[2]);
        }

        [Fact]
        public async Task Service_AddsSecondaryAddressAndFlushesDns()
        {
            var lines = await RecordCommandsAsync(async svc =>
            {
                await svc.AddIpAddressAsync("Lab LAN", "10.77.77.50", "255.255.255.0");
                await svc.FlushDnsAsync();
            });

            // Flushing DNS runs two commands: netsh clears the ARP cache, then ipconfig flushes
            // the resolver cache.
            Assert.Equal(new[]
            {
                "netsh interface ip add address Lab LAN 10.77.77.50 255.255.255.0",
                "netsh interface ip delete arpcache",
                "ipconfig /flushdns",
            }, lines);
        }

        [Fact]
        public async Task Service_DisablesRenamesAndResetsTheStack()
        {
            var lines = await RecordCommandsAsync(async svc =>
            {
                await svc.ToggleAdapterAsync("Lab LAN", false);
                await svc.RenameAdapterAsync("Lab LAN", "Bob's LAN");
                await svc.ResetStackAsync();
            });

            // Inside PowerShell's single quotes an apostrophe is written twice, so the new name
            // Bob's LAN becomes 'Bob''s LAN'. One ToggleAdapterAsync false call yields
            // Disable-NetAdapter, and ResetStackAsync yields two netsh resets.
            Assert.Equal(new[]
            {
                "powershell -Command Disable-NetAdapter -Name 'Lab LAN' -Confirm:$false",
                "powershell -Command Rename-NetAdapter -Name 'Lab LAN' -NewName 'Bob''s LAN' -Confirm:$false",
                "netsh int ip reset",
                "netsh winsock reset",
            }, lines);
        }

        [Fact]
        public async Task Service_PassesApostropheInAdapterNameToNetshUnchanged()
        {
            // netsh takes the apostrophe as typed; doubling it is PowerShell's quoting, not netsh's.
            var lines = await RecordCommandsAsync(svc => svc.DeleteWifiProfileAsync("Bob's Wi-Fi", "LabNet"));

            // Only one command is run, and the adapter name passes through with its single
            // apostrophe.
            Assert.Equal("netsh wlan delete profile name=LabNet interface=Bob's Wi-Fi", lines.Single());
        }

        [Fact]
        public async Task Service_ListsWifiChoicesFromSavedProfilesAndNetworksInRange()
        {
            // The stand-in prints this for both netsh calls; each parser takes only its own lines.
            var output = Path.Combine(TestEnvironment.Root, "wlan-" + Guid.NewGuid().ToString("N") + ".txt");
            // One line is a saved-profile entry (Office). Two are networks in range: Guest, which
            // is open, and an unnamed one, which is secured.
            File.WriteAllText(output, string.Join("\r\n",
                "    All User Profile     : Office",
                "SSID 1 : Guest",
                "    Network type            : Infrastructure",
                "    Authentication          : Open",
                "SSID 2 : ",
                "    Network type            : Infrastructure",
                "    Authentication          : WPA2-Personal",
                ""));
            List<WifiNetworkChoice> choices = null;
            Environment.SetEnvironmentVariable("NW_CMD_OUTPUT", output);
            // The job stores its result through the closure, because RecordCommandsAsync returns
            // only the logged commands.
            try { await RecordCommandsAsync(async svc => choices = await svc.GetWifiNetworkChoicesAsync("Wi-Fi")); }
            finally { Environment.SetEnvironmentVariable("NW_CMD_OUTPUT", null); }

            // The hidden network's empty SSID is left out, not taken from the line after it.
            Assert.Equal(new[] { "Guest", "Office" }, choices.Select(c => c.Ssid));
            // Guest's Authentication line reads Open, which is why its choice is marked open.
            Assert.True(choices[0].IsOpen);
        }

        // ── Presets ─────────────────────────────────────────────────────────────────────────

        private static PresetService FreshPresetService()
        {
            // Deleting the file makes the next load start from the service's defaults instead of
            // presets left by earlier tests.
            var svc = new PresetService();
            if (File.Exists(svc.GetPresetsFilePath())) File.Delete(svc.GetPresetsFilePath());
            return svc;
        }

        /// <summary>
        /// One secondary address in address/mask form is included, so its text must survive the
        /// round trip exactly.
        /// </summary>
        private static PresetItem Custom(string name) => new()
        {
            Name = name, IpAddress = "10.1.1.10", SubnetMask = "255.255.255.0", Target = "10.1.1.1",
            SecondaryIps = new List<string> { "10.2.2.10/255.255.255.0" }
        };

        [Fact]
        public async Task Presets_SaveLoadBackupAndRestoreRoundTrip()
        {
            var svc = FreshPresetService();
            await svc.SavePresetAsync(Custom("Lab Switch"));

            var loaded = (await svc.LoadPresetsAsync()).Single(p => p.Name == "Lab Switch");
            Assert.Equal("10.1.1.10", loaded.IpAddress);
            // The secondary address comes back in the same address/mask form.
            Assert.Equal("10.2.2.10/255.255.255.0", loaded.SecondaryIps.Single());

            var backup = Path.Combine(TestEnvironment.Root, "presets-backup.json");
            // The backup is taken while the preset exists, so restoring it must bring the preset
            // back after the delete.
            File.Copy(svc.GetPresetsFilePath(), backup, true);
            await svc.DeletePresetAsync("Lab Switch");
            Assert.DoesNotContain(await svc.LoadPresetsAsync(), p => p.Name == "Lab Switch");

            // The return value is the number of presets restored: 1 here, the single custom preset
            // in the backup.
            int restored = await svc.RestorePresetsFromFileAsync(backup);

            Assert.Equal(1, restored);
            Assert.Contains(await svc.LoadPresetsAsync(), p => p.Name == "Lab Switch" && p.Target == "10.1.1.1");
        }

        [Fact]
        public async Task Presets_MobaXtermImportAddsThenRefreshesItsOwnEntries()
        {
            var svc = FreshPresetService();
            await svc.SavePresetAsync(Custom("sw2"));
            var ini = Path.Combine(TestEnvironment.Root, "MobaXterm.ini");
            File.WriteAllText(ini, "[Bookmarks]\nSubRep=\nsw1=#109#0%127.0.0.1%2222%admin%\nsw2=#109#0%127.0.0.2%22%admin%\n");

            // The first element moves from 1 to 0 and the second from 0 to 1 when sw1 is imported
            // again. The third stays 1 both times, matching sw2, whose name belongs to a custom
            // preset.
            Assert.Equal((1, 0, 1, 0), await svc.ImportMobaXtermSessionsAsync(ini));
            Assert.Equal((0, 1, 1, 0), await svc.ImportMobaXtermSessionsAsync(ini));

            var presets = await svc.LoadPresetsAsync();
            Assert.Contains(presets, p => p.Name == "sw1" && p.Target == "127.0.0.1:2222" && p.PresetType == "MobaXterm Import");
            Assert.Contains(presets, p => p.Name == "sw2" && p.Target == "10.1.1.1");
        }

        [Fact]
        public async Task Presets_FreeUserCannotSaveAThirdCustomPreset()
        {
            // These tests assume no Pro licence is active, so the free limit applies.
            Assert.False(LicenseManager.IsPro);
            var svc = FreshPresetService();
            await svc.SavePresetAsync(Custom("One"));
            await svc.SavePresetAsync(Custom("Two"));

            // The upgrade prompt needs WPF, which is absent here, so the refusal ends in an exception;
            // what counts is that nothing was saved.
            try { await svc.SavePresetAsync(Custom("Three")); } catch { }

            var names = (await svc.LoadPresetsAsync()).Select(p => p.Name).ToList();
            Assert.Contains("Two", names);
            // The first two presets stay; only the third is missing.
            Assert.DoesNotContain("Three", names);
        }

        [Fact]
        public async Task Presets_HeaderItemsAreNeitherDeletedNorCountedAsCustom()
        {
            var svc = FreshPresetService();
            // A fresh file already holds header rows, which are marked IsSeparator.
            Assert.Contains(await svc.LoadPresetsAsync(), p => p.IsSeparator);

            // The header rows neither count as custom presets to delete nor keep the list from ever
            // being empty.
            Assert.True(await svc.IsDatabaseEmptyAsync());
            // Header rows are not deleted, and the count of deleted presets is 0.
            Assert.Equal(0, await svc.DeleteAllCustomPresetsAsync());

            await svc.SavePresetAsync(Custom("Lab Switch"));
            Assert.False(await svc.IsDatabaseEmptyAsync());
            // After one custom preset is saved, exactly that one is deleted.
            Assert.Equal(1, await svc.DeleteAllCustomPresetsAsync());
        }

        [Fact]
        public async Task Presets_NamelessEntryOrUnreadableFile_NeverCostsTheUsersPresets()
        {
            var svc = FreshPresetService();
            await svc.SavePresetAsync(Custom("Lab Switch"));
            var file = svc.GetPresetsFilePath();

            // An entry whose name is null is dropped; the others load and survive the next save.
            File.WriteAllText(file, File.ReadAllText(file).TrimEnd().TrimEnd(']') + ",{\"Name\":null,\"Target\":\"10.9.9.9\"}]");
            // The save rewrites the file. Lab Switch must still be there afterwards, alongside the
            // new sw2.
            await svc.SavePresetAsync(Custom("sw2"));
            var names = (await svc.LoadPresetsAsync()).Select(p => p.Name).ToList();
            Assert.Contains("Lab Switch", names);
            Assert.Contains("sw2", names);

            // A file that does not parse is left as it is, not rewritten with the defaults.
            File.WriteAllText(file, "[ not json");
            // The save stops with an exception rather than replacing the file it could not read.
            await Assert.ThrowsAsync<InvalidOperationException>(() => svc.SavePresetAsync(Custom("sw3")));
            Assert.Equal("[ not json", File.ReadAllText(file));
        }

        // ── Snapshots and revert ────────────────────────────────────────────────────────────

        private static AdapterSnapshot Snap(string ip, bool dhcp = false) => new()
        {
            AdapterId = "{A1}", Name = "Ethernet", IsDhcp = dhcp, IPv4 = ip, SubnetMask = "255.255.255.0"
        };

        [Fact]
        public void Snapshots_KeepHistoryNewestFirstAndSkipRepeatsWithinTheWindow()
        {
            // Each run writes its own snapshot file, so history from another run cannot leak in.
            var file = Path.Combine(TestEnvironment.Root, "snap-" + Guid.NewGuid().ToString("N") + ".json");
            var now = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            var live = Snap("10.0.0.1");
            // The clock and the live-reading function are captured lambdas, so changing now and
            // live later changes what the service sees. Clone gives it a separate copy on each
            // reading.
            var svc = new AdapterSnapshotService(file, () => now, _ => Clone(live));

            // Stored at 12:00:00: 10.0.0.1.
            svc.CaptureBeforeChange("Ethernet", "Set IP");
            now = now.AddSeconds(5);
            live = Snap("10.0.0.2");
            Assert.Null(svc.CaptureBeforeChange("Ethernet", "Set IP")); // inside the 10 s window
            now = now.AddSeconds(30);
            svc.CaptureBeforeChange("Ethernet", "Set IP");
            now = now.AddSeconds(30);
            live = Snap("", dhcp: true);
            // At +65 s the DHCP state is stored, giving three entries in all.
            svc.CaptureBeforeChange("Ethernet", "Reset to DHCP");

            // A second instance reads only the file, which shows the history was saved to disk.
            var reread = new AdapterSnapshotService(file);
            var history = reread.History("{A1}", "Ethernet");
            Assert.Equal(new[] { "DHCP", "10.0.0.2", "10.0.0.1" }, history.Select(h => h.IsDhcp ? "DHCP" : h.IPv4));
            // FirstSeen returns the oldest entry, the state before the first change.
            Assert.Equal("10.0.0.1", reread.FirstSeen("{A1}", "Ethernet").IPv4);
        }

        /// <summary>
        /// ToList copies the bindings list, so a stored snapshot does not share its list with the
        /// live reading.
        /// </summary>
        private static AdapterSnapshot Clone(AdapterSnapshot s) => new()
        {
            AdapterId = s.AdapterId, Name = s.Name, IsDhcp = s.IsDhcp, IPv4 = s.IPv4, SubnetMask = s.SubnetMask,
            Bindings = s.Bindings.ToList()
        };

        [Fact]
        public void Revert_PreviewOffersOnlyARealChange()
        {
            var current = Snap("10.0.0.2");
            current.Bindings = new List<SnapshotBinding> { new() { ComponentId = "ms_tcpip6", DisplayName = "IPv6", Enabled = true } };
            var sameAddressIpv6Off = Snap("10.0.0.2");
            // The component id differs only in letter case from the current one, yet it matches,
            // so the preview shows a change of state rather than a new binding.
            sameAddressIpv6Off.Bindings = new List<SnapshotBinding> { new() { ComponentId = "MS_TCPIP6", DisplayName = "IPv6", Enabled = false } };

            var nothing = AdapterSnapshotService.Preview(current, Snap("10.0.0.2"));
            var bindingOnly = AdapterSnapshotService.Preview(current, sameAddressIpv6Off);
            var address = AdapterSnapshotService.Preview(current, Snap("10.0.0.1"));
            // Two DHCP states with different leased addresses are treated as the same setting.
            var twoDhcpLeases = AdapterSnapshotService.Preview(Snap("10.0.0.7", dhcp: true), Snap("10.0.0.8", dhcp: true));

            Assert.True(nothing.NothingToChange);
            Assert.False(bindingOnly.NothingToChange);
            // The change text is built from the binding's display name and its new state.
            Assert.Equal("IPv6 off", bindingOnly.NicChanges.Single());
            Assert.False(address.NothingToChange);
            Assert.True(twoDhcpLeases.NothingToChange);
        }

        // ── NIC Properties preview ──────────────────────────────────────────────────────────

        [Fact]
        public void NicPreview_LaysThePresetOverTheRealStateAndCountsPendingRows()
        {
            var rows = new List<NicBindingInfo>
            {
                new() { ComponentId = "ms_tcpip6", DisplayName = "IPv6", Enabled = true, RealEnabled = true },
                new() { ComponentId = "ms_lltdio", DisplayName = "LLTD", Enabled = true, RealEnabled = true },
            };
            // The upper-case id matches the ms_tcpip6 row, and only that row gets the preset's
            // value.
            var preset = new[] { new NicBindingInfo { ComponentId = "MS_TCPIP6", Enabled = false } };

            // The return value is the number of rows whose shown value now differs from the real
            // one: 1 here.
            Assert.Equal(1, NicPreview.Apply(rows, preset));
            Assert.False(rows[0].Enabled);
            Assert.True(rows[0].IsPending);

            // A null preset puts each row back to its real value and reports 0 pending rows.
            Assert.Equal(0, NicPreview.Apply(rows, null));
            Assert.True(rows[0].Enabled);
        }

        // ── IP editor background refresh ────────────────────────────────────────────────────

        [Fact]
        public void Refresh_OverwritesFieldsOnlyWithoutEditsOrPreset()
        {
            // The entered address differs from the shown one only by a trailing space, which is
            // not taken as an edit.
            bool edited = IpEditorRefreshHelper.HasUserEditedInputs(
                "10.0.0.5 ", "255.255.255.0", "", "", "",
                "10.0.0.5", "255.255.255.0", "", "", "");
            // A gateway that was typed in where the shown value is empty counts as an edit.
            bool editedGateway = IpEditorRefreshHelper.HasUserEditedInputs(
                "10.0.0.5", "255.255.255.0", "10.0.0.1", "", "",
                "10.0.0.5", "255.255.255.0", "", "", "");

            Assert.False(edited);
            Assert.True(IpEditorRefreshHelper.ShouldOverwriteFields(edited, isPresetSelected: false));
            Assert.False(IpEditorRefreshHelper.ShouldOverwriteFields(editedGateway, isPresetSelected: false));
            // A selected preset also blocks overwriting, even when nothing was edited.
            Assert.False(IpEditorRefreshHelper.ShouldOverwriteFields(false, isPresetSelected: true));
        }

        [Fact]
        public void Refresh_FindsTheSelectedAdapterByIdThenName()
        {
            var list = new[]
            {
                new NetworkAdapterInfo { Id = "{A}", Name = "Ethernet" },
                new NetworkAdapterInfo { Id = "{B}", Name = "Renamed" },
            };

            // The id matches regardless of letter case and wins over the name. "Ethernet" belongs
            // to {A}, yet {B}, now named Renamed, is returned.
            Assert.Equal("Renamed", IpEditorRefreshHelper.FindMatchingAdapter(list, "{b}", "Ethernet").Name);
            // With no id match, the name is compared regardless of letter case.
            Assert.Equal("{A}", IpEditorRefreshHelper.FindMatchingAdapter(list, "{gone}", "ethernet").Id);
        }

        // ── Argument checks ─────────────────────────────────────────────────────────────────

        [Fact]
        public void SecurityValidator_RefusesUnsafeArgumentsAndNames()
        {
            // A command chained on with & makes the whole argument string unacceptable.
            Assert.False(SecurityValidator.IsNetshArgumentsSafe("interface ip set address \"Lab\" dhcp & del x"));
            // A quote followed by & in an adapter name is refused.
            Assert.False(SecurityValidator.IsSafeAdapterName("Lab\" & calc"));
            // 256 is outside the 0–255 range of an octet.
            Assert.False(SecurityValidator.IsValidIpAddress("10.0.0.256"));
            // A key path named like a program, id_rsa.exe, is refused.
            Assert.False(SecurityValidator.IsValidSshKeyPath(Path.Combine(TestEnvironment.Root, "id_rsa.exe")));
            // A plain name with a space is accepted, so the refusals above are not caused by the
            // space alone.
            Assert.True(SecurityValidator.IsSafeAdapterName("Ethernet 2"));
        }
    }
}
