/*
 * Runs a loopback-only HTTP server that streams JPEG frames as MJPEG, and a pool of threads that
 * encode RGBA pixel buffers into JPEG bytes. On the server, the caller starts it with TryStart,
 * pushes frames with PublishFrame, and ends it with Stop. An accept thread hands each connection
 * to its own thread, and the threads on "/stream" block on a shared latest-frame slot until its
 * version changes. The encoder runs a reserve, fill, submit cycle per buffer: TryAcquireBuffer,
 * then SubmitBuffer or ReleaseBuffer. Sequence numbers let the newest finished encode win, and the
 * result is read through LatestCompositeFrame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

internal sealed class RM_ObsMjpegServer
{
    /// <summary>
    /// The same token appears in the Content-Type header and as the "--" delimiter before every
    /// part, so the two must match.
    /// </summary>
    const string Boundary = "rm_obs_frame";
    /// <summary>
    /// The limit counts every accepted connection, including page and 404 requests, not just
    /// streaming ones.
    /// </summary>
    const int MaxClients = 8;
    /// <summary>
    /// The response has no Content-Length and says Connection: close, so the multipart body ends
    /// only when the socket closes.
    /// </summary>
    static readonly byte[] StreamHeader = Encoding.ASCII.GetBytes(
        "HTTP/1.1 200 OK\r\n" +
        "Content-Type: multipart/x-mixed-replace; boundary=" + Boundary + "\r\n" +
        "Cache-Control: no-cache, no-store, must-revalidate\r\n" +
        "Pragma: no-cache\r\n" +
        "Connection: close\r\n\r\n");
    static readonly byte[] HtmlBody = Encoding.UTF8.GetBytes(
        "<!doctype html><html lang=\"ja\"><head><meta charset=\"utf-8\">" +
        "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
        "<title>VTuber 配信映像</title><style>" +
        "html,body{margin:0;width:100%;height:100%;overflow:hidden;background:#000}" +
        "img{display:block;width:100%;height:100%;object-fit:fill}" +
        "</style></head><body><img src=\"/stream\" alt=\"配信映像\"></body></html>");

    /// <summary>
    /// _clientsLock guards _clients, and _frameLock guards _latestFrame and _frameVersion.
    /// _frameLock is also the monitor that stream threads wait on.
    /// </summary>
    readonly object _clientsLock = new object();
    readonly object _frameLock = new object();
    readonly HashSet<ClientConnection> _clients = new HashSet<ClientConnection>();
    TcpListener _listener;
    Thread _acceptThread;
    volatile bool _stopping;
    byte[] _latestFrame;
    /// <summary>
    /// The version lets each stream thread tell a new frame from one it already sent, even if the
    /// same array is published twice.
    /// </summary>
    long _frameVersion;
    int _streamClientCount;

    public bool IsRunning => _listener != null && !_stopping;
    public int StreamClientCount => Volatile.Read(ref _streamClientCount);

    /// <summary>
    /// Ports are tried in ascending order and the first that binds wins. For example, with 8080 to
    /// 8082 and only 8080 busy, boundPort becomes 8081.
    /// </summary>
    public bool TryStart(int firstPort, int lastPort, out int boundPort, out string error)
    {
        boundPort = 0;
        error = string.Empty;
        var failures = new List<string>();
        for (int port = firstPort; port <= lastPort; port++)
        {
            TcpListener candidate = null;
            try
            {
                candidate = new TcpListener(IPAddress.Loopback, port);
                candidate.Start();
                _listener = candidate;
                boundPort = port;
                _stopping = false;
                // The accept thread starts only after _listener is assigned, because AcceptLoop
                // reads that field.
                _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "OBS接続待受" };
                _acceptThread.Start();
                return true;
            }
            catch (Exception ex)
            {
                failures.Add($"{port}: {ex.Message}");
                // Stops a listener that failed partway before the next port is tried.
                try { candidate?.Stop(); } catch { }
            }
        }
        error = RM_Loc.T("ポート {0}〜{1} が全て使用中のため開始できませんでした。", firstPort, lastPort);
        return false;
    }

    public void PublishFrame(byte[] jpeg)
    {
        // Null or empty frames are ignored, and so is any publish after Stop.
        if (jpeg == null || jpeg.Length == 0 || _stopping) return;
        lock (_frameLock)
        {
            _latestFrame = jpeg;
            _frameVersion++;
            // Wakes every stream thread blocked in TryWaitForFrame so it can send the new frame.
            Monitor.PulseAll(_frameLock);
        }
    }

    public void Stop()
    {
        if (_stopping) return;
        _stopping = true;
        TcpListener listener = _listener;
        _listener = null;
        // Stopping the listener makes a pending AcceptTcpClient throw, which ends AcceptLoop.
        try { listener?.Stop(); } catch { }
        ClientConnection[] snapshot;
        lock (_clientsLock)
        {
            snapshot = new ClientConnection[_clients.Count];
            _clients.CopyTo(snapshot);
        }
        // Closing the sockets unblocks client threads stuck in reads or writes.
        foreach (ClientConnection client in snapshot) client.Close();
        // Waiting stream threads then recheck _stopping at once instead of after their 500 ms
        // timeout.
        lock (_frameLock) Monitor.PulseAll(_frameLock);
        // The join is capped at 500 ms and is skipped when Stop runs on the accept thread itself,
        // which would otherwise wait on itself.
        if (_acceptThread != null && _acceptThread != Thread.CurrentThread)
            _acceptThread.Join(500);
        foreach (ClientConnection client in snapshot) client.Join();
        _acceptThread = null;
        lock (_clientsLock) _clients.Clear();
        lock (_frameLock)
        {
            // The stored frame is dropped and its version bumped, so a restarted server does not
            // send the old frame.
            _latestFrame = null;
            _frameVersion++;
        }
        Interlocked.Exchange(ref _streamClientCount, 0);
    }

    void AcceptLoop()
    {
        while (!_stopping)
        {
            TcpClient tcp = null;
            try
            {
                // A local copy is taken because Stop can set _listener to null concurrently.
                TcpListener listener = _listener;
                if (listener == null) break;
                tcp = listener.AcceptTcpClient();
                // The 3000 ms timeouts make a stalled client's read or write fail rather than
                // block its thread.
                tcp.NoDelay = true;
                tcp.SendTimeout = 3000;
                tcp.ReceiveTimeout = 3000;
                ClientConnection connection;
                lock (_clientsLock)
                {
                    // Over the limit or while stopping, the socket is closed with no response.
                    if (_stopping || _clients.Count >= MaxClients)
                    {
                        tcp.Close();
                        continue;
                    }
                    connection = new ClientConnection(this, tcp);
                    _clients.Add(connection);
                }
                connection.Start();
                // Clearing the local keeps the finally block from closing a socket that now
                // belongs to the connection.
                tcp = null;
            }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { if (_stopping) break; }
            catch { if (_stopping) break; }
            finally { tcp?.Close(); }
        }
    }

    void RemoveClient(ClientConnection connection)
    {
        lock (_clientsLock) _clients.Remove(connection);
    }

    /// <summary>
    /// Waits until a frame exists whose version differs from previousVersion. The 500 ms timeout
    /// rechecks _stopping. It returns false only when stopping or when no frame is stored.
    /// </summary>
    bool TryWaitForFrame(long previousVersion, out byte[] jpeg, out long version)
    {
        lock (_frameLock)
        {
            while (!_stopping && (_latestFrame == null || _frameVersion == previousVersion))
                Monitor.Wait(_frameLock, 500);
            jpeg = _latestFrame;
            version = _frameVersion;
            return !_stopping && jpeg != null;
        }
    }

    sealed class ClientConnection
    {
        readonly RM_ObsMjpegServer _owner;
        readonly TcpClient _client;
        readonly Thread _thread;
        public ClientConnection(RM_ObsMjpegServer owner, TcpClient client)
        {
            _owner = owner;
            _client = client;
            // The thread is created here but started later by Start, after the connection is in
            // _clients, so its RemoveClient always finds it.
            _thread = new Thread(Run) { IsBackground = true, Name = "OBS映像クライアント" };
        }
        public void Start() => _thread.Start();
        public void Close()
        {
            try { _client.Close(); } catch { }
        }
        public void Join()
        {
            if (_thread != Thread.CurrentThread && _thread.IsAlive)
                _thread.Join(500);
        }
        void Run()
        {
            try
            {
                using (_client)
                using (NetworkStream stream = _client.GetStream())
                {
                    if (!TryParsePath(ReadRequestHeaders(stream), out string path)) return;
                    if (string.Equals(path, "/", StringComparison.Ordinal))
                    {
                        WriteSimpleResponse(stream, 200, "OK", "text/html; charset=utf-8", HtmlBody);
                        return;
                    }
                    if (!string.Equals(path, "/stream", StringComparison.Ordinal))
                    {
                        byte[] body = Encoding.UTF8.GetBytes(RM_Loc.T("見つかりません"));
                        WriteSimpleResponse(stream, 404, "Not Found", "text/plain; charset=utf-8", body);
                        return;
                    }

                    // Only "/stream" clients are counted, and the finally block below undoes the
                    // increment.
                    Interlocked.Increment(ref _owner._streamClientCount);
                    try
                    {
                        stream.Write(StreamHeader, 0, StreamHeader.Length);
                        stream.Flush();
                        // Versions start at 0 and only increase, so -1 never matches and the first
                        // stored frame is sent right away.
                        long previous = -1L;
                        while (!_owner._stopping && _client.Connected)
                        {
                            // A false result means stopping or no frame yet, and the loop
                            // condition is then checked again.
                            if (!_owner.TryWaitForFrame(previous, out byte[] jpeg, out long version))
                                continue;
                            previous = version;
                            // Each part is the boundary line, its headers, a blank line, the JPEG
                            // bytes, and a trailing CRLF.
                            byte[] part = Encoding.ASCII.GetBytes(
                                "--" + Boundary + "\r\n" +
                                "Content-Type: image/jpeg\r\n" +
                                "Content-Length: " + jpeg.Length + "\r\n\r\n");
                            stream.Write(part, 0, part.Length);
                            stream.Write(jpeg, 0, jpeg.Length);
                            stream.WriteByte(13);
                            stream.WriteByte(10);
                            stream.Flush();
                        }
                    }
                    finally
                    {
                        Interlocked.Decrement(ref _owner._streamClientCount);
                    }
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                // Runs on every exit path, so the connection always leaves the set.
                _owner.RemoveClient(this);
                Close();
            }
        }

        /// <summary>
        /// Reads one byte at a time until the blank line that ends the headers. crlf tracks
        /// progress through CR LF CR LF, and a repeated CR in state 1 stays in state 1. End of
        /// stream or hitting the 8192-byte cap returns an empty string, which TryParsePath rejects.
        /// </summary>
        static string ReadRequestHeaders(NetworkStream stream)
        {
            var bytes = new List<byte>(512);
            int crlf = 0;
            while (bytes.Count < 8192)
            {
                int value = stream.ReadByte();
                if (value < 0) return string.Empty;
                bytes.Add((byte)value);
                switch (crlf)
                {
                    case 0:
                        crlf = value == 13 ? 1 : 0;
                        break;
                    case 1:
                        crlf = value == 10 ? 2 : value == 13 ? 1 : 0;
                        break;
                    case 2:
                        crlf = value == 13 ? 3 : 0;
                        break;
                    case 3:
                        if (value == 10) return Encoding.ASCII.GetString(bytes.ToArray());
                        crlf = 0;
                        break;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The request line must split on single spaces into exactly three tokens, with "GET"
        /// first. "GET /stream HTTP/1.1" yields "/stream". A query string stays in the path, so
        /// "/stream?x=1" later gets a 404.
        /// </summary>
        static bool TryParsePath(string request, out string path)
        {
            path = string.Empty;
            if (string.IsNullOrWhiteSpace(request)) return false;
            int lineEnd = request.IndexOf("\r\n", StringComparison.Ordinal);
            string[] parts = (lineEnd >= 0 ? request.Substring(0, lineEnd) : request)
                .Split(new[] { ' ' }, StringSplitOptions.None);
            if (parts.Length != 3 || !string.Equals(parts[0], "GET", StringComparison.Ordinal))
                return false;
            path = parts[1];
            return true;
        }

        /// <summary>
        /// Content-Length plus Connection: close lets the client read exactly one body before the
        /// socket closes.
        /// </summary>
        static void WriteSimpleResponse(NetworkStream stream, int statusCode, string reason,
            string contentType, byte[] body)
        {
            byte[] header = Encoding.ASCII.GetBytes(
                "HTTP/1.1 " + statusCode + " " + reason + "\r\n" +
                "Content-Type: " + contentType + "\r\n" +
                "Content-Length: " + body.Length + "\r\n" +
                "Cache-Control: no-cache, no-store, must-revalidate\r\n" +
                "Connection: close\r\n\r\n");
            stream.Write(header, 0, header.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }
    }
}

/// <summary>
/// Each of the four slots owns one pixel buffer, one signal and one thread. A slot moves from free
/// to Reserved, then Pending, then Encoding, and back to free, and all of these flags change under
/// _gate.
/// </summary>
internal sealed class RM_ObsJpegWorker
{
    const int WorkerCount = 4;
    readonly int _width;
    readonly int _height;
    readonly int _quality;
    readonly WorkerSlot[] _slots;
    readonly object _gate = new object();
    bool _stopping;
    byte[] _blackFrame;
    byte[] _latestCompositeFrame;
    long _nextSequence;
    long _latestCompletedSequence;

    sealed class WorkerSlot
    {
        public byte[] Buffer;
        public AutoResetEvent Signal;
        public Thread Thread;
        public bool Reserved;
        public bool Pending;
        public bool Encoding;
        public bool Flip;
        public long Sequence;
    }

    public RM_ObsJpegWorker(int width, int height, int quality)
    {
        _width = width;
        _height = height;
        _quality = quality;
        _slots = new WorkerSlot[WorkerCount];
        for (int index = 0; index < _slots.Length; index++)
        {
            // Each buffer holds 4 bytes per pixel, so 1920 by 1080 allocates 8,294,400 bytes per
            // slot.
            _slots[index] = new WorkerSlot
            {
                Buffer = new byte[width * height * 4],
                Signal = new AutoResetEvent(false),
            };
        }
    }

    public byte[] BlackFrame { get { lock (_gate) return _blackFrame; } }
    public byte[] LatestCompositeFrame { get { lock (_gate) return _latestCompositeFrame; } }

    public void Start()
    {
        for (int index = 0; index < _slots.Length; index++)
        {
            int capturedIndex = index;
            WorkerSlot slot = _slots[index];
            slot.Thread = new Thread(() => Run(slot, capturedIndex)) { IsBackground = true, Name = $"OBS JPEG変換 {index + 1}" };
            slot.Thread.Start();
        }
    }

    /// <summary>
    /// Hands out the buffer of the first free slot for the caller to fill. It returns false when
    /// all four slots are busy or the worker is stopping.
    /// </summary>
    public bool TryAcquireBuffer(out byte[] buffer)
    {
        lock (_gate)
        {
            if (!_stopping)
            {
                foreach (WorkerSlot slot in _slots)
                {
                    if (slot.Reserved || slot.Pending || slot.Encoding) continue;
                    slot.Reserved = true;
                    buffer = slot.Buffer;
                    return true;
                }
            }
        }
        buffer = null;
        return false;
    }

    /// <summary>
    /// Gives back a reserved buffer without encoding it. A buffer already submitted or encoding is
    /// left alone.
    /// </summary>
    public void ReleaseBuffer(byte[] buffer)
    {
        if (buffer == null) return;
        lock (_gate)
        {
            WorkerSlot slot = FindSlot(buffer);
            if (slot != null && !slot.Pending && !slot.Encoding)
                slot.Reserved = false;
        }
    }

    /// <summary>
    /// Accepts only a buffer currently reserved through TryAcquireBuffer. Sequence numbers are
    /// assigned under the lock in submission order, and the signal is set after the lock is
    /// released.
    /// </summary>
    public bool SubmitBuffer(byte[] buffer, bool flipVertically)
    {
        WorkerSlot target;
        lock (_gate)
        {
            target = FindSlot(buffer);
            if (_stopping || target == null || !target.Reserved || target.Pending || target.Encoding)
                return false;
            target.Reserved = false;
            target.Pending = true;
            target.Flip = flipVertically;
            target.Sequence = ++_nextSequence;
        }
        target.Signal.Set();
        return true;
    }

    public void ClearCompositeFrame()
    {
        lock (_gate)
        {
            _latestCompositeFrame = null;
            // Raising the completed mark to the last issued sequence makes every encode already in
            // flight count as stale and be discarded.
            _latestCompletedSequence = _nextSequence;
        }
    }

    /// <summary>
    /// Clearing Reserved and Pending stops new encodes from starting. The signals wake the idle
    /// threads, and the Join has no timeout, so it waits for any encode still running.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            if (_stopping) return;
            _stopping = true;
            foreach (WorkerSlot slot in _slots)
            {
                slot.Reserved = false;
                slot.Pending = false;
            }
        }
        foreach (WorkerSlot slot in _slots) slot.Signal.Set();
        foreach (WorkerSlot slot in _slots)
        {
            if (slot.Thread != null && slot.Thread != Thread.CurrentThread)
                slot.Thread.Join();
            slot.Thread = null;
            slot.Signal.Dispose();
        }
    }

    void Run(WorkerSlot slot, int workerIndex)
    {
        // Worker 0 first encodes a null buffer once and stores the result as BlackFrame, which
        // stays null until that finishes.
        if (workerIndex == 0)
        {
            byte[] black = RM_BaselineJpegEncoder.EncodeRgba(null, _width, _height, _quality, false, IsStopping);
            lock (_gate) _blackFrame = black;
        }
        while (true)
        {
            slot.Signal.WaitOne();
            bool flip;
            long sequence;
            lock (_gate)
            {
                if (_stopping) break;
                // A wake-up with nothing pending just goes back to waiting.
                if (!slot.Pending) continue;
                slot.Pending = false;
                slot.Encoding = true;
                flip = slot.Flip;
                sequence = slot.Sequence;
            }
            // Encoding runs outside the lock so the other slots can be acquired and submitted
            // meanwhile. IsStopping is passed along, and it reads the stop flag under _gate.
            byte[] encoded = RM_BaselineJpegEncoder.EncodeRgba(
                slot.Buffer, _width, _height, _quality, flip, IsStopping);
            lock (_gate)
            {
                // Results that finish out of order are dropped. If sequence 6 completes first and
                // sequence 5 finishes after it, 5 is not greater than 6 and is discarded.
                if (!_stopping && encoded != null && encoded.Length > 0 &&
                    sequence > _latestCompletedSequence)
                {
                    _latestCompletedSequence = sequence;
                    _latestCompositeFrame = encoded;
                }
                // Clearing Encoding returns the slot to the free pool for TryAcquireBuffer.
                slot.Encoding = false;
                if (_stopping) break;
            }
        }
    }

    WorkerSlot FindSlot(byte[] buffer)
    {
        foreach (WorkerSlot slot in _slots)
            if (slot.Buffer == buffer) return slot;
        return null;
    }

    bool IsStopping() { lock (_gate) return _stopping; }
}
