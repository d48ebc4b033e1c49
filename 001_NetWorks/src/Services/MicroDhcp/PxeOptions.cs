/*
 * Decides which boot server and file name a DHCP reply carries for a network-booting device, and
 * checks those settings. Validate takes the adapter's address and mask and returns plain-language
 * messages, which is empty when all is well. CheckName applies the same length, character and path
 * rules to each file name. Apply is called for each request with a reply already built. It either
 * returns false to suppress the reply, or writes the server and file into both the fixed header
 * fields and options 66 and 67, taking the file from SelectBootFile by the reported architecture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace NetWorks.Services.MicroDhcp;

/// <summary>
/// What a network device boots over the network, and where to fetch it from.
///
/// Everything is pure — no sockets.
///
/// The two-stage flow this supports is the standard one. First the device
/// asks DHCP for an address; we answer with the TFTP server and the boot
/// file. iPXE then DHCPs again, and that second request identifies itself
/// as iPXE. We notice, and answer *that* one with the script instead of the
/// binary, or it would boot the same binary forever.
/// </summary>
public sealed class PxeOptions
{
    /// <summary>
    /// The TFTP server to boot from. This is what PXE reads as the boot
    /// server — siaddr, *not* the option-66 hostname (RFC 2131 §4.1). Some
    /// firmware wants both to be set.
    /// </summary>
    public IPAddress NextServer { get; init; } = IPAddress.Any;

    /// <summary>Boot file for clients that no more specific boot file is set for.</summary>
    public string BootFile { get; init; } = "";

    /// <summary>
    /// Boot file for BIOS clients (option 93 architecture 0).
    /// Null or empty falls back to <see cref="BootFile"/>.
    /// </summary>
    public string? BootFileBios { get; init; }

    /// <summary>
    /// Used by SelectBootFile for clients reporting architecture 7 or 9; null or empty falls back
    /// to BootFile.
    /// </summary>
    public string? BootFileUefi64 { get; init; }

    /// <summary>Served to *iPXE* clients instead. Without it, iPXE clients get no reply.</summary>
    public string? PxeScriptFile { get; init; }

    /// <summary>
    /// CheckName compares this against the character count; since only printable ASCII passes, that
    /// equals the byte count written into the field.
    /// </summary>
    public const int MaxBootFileLength = 127; // the field is 128 bytes, NUL included

    /// <summary>option 93, RFC 4578 Table 1</summary>
    public string? SelectBootFile(ushort? architecture) => architecture switch
    {
        0 when !string.IsNullOrEmpty(BootFileBios) => BootFileBios,
        7 or 9 when !string.IsNullOrEmpty(BootFileUefi64) => BootFileUefi64,
        _ => BootFile,
    };

    /// <summary>Plain-language problems.</summary>
    public IReadOnlyList<string> Validate(IPAddress serverIp, IPAddress mask)
    {
        var e = new List<string>();

        if (NextServer.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
            NextServer.Equals(IPAddress.Any))
        {
            e.Add("Enter the TFTP server address for network boot.");
        }
        else
        {
            // The device is given no gateway (we never say Router), so the TFTP
            // server must be on this subnet or it cannot be reached at all.
            uint adapter = AdapterEligibility.ToUInt(serverIp);
            uint sn = AdapterEligibility.ToUInt(mask);
            if ((AdapterEligibility.ToUInt(NextServer) & sn) != (adapter & sn))
                e.Add($"The TFTP server ({NextServer}) must be inside this adapter's subnet: " +
                      "the device is not given a gateway, so it cannot reach anything else.");
        }

        // Only the general boot file is required; the others may stay empty because SelectBootFile
        // falls back and Apply skips without them.
        CheckName(BootFile, "boot file", required: true, e);
        CheckName(BootFileBios, "BIOS boot file", required: false, e);
        CheckName(BootFileUefi64, "UEFI boot file", required: false, e);
        CheckName(PxeScriptFile, "iPXE script file", required: false, e);
        return e;
    }

    private static void CheckName(string? name, string what, bool required, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            if (required) errors.Add("Enter the " + what + " name.");
            return;
        }
        // Each check returns after adding its message, so a name gets at most one complaint,
        // tested in the order missing, length, characters, path.
        if (name.Length > MaxBootFileLength)
        {
            errors.Add($"The {what} name is too long (at most {MaxBootFileLength} characters).");
            return;
        }
        foreach (char c in name)
            // only printable ASCII is accepted
            if (c < 0x20 || c >= 0x7F)
            {
                errors.Add("The " + what + " name can only use plain keyboard characters.");
                return;
            }
        // Refuses '..', any colon and absolute paths; a slash inside the name is still accepted,
        // so subfolders of the served folder work.
        if (name.Contains("..") || name.Contains(':') || name.StartsWith("/") || name.StartsWith("\\"))
            errors.Add("The " + what + " name must be a plain file name inside the served folder (no '..', drive letters or leading slash).");
    }

    /// <summary>
    /// Fills in the boot server and file name on the reply, in place. Returns
    /// false if the reply should not be sent at all (no boot file configured,
    /// an iPXE client with no script, or a client that is not booting over PXE).
    /// </summary>
    internal bool Apply(DhcpPacket request, DhcpPacket reply)
    {
        // An empty BootFile suppresses every reply, iPXE ones included, even when a script is set.
        if (string.IsNullOrEmpty(BootFile)) return false;

        // Tested before IsPxeClient so a request flagged as iPXE always gets the script, never the
        // binary.
        if (request.IsIpxeClient)
        {
            // second stage: give it the *script*
            if (string.IsNullOrWhiteSpace(PxeScriptFile)) return false;
            reply.SiAddr = NextServer;
            reply.BootFile = PxeScriptFile;
            // Both forms: option 66/67 string values, and directly in the head
            // for anything that ignores options.
            reply.Options.Add(new KeyValuePair<byte, byte[]>(66, Encoding.ASCII.GetBytes(NextServer.ToString())));
            reply.Options.Add(new KeyValuePair<byte, byte[]>(67, Encoding.ASCII.GetBytes(PxeScriptFile)));
            return true;
        }

        // Neither iPXE nor PXE means this is not a boot request, so no reply is sent.
        if (!request.IsPxeClient) return false;

        string file = SelectBootFile(request.ClientArchitecture) ?? BootFile;
        reply.SiAddr = NextServer;
        reply.BootFile = file;
        // Option 66 carries the server as dotted text, the same address as SiAddr.
        reply.Options.Add(new KeyValuePair<byte, byte[]>(66, Encoding.ASCII.GetBytes(NextServer.ToString())));
        reply.Options.Add(new KeyValuePair<byte, byte[]>(67, Encoding.ASCII.GetBytes(file)));
        return true;
    }
}
