/*
 * Runs a TFTP server. One UDP listener receives read and write requests and hands each to its own
 * task, which checks concurrency, mode, upload permission and the client gate, then runs a read or
 * write session on a new socket bound to an ephemeral port. Sessions negotiate the blksize, tsize
 * and timeout options, exchange DATA and ACK packets with retransmission, and send each
 * TransferRecord to the sink at start, about once per second, and at the end. Stop cancels the
 * shared token, closes the listener and every worker socket, and waits briefly for sessions. The
 * listener and session loops also read IsRunning, so Stop ends them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace NetWorks.Services.FileServer;

public sealed class TftpServer : IDisposable
{
    private readonly FileServerOptions _options;
    private readonly IClientGate _gate;
    private readonly IFileServerSink _sink;

    /// <summary>
    /// Null until Start binds it, and null again after Stop; the listener loop reads it without a
    /// null check, so it is set before that loop starts.
    /// </summary>
    private Socket? _listener;
    /// <summary>
    /// Each Start creates a new one; its token goes to the listener loop and to every session, so
    /// cancelling it in Stop reaches them all.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Counts requests that passed the concurrency guard and have not yet finished; it is changed
    /// only through Interlocked.
    /// </summary>
    private int _activeCount;

    // ConcurrentDictionary used as a thread-safe hash set.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Task, bool> _activeTransfers = new();
    // Active worker sockets tracking for immediate interrupt on Stop
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Socket, byte> _activeWorkerSockets = new();
    // Synchronize shutdown so Start/Stop/Dispose cannot interleave.
    private readonly object _stopLock = new();

    /// <summary>
    /// Determines whether the specified filename represents a binary file based on its extension.
    /// </summary>
    public static bool IsBinaryFile(string filename)
    {
        // Null, empty or whitespace names count as not binary, so netascii is allowed for them.
        if (string.IsNullOrWhiteSpace(filename)) return false;
        string ext = Path.GetExtension(filename);
        // Path.GetExtension takes only the last suffix, so "fw.tar.gz" matches ".gz", and a name
        // such as "boot" with no suffix returns false.
        return !string.IsNullOrEmpty(ext) && BinaryExtensions.Contains(ext);
    }

    public IPEndPoint? LocalEndPoint { get; private set; }

    public bool IsRunning { get; private set; }

    public TftpServer(FileServerOptions options, IClientGate gate, IFileServerSink sink)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _gate    = gate    ?? throw new ArgumentNullException(nameof(gate));
        _sink    = sink    ?? throw new ArgumentNullException(nameof(sink));
    }

    public void Start()
    {
        // A second Start while running does nothing, so the one listener and token are kept.
        if (IsRunning) return;

        _cts = new CancellationTokenSource();
        // ExclusiveAddressUse makes the bind fail if another socket already holds the address and
        // port.
        _listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        {
            ExclusiveAddressUse = true
        };
        
        _listener.Bind(new IPEndPoint(_options.BindIp, _options.Port));
        // Read back after binding, so that a configured port of 0 shows the port the system
        // actually chose.
        LocalEndPoint = (IPEndPoint)_listener.LocalEndPoint!;

        IsRunning = true;
        _sink.Info($"TFTP Server started on {LocalEndPoint}");

        // The listener loop runs in the background and its task is not kept; Stop ends it by
        // cancelling the token and closing the socket.
        _ = Task.Run(() => RunListenerLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        // Holding the lock lets only one caller pass the IsRunning check and run the shutdown.
        lock (_stopLock)
        {
            if (!IsRunning) return;
            IsRunning = false;

            // Cancel runs first so that loops checking the token see the stop; exceptions are
            // swallowed so the shutdown always goes on.
            try { _cts?.Cancel(); } catch { }
            // Closing the listener ends a receive that is waiting in the listener loop.
            try { _listener?.Close(); } catch { }
            _listener = null;

            // Closing each session socket makes its waiting receive fail, so a session waiting for
            // a retransmit ends at once and does not wait out the timeout.
            foreach (var sock in _activeWorkerSockets.Keys)
            {
                try { sock.Close(); } catch { }
            }
            _activeWorkerSockets.Clear();

            var tasks = _activeTransfers.Keys;
            try
            {
                // Waits at most two seconds in total; sessions still running after that are only
                // dropped from the set.
                Task.WaitAll(tasks.ToArray(), TimeSpan.FromSeconds(2));
            }
            catch { }
            _activeTransfers.Clear();

            _sink.Info("TFTP Server stopped.");
        }
    }

    public void Dispose()
    {
        // Stop runs first, so the token is cancelled before it is disposed.
        Stop();
        _cts?.Dispose();
        _listener?.Dispose();
    }

    /// <summary>
    /// Takes only the first packet of each transfer; every later packet of a session arrives on
    /// that session's own socket.
    /// </summary>
    private async Task RunListenerLoopAsync(CancellationToken ct)
    {
        // One buffer serves every receive; each packet is parsed from it before the next receive
        // starts.
        byte[] buffer = new byte[4096];
        EndPoint remoteEp = new IPEndPoint(IPAddress.Any, 0);

        while (!ct.IsCancellationRequested && IsRunning)
        {
            try
            {
                // Passing the token lets Stop cancel a receive that is waiting.
                var receiveResult = await _listener!.ReceiveFromAsync(buffer, SocketFlags.None, remoteEp, ct);
                int bytesReceived = receiveResult.ReceivedBytes;
                // Datagrams shorter than four bytes are dropped without parsing and without a
                // reply.
                if (bytesReceived < 4) continue;

                // Packets that fail to parse, and parsed packets other than RRQ or WRQ, are
                // ignored here with no reply.
                if (TftpPacket.TryParse(buffer.AsSpan(0, bytesReceived), out TftpPacket? packet, out string error))
                {
                    if (packet!.Opcode == 1 || packet.Opcode == 2) // RRQ or WRQ
                    {
                        var clientEp = (IPEndPoint)receiveResult.RemoteEndPoint!;
                        // Each request runs on its own task, so the loop goes straight back to
                        // receiving while transfers proceed.
                        var transferTask = Task.Run(() => HandleInitialRequestAsync(packet, clientEp, ct), ct);
                        // The task is added before the continuation is attached, so the removal
                        // always comes after the add, even for a task that has already finished.
                        _activeTransfers.TryAdd(transferTask, true);
                        _ = transferTask.ContinueWith(t => _activeTransfers.TryRemove(t, out _)); // Clean up memory
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // After Stop, the closed listener raises an error here; that error ends the loop
                // and is not reported.
                if (!IsRunning) break;
                // Other errors are reported and the loop keeps receiving.
                _sink.Warn($"TFTP Listener error: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Records a request turned down before any session starts: TotalBytes -1 marks an unknown
    /// size, and Completed makes the record final.
    /// </summary>
    private void ReportRefusal(IPEndPoint clientEp, string filename, TransferDirection direction, string reason)
    {
        _sink.Transfer(new TransferRecord
        {
            Protocol = "TFTP",
            Client = clientEp.Address,
            RequestedName = filename ?? "",
            Direction = direction,
            TotalBytes = -1,
            Completed = true,
            Result = "Refused",
            Reason = reason
        });
    }

    /// <summary>
    /// Runs the checks shared by both directions in a fixed order (busy, mode, uploads, gate) and
    /// sends the first failing check's TFTP error from a temporary socket; only a request that
    /// passes all of them reaches a session.
    /// </summary>
    private async Task HandleInitialRequestAsync(TftpPacket request, IPEndPoint clientEp, CancellationToken ct)
    {
        // Concurrency guard
        if (Interlocked.Increment(ref _activeCount) > _options.MaxConcurrentTransfers)
        {
            // Increment, then compare: with a limit of 4, a fifth request raises the count to 5,
            // which is over 4, so it undoes its increment and gets error 3 before the try, whose
            // finally would otherwise decrement a second time.
            Interlocked.Decrement(ref _activeCount);
            SendErrorFromTempSocket(clientEp, 3, "Server busy: maximum concurrent transfers reached");
            return;
        }

        try
        {
            // Mail mode is refused with TFTP error 4, illegal operation.
            if (string.Equals(request.Mode, "mail", StringComparison.OrdinalIgnoreCase))
            {
                ReportRefusal(clientEp, request.Filename, request.Opcode == 2 ? TransferDirection.Write : TransferDirection.Read, "mail mode is not supported");
                SendErrorFromTempSocket(clientEp, 4, "Mail mode is not supported.");
                return;
            }

            // netascii is refused only when IsBinaryFile matches the name: "fw.bin" in netascii is
            // refused, while "notes.txt" in netascii or "fw.bin" in octet goes on.
            if (string.Equals(request.Mode, "netascii", StringComparison.OrdinalIgnoreCase) && IsBinaryFile(request.Filename))
            {
                _sink.Warn($"TFTP netascii request for binary file '{request.Filename}' from {clientEp.Address} rejected to prevent corruption.");
                ReportRefusal(clientEp, request.Filename, request.Opcode == 2 ? TransferDirection.Write : TransferDirection.Read, "netascii is not allowed for firmware/binary files: the device must request binary (octet) mode");
                SendErrorFromTempSocket(clientEp, 4, "Binary file: request it in octet (binary) mode");
                return;
            }

            TransferDirection direction = (request.Opcode == 2) ? TransferDirection.Write : TransferDirection.Read;
            // Uploads are checked before the gate, so a disabled upload is refused without asking
            // the gate.
            if (direction == TransferDirection.Write && !_options.AllowUploads)
            {
                ReportRefusal(clientEp, request.Filename, direction, "uploads are turned off");
                SendErrorFromTempSocket(clientEp, 2, "Access violation: incoming uploads are disabled.");
                return;
            }

            var decision = _gate.Check(clientEp.Address, request.Filename, direction);
            if (decision == GateDecision.Deny)
            {
                ReportRefusal(clientEp, request.Filename, direction, "this client address is not allowed");
                SendErrorFromTempSocket(clientEp, 2, "Access violation: transfer denied by client gate policy.");
                return;
            }
            // A pending decision ends this request with no reply and no record; the finally still
            // releases the concurrency slot.
            if (decision == GateDecision.Pending)
            {
                return;
            }

            if (direction == TransferDirection.Read)
            {
                await HandleReadSessionAsync(request, clientEp, ct);
            }
            else
            {
                await HandleWriteSessionAsync(request, clientEp, ct);
            }
        }
        finally
        {
            // Releases the slot on every path that passed the guard, including sessions that
            // throw.
            Interlocked.Decrement(ref _activeCount);
        }
    }

    /// <summary>
    /// Serves a download: resolves the name under the root folder, negotiates options with an OACK
    /// when the client asked for any, then sends the file block by block and waits for each block's
    /// ACK before sending the next.
    /// </summary>
    private async Task HandleReadSessionAsync(TftpPacket request, IPEndPoint clientEp, CancellationToken ct)
    {
        var record = new TransferRecord
        {
            Protocol = "TFTP",
            Client = clientEp.Address,
            RequestedName = request.Filename,
            Direction = TransferDirection.Read,
            TotalBytes = -1
        };

        // The name must resolve inside the root folder; otherwise error 2 is sent and a Refused
        // record is reported.
        if (!ServeRootValidator.TryResolve(_options.RootFolder, request.Filename, out string fullPath, out string error))
        {
            SendErrorFromTempSocket(clientEp, 2, "Access violation: " + error);
            record.Result = "Refused";
            record.Completed = true;
            record.Reason = error;
            _sink.Transfer(record);
            return;
        }
        record.ResolvedPath = fullPath;

        if (!File.Exists(fullPath))
        {
            SendErrorFromTempSocket(clientEp, 1, "File not found: " + request.Filename);
            record.Result = "NotFound";
            record.Completed = true;
            _sink.Transfer(record);
            return;
        }

        // The length is read once here and reused as the tsize value in the OACK.
        long total = new FileInfo(fullPath).Length;
        record.TotalBytes = total;
        // Start report: Completed is still false and Bytes is not yet set.
        _sink.Transfer(record); // report start

        using Socket worker = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        {
            // Registered so that Stop can close it and break a waiting receive; it is removed in
            // the finally.
            _activeWorkerSockets.TryAdd(worker, 0);
            // Port 0 gives the session its own ephemeral port, which the client then treats as
            // this transfer's endpoint, and the listener port stays free for new requests.
            worker.Bind(new IPEndPoint(_options.BindIp, 0)); // random port
            
            // Block size used when the client asks for no blksize option.
            int blksize = 512;
            int timeoutSec = _options.RetransmitSeconds;
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            
            if (request.BlkSize.HasValue)
            {
                // The request is clamped to 8..1468 and the result is echoed in the OACK, so the
                // client learns the size in use: a request for 65464 is answered with 1468, and a
                // request for 4 with 8.
                blksize = Math.Clamp(request.BlkSize.Value, 8, 1468);
                options["blksize"] = blksize.ToString();
            }
            if (request.TSize.HasValue)
            {
                // On a read the client's tsize value is not used; the reply carries the real file
                // length.
                options["tsize"] = total.ToString();
            }
            if (request.TimeoutSeconds.HasValue)
            {
                // Clamped to 1..60 seconds; the clamped value sets the retransmit wait and is
                // echoed to the client.
                timeoutSec = Math.Clamp(request.TimeoutSeconds.Value, 1, 60);
                options["timeout"] = timeoutSec.ToString();
            }

            var startTime = DateTime.UtcNow;
            DateTime lastReportTime = DateTime.UtcNow;

            try
            {
                // An OACK is sent only when the client asked for at least one option; otherwise
                // block 1 goes out at once.
                if (options.Count > 0)
                {
                    byte[] oackBytes = TftpPacket.CreateOack(options).ToBytes();
                    bool ack0Received = false;

                    // Each retry resends the OACK and waits up to timeoutSec for ACK 0; after
                    // MaxRetries unanswered waits the transfer ends as Timeout.
                    for (int retry = 0; retry < _options.MaxRetries; retry++)
                    {
                        await worker.SendToAsync(oackBytes, SocketFlags.None, clientEp);
                        var deadline = DateTime.UtcNow.AddSeconds(timeoutSec);
                        
                        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
                        {
                            // At least 10 ms, so a deadline that has just passed still gives a
                            // positive timeout and never zero or a negative value.
                            int remainingMs = Math.Max(10, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                            var (ack, ackEp) = await ReceivePacketWithTimeoutAsync(worker, clientEp, remainingMs, ct);
                            
                            // Null means the wait timed out, was cancelled or got an unparsable
                            // datagram; each of these leads to a resend.
                            if (ack == null) break;
                            // Packets from any other address or port get error 5 and leave this
                            // session waiting.
                            if (!ackEp.Equals(clientEp))
                            {
                                SendErrorOnWorker(worker, ackEp, 5, "Unknown transfer ID.");
                                continue;
                            }
                            if (ack.Opcode == 5)
                            {
                                // A client that sent tsize 0 and then answered the OACK with an
                                // error is taken to have wanted only the size, so the result is
                                // SizeCheck rather than a client error.
                                record.Result = request.TSize == 0 ? "SizeCheck" : "ClientError: " + ack.ErrorMessage;
                                record.Completed = true;
                                _sink.Transfer(record);
                                return;
                            }
                            // Only ACK 0 confirms the OACK; other packets are ignored until the
                            // deadline.
                            if (ack.Opcode == 4 && ack.BlockNumber == 0)
                            {
                                ack0Received = true;
                                break;
                            }
                        }
                        if (ack0Received) break;
                    }

                    if (!ack0Received)
                    {
                        record.Result = "Timeout";
                        record.Completed = true;
                        _sink.Transfer(record);
                        return;
                    }
                }

                using var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                byte[] readBuf = new byte[blksize];
                ushort currentBlock = 1;
                long totalBytesSent = 0;
                bool lastBlockSent = false;

                while (!ct.IsCancellationRequested && IsRunning)
                {
                    // A read shorter than blksize, including a read of zero bytes, marks the last
                    // block.
                    int bytesRead = await fs.ReadAsync(readBuf, 0, blksize, ct);
                    // A full read sends the buffer itself; a short read copies only the bytes
                    // read, so the last packet carries no padding.
                    byte[] dataToSend = bytesRead == blksize ? readBuf : readBuf.AsSpan(0, bytesRead).ToArray();
                    byte[] dataBytes = TftpPacket.CreateData(currentBlock, dataToSend).ToBytes();

                    bool ackReceived = false;
                    // Stop-and-wait: the same DATA packet is resent on each retry until the ACK
                    // for its own block arrives.
                    for (int retry = 0; retry < _options.MaxRetries; retry++)
                    {
                        await worker.SendToAsync(dataBytes, SocketFlags.None, clientEp);

                        var deadline = DateTime.UtcNow.AddSeconds(timeoutSec);
                        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
                        {
                            int remainingMs = Math.Max(10, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                            var (ack, ackEp) = await ReceivePacketWithTimeoutAsync(worker, clientEp, remainingMs, ct);
                            
                            if (ack == null) break; // timeout retry or cancellation
                            if (!ackEp.Equals(clientEp))
                            {
                                SendErrorOnWorker(worker, ackEp, 5, "Unknown transfer ID.");
                                continue;
                            }
                            if (ack.Opcode == 5)
                            {
                                record.Result = "ClientError: " + ack.ErrorMessage;
                                record.Completed = true;
                                _sink.Transfer(record);
                                return;
                            }
                            // ACKs for other block numbers, such as a repeated ACK of the previous
                            // block, are ignored and the wait goes on.
                            if (ack.Opcode == 4 && ack.BlockNumber == currentBlock)
                            {
                                ackReceived = true;
                                break;
                            }
                        }
                        if (ackReceived) break;
                    }

                    if (!ackReceived)
                    {
                        record.Result = "Timeout";
                        record.Completed = true;
                        _sink.Transfer(record);
                        return;
                    }

                    // Bytes are counted only after the ACK, so Bytes shows what the client has
                    // confirmed.
                    totalBytesSent += bytesRead;
                    record.Bytes = totalBytesSent;
                    record.Elapsed = DateTime.UtcNow - startTime;

                    // Progress goes to the sink at most about once per second, not once per block.
                    if ((DateTime.UtcNow - lastReportTime).TotalSeconds >= 1.0)
                    {
                        lastReportTime = DateTime.UtcNow;
                        _sink.Transfer(record);
                    }

                    // Block numbers are 16-bit and wrap from 65535 to 0, so a file longer than
                    // 65535 blocks keeps going.
                    currentBlock = (ushort)(currentBlock == 65535 ? 0 : currentBlock + 1);

                    // For example, a 1024-byte file with blksize 512 sends blocks 1 and 2 full,
                    // then block 3 empty, because the transfer ends only on a block shorter than
                    // blksize.
                    if (bytesRead < blksize)
                    {
                        lastBlockSent = true;
                        break;
                    }
                }

                if (!lastBlockSent)
                {
                    record.Result = "Cancelled";
                    record.Completed = true;
                    record.Elapsed = DateTime.UtcNow - startTime;
                    _sink.Transfer(record);
                    return;
                }

                record.Completed = true;
                record.Result = "OK";
                record.Elapsed = DateTime.UtcNow - startTime;
                _sink.Transfer(record);
            }
            catch (Exception ex)
            {
                // Socket or file errors, including a socket closed by Stop, end the session with
                // an Error record.
                record.Result = "Error: " + ex.Message;
                record.Completed = true;
                _sink.Transfer(record);
            }
            finally
            {
                _activeWorkerSockets.TryRemove(worker, out _);
            }
        }
    }

    /// <summary>
    /// Receives an upload: checks permission, target path, free space and declared size, opens with
    /// ACK 0 or an OACK, writes each in-order DATA block to a new file and acknowledges it, and
    /// stops when a short block arrives.
    /// </summary>
    private async Task HandleWriteSessionAsync(TftpPacket request, IPEndPoint clientEp, CancellationToken ct)
    {
        var record = new TransferRecord
        {
            Protocol = "TFTP",
            Client = clientEp.Address,
            RequestedName = request.Filename,
            Direction = TransferDirection.Write,
            TotalBytes = -1
        };

        if (!_options.AllowUploads)
        {
            SendErrorFromTempSocket(clientEp, 2, "Access violation: incoming uploads are disabled.");
            record.Result = "Refused";
            record.Reason = "uploads are turned off";
            record.Completed = true;
            _sink.Transfer(record);
            return;
        }

        // The target is resolved under the root folder and the uploads subfolder; a name that
        // cannot be placed there is refused with error 2.
        if (!ServeRootValidator.TryResolveUpload(_options.RootFolder, request.Filename, _options.UploadsSubfolder, out string targetPath, out string error))
        {
            SendErrorFromTempSocket(clientEp, 2, "Access violation: " + error);
            record.Result = "Refused";
            record.Completed = true;
            record.Reason = error;
            _sink.Transfer(record);
            return;
        }
        record.ResolvedPath = targetPath;

        // Disk full safety guard
        string? driveRoot = Path.GetPathRoot(_options.RootFolder);
        // GetPathRoot returns empty for a relative root folder, and then the free-space check is
        // skipped.
        if (!string.IsNullOrEmpty(driveRoot))
        {
            var driveInfo = new DriveInfo(driveRoot);
            // Free space is checked only here, before any data arrives.
            if (driveInfo.AvailableFreeSpace < _options.MinFreeDiskBytes)
            {
                SendErrorFromTempSocket(clientEp, 3, "Disk full: free disk space below safety threshold.");
                record.Result = "DiskLow";
                record.Completed = true;
                _sink.Transfer(record);
                return;
            }
        }

        // A declared tsize over the limit is refused before any socket or file is created; an
        // upload without tsize is limited only by the running total further down.
        if (request.TSize.HasValue && request.TSize.Value > _options.MaxUploadBytes)
        {
            SendErrorFromTempSocket(clientEp, 3, "File size exceeds configured maximum upload size.");
            record.Result = "TooLarge";
            record.Completed = true;
            _sink.Transfer(record);
            return;
        }

        _sink.Transfer(record); // report start

        using Socket worker = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        {
            // Same registration as a read session, so Stop can close this socket.
            _activeWorkerSockets.TryAdd(worker, 0);
            bool createdFile = false;
            worker.Bind(new IPEndPoint(_options.BindIp, 0)); // random port
            
            int blksize = 512;
            int timeoutSec = _options.RetransmitSeconds;
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            
            if (request.BlkSize.HasValue)
            {
                // Same 8..1468 clamp as for reads; the negotiated size also decides which block
                // counts as the last.
                blksize = Math.Clamp(request.BlkSize.Value, 8, 1468);
                options["blksize"] = blksize.ToString();
            }
            if (request.TSize.HasValue)
            {
                // On a write the client's declared tsize is echoed back unchanged.
                options["tsize"] = request.TSize.Value.ToString();
            }
            if (request.TimeoutSeconds.HasValue)
            {
                timeoutSec = Math.Clamp(request.TimeoutSeconds.Value, 1, 60);
                options["timeout"] = timeoutSec.ToString();
            }

            var startTime = DateTime.UtcNow;
            DateTime lastReportTime = DateTime.UtcNow;

            try
            {
                // Send ACK 0 or OACK
                byte[] lastAckOrOackBytes = (options.Count > 0 ? TftpPacket.CreateOack(options) : TftpPacket.CreateAck(0)).ToBytes();
            // The first DATA block must be block 1, whether ACK 0 or an OACK opened the transfer.
            ushort expectedBlock = 1;
            long totalBytesReceived = 0;

            // CreateNew throws if the target file already exists, and the catch turns that into an
            // Error record.
            using var fs = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            createdFile = true;
            // Holds the packet to resend on timeout: first the ACK 0 or OACK, then the ACK of the
            // last block written.
            byte[] lastAckPacket = lastAckOrOackBytes;

            while (!ct.IsCancellationRequested && IsRunning)
            {
                bool blockReceived = false;
                for (int retry = 0; retry < _options.MaxRetries; retry++)
                {
                    // Each pass of the outer loop starts by sending lastAckPacket, so the ACK for
                    // a newly written block goes out here at the start of the next pass.
                    await worker.SendToAsync(lastAckPacket, SocketFlags.None, clientEp);

                    var deadline = DateTime.UtcNow.AddSeconds(timeoutSec);
                    while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
                    {
                        int remainingMs = Math.Max(10, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                        var (dataPacket, dataEp) = await ReceivePacketWithTimeoutAsync(worker, clientEp, remainingMs, ct);
                        
                        if (dataPacket == null) break;
                        if (!dataEp.Equals(clientEp))
                        {
                            SendErrorOnWorker(worker, dataEp, 5, "Unknown transfer ID.");
                            continue;
                        }
                        if (dataPacket.Opcode == 5)
                        {
                            record.Result = "ClientError: " + dataPacket.ErrorMessage;
                            record.Completed = true;
                            _sink.Transfer(record);
                            return;
                        }
                        if (dataPacket.Opcode == 3)
                        {
                            // Only the expected block is written, so blocks that are out of order
                            // or repeated never reach the file.
                            if (dataPacket.BlockNumber == expectedBlock)
                            {
                                await fs.WriteAsync(dataPacket.Data, 0, dataPacket.Data.Length, ct);

                                totalBytesReceived += dataPacket.Data.Length;
                                record.Bytes = totalBytesReceived;

                                // Checked after each block is written: with a 1000-byte limit and
                                // blksize 512, block 2 brings the total to 1024, so the upload
                                // stops with error 3 and the file is deleted.
                                if (totalBytesReceived > _options.MaxUploadBytes)
                                {
                                    SendErrorOnWorker(worker, clientEp, 3, "File exceeds maximum upload size.");
                                    record.Result = "TooLarge";
                                    record.Completed = true;
                                    _sink.Transfer(record);
                                    fs.Close();
                                    File.Delete(targetPath);
                                    return;
                                }

                                lastAckPacket = TftpPacket.CreateAck(expectedBlock).ToBytes();
                                blockReceived = true;

                                // A block shorter than blksize, an empty one included, is the
                                // last; its ACK is sent right here because the loop will not run
                                // again.
                                if (dataPacket.Data.Length < blksize)
                                {
                                    // Final block received
                                    await worker.SendToAsync(lastAckPacket, SocketFlags.None, clientEp);
                                    record.Completed = true;
                                    record.Result = "OK";
                                    record.Elapsed = DateTime.UtcNow - startTime;
                                    _sink.Transfer(record);
                                    return;
                                }

                                // Wraps from 65535 to 0, matching the sender's 16-bit block
                                // numbers.
                                expectedBlock = (ushort)(expectedBlock == 65535 ? 0 : expectedBlock + 1);
                                break;
                            }
                            else if (dataPacket.BlockNumber == (ushort)(expectedBlock == 0 ? 65535 : expectedBlock - 1))
                            {
                                // Duplicate block received, client missed our ACK. Resend.
                                await worker.SendToAsync(lastAckPacket, SocketFlags.None, clientEp);
                            }
                        }
                    }
                    if (blockReceived) break;
                }

                // After MaxRetries resends of the last ACK with no new block, the partial file is
                // closed and deleted.
                if (!blockReceived)
                {
                    record.Result = "Timeout";
                    record.Completed = true;
                    _sink.Transfer(record);
                    fs.Close();
                    File.Delete(targetPath);
                    return;
                }

                // Elapsed is updated after every block, but the sink sees it at most about once
                // per second.
                record.Elapsed = DateTime.UtcNow - startTime;
                if ((DateTime.UtcNow - lastReportTime).TotalSeconds >= 1.0)
                {
                    lastReportTime = DateTime.UtcNow;
                    _sink.Transfer(record);
                }
            }
            record.Result = "Cancelled";
            record.Completed = true;
            record.Elapsed = DateTime.UtcNow - startTime;
            _sink.Transfer(record);
            fs.Close();
            File.Delete(targetPath);
            }
            catch (Exception ex)
            {
                // Any exception, including a socket closed by Stop or a failed write, ends the
                // upload with an Error record.
                record.Result = "Error: " + ex.Message;
                record.Completed = true;
                _sink.Transfer(record);
                // clean partial file
                try
                {
                    if (createdFile) File.Delete(targetPath);
                }
                catch { }
            }
            finally
            {
                // Removed whichever way the session ended, so the set holds only sockets of live
                // sessions.
                _activeWorkerSockets.TryRemove(worker, out _);
            }
        }
    }

    /// <summary>
    /// Receives a datagram; the packet is null on timeout or error.
    /// </summary>
    private async Task<(TftpPacket? Packet, IPEndPoint RemoteEp)> ReceivePacketWithTimeoutAsync(Socket socket, IPEndPoint expectedRemote, int timeoutMs, CancellationToken ct)
    {
        // Each call gets a new 4096-byte buffer.
        byte[] buf = new byte[4096];
        EndPoint remoteEp = new IPEndPoint(IPAddress.Any, 0);

        // The timeout token is linked with the caller's token, so the receive ends at whichever
        // comes first.
        using var timeoutCts = new CancellationTokenSource(timeoutMs);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        try
        {
            var receiveResult = await socket.ReceiveFromAsync(buf, SocketFlags.None, remoteEp, linked.Token);
            // An unparsable datagram returns null just as a timeout does, so callers resend at
            // once rather than wait out their deadline.
            if (TftpPacket.TryParse(buf.AsSpan(0, receiveResult.ReceivedBytes), out var parsed, out _))
            {
                return (parsed, (IPEndPoint)receiveResult.RemoteEndPoint!);
            }
        }
        catch (OperationCanceledException)
        {
            // timeout
        }
        catch
        {
            // ignore
        }

        // On failure the expected endpoint is returned, so the caller's endpoint comparison never
        // gets a null.
        return (null, expectedRemote);
    }

    /// <summary>
    /// Sends a single error from a new socket on an ephemeral port, for refusals that happen before
    /// any session socket exists; a failed send is swallowed.
    /// </summary>
    private void SendErrorFromTempSocket(IPEndPoint target, ushort code, string message)
    {
        try
        {
            using var tempSock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            tempSock.Bind(new IPEndPoint(_options.BindIp, 0));
            byte[] errBytes = TftpPacket.CreateError(code, message).ToBytes();
            tempSock.SendTo(errBytes, target);
        }
        catch { }
    }

    /// <summary>
    /// Sends an error from the session's own socket without ending the session; a failed send is
    /// swallowed.
    /// </summary>
    private void SendErrorOnWorker(Socket worker, EndPoint target, ushort code, string message)
    {
        try
        {
            byte[] errBytes = TftpPacket.CreateError(code, message).ToBytes();
            worker.SendTo(errBytes, target);
        }
        catch { }
    }

    /// <summary>
    /// A static HashSet of typically binary or device firmware files that should not use netascii mode.
    /// </summary>
    private static readonly HashSet<string> BinaryExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".efi", ".bin", ".iso", ".img", ".d9", ".swi", ".pkg", ".tar", ".gz", ".zip", ".rom", ".bix", ".nbp", ".0", ".exe", ".dll", ".7z"
    };
}
