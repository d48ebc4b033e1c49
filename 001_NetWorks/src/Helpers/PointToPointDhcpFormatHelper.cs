/*
 * Texts and colours of the point-to-point DHCP status column: the state dot and heading, the list
 * of served devices, the other-devices lines and the countdowns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NetWorks.Services.MicroDhcp;

namespace NetWorks.Helpers;

/// <summary>
/// Turns a MicroDhcpState into a dot colour and a heading, with any state not listed falling back
/// to grey and "Stopped", and turns served devices, device counts and an end time into display
/// text. No method keeps state, so they can be called in any order.
/// </summary>
public static class PointToPointDhcpFormatHelper
{
    /// <summary>"#RRGGBB" of the state dot.</summary>
    public static string GetStatusColorHex(MicroDhcpState state) => state switch
    {
        MicroDhcpState.Checking => "#FFA000",
        MicroDhcpState.Armed => "#42A5F5",
        MicroDhcpState.WaitingForCable => "#FF7043",
        MicroDhcpState.AwaitingConsent => "#FFC107",
        MicroDhcpState.WaitingForDevice => "#29B6F6",
        MicroDhcpState.Serving => "#66BB6A",
        _ => "#9E9E9E",
    };

    public static string GetStateHeading(MicroDhcpState state) => state switch
    {
        MicroDhcpState.Checking => "Checking the adapter...",
        MicroDhcpState.Armed => "Ready - waiting for a device to ask",
        MicroDhcpState.WaitingForCable => "Waiting for the cable",
        MicroDhcpState.AwaitingConsent => "A device is asking for an address",
        MicroDhcpState.WaitingForDevice => "Waiting for the device",
        MicroDhcpState.Serving => "Serving",
        _ => "Stopped",
    };

    /// <summary>The last <paramref name="max"/> served devices, one per line; "" when none.</summary>
    public static string FormatDevicesDone(IReadOnlyList<ServedDevice> devices, int max)
    {
        if (devices == null || devices.Count == 0) return "";
        // Only the tail is kept: 7 devices with max 5 skips 2 and shows the last five in list
        // order; a max of 0 leaves only the "(+7 earlier)" line.
        var lines = devices.Skip(Math.Max(0, devices.Count - max)).Select(d =>
        {
            // The host name wins; the fingerprint fills in when it is empty, and when both are
            // empty the name column is left off below.
            string name = string.IsNullOrEmpty(d.HostName) ? d.Fingerprint : d.HostName;
            // The grant time is shown on the local clock, and a device with no address shows "--".
            string text = $"{d.GrantedUtc.ToLocalTime():HH:mm}  {d.Address?.ToString() ?? "--"}  {d.Mac}";
            return string.IsNullOrEmpty(name) ? text : $"{text}  {name}";
        }).ToList();
        // With 7 devices and max 5 this puts "(+2 earlier)" above the shown lines.
        if (devices.Count > max) lines.Insert(0, $"(+{devices.Count - max} earlier)");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Only a count of exactly 1 takes the singular; 0 and every other count read as plural.
    /// </summary>
    public static string FormatOtherDevicesWarning(int count) => count == 1
        ? "1 other device is also on this link. Make sure this is the device you mean to give an address to."
        : $"{count} other devices are also on this link. Make sure this is the device you mean to give an address to.";

    public static string FormatOtherDevicesIgnored(int count) => count == 1
        ? "1 other device asked for an address and was ignored."
        : $"{count} other devices asked for an address and were ignored.";

    /// <summary>"--" without an end; otherwise m:ss (h:mm:ss from an hour), never below 0:00.</summary>
    public static string FormatRemaining(DateTime? endUtc, DateTime nowUtc)
    {
        if (endUtc == null) return "--";
        var left = endUtc.Value - nowUtc;
        // A past end shows 0:00 instead of a negative time.
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        // 1h 5m 9s gives "1:05:09" and 4m 7s gives "4:07"; whole days fold into the hours, so 26
        // hours gives "26:00:00".
        return left.TotalHours >= 1
            ? $"{(int)left.TotalHours}:{left.Minutes:00}:{left.Seconds:00}"
            : $"{left.Minutes}:{left.Seconds:00}";
    }
}
