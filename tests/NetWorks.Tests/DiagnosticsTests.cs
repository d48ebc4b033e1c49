/*
 * Tests of the diagnostics area's logic: the auto-diagnose verdict rules and adapter choice
 * (ConnectionDiagnostics), the predicted-target guard of the diagnostics target box, and the
 * MobaXterm bookmark import parser. HopStat and the ping-line parsing sit inside the WPF view, so
 * they cannot be loaded here.
 */
using System.Linq;
using System.Net.NetworkInformation;
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;
using Xunit;

namespace NetWorks.Tests
{
    /// <summary>
    /// Each test calls ConnectionDiagnostics, IpEditorRefreshHelper or the bookmark ini parser
    /// directly with hand-built inputs, so no real network, adapter or window is touched.
    /// </summary>
    public class DiagnosticsTests
    {
        /// <summary>
        /// Builds an adapter whose defaults pass every check: link up, a private address and a
        /// gateway on the same subnet. Each test overrides only the field its rule depends on.
        /// </summary>
        private static NetworkAdapterInfo Nic(string name, string ip = "10.0.0.5", string gw = "10.0.0.1",
            OperationalStatus status = OperationalStatus.Up)
            => new NetworkAdapterInfo { Name = name, IPv4 = ip, Gateway = gw, Status = status };

        [Fact]
        public void Verdict_AllProbesPass_IsSuccessWithoutRemedy()
        {
            // The three booleans are the gateway, DNS and internet probe results, in that order;
            // the tests below each fail one of them to show it. The optional array holds the other
            // adapters, which are reported alongside and do not change this verdict.
            var r = ConnectionDiagnostics.Evaluate(Nic("Ethernet"), true, true, true,
                new[] { Nic("Wi-Fi", "169.254.3.4", "", OperationalStatus.Up), Nic("USB", "", "", OperationalStatus.Down) });

            Assert.True(r.Success);
            Assert.Equal(DiagnosticActionType.None, r.ActionType);
            Assert.Equal("Ethernet", r.AdapterName);
            // Other adapters keep their input order. A 169.254 address is labelled as
            // self-assigned and a down link as disconnected, and neither counts as healthy.
            Assert.Equal(new[] { "Self-assigned address (no DHCP)", "Disconnected" }, r.OtherAdapters.Select(a => a.StatusLabel));
            Assert.All(r.OtherAdapters, a => Assert.False(a.IsHealthy));
        }

        [Fact]
        public void Verdict_LinkDown_OpensIpEditorWhateverTheProbesSay()
        {
            // A down link outranks the probes: all three report success, yet the verdict is still
            // failure, with the IP editor as the remedy.
            var r = ConnectionDiagnostics.Evaluate(Nic("Ethernet", status: OperationalStatus.Down), true, true, true);

            Assert.False(r.Success);
            Assert.Equal(DiagnosticActionType.OpenIpEditor, r.ActionType);
        }

        [Fact]
        public void Verdict_NoAdapter_OpensIpEditor()
        {
            // A null adapter is accepted and gives an empty name rather than null.
            var r = ConnectionDiagnostics.Evaluate(null, false, false, false);

            Assert.False(r.Success);
            Assert.Equal(DiagnosticActionType.OpenIpEditor, r.ActionType);
            Assert.Equal("", r.AdapterName);
        }

        [Fact]
        public void Verdict_SelfAssignedAddress_RenewsDhcpOnThatAdapter()
        {
            // A 169.254 address with no gateway wins over the failed probes, so the remedy is a
            // DHCP renew instead of the IP editor. The action targets the adapter by its name.
            var r = ConnectionDiagnostics.Evaluate(Nic("Ethernet 2", "169.254.10.20", ""), false, false, false);

            Assert.Equal(DiagnosticActionType.RenewDhcp, r.ActionType);
            Assert.Equal("Renew DHCP", r.ActionLabel);
            Assert.Equal("Ethernet 2", r.AdapterName);
        }

        [Fact]
        public void Verdict_GatewaySilent_OpensIpEditor()
        {
            // Only the gateway probe fails here, and it decides the verdict even though the later
            // probes pass.
            var r = ConnectionDiagnostics.Evaluate(Nic("Ethernet"), false, true, true);

            Assert.Equal("Gateway Unreachable", r.Status);
            Assert.Equal(DiagnosticActionType.OpenIpEditor, r.ActionType);
        }

        [Fact]
        public void Verdict_NoGatewayConfigured_OpensIpEditor()
        {
            var r = ConnectionDiagnostics.Evaluate(Nic("Ethernet", gw: "0.0.0.0"), true, true, true);

            Assert.Equal("No Gateway", r.Status);
            Assert.Equal(DiagnosticActionType.OpenIpEditor, r.ActionType);
        }

        [Fact]
        public void Verdict_GatewayAnswersButDnsFails_FlushesDns()
        {
            // The gateway answers and only DNS fails, so the remedy is a DNS cache flush.
            var r = ConnectionDiagnostics.Evaluate(Nic("Ethernet"), true, false, true);

            Assert.False(r.Success);
            Assert.Equal(DiagnosticActionType.FlushDns, r.ActionType);
        }

