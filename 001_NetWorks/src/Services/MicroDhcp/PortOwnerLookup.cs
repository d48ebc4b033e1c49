/*
 * Names the program holding a UDP port. It reads the system's IPv4 UDP table with owning process
 * IDs and turns each match into a process name, or for a service host into its service names via
 * tasklist. Every failure falls back to a generic phrase rather than an exception.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace NetWorks.Services.MicroDhcp;

/// <summary>
/// Which program has the UDP port we need, so the person is told something
/// they can act on instead of just "port in use".
///
/// Best effort: the fallback answer is "another program", never an exception.
/// </summary>
public static class PortOwnerLookup
{
    [DllImport("iphlpapi.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint GetExtendedUdpTable(nint table, ref int size, [MarshalAs(UnmanagedType.Bool)] bool order,
        int af, int tableClass, uint reserved);

    public static string DescribeOwnerOfUdpPort(int port)
    {
        try
        {
            int size = 0;
            // This first call passes no buffer and only learns the size needed.
            GetExtendedUdpTable(0, ref size, false, 2 /*AF_INET*/, 1 /*UDP_TABLE_OWNER_PID*/, 0);
            nint buf = Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedUdpTable(buf, ref size, false, 2, 1, 0) != 0)
                    return "another program";
                int count = Marshal.ReadInt32(buf);
                var pids = new System.Collections.Generic.List<string>();
                for (int i = 0; i < count; i++)
                {
                    // Rows follow a 4-byte count, and each row is 12 bytes: local address, local
                    // port, owning process ID.
                    nint row = buf + 4 + i * 12;
                    int localPortNetwork = Marshal.ReadInt32(row, 4);
                    // The port is in network byte order in the low 16 bits, so the two bytes are
                    // swapped: port 67 reads as 0x4300 and becomes 0x0043.
                    int localPort = ((localPortNetwork & 0xFF) << 8) | ((localPortNetwork >> 8) & 0xFF);
                    if (localPort != port) continue;
                    int pid = Marshal.ReadInt32(row, 8);
                    pids.Add(DescribeProcess(pid));
                }
                // Several sockets can belong to one process, so duplicate descriptions are
                // dropped.
                return pids.Count == 0 ? "another program" : string.Join(" and ", pids.Distinct());
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { return "another program"; }
    }

    private static string DescribeProcess(int pid)
    {
        try
        {
            string name = System.Diagnostics.Process.GetProcessById(pid).ProcessName;
            if (!name.Equals("svchost", StringComparison.OrdinalIgnoreCase))
                return $"{name}.exe (process {pid})";

            // Which service is inside this svchost.
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "tasklist.exe",
                Arguments = $"/svc /fi \"PID eq {pid}\" /fo csv /nh",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            string csv = p?.StandardOutput.ReadToEnd().Trim() ?? "";
            // tasklist prints one quoted row such as "svchost.exe","1234","SvcA,SvcB". Splitting
            // on the quote-comma-quote separator leaves the services third, with a stray quote to
            // trim.
            string[] f = csv.Split("\",\"");
            string svc = f.Length >= 3 ? f[2].Trim('"') : "";
            return string.IsNullOrEmpty(svc)
                ? $"a Windows service (process {pid})"
                : $"the Windows service {svc} (process {pid})";
        }
        catch { return $"process {pid}"; }
    }
}
