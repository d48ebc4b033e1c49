/*
 * File server tests (issue 6): real TFTP and FTP transfers on loopback through FileServerService,
 * as the File Server view arms it. The server binds 127.0.0.2; clients connect from 127.0.0.1 (the
 * listed device) or 127.0.0.3 (an address the list does not name). Only the Windows firewall and
 * the link guard are replaced by test doubles.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using NetWorks.Services.FileServer;
using NetWorks.Services.MicroDhcp;
using Xunit;

namespace NetWorks.Tests;

/// <summary>
/// Each test instance gets its own temp folder, firewall and guard fakes, and a fixed clock.
/// Dispose disarms whatever service NewService last built and then deletes the folder.
/// </summary>
public sealed class FileServerTests : IDisposable
{
    private static readonly IPAddress ServerIp = IPAddress.Parse("127.0.0.2");
    private static readonly IPAddress ListedClient = IPAddress.Parse("127.0.0.1");
    private static readonly IPAddress OtherClient = IPAddress.Parse("127.0.0.3");

    /// <summary>
    /// A fresh GUID per instance stops repeated or parallel runs from sharing a serve root.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "nw-fs-" + Guid.NewGuid().ToString("N"));
    private readonly FakeFirewall _firewall = new();
    private readonly FakeGuard _guard = new();
    /// <summary>
    /// Returned by the Clock dependency and never changed. Tests advance time by passing explicit
    /// instants built from it to Tick.
    /// </summary>
    private DateTime _now = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Kept so Dispose can still disarm the service when an assertion fails partway through a test.
    /// </summary>
    private FileServerService _svc;

    public FileServerTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        // Waits at most five seconds so a hung disarm cannot block the run; the outcome is not
        // checked.
        _svc?.DisarmAsync("test end").Wait(5000);
        // Errors from deletion are swallowed, for example when a file is still open after a failed
        // test.
        try { Directory.Delete(_root, true); } catch { }
    }

    /// <summary>
    /// Records what the service asks of the firewall: the alias passed to PrepareAsync and how many
    /// times RemoveAsync ran. Refuse makes preparation fail with a fixed message.
    /// </summary>
    private sealed class FakeFirewall : IFirewallScope
    {
        public bool Refuse;
        public int Removed;
        public string Alias;
        public Task<FirewallPrepareResult> PrepareAsync(string adapterAlias)
        {
            Alias = adapterAlias;
            return Task.FromResult(new FirewallPrepareResult { Ok = !Refuse, Message = Refuse ? "blocked by a rule" : "" });
        }
        public Task RemoveAsync() { Removed++; return Task.CompletedTask; }
    }

    /// <summary>
    /// Its only behaviour is Raise, which lets a test fire a violation on demand. LinkStateChanged
    /// is never raised.
    /// </summary>
    private sealed class FakeGuard : ILinkGuard
    {
        public event Action<string> Violation;
        public event Action<bool> LinkStateChanged;
        public void Start() { }
        public void Dispose() { }
        public void Raise(string reason) => Violation?.Invoke(reason);
    }

    private FileServerService NewService() => _svc = new FileServerService(new FileServerDependencies
    {
        Snapshot = name => new AdapterFacts
        {
            Name = name, IsEthernetType = true, IsUp = true,
            IPv4 = new[] { (ServerIp, IPAddress.Parse("255.0.0.0")) },
        },
        FirewallFactory = (tftp, ftpPorts, scope) => _firewall,
        GuardFactory = _ => _guard,
        DhcpLeasedClient = () => null,
        Log = (m, l) => { },
        Clock = () => _now,
        RunTimer = false,
        TftpPort = 0,
        FtpPort = 0,
        FtpPassiveMin = 0,
        FtpPassiveMax = 0,
    });

    /// <summary>
    /// Validates the form as the view does, then arms with the resulting settings. Both steps are
    /// asserted, so a broken setup shows the validator error or the arm message rather than a later
    /// timeout. Uploads default on, and the allow list names only 127.0.0.1.
    /// </summary>
    private async Task<FileServerService> ArmAsync(string allow = "127.0.0.1", bool tftp = true, bool ftp = false, bool uploads = true)
    {
        var svc = NewService();
        Assert.True(FileServerFormHelper.ValidateForm("lo-test", ServerIp, IPAddress.Parse("255.0.0.0"), _root,
            tftp, ftp, uploads, allow, false, 30, out var settings, out var err), err);
        var result = await svc.ArmAsync(settings);
        Assert.True(result.Ok, result.Message);
        return svc;
    }

    // ---- TFTP client ----

    private static byte[] Request(ushort op, string name, params string[] options)
    {
        // Builds a TFTP request: a two-byte opcode, then the file name, the mode and any option
        // name/value pairs, each ended by a zero byte. The high opcode byte is always 0, which
        // holds for opcodes 1 and 2.
        var parts = new List<string> { name, "octet" };
        parts.AddRange(options);
        var bytes = new List<byte> { 0, (byte)op };
        foreach (var p in parts) { bytes.AddRange(Encoding.ASCII.GetBytes(p)); bytes.Add(0); }
        return bytes.ToArray();
    }

    private static UdpClient Client(IPAddress from)
    {
        // Binding to a chosen loopback address is what makes the server see the client as the
        // listed or the unlisted device.
        var c = new UdpClient(new IPEndPoint(from, 0));
        // A three-second timeout turns a missing reply into a SocketException instead of a hang.
        c.Client.ReceiveTimeout = 3000;
        return c;
    }

    private static TftpPacket Receive(UdpClient c, out IPEndPoint from)
    {
        // Receive overwrites this with the sender's endpoint. Callers keep it and send the rest of
        // the transfer there.
        from = new IPEndPoint(IPAddress.Any, 0);
        var buf = c.Receive(ref from);
        // Any reply that does not parse as TFTP fails the test with the parser's error.
        Assert.True(TftpPacket.TryParse(buf, out var p, out var err), err);
        return p;
    }

    /// <summary>
    /// Only the first request of a transfer goes here; later packets go to the endpoint that
    /// Receive returned.
    /// </summary>
    private static IPEndPoint TftpEndPoint(FileServerService svc) => new(ServerIp, svc.TftpPortInUse);

    [Fact]
    public async Task Tftp_download_with_blksize_and_upload_with_acks()
    {
        var svc = await ArmAsync();
        // 3000 bytes at a block size of 1024 split into 1024 + 1024 + 952, so the third block is
        // short and ends the download.
        var content = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(Path.Combine(_root, "fw.bin"), content);

        // Download with blksize 1024: OACK, ACK 0, then blocks of 1024, 1024 and 952 bytes.
        using (var c = Client(ListedClient))
        {
            // Opcode 1 is a TFTP read request; the blksize option is sent as a name/value pair.
            c.Send(Request(1, "fw.bin", "blksize", "1024"), TftpEndPoint(svc));
            var oack = Receive(c, out var tid);
            // Opcode 6 is OACK: the server confirms 1024 before any data, and the client must
            // answer with ACK 0 to start the blocks.
            Assert.Equal(6, oack.Opcode);
            Assert.Equal(1024, oack.BlkSize);
            c.Send(TftpPacket.CreateAck(0).ToBytes(), tid);
            var got = new List<byte>();
            while (true)
            {
                var data = Receive(c, out _);
                Assert.Equal(3, data.Opcode);
                got.AddRange(data.Data);
                c.Send(TftpPacket.CreateAck(data.BlockNumber).ToBytes(), tid);
                // A block shorter than the negotiated size is the last one.
                if (data.Data.Length < 1024) break;
            }
            Assert.Equal(content, got.ToArray());
        }

        // Upload without options: ACK 0, then one ACK per 512-byte block; the short block ends it.
        var upload = Enumerable.Range(0, 1300).Select(i => (byte)(i * 7)).ToArray();
        using (var c = Client(ListedClient))
        {
            // Opcode 2 is a write request. Without options the reply is a plain ACK (opcode 4) for
            // block 0, not an OACK.
            c.Send(Request(2, "backup.cfg"), TftpEndPoint(svc));
            var ack0 = Receive(c, out var tid);
            Assert.Equal((4, 0), ((int)ack0.Opcode, (int)ack0.BlockNumber));
            // The condition allows a final empty block when the length is an exact multiple of
            // 512, because TFTP needs a short block to end. For 1024 bytes, block 3 would be
            // empty; here the 276-byte third block breaks out first.
            for (ushort block = 1; (block - 1) * 512 <= upload.Length; block++)
            {
                var chunk = upload.Skip((block - 1) * 512).Take(512).ToArray();
                c.Send(TftpPacket.CreateData(block, chunk).ToBytes(), tid);
                var ack = Receive(c, out _);
                Assert.Equal((4, (int)block), ((int)ack.Opcode, (int)ack.BlockNumber));
                if (chunk.Length < 512) break;
            }
        }
        // The server closes the file just after its last ACK.
        byte[] stored = null;
        // Retries for up to about one second (50 × 20 ms), because reading throws IOException
        // while the server still has the file open or has not created it yet.
        for (int i = 0; i < 50 && stored == null; i++)
        {
            try { stored = File.ReadAllBytes(Path.Combine(_root, "Uploads", "backup.cfg")); }
            catch (IOException) { await Task.Delay(20); }
        }
        Assert.Equal(upload, stored);
        // The download and the upload are each recorded as a successful transfer.
        Assert.Equal(2, svc.RecentTransfers.Count(r => r.Result == "OK"));
    }

    /// <summary>
    /// TFTP error code 1 means file not found and 2 means access violation. A name climbing out of
    /// the root gets 2, so it is refused rather than looked up.
    /// </summary>
    [Theory]
    [InlineData("missing.bin", 1)]
    [InlineData("../outside.bin", 2)]
    public async Task Tftp_refuses_missing_file_and_path_outside_root(string name, int errorCode)
    {
        var svc = await ArmAsync();
        using var c = Client(ListedClient);
        c.Send(Request(1, name), TftpEndPoint(svc));
        var err = Receive(c, out _);
        Assert.Equal((5, errorCode), ((int)err.Opcode, (int)err.ErrorCode));
    }

    [Fact]
    public async Task Client_in_listed_block_is_held_until_approved()
    {
        var svc = await ArmAsync(allow: "127.0.0.0/24");
        File.WriteAllText(Path.Combine(_root, "a.txt"), "hello");
        var asked = new List<ClientApprovalRequest>();
        svc.ApprovalRequested += asked.Add;

        using var c = Client(OtherClient);
        // A short timeout, since silence is the expected outcome: each held request must make
        // Receive throw.
        c.Client.ReceiveTimeout = 700;
        var any = new IPEndPoint(IPAddress.Any, 0);
        // Pending: no answer, and the operator is asked once however often the device repeats.
        c.Send(Request(1, "a.txt"), TftpEndPoint(svc));
        Assert.Throws<SocketException>(() => c.Receive(ref any));
        c.Send(Request(1, "a.txt"), TftpEndPoint(svc));
        Assert.Throws<SocketException>(() => c.Receive(ref any));
        // Two requests from the same address raise a single approval request, carrying the client,
        // the file name and the direction.
        var req = Assert.Single(asked);
        Assert.Equal((OtherClient, "a.txt", TransferDirection.Read), (req.Client, req.RequestedName, req.Direction));

        // After approval the client repeats its request, because the held ones got no reply; this
        // time it is served.
        svc.ApproveClient(OtherClient, true);
        // Back to the normal timeout for the real reply.
        c.Client.ReceiveTimeout = 3000;
        c.Send(Request(1, "a.txt"), TftpEndPoint(svc));
        var data = Receive(c, out _);
        Assert.Equal("hello", Encoding.ASCII.GetString(data.Data));
    }

    [Fact]
    public async Task Unlisted_client_is_denied()
    {
        // FTP is armed as well, so the same stranger is checked on both protocols.
        var svc = await ArmAsync(allow: "127.0.0.1", ftp: true);
        using var c = Client(OtherClient);
        c.Send(Request(1, "a.txt"), TftpEndPoint(svc));
        var err = Receive(c, out _);
        // TFTP error 2 (access violation) for a client outside the allow list.
        Assert.Equal((5, 2), ((int)err.Opcode, (int)err.ErrorCode));

        // On the FTP side, an unlisted client is greeted with 421 instead of 220.
        using var tcp = new TcpClient(new IPEndPoint(OtherClient, 0)) { ReceiveTimeout = 5000 };
        tcp.Connect(ServerIp, svc.FtpPortInUse);
        var reader = new StreamReader(tcp.GetStream());
        Assert.StartsWith("421", reader.ReadLine());
    }

    // ---- FTP ----

    private sealed class Ftp : IDisposable
    {
        /// <summary>
        /// The control connection comes from the listed client address.
        /// </summary>
        private readonly TcpClient _tcp = new(new IPEndPoint(ListedClient, 0));
        private readonly StreamReader _r;
        private readonly StreamWriter _w;
        public Ftp(int port)
        {
            _tcp.Connect(ServerIp, port);
            _tcp.ReceiveTimeout = 5000;
            _r = new StreamReader(_tcp.GetStream(), Encoding.ASCII);
            // FTP lines end in CRLF. AutoFlush sends each command at once, so Reply never waits on
            // output still in the buffer.
            _w = new StreamWriter(_tcp.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            // Construction fails unless the server greets with 220.
            Assert.StartsWith("220", Reply());
        }
        public string Reply()
        {
            // Returns only the first line. For a multi-line reply, the following lines are read
            // and dropped up to the closing line that starts with the same code and a space.
            var line = _r.ReadLine();
            // Multi-line replies ("211-...") end with the line that starts "211 ".
            if (line != null && line.Length > 3 && line[3] == '-')
            {
                var code = line[..3] + " ";
                string next;
                // A null from the reader, meaning the connection closed, also ends the loop.
                do next = _r.ReadLine(); while (next != null && !next.StartsWith(code));
            }
            return line;
        }
        /// <summary>
        /// Sends one command and returns the first line of its reply.
        /// </summary>
        public string Cmd(string c) { _w.WriteLine(c); return Reply(); }
        /// <summary>
        /// Writes with no line ending, for tests that need an unfinished or overlong line.
        /// </summary>
        public void Send(string raw) => _w.Write(raw);

        /// <summary>Opens a data connection through PASV or EPSV.</summary>
        public TcpClient Data(bool extended)
        {
            // An EPSV reply carries the port between pipes, as in "(|||port|)", so splitting on
            // '|' leaves the port at index 3.
            var reply = Cmd(extended ? "EPSV" : "PASV");
            int port;
            if (extended)
            {
                Assert.StartsWith("229", reply);
                port = int.Parse(reply.Split('|')[3]);
            }
            else
            {
                Assert.StartsWith("227", reply);
                // A PASV reply lists six numbers in parentheses: four address bytes, then the port
                // as high and low byte. For example, 4,1 gives 4 × 256 + 1 = 1025.
                var n = reply[(reply.IndexOf('(') + 1)..reply.IndexOf(')')].Split(',').Select(int.Parse).ToArray();
                // The advertised address must be the server's bound address.
                Assert.Equal(ServerIp, new IPAddress(n.Take(4).Select(x => (byte)x).ToArray()));
                port = n[4] * 256 + n[5];
            }
            // The data connection is also made from the listed client address.
            var d = new TcpClient(new IPEndPoint(ListedClient, 0)) { ReceiveTimeout = 5000 };
            d.Connect(ServerIp, port);
            return d;
        }

        public void Dispose() => _tcp.Dispose();
    }

    private static byte[] ReadAll(TcpClient d)
    {
        using var ms = new MemoryStream();
        // Reads until the server closes the data connection, which is how a listing or a download
        // marks its end.
        d.GetStream().CopyTo(ms);
        return ms.ToArray();
    }

    [Fact]
    public async Task Ftp_login_list_download_and_upload()
    {
        var svc = await ArmAsync(tftp: false, ftp: true);
        File.WriteAllText(Path.Combine(_root, "config.txt"), "hostname sw1");

        using var ftp = new Ftp(svc.FtpPortInUse);
        // Sends the user name, then the password generated for this session: 331 asks for the
        // password and 230 confirms the login.
        Assert.StartsWith("331", ftp.Cmd("USER nwtech"));
        Assert.StartsWith("230", ftp.Cmd("PASS " + svc.FtpPassword));
        // Binary type, so the bytes stored match exactly; the reply is not checked.
        ftp.Cmd("TYPE I");

        // The data connection is opened before LIST. The 150 reply arrives on the control channel
        // before the data is read.
        using (var d = ftp.Data(extended: true))
        {
            Assert.StartsWith("150", ftp.Cmd("LIST"));
            Assert.Contains("config.txt", Encoding.ASCII.GetString(ReadAll(d)));
            // 226 follows once the data connection has delivered everything.
            Assert.StartsWith("226", ftp.Reply());
        }

        using (var d = ftp.Data(extended: false))
        {
            Assert.StartsWith("150", ftp.Cmd("RETR config.txt"));
            Assert.Equal("hostname sw1", Encoding.ASCII.GetString(ReadAll(d)));
            Assert.StartsWith("226", ftp.Reply());
        }

        using (var d = ftp.Data(extended: true))
        {
            Assert.StartsWith("150", ftp.Cmd("STOR supportsave.tgz"));
            d.GetStream().Write(Encoding.ASCII.GetBytes("support data"));
            // Closing the send side ends the stream-mode upload; only then does the server report
            // 226.
            d.Client.Shutdown(SocketShutdown.Send);
            Assert.StartsWith("226", ftp.Reply());
        }
        // Uploads land in the Uploads subfolder, not in the serve root.
        Assert.Equal("support data", File.ReadAllText(Path.Combine(_root, "Uploads", "supportsave.tgz")));
        Assert.StartsWith("221", ftp.Cmd("QUIT"));
    }

    [Fact]
    public async Task Ftp_wrong_password_and_endless_line_are_refused()
    {
        var svc = await ArmAsync(tftp: false, ftp: true);
        using var ftp = new Ftp(svc.FtpPortInUse);
        ftp.Cmd("USER nwtech");
        // A wrong password gets 530, and the session stays logged out, so PWD also gets 530.
        Assert.StartsWith("530", ftp.Cmd("PASS wrong-" + svc.FtpPassword));
        Assert.StartsWith("530", ftp.Cmd("PWD"));

        // A line that passes 8192 characters with no line break ends the session.
        ftp.Send(new string('A', 8193));
        Assert.Null(ftp.Reply());
    }

    // ---- Service rules ----

    [Fact]
    public async Task Firewall_refusal_stops_the_start_and_opens_nothing()
    {
        // A refused firewall preparation must fail the arm with the firewall's own message, leave
        // the server stopped, and still call RemoveAsync exactly once.
        _firewall.Refuse = true;
        var svc = NewService();
        // The validation result is not asserted here; only the arm outcome matters.
        FileServerFormHelper.ValidateForm("lo-test", ServerIp, IPAddress.Parse("255.0.0.0"), _root,
            true, true, false, "127.0.0.1", false, 30, out var settings, out _);
        var result = await svc.ArmAsync(settings);
        Assert.False(result.Ok);
        Assert.Equal("blocked by a rule", result.Message);
        Assert.False(svc.IsRunning);
        Assert.Equal(1, _firewall.Removed);
    }

    [Fact]
    public async Task Session_warns_once_then_stops_at_its_limit_and_clears_credentials()
    {
        // The session starts at the fixed clock value, and the validated limit is 30 minutes.
        var svc = await ArmAsync(ftp: true);
        var warnings = 0;
        svc.SessionEndingSoon += _ => warnings++;
        // 29 and 29.5 minutes both fall before the limit, yet the warning event fires only once
        // across the two ticks.
        svc.Tick(_now.AddMinutes(29));
        svc.Tick(_now.AddMinutes(29.5));
        Assert.Equal(1, warnings);

        // Reaching 30 minutes stops the session. Shutdown finishes asynchronously, so the loop
        // polls for up to about 2.5 seconds until firewall removal is seen.
        svc.Tick(_now.AddMinutes(30));
        for (int i = 0; i < 50 && _firewall.Removed == 0; i++) await Task.Delay(50);
        // Once stopped, the bind address and the FTP password are both cleared.
        Assert.False(svc.IsRunning);
        Assert.Null(svc.BindIp);
        Assert.Null(svc.FtpPassword);
        Assert.Equal(1, _firewall.Removed);
    }

    [Fact]
    public async Task Link_guard_violation_stops_the_server()
    {
        var svc = await ArmAsync();
        // A guard violation alone stops the server, and its reason text appears in StatusText.
        _guard.Raise("The cable was unplugged or the adapter went down.");
        // Polls for up to about 2.5 seconds, since the stop is asynchronous.
        for (int i = 0; i < 50 && svc.IsRunning; i++) await Task.Delay(50);
        Assert.False(svc.IsRunning);
        Assert.Contains("cable was unplugged", svc.StatusText);
    }

    [Fact]
    public void Form_needs_a_client_or_the_dhcp_device()
    {
        // An empty allow list with the DHCP-device flag off is rejected: settings stays null and
        // the error mentions an address.
        Assert.False(FileServerFormHelper.ValidateForm("lo-test", ServerIp, IPAddress.Parse("255.0.0.0"), _root,
            true, false, false, "", false, 30, out var settings, out var err));
        Assert.Null(settings);
        Assert.Contains("address", err);
        // The same form with the DHCP-device flag on is accepted, and the 30 passed in becomes a
        // 30-minute SessionLimit.
        Assert.True(FileServerFormHelper.ValidateForm("lo-test", ServerIp, IPAddress.Parse("255.0.0.0"), _root,
            true, false, false, "", true, 30, out settings, out _));
        Assert.Equal(TimeSpan.FromMinutes(30), settings.SessionLimit);
    }

    // ---- ServeRootValidator ----

    [Fact]
    public void Validator_accepts_only_an_existing_full_folder()
    {
        // Only an existing absolute folder passes. A missing subfolder, a relative path and an
        // empty string all fail.
        Assert.True(ServeRootValidator.Validate(_root).Ok);
        Assert.False(ServeRootValidator.Validate(Path.Combine(_root, "nope")).Ok);
        Assert.False(ServeRootValidator.Validate("relative/folder").Ok);
        Assert.False(ServeRootValidator.Validate("").Ok);
    }

    /// <summary>
    /// A leading slash and mixed separators still resolve under the root. A dot-dot path that
    /// leaves the root and a drive-relative name are refused with a non-empty error.
    /// </summary>
    [Theory]
    [InlineData("/images\\fw.bin", true)]
    [InlineData("images\\..\\..\\fw.bin", false)]
    [InlineData("C:fw.bin", false)]
    public void Validator_resolves_names_inside_the_root_only(string requested, bool ok)
    {
        Assert.Equal(ok, ServeRootValidator.TryResolve(_root, requested, out var full, out var error));
        if (ok) Assert.Equal(Path.Combine(_root, "images", "fw.bin"), full);
        else Assert.NotEmpty(error);
    }

    [Fact]
    public void Validator_puts_uploads_by_leaf_name_and_never_overwrites()
    {
        // An upload name keeps only its last segment and goes into the given subfolder. The second
        // call fails because the target now exists.
        Assert.True(ServeRootValidator.TryResolveUpload(_root, "\\dir\\up.bin", "Uploads", out var target, out _));
        Assert.Equal(Path.Combine(_root, "Uploads", "up.bin"), target);
        File.WriteAllText(target, "x");
        Assert.False(ServeRootValidator.TryResolveUpload(_root, "up.bin", "Uploads", out _, out var error));
        Assert.Contains("already exists", error);
    }

    // ---- Profiles ----

    [Fact]
    public void Profile_store_round_trip()
    {
        // A second store is opened on the same file later, to show that saves persist on disk and
        // not just in memory.
        var store = new FileServerProfileStore(Path.Combine(_root, "profiles.json"));
        var p = FileServerFormHelper.CreateProfileFromForm("Brocade", "Ethernet 2", _root, false, true, true, "10.0.0.5", true, 120);
        // Save returns null on success.
        Assert.Null(store.Save(p));
        store.SaveLastUsed(FileServerFormHelper.CreateDefaultProfile());

        var again = new FileServerProfileStore(Path.Combine(_root, "profiles.json"));
        // The last-used profile is kept apart from the named ones: List returns a single profile,
        // and LastUsed returns the default with 60 minutes.
        var loaded = Assert.Single(again.List());
        Assert.Equal(("Brocade", "Ethernet 2", true, "10.0.0.5", 120), (loaded.Name, loaded.AdapterName, loaded.EnableFtp, loaded.ClientAllowText, loaded.SessionMinutes));
        Assert.Equal(60, again.LastUsed().SessionMinutes);
    }
}