        [Fact]
        public void Verdict_NoInternetBeyondWorkingDns_FailsWithoutRemedy()
        {
            // Gateway and DNS work but the internet probe fails, so no local remedy is offered;
            // the test only requires that some suggestion text is set.
            var r = ConnectionDiagnostics.Evaluate(Nic("Ethernet"), true, true, false);

            Assert.False(r.Success);
            Assert.Equal(DiagnosticActionType.None, r.ActionType);
            Assert.False(string.IsNullOrEmpty(r.Suggestion));
        }

        [Fact]
        public void PickAdapter_PrefersIpEditorChoiceThenAdapterWithGateway()
        {
            var down = Nic("Wi-Fi", status: OperationalStatus.Down);
            var upNoGw = Nic("Lab", gw: "");
            var upGw = Nic("Ethernet");
            // The down adapter comes first, so the fallback picks below must pass over it because
            // of its status, not its position.
            var list = new[] { down, upNoGw, upGw };

            // An exact name match wins even when that adapter is down.
            Assert.Same(down, ConnectionDiagnostics.PickAdapter(list, "Wi-Fi"));
            // An unknown name falls back to an up adapter with a gateway, passing over the earlier
            // up adapter that has none.
            Assert.Same(upGw, ConnectionDiagnostics.PickAdapter(list, "Missing"));
            // With no up adapter that has a gateway, an up adapter without one is still chosen,
            // and a null preferred name is allowed.
            Assert.Same(upNoGw, ConnectionDiagnostics.PickAdapter(new[] { down, upNoGw }, null));
            // A list of only down adapters gives null.
            Assert.Null(ConnectionDiagnostics.PickAdapter(new[] { down }, null));
        }

        [Fact]
        public void PredictedTarget_ReplacesOnlyBlankOrAutoFilledTargets()
        {
            // The first argument is what the box holds and the second is the prediction. A box
            // equal to the prediction counts as auto-filled and may be replaced.
            Assert.True(IpEditorRefreshHelper.ShouldUpdateDiagnosticsTarget("10.0.0.1", "10.0.0.1", isPresetActive: false));
            // A typed host name differs from the prediction and is kept.
            Assert.False(IpEditorRefreshHelper.ShouldUpdateDiagnosticsTarget("myhost", "10.0.0.1", isPresetActive: false));
            // Switching adapter overrides that rule and replaces even a typed target.
            Assert.True(IpEditorRefreshHelper.ShouldUpdateDiagnosticsTarget("myhost", "10.0.0.1", isPresetActive: false, adapterSwitched: true));
            // With a preset active and no prediction, nothing is written, even on an adapter
            // switch with a blank box.
            Assert.False(IpEditorRefreshHelper.ShouldUpdateDiagnosticsTarget("", null, isPresetActive: true, adapterSwitched: true));
        }

        [Fact]
        public void MobaXterm_ParsesSshBookmarksAndSkipsOtherTypes()
        {
            // The text starts with a byte order mark and uses CRLF line endings. Entries before
            // the first bookmark section are ignored. Each bookmark section's SubRep line sets the
            // folder for the entries after it.
            const string ini = "\uFEFF[Misc]\r\n" +
                "web=#109#0%127.0.0.9%22%root%\r\n" +           // outside [Bookmarks]: ignored
                "[Bookmarks]\r\n" +
                "SubRep=\r\n" +
                "ImgNum=42\r\n" +
                "web=#109#0%127.0.0.1%2222%admin%%-1%-1\r\n" +
                "desk=#91#4%127.0.0.2%3389%user%\r\n" +          // RDP: skipped
                "[Bookmarks_1]\r\n" +
                "SubRep=\\Lab\\Prod\\\r\n" +
                "web=#109#0%127.0.0.3%%ops%\r\n" +               // same name, other folder
                "nohost=#109#0%%22%x%\r\n";                      // SSH without host: skipped

            var result = MobaXtermIniParser.Parse(ini);

            // Of all the bookmark entries, two go into the skip counter and two come out as
            // sessions.
            Assert.Equal(2, result.SkippedOtherTypes);
            Assert.Equal(2, result.Sessions.Count);
            var first = result.Sessions[0];
            // The first session keeps its plain name and explicit port 2222. Its folder is empty
            // because the SubRep in its section is blank.
            Assert.Equal(("web", "127.0.0.1", 2222, "admin", ""), (first.Name, first.Host, first.Port, first.Username, first.Folder));
            var second = result.Sessions[1];
            // The second has an empty port field and gets 22. Its folder is the SubRep path with
            // backslashes turned into slashes and the outer ones trimmed. That folder is added to
            // the name in parentheses, so the two bookmarks called web stay distinct.
            Assert.Equal(("web (Lab/Prod)", "127.0.0.3", 22, "Lab/Prod"), (second.Name, second.Host, second.Port, second.Folder));
        }
    }
}
