/*
 * Tests of the terminal area's logic: a pipe frame cut short (TerminalProtocol), ANSI stripping,
 * the SSH known-hosts store, the NetWorks.TerminalHost relay end to end with /bin/sh through
 * Porta.Pty, and SshShell against a loopback sshd (when .ci/run has started one and exported
 * NW_TEST_SSH_USER / NW_TEST_SSH_PASS).
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NetWorks.Helpers;
using NetWorks.Services;
using NetWorks.TerminalHost;
using Xunit;

namespace NetWorks.Tests
{
    /// <summary>
    /// The relay tests need /bin/sh, and the SSH test does nothing unless NW_TEST_SSH_USER is set.
    /// </summary>
    public class TerminalTests
    {
        [Fact]
        public async Task Protocol_StreamEndingInsideAFrame_Throws()
        {
            var ms = new MemoryStream(new byte[] { 2, 10, 0, 0, 0, 0x61, 0x62 });

            // The bytes end before the frame they begin is complete, so reading must fail with
            // IOException instead of returning a frame.
            await Assert.ThrowsAsync<IOException>(() => TerminalProtocol.ReadFrameAsync(ms));
        }

        [Fact]
        public void StripAnsi_RemovesColourCursorAndTitleSequences()
        {
            // Three kinds of escape sequence must all vanish: the SGR colour codes, the OSC title
            // ended by BEL, and the private ?25l cursor-hide sequence. Only the text and the space
            // between survive.
            Assert.Equal("red ok", AnsiParser.StripAnsi("\x1b[1;31mred\x1b[0m \x1b]0;title\x07ok\x1b[?25l"));
        }

        [Fact]
        public void KnownHosts_NewHostThenTrustedThenMismatch()
        {
            // No other test uses this address, so the known-hosts store starts with no entry for
            // it.
            const string host = "127.0.0.9";
            Assert.Equal(KnownHostsManager.VerificationResult.NewHost, KnownHostsManager.VerifyHost(host, 22, "AA:BB"));

            KnownHostsManager.TrustHost(host, 22, "AA:BB");

            // Fingerprints compare without regard to case, so "aa:bb" matches the stored "AA:BB",
            // while a different fingerprint for the same host and port gives Mismatch.
            Assert.Equal(KnownHostsManager.VerificationResult.Trusted, KnownHostsManager.VerifyHost(host, 22, "aa:bb"));
            Assert.Equal(KnownHostsManager.VerificationResult.Mismatch, KnownHostsManager.VerifyHost(host, 22, "CC:DD"));
            // Entries are keyed by host and port together, so the same host on port 2222 is still
            // a new host.
            Assert.Equal(KnownHostsManager.VerificationResult.NewHost, KnownHostsManager.VerifyHost(host, 2222, "AA:BB"));
        }

        /// <summary>Plays the app's side of DeElevatedPtyConnection against HostRelay.</summary>
        private static async Task<(NamedPipeServerStream pipe, Task<int> host)> StartHostAsync(string app)
        {
            // A fresh id gives each relay its own pipe name, which is HostRelay.PipePrefix
            // followed by the id.
            var id = Guid.NewGuid().ToString("N");
            var pipe = new NamedPipeServerStream(HostRelay.PipePrefix + id, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // Waiting starts before the relay runs, so its connection cannot be missed, and the 10
            // s WaitAsync fails the test if the relay never connects.
            var connect = pipe.WaitForConnectionAsync();
            var host = Task.Run(() => HostRelay.RunAsync(id));
            await connect.WaitAsync(TimeSpan.FromSeconds(10));
            // The Launch frame's JSON names the program, an empty argument list, /tmp as the
            // working folder and an 80×24 terminal.
            var launch = $"{{\"App\":\"{app}\",\"CommandLine\":[],\"Cwd\":\"/tmp\",\"Cols\":80,\"Rows\":24}}";
            // Each write creates its own SemaphoreSlim(1, 1), which is enough because the test is
            // the pipe's only writer.
            await TerminalProtocol.WriteFrameAsync(pipe, TerminalProtocol.Launch, Encoding.UTF8.GetBytes(launch), new SemaphoreSlim(1, 1));
            return (pipe, host);
        }

        [Fact]
        public async Task TerminalHost_RelaysCommandOutputAndExitCode()
        {
            var (pipe, host) = await StartHostAsync("/bin/sh");
            using (pipe)
            {
                // The shell has to work out 40+2 itself, so "relay42" can only come from running
                // the command and not from the echoed input, which still reads $((40+2)). The
                // trailing \r acts as Enter.
                await TerminalProtocol.WriteFrameAsync(pipe, TerminalProtocol.Data,
                    Encoding.UTF8.GetBytes("echo relay$((40+2)); exit 7\r"), new SemaphoreSlim(1, 1));

                var output = new StringBuilder();
                int? exitCode = null;
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                // Data frames are collected until an Exited frame arrives, and the first four
                // bytes of its payload hold the exit code. The 20 s token bounds the whole loop.
                while (exitCode == null)
                {
                    var frame = await TerminalProtocol.ReadFrameAsync(pipe, cts.Token);
                    Assert.NotNull(frame);
                    if (frame.Value.Type == TerminalProtocol.Data) output.Append(Encoding.UTF8.GetString(frame.Value.Payload));
                    else if (frame.Value.Type == TerminalProtocol.Exited) exitCode = BitConverter.ToInt32(frame.Value.Payload, 0);
                }

                Assert.Contains("relay42", output.ToString());
                Assert.Equal(7, exitCode);
                // The relay returns 0 even though the shell it ran exited with 7.
                Assert.Equal(0, await host.WaitAsync(TimeSpan.FromSeconds(10)));
            }
        }

        [Fact]
        public async Task TerminalHost_PipeClosedByTheApp_EndsTheProgram()
        {
            var (pipe, host) = await StartHostAsync("/bin/sh");
            // The sleep keeps the shell busy, so only the closed pipe can end the program within
            // the timeout.
            await TerminalProtocol.WriteFrameAsync(pipe, TerminalProtocol.Data, Encoding.UTF8.GetBytes("sleep 60\r"), new SemaphoreSlim(1, 1));
            // The half-second pause lets the command start before the pipe is closed.
            await Task.Delay(500);

            pipe.Dispose();

            // The relay must notice that the pipe is closed and return 0 within 10 s, well before
            // sleep's 60 s would end.
            Assert.Equal(0, await host.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public async Task SshShell_LoopbackLogin_RunsACommandAndRemembersTheKey()
        {
            var user = Environment.GetEnvironmentVariable("NW_TEST_SSH_USER");
            var pass = Environment.GetEnvironmentVariable("NW_TEST_SSH_PASS");
            // Needs the loopback sshd that .ci/run starts; without it there is nothing to talk to.
            if (string.IsNullOrEmpty(user)) return;

            using var shell = new SshShell("127.0.0.1", user, pass);
            var output = new StringBuilder();
            // RunContinuationsAsynchronously keeps the awaiting test code from running inside the
            // handler while the handler still holds the lock.
            var seen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Output can arrive in pieces and on another thread, so it is gathered under a lock,
            // and the marker is searched for in all the text received so far.
            shell.OutputReceived += t => { lock (output) { output.Append(t); if (output.ToString().Contains("ssh-ok-42")) seen.TrySetResult(); } };
            string offered = null;

            // The callback records the offered fingerprint and accepts it only when it is not a
            // mismatch.
            var (ok, error) = await shell.StartAsync((fp, mismatch) => { offered = fp; return !mismatch; });
            Assert.True(ok, error);
            await shell.WriteAsync("echo ssh-ok-$((40+2))");
            await seen.Task.WaitAsync(TimeSpan.FromSeconds(15));
            await shell.StopAsync().WaitAsync(TimeSpan.FromSeconds(30));

            Assert.NotNull(offered);
            // The accepted key must now be stored, so checking the same fingerprint on port 22
            // gives Trusted.
            Assert.Equal(KnownHostsManager.VerificationResult.Trusted, KnownHostsManager.VerifyHost("127.0.0.1", 22, offered));
        }
    }
}
