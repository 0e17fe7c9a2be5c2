/*
 * Runs one client session with a chat and voice server, using TCP for control packets and UDP for
 * voice frames. ConnectAsync cancels any earlier session and starts ConnectWorker on the thread
 * pool. The worker opens both sockets, sends Hello, starts a dedicated UDP receive thread and then
 * runs the TCP receive loop until the stream ends or its token is cancelled. Incoming TCP bytes
 * are buffered, cut into header-framed packets and passed by ProcessPacket to handlers that parse
 * each payload and raise a public event; the handshake runs Hello, HelloAck, AuthRequest,
 * AuthResponse, then a UDP hello. Outbound commands build packets with PacketBuilder and go
 * through SendTcpAsync, which allows one write at a time, and events are raised on the receive
 * task or the UDP thread rather than the caller's thread.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using GaldaRen.WPF.Models;
using GaldaRen.WPF.Services;

namespace GaldaRen.WPF.Network;

/// <summary>
/// Holds the sockets of at most one live session; the connect worker writes the fields, while UI
/// callers and the UDP thread read them.
/// </summary>
public sealed class NetworkClient : IDisposable
{
    /// <summary>
    /// The live TCP socket, published only after the connect succeeds; the worker's finally clears
    /// it only if it still belongs to that worker.
    /// </summary>
    private TcpClient?         _tcp;
    /// <summary>
    /// The live UDP socket, published with the TCP socket and cleared by the same ownership check;
    /// the UDP thread stops once it turns null.
    /// </summary>
    private UdpClient?         _udp;
    /// <summary>
    /// The TCP stream used by RecvLoop and SendTcpAsync; while it is null, sends do nothing.
    /// </summary>
    private NetworkStream?     _stream;
    /// <summary>
    /// Replaced on every ConnectAsync; outbound commands read the current token when they are
    /// called.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Read from several threads; set true once both sockets are ready, and false on a failed
    /// write, a bad header, failed auth or worker exit.
    /// </summary>
    private volatile bool      _connected;
    /// <summary>
    /// Records whether OnConnect, success or failure, was raised for this attempt; the worker
    /// raises OnDisconnect only when it is true and the token was not cancelled.
    /// </summary>
    private volatile bool      _connectFired;
    /// <summary>
    /// The credentials kept from ConnectAsync until HelloAck arrives and HandleHelloAck sends them
    /// in the AuthRequest.
    /// </summary>
    private string             _pendingNickname  = "";
    private string             _pendingServerKey = "";
    private string             _pendingUniqueId  = "";
    /// <summary>
    /// One slot, so two concurrent SendTcpAsync calls cannot interleave their bytes on the stream.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Collects TCP bytes across reads until a whole header plus payload is present.
    /// </summary>
    private readonly List<byte> _recvBuf = new(4096);
    /// <summary>
    /// Assigned by the server in HelloAck and written into bytes 4–5 of every outgoing UDP packet.
    /// </summary>
    private ushort _myVServerId;
    /// <summary>
    /// Increments once per sent voice frame and wraps to 0 after uint.MaxValue.
    /// </summary>
    private uint   _voiceSeq;
    /// <summary>
    /// Built from the first address that DNS returns for the host, with Protocol.UdpPort.
    /// </summary>
    private IPEndPoint? _udpServer;

    /// <summary>
    /// Success flag and error text; the text is empty on success and holds the exception message or
    /// auth error code on failure.
    /// </summary>
    public event Action<bool, string>?                                  OnConnect;
    /// <summary>
    /// Raised only from the worker's finally, after OnConnect has fired for that attempt and the
    /// session was not cancelled.
    /// </summary>
    public event Action<string>?                                        OnDisconnect;
    public event Action<List<ChannelInfo>>?                             OnChannelList;
    public event Action<List<UserInfo>>?                                OnUserList;
    /// <summary>
    /// The second argument is the channel joined, or 0 when the user connected to the server rather
    /// than moved into a channel.
    /// </summary>
    public event Action<UserInfo, ushort>?                              OnUserJoined;
    /// <summary>
    /// Client id and channel left, or 0 when the user disconnected from the server.
    /// </summary>
    public event Action<uint, ushort>?                                  OnUserLeft;
    /// <summary>
    /// Sender id, nickname, text, channel id and server message id; the message id is 0 when the
    /// packet has no trailing id.
    /// </summary>
    public event Action<uint, string, string, ushort, ulong>?            OnChatMessage;
    public event Action<uint>?                                          OnPingUpdate;
    /// <summary>ClientId, Opus data, length, FrameType, sequence number</summary>
    public event Action<uint, byte[], int, byte, uint>?                 OnVoiceFrame;
    /// <summary>
    /// Success flag, server message, and a channel-only flag that is false when the packet ends
    /// before that byte.
    /// </summary>
    public event Action<bool, string, bool>?                            OnPrivilegeKeyResult;
    /// <summary>
    /// Raised together with OnUserUpdated for every UserUpdate packet, whether or not the role
    /// changed.
    /// </summary>
    public event Action<uint, UserRole>?                                OnUserRoleChanged;
    public event Action<UserInfo>?                                      OnUserUpdated;
    public event Action<string>?                                        OnError;

    // Identity events
    public event Action<uint, string, string>?   OnDirectMessage;
    /// <summary>
    /// Success is true only when the server's code equals ErrorCode.Ok.
    /// </summary>
    public event Action<bool, string>?           OnRegisterResult;
    /// <summary>
    /// Success flag, server message and the name returned by the server.
    /// </summary>
    public event Action<bool, string, string>?   OnLoginResult;
    public event Action<bool>?                   OnIdentityStatus;
    public event Action<List<ushort>>?           OnChannelReorder;
    public event Action<ServerSettingsInfo>?     OnServerSettings;
    public event Action<uint, UserStatus>?       OnUserStatusChanged;
    public event Action<List<ServerGroupInfo>>?  OnGroupList;
    public event Action<List<PrivilegeKeyInfo>>? OnPrivilegeKeyList;

    // Reaction and file transfer events
    public event Action<ulong, uint, int>?       OnMessageReactUpdate;
    public event Action<bool, string>?           OnFileUploaded;
    /// <summary>
    /// File name and file bytes; raised only when the server reports the file as found.
    /// </summary>
    public event Action<string, byte[]>?         OnFileReceived;

    // Activity, message deletion, bot tokens
    public event Action<uint, string>?           OnUserActivityChanged;
    public event Action<ulong>?                  OnMessageDeleted;
    public event Action<List<BotTokenInfo>>?     OnBotTokenList;
    public event Action<BotTokenInfo>?           OnBotTokenCreated;

    // Plugin / vServer management events
    public event Action<List<PluginInfoDto>>?    OnPluginList;
    public event Action<List<VServerInfo>>?      OnVServerList;

    // Channel content / widget events
    public event Action<ushort, ChannelContent>? OnChannelContent;
    /// <summary>
    /// Channel id and view count from a ChannelStatsUpdate packet.
    /// </summary>
    public event Action<ushort, uint>?           OnChannelStatsUpdate;
    /// <summary>
    /// Channel id, post id, emoji, total count and the ids of the reacting users.
    /// </summary>
    public event Action<ushort, string, string, int, List<int>>? OnChannelReactionUpdate;

    /// <summary>
    /// Zero until AuthResponse; SendUdpHello does nothing while it is zero, and UDP packets
    /// carrying this id as sender are dropped.
    /// </summary>
    public uint     MyClientId    { get; private set; }
    /// <summary>
    /// Reset to 0 on auth, then set from the user list or from the user's own join; it is stamped
    /// into bytes 6–7 of every voice frame.
    /// </summary>
    public ushort   MyChannelId   { get; private set; }
    public string   MyNickname    { get; private set; } = "";
    public string   ServerName    { get; private set; } = "";
    /// <summary>
    /// Set from AuthResponse and refreshed by the user's own UserUpdate.
    /// </summary>
    public UserRole MyRole        { get; private set; } = UserRole.Member;
    public string   ServerHost    { get; private set; } = "";
    /// <summary>
    /// Defaults to Protocol.TcpPort until ConnectAsync overwrites it.
    /// </summary>
    public int      ServerPort    { get; private set; } = Protocol.TcpPort;
    public bool     IsConnected   => _connected;

    // ============================================================
    //  CONNECT
    // ============================================================
    public void ConnectAsync(string host, ushort port,
                             string nickname, string serverKey, string uniqueId = "")
    {
        // Despite the name this returns at once; the credentials are only stored here and are sent
        // later when HelloAck arrives.
        _pendingNickname  = nickname;
        _pendingServerKey = serverKey;
        _pendingUniqueId  = uniqueId;
        MyNickname        = nickname;
        ServerHost        = host;
        ServerPort        = port;
        // Reset for the new attempt; the old worker still reads this shared flag, but it stays
        // silent because its token is cancelled.
        _connectFired     = false;
        // Cancelling the old token ends the previous worker's receive loop and UDP thread, and
        // that worker's finally disposes only the sockets it created.
        _cts.Cancel();
        _cts = new();
        // The token is taken now, so a worker that starts after a later ConnectAsync keeps its own.
        var ct = _cts.Token;
        // Not awaited; every failure is caught inside ConnectWorker and reported through
        // OnConnect.
        _ = Task.Run(() => ConnectWorker(host, port, ct));
    }

    /// <summary>
    /// Runs one whole session, from connect through receive loop to cleanup, on its own token.
    /// </summary>
    private async Task ConnectWorker(string host, ushort port, CancellationToken ct)
    {
        // Locals hold this attempt's sockets, so the finally disposes exactly these even if a
        // newer attempt has already replaced the fields.
        TcpClient? tcp = null;
        UdpClient? udp = null;
        NetworkStream? stream = null;
        try
        {
            // NoDelay turns off Nagle batching, so small control packets leave at once.
            tcp = new TcpClient { NoDelay = true };
            await tcp.ConnectAsync(host, port, ct);
            stream = tcp.GetStream();

            udp = new UdpClient();
            // A 1 MiB receive buffer absorbs bursts of voice datagrams between reads.
            udp.Client.ReceiveBufferSize = 1024 * 1024;
            udp.Client.ReceiveTimeout    = 200; // ms — returns TimedOut exception instead of blocking forever
            // If DNS returns no addresses, indexing the empty array throws, and that failure is
            // reported as a failed connect.
            var addrs = await Dns.GetHostAddressesAsync(host, ct);
            _udpServer = new IPEndPoint(addrs[0], Protocol.UdpPort);

            // The fields are published only once both sockets exist, so senders see either no
            // session or a complete one.
            _tcp    = tcp;
            _stream = stream;
            _udp    = udp;
            _connected = true;

            // Hello starts the handshake; each later step is sent by a packet handler as replies
            // arrive.
            await SendTcpAsync(new PacketBuilder(MessageType.Hello).Finalise(), ct);

            // Start a dedicated background thread for UDP receive
            var udpThread = new Thread(() => UdpRecvLoopBlocking(ct))
                { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "GaldaRen-UDP-Recv" };
            // Started before the TCP loop so UDP voice can be received as soon as the UDP hello
            // registers this client; the thread ends on cancellation or when the UDP field is
            // cleared.
            udpThread.Start();
            // Returns only when the stream closes, a read fails, a header is invalid or the token
            // is cancelled.
            await RecvLoop(ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A failed attempt counts as fired, so the finally also raises OnDisconnect unless the
            // attempt was cancelled.
            _connectFired = true;
            OnConnect?.Invoke(false, ex.Message);
        }
        finally
        {
            // Runs on every exit path, including cancellation and handler-driven returns from
            // RecvLoop.
            _connected = false;
            // Clears the fields only if they still hold this attempt's sockets, leaving a newer
            // session untouched.
            if (_tcp == tcp) { _tcp = null; _stream = null; }
            if (_udp == udp) { _udp = null; }
            try { tcp?.Dispose(); }    catch { }
            try { udp?.Dispose(); }    catch { }
            // A session cancelled by Disconnect or a new ConnectAsync stays silent, and so does an
            // attempt that never raised OnConnect.
            if (!ct.IsCancellationRequested && _connectFired)
                OnDisconnect?.Invoke("Connection closed");
        }
    }

    // ============================================================
    //  RECEIVE LOOP
    // ============================================================
    private async Task RecvLoop(CancellationToken ct)
    {
        // Fixed 8 KiB read chunk; larger packets build up in the receive buffer over several
        // reads.
        var chunk = new byte[8192];
        // Bytes left by a connection that ended mid-packet or out of step belong to no packet of
        // this one.
        _recvBuf.Clear();
        while (!ct.IsCancellationRequested && _stream != null)
        {
            int n;
            // Any read error, cancellation included, ends the loop and hands cleanup to the
            // worker's finally.
            try { n = await _stream.ReadAsync(chunk, ct); }
            catch { break; }
            // A zero-byte read means the peer closed the connection.
            if (n == 0) break;

            _recvBuf.AddRange(new ArraySegment<byte>(chunk, 0, n));

            // The header is little-endian: bytes 0–3 magic, bytes 5–6 message type, bytes 7–10
            // payload length; byte 4 is not read here.
            while (_recvBuf.Count >= Protocol.HeaderSize)
            {
                uint magic = (uint)(_recvBuf[0] | (_recvBuf[1]<<8) | (_recvBuf[2]<<16) | (_recvBuf[3]<<24));
                // A wrong magic means the stream is out of step, and with no way to resync the
                // session ends.
                if (magic != Protocol.Magic) { _connected = false; return; }
                var type = (MessageType)(ushort)(_recvBuf[5] | (_recvBuf[6]<<8));
                uint payLen = (uint)(_recvBuf[7] | (_recvBuf[8]<<8) | (_recvBuf[9]<<16) | (_recvBuf[10]<<24));
                // The length is capped before waiting for the payload, so a corrupt length cannot
                // make the buffer grow without bound.
                if (payLen > Protocol.MaxPacket) { _connected = false; return; }
                // For example, length bytes 10 00 00 00 give payLen 16, so the packet spans
                // HeaderSize + 16 bytes.
                int packetSize = Protocol.HeaderSize + (int)payLen;

                // Waits for more bytes; the header is parsed again from the start on the next
                // pass.
                if (_recvBuf.Count < packetSize) break;

                // The payload is copied out before RemoveRange shifts the remaining bytes to the
                // front of the buffer.
                var payload = _recvBuf.GetRange(Protocol.HeaderSize, (int)payLen).ToArray();
                _recvBuf.RemoveRange(0, packetSize);

                // Handler exceptions, such as a truncated payload, are swallowed so one bad packet
                // cannot end the session; the packet is already consumed.
                try { ProcessPacket(type, new PacketReader(payload)); }
                catch { }
            }
        }
    }

    // ============================================================
    //  UDP RECEIVE LOOP — async
    // ============================================================
    private async Task UdpRecvLoop(CancellationToken ct)
    {
        // Async receive that uses the same 20-byte voice header layout as the blocking loop.
        while (!ct.IsCancellationRequested && _udp != null)
        {
            try
            {
                var res     = await _udp.ReceiveAsync(ct);
                byte[] data = res.Buffer;
                // Datagrams shorter than the 20-byte header are skipped.
                if (data.Length < 20) continue;
                // Layout: bytes 0–3 sender id, 8–11 sequence, byte 16 frame type, bytes 18–19 Opus
                // length, all little-endian.
                uint   senderId  = (uint)(data[0] | (data[1]<<8) | (data[2]<<16) | (data[3]<<24));
                byte   frameType = data[16];
                uint   seq       = (uint)(data[8] | (data[9]<<8) | (data[10]<<16) | (data[11]<<24));
                ushort opusLen   = (ushort)(data[18] | (data[19]<<8));
                // The client's own frames echoed back by the server are dropped.
                if (senderId == MyClientId) continue;
                // Requires the whole stated Opus payload to be present; a zero length is ignored.
                if (opusLen > 0 && data.Length >= 20 + opusLen)
                    OnVoiceFrame?.Invoke(senderId, data, opusLen, frameType, seq);
            }
            catch (OperationCanceledException) { break; }
            catch { await Task.Delay(10, ct); }
        }
    }

    // Blocking receive loop running on a dedicated thread (not in the thread pool)
    private void UdpRecvLoopBlocking(CancellationToken ct)
    {
        // One 4096-byte buffer is reused for every datagram and handed straight to OnVoiceFrame
        // listeners.
        var recvBuf  = new byte[4096];
        // The sender's address is filled in by ReceiveFrom but never checked.
        EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
        // Exits when the token is cancelled or the worker clears the UDP field.
        while (!ct.IsCancellationRequested && _udp != null)
        {
            try
            {
                // Blocks for at most the 200 ms ReceiveTimeout, so cancellation is noticed within
                // about that time.
                int n = _udp.Client.ReceiveFrom(recvBuf, ref remote);
                // Datagrams shorter than the 20-byte header are skipped.
                if (n < 20) continue;
                uint   senderId  = (uint)(recvBuf[0] | (recvBuf[1]<<8) | (recvBuf[2]<<16) | (recvBuf[3]<<24));
                byte   frameType = recvBuf[16];
                uint   seq       = (uint)(recvBuf[8] | (recvBuf[9]<<8) | (recvBuf[10]<<16) | (recvBuf[11]<<24));
                ushort opusLen   = (ushort)(recvBuf[18] | (recvBuf[19]<<8));
                // The client's own frames echoed back by the server are dropped.
                if (senderId == MyClientId) continue;
                // For example, n = 60 with opusLen 40 passes because 20 + 40 = 60, while opusLen
                // 41 would be dropped.
                if (opusLen > 0 && n >= 20 + opusLen)
                    OnVoiceFrame?.Invoke(senderId, recvBuf, opusLen, frameType, seq);
            }
            catch (System.Net.Sockets.SocketException ex) when (ex.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut)
            {
                // 200ms timeout — no packet arrived, loop again to check cancellation
                continue;
            }
            catch (OperationCanceledException) { break; }
            catch { if (!ct.IsCancellationRequested) Thread.Sleep(10); }
        }
    }

    // ============================================================
    //  PACKET HANDLERS
    // ============================================================
    private void ProcessPacket(MessageType type, PacketReader r)
    {
        // Message types with no case are ignored, and their payload is discarded.
        switch (type)
        {
            case MessageType.HelloAck:           HandleHelloAck(r);            break;
            case MessageType.AuthResponse:       HandleAuthResponse(r);        break;
            case MessageType.ChannelList:        HandleChannelList(r);         break;
            case MessageType.ChannelReorder:     HandleChannelReorder(r);      break;
            case MessageType.UserList:           HandleUserList(r);            break;
            case MessageType.UserJoinedChannel:  HandleUserJoined(r);          break;
            case MessageType.UserLeftChannel:    HandleUserLeft(r);            break;
            case MessageType.UserConnected:      HandleUserConnected(r);       break;
            case MessageType.UserDisconnected:   HandleUserDisconnected(r);    break;
            case MessageType.UserUpdate:         HandleUserUpdate(r);          break;
            case MessageType.UserStatusUpdate:   HandleUserStatusUpdate(r);    break;
            case MessageType.UserActivityUpdate: HandleUserActivityUpdate(r);  break;
            case MessageType.ChatMessage:        HandleChat(r);                break;
            case MessageType.MessageDelete:      HandleMessageDelete(r);       break;
            // The Pong is sent asynchronously, so the task is discarded to keep the receive loop
            // moving.
            case MessageType.Ping:               _ = HandlePingAsync(r);       break;
            case MessageType.PrivilegeKeyResult:      HandlePrivKeyResult(r);  break;
            case MessageType.PrivilegeKeyListResponse:HandlePrivilegeKeyList(r);break;
            case MessageType.ServerSettings:          HandleServerSettings(r); break;
            case MessageType.ErrorResponse:           HandleErrorResponse(r);  break;
            case MessageType.DmRecv:             HandleDmRecv(r);              break;
            case MessageType.UserRegisterAck:    HandleRegisterAck(r);         break;
            case MessageType.UserLoginAck:       HandleLoginAck(r);            break;
            case MessageType.IdentityStatus:     HandleIdentityStatus(r);      break;
            case MessageType.GroupList:          HandleGroupList(r);           break;
            case MessageType.MessageReactUpdate: HandleMessageReactUpdate(r);  break;
            case MessageType.FileUploadAck:      HandleFileUploadAck(r);       break;
            case MessageType.FileData:           HandleFileData(r);            break;
            case MessageType.BotTokenListResponse: HandleBotTokenList(r);     break;
            case MessageType.BotTokenCreateAck:    HandleBotTokenCreateAck(r);break;
            case MessageType.PluginListResponse:  HandlePluginList(r);        break;
            case MessageType.VServerListResponse: HandleVServerList(r);       break;
            case MessageType.ChannelContentData:  HandleChannelContentData(r); break;
            case MessageType.ChannelStatsUpdate:  HandleChannelStatsUpdate(r); break;
            case MessageType.ChannelReactionBcast: HandleChannelReactionBcast(r); break;
        }
    }

    private void HandleHelloAck(PacketReader r)
    {
        // The first byte is read and skipped.
        r.ReadU8();
        // Stored for the UDP hello and for every voice frame header.
        _myVServerId = r.ReadU16(); // server assigned vServer id
        ServerName   = r.ReadStr();
        // Two 32-bit fields are read and skipped.
        r.ReadI32(); r.ReadI32();

        // Now send AuthRequest with account info so server knows avatar/bio
        var cfg = SettingsService.Instance.Current;
        var auth = new PacketBuilder(MessageType.AuthRequest);
        auth.WriteStr(_pendingNickname);
        auth.WriteStr(_pendingServerKey);
        auth.WriteStr(_pendingUniqueId);
        auth.WriteStr(cfg.AccountAvatarUrl);
        auth.WriteStr(cfg.AccountBio);
        // Sent with the current token, so a later ConnectAsync cancels it too.
        _ = SendTcpAsync(auth.Finalise(), _cts.Token);
    }

    private void HandleAuthResponse(PacketReader r)
    {
        // The client id and role are read even when auth fails.
        var res = (ErrorCode)r.ReadU16();
        MyClientId   = r.ReadU32();
        MyRole       = (UserRole)r.ReadU8();
        // A fresh session starts outside any channel until the user list or a join says otherwise.
        MyChannelId  = 0;
        if (res != ErrorCode.Ok)
        {
            _connectFired = true;
            OnConnect?.Invoke(false, $"Auth failed: {res}");
            // Clearing the flag does not stop RecvLoop; the session ends only when the server
            // closes the stream or Disconnect is called.
            _connected = false;
            return;
        }
        _connectFired = true;
        OnConnect?.Invoke(true, "");
        // Now that MyClientId is set, the UDP hello can register this client's address with the
        // server.
        SendUdpHello();
    }

    private void HandleChannelList(PacketReader r)
    {
        // Count-prefixed list: a 16-bit count, then that many serialised channels.
        ushort count = r.ReadU16();
        var list = new List<ChannelInfo>(count);
        for (int i = 0; i < count; i++) list.Add(ChannelInfo.Deserialise(r));
        OnChannelList?.Invoke(list);
    }

    private void HandleUserList(PacketReader r)
    {
        // Unlike other lists, this count is 32-bit.
        uint count = r.ReadU32();
        var list = new List<UserInfo>((int)count);
        for (uint i = 0; i < count; i++)
        {
            var u = UserInfo.Deserialise(r);
            // Capture own channel so Ping loop uses correct value even before UserJoinedChannel arrives
            if (u.ClientId == MyClientId && u.ChannelId != 0)
                MyChannelId = u.ChannelId;
            list.Add(u);
        }
        OnUserList?.Invoke(list);
    }

    private void HandleUserJoined(PacketReader r)
    {
        var u = UserInfo.Deserialise(r);
        if (u.ClientId == MyClientId)
        {
            MyChannelId = u.ChannelId;
            SendUdpHello(); // Re-register UDP mapping after channel move
        }
        // Raised for every user, including this client after its own move.
        OnUserJoined?.Invoke(u, u.ChannelId);
    }

    private void HandleUserLeft(PacketReader r)
    {
        // Client id, then the channel that user left.
        uint cid     = r.ReadU32();
        ushort chId  = r.ReadU16();
        OnUserLeft?.Invoke(cid, chId);
    }

    private void HandleUserConnected(PacketReader r)
    {
        var u = UserInfo.Deserialise(r);
        OnUserJoined?.Invoke(u, 0); // Connected = joined server, not a channel event
    }

    private void HandleUserDisconnected(PacketReader r)
    {
        uint cid = r.ReadU32();
        OnUserLeft?.Invoke(cid, 0); // Disconnected = left server, not a channel event
    }

    private void HandleChat(PacketReader r)
    {
        // Sender id, channel id, nickname, text, then an optional server message id.
        uint   cid   = r.ReadU32();
        ushort chId  = r.ReadU16();
        string nick  = r.ReadStr();
        string text  = r.ReadStr();
        // The trailing message id is read only when bytes remain; otherwise it is 0.
        ulong  sMid  = r.AtEnd ? 0UL : r.ReadU64();
        OnChatMessage?.Invoke(cid, nick, text, chId, sMid);
    }

    private void HandleMessageDelete(PacketReader r)
    {
        // The server message id of the deleted message.
        ulong msgId = r.ReadU64();
        OnMessageDeleted?.Invoke(msgId);
    }

    private void HandleUserStatusUpdate(PacketReader r)
    {
        uint     cid    = r.ReadU32();
        // The status byte is cast straight to the enum without a range check.
        var      status = (UserStatus)r.ReadU8();
        OnUserStatusChanged?.Invoke(cid, status);
    }

    private async Task HandlePingAsync(PacketReader r)
    {
        // The timestamp goes to listeners unchanged, and a Pong with an empty payload follows.
        uint ts = r.ReadU32();
        OnPingUpdate?.Invoke(ts);
        await SendTcpAsync(new PacketBuilder(MessageType.Pong).Finalise(), _cts.Token);
    }

    private void HandlePrivKeyResult(PacketReader r)
    {
        bool ok      = r.ReadU8() != 0;
        string msg   = r.ReadStr();
        // Short-circuit evaluation means the flag byte is read only if bytes remain; otherwise it
        // is false.
        bool channelOnly = !r.AtEnd && r.ReadU8() != 0;
        OnPrivilegeKeyResult?.Invoke(ok, msg, channelOnly);
    }

    private void HandleUserUpdate(PacketReader r)
    {
        // Every UserUpdate carries a full UserInfo, not only the changed fields.
        var u = UserInfo.Deserialise(r);
        // If this is my own update, refresh MyRole — handles both promotion AND demotion
        if (u.ClientId == MyClientId)
            MyRole = u.Role;
        // Both events fire for every update, even when the role is unchanged.
        OnUserRoleChanged?.Invoke(u.ClientId, u.Role);
        OnUserUpdated?.Invoke(u);
    }

    private void HandleServerSettings(PacketReader r)
    {
        var s = ServerSettingsInfo.Deserialise(r);
        OnServerSettings?.Invoke(s);
    }

    private void HandleErrorResponse(PacketReader r)
    {
        var code = (ErrorCode)r.ReadU16();
        string msg = r.ReadStr();
        // The code prints as its enum name, for example "[Error X] text".
        OnError?.Invoke($"[Error {code}] {msg}");
    }

    // ============================================================
    //  IDENTITY HANDLERS / METHODS
    // ============================================================
    private void HandleDmRecv(PacketReader r)
    {
        // Sender id, sender nickname, then the message text.
        uint   fromId   = r.ReadU32();
        string fromNick = r.ReadStr();
        string text     = r.ReadStr();
        OnDirectMessage?.Invoke(fromId, fromNick, text);
    }

    private void HandleIdentityStatus(PacketReader r)
    {
        // Any non-zero byte counts as registered.
        bool reg = r.ReadU8() != 0;
        OnIdentityStatus?.Invoke(reg);
    }

    private void HandleRegisterAck(PacketReader r)
    {
        var    res    = (ErrorCode)r.ReadU16();
        string msg    = r.ReadStr();
        OnRegisterResult?.Invoke(res == ErrorCode.Ok, msg);
    }

    private void HandleLoginAck(PacketReader r)
    {
        var    res    = (ErrorCode)r.ReadU16();
        string msg    = r.ReadStr();
        // The name string is read even when the code is not Ok.
        string name   = r.ReadStr();
        OnLoginResult?.Invoke(res == ErrorCode.Ok, msg, name);
    }

    private void HandleChannelReorder(PacketReader r)
    {
        // A 16-bit count, then that many 16-bit channel ids in their new order.
        ushort count = r.ReadU16();
        var    ids   = new List<ushort>(count);
        for (int i = 0; i < count; i++) ids.Add(r.ReadU16());
        OnChannelReorder?.Invoke(ids);
    }

    private void HandleGroupList(PacketReader r)
    {
        // A 16-bit count, then that many serialised groups.
        ushort count = r.ReadU16();
        var list = new List<ServerGroupInfo>(count);
        for (int i = 0; i < count; i++) list.Add(ServerGroupInfo.Deserialise(r));
        OnGroupList?.Invoke(list);
    }

    private void HandlePrivilegeKeyList(PacketReader r)
    {
        // A 16-bit count, then that many serialised privilege keys.
        ushort count = r.ReadU16();
        var list = new List<PrivilegeKeyInfo>(count);
        for (int i = 0; i < count; i++) list.Add(PrivilegeKeyInfo.Deserialise(r));
        OnPrivilegeKeyList?.Invoke(list);
    }

    // Directed channel content request/update from server
    private void HandleChannelContentData(PacketReader r)
    {
        ushort channelId = r.ReadU16();
        // The payload is one JSON string; if it parses to null, listeners get an empty
        // ChannelContent instead.
        var content = ChannelContent.FromJson(r.ReadStr()) ?? new ChannelContent();
        OnChannelContent?.Invoke(channelId, content);
    }

    private void HandleChannelStatsUpdate(PacketReader r)
    {
        // Channel id, then a 32-bit view count.
        ushort channelId = r.ReadU16();
        uint viewCount   = r.ReadU32();
        OnChannelStatsUpdate?.Invoke(channelId, viewCount);
    }

    private void HandleChannelReactionBcast(PacketReader r)
    {
        // Channel id, post id, emoji, total, then a 16-bit count of user ids, each sent as 32 bits
        // and stored as int.
        ushort channelId = r.ReadU16();
        string postId    = r.ReadStr();
        string emoji     = r.ReadStr();
        int total        = (int)r.ReadU32();
        ushort userCount = r.ReadU16();
        var userIds      = new List<int>(userCount);
        for (int i = 0; i < userCount; i++) userIds.Add((int)r.ReadU32());
        OnChannelReactionUpdate?.Invoke(channelId, postId, emoji, total, userIds);
    }

    // ── Bot token management ────────────────────────────────────────────────────

    public void RequestBotTokenList() =>
        _ = SendTcpAsync(new PacketBuilder(MessageType.BotTokenListRequest).Finalise(), _cts.Token);

    public void CreateBotToken(string name, string description, uint permissions)
    {
        // Name, description and permission mask go out in that order.
        var p = new PacketBuilder(MessageType.BotTokenCreate);
        p.WriteStr(name); p.WriteStr(description); p.WriteU32(permissions);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void RevokeBotToken(ulong tokenId)
    {
        var p = new PacketBuilder(MessageType.BotTokenRevoke);
        // The token is identified by its 64-bit id.
        p.WriteU64(tokenId);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    private void HandleBotTokenList(PacketReader r)
    {
        // A 16-bit count, then that many entries in BotTokenInfo's list format.
        ushort count = r.ReadU16();
        var list = new List<BotTokenInfo>(count);
        for (int i = 0; i < count; i++) list.Add(BotTokenInfo.DeserialiseListEntry(r));
        OnBotTokenList?.Invoke(list);
    }

    private void HandleBotTokenCreateAck(PacketReader r)
    {
        bool ok = r.ReadU8() != 0;
        // On failure the rest of the packet is ignored and no event is raised.
        if (!ok) return;
        OnBotTokenCreated?.Invoke(BotTokenInfo.DeserialiseCreateAck(r));
    }

    private void HandlePluginList(PacketReader r)
    {
        // Each plugin is four strings in a fixed order: name, version, author, description.
        ushort count = r.ReadU16();
        var list = new List<PluginInfoDto>(count);
        for (int i = 0; i < count; i++)
        {
            list.Add(new PluginInfoDto
            {
                Name        = r.ReadStr(),
                Version     = r.ReadStr(),
                Author      = r.ReadStr(),
                Description = r.ReadStr()
            });
        }
        OnPluginList?.Invoke(list);
    }

    public void RequestPluginList() =>
        _ = SendTcpAsync(new PacketBuilder(MessageType.PluginListRequest).Finalise(), _cts.Token);

    private void HandleVServerList(PacketReader r)
    {
        // A 16-bit count, then fixed-order records.
        int count = r.ReadU16();
        var list = new List<VServerInfo>(count);
        for (int i = 0; i < count; i++)
        {
            // The field order is the wire order: id, name, port, max slots, online users, running
            // flag.
            list.Add(new VServerInfo
            {
                Id          = r.ReadU16(),
                Name        = r.ReadStr(),
                Port        = r.ReadU16(),
                MaxSlots    = r.ReadU16(),
                OnlineUsers = r.ReadU16(),
                IsRunning   = r.ReadU8() != 0,
            });
        }
        OnVServerList?.Invoke(list);
    }

    public void RequestVServerList() =>
        _ = SendTcpAsync(new PacketBuilder(MessageType.VServerListRequest).Finalise(), _cts.Token);

    public void StopVServer(ushort vsId)
    {
        // Sends the vServer id to stop; the result comes back through a later vServer list.
        var p = new PacketBuilder(MessageType.VServerStop);
        p.WriteU16(vsId);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void StartVServer(ushort vsId)
    {
        // Sends the vServer id to start.
        var p = new PacketBuilder(MessageType.VServerStart);
        p.WriteU16(vsId);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    // ============================================================
    //  OUTBOUND COMMANDS
    // ============================================================
    public void UsePrivilegeKey(string token)
    {
        // Like every outbound command this is fire-and-forget; a failed write only clears the
        // connected flag, and nothing is sent while the stream is null.
        var p = new PacketBuilder(MessageType.UsePrivilegeKey);
        p.WriteStr(token);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void KickUser(uint targetId, string reason)
    {
        // Target id, then the reason text.
        var p = new PacketBuilder(MessageType.KickUser);
        p.WriteU32(targetId); p.WriteStr(reason);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void BanUser(uint targetId, string reason, int durationSeconds = 0)
    {
        var p = new PacketBuilder(MessageType.BanUser);
        // The duration is cast to uint, so a negative value wraps, for example -1 becomes
        // 4294967295.
        p.WriteU32(targetId); p.WriteStr(reason); p.WriteU32((uint)durationSeconds);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void MoveUser(uint targetId, ushort channelId)
    {
        var p = new PacketBuilder(MessageType.MoveUser);
        // Target client id, then the destination channel id.
        p.WriteU32(targetId); p.WriteU16(channelId);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void SetUserRole(uint targetId, UserRole role)
    {
        var p = new PacketBuilder(MessageType.SetUserRole);
        // The role goes out as one byte.
        p.WriteU32(targetId); p.WriteU8((byte)role);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void SetServerMuted(uint targetId, bool muted)
    {
        var p = new PacketBuilder(MessageType.SetServerMuted);
        // The flag is one byte: 1 for muted, 0 otherwise.
        p.WriteU32(targetId); p.WriteU8((byte)(muted ? 1 : 0));
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void CreateChannel(ushort parentId, string name, string description,
                              string password = "", ushort maxUsers = 0,
                              byte sortOrder = 0, bool isPermanent = false,
                              ChannelType type = ChannelType.Voice,
                              bool logMode = false,
                              UserRole requiredRole = UserRole.Guest,
                              UserRole writeRole = UserRole.Guest,
                              UserRole viewRole = UserRole.Guest,
                              string iconUrl = "", string bannerUrl = "", string textColor = "")
    {
        // The write order is the wire format, and UpdateChannel repeats it with the channel id
        // first.
        var p = new PacketBuilder(MessageType.ChannelCreate);
        p.WriteU16(parentId); p.WriteStr(name); p.WriteStr(description);
        p.WriteStr(password); p.WriteU16(maxUsers); p.WriteU8(sortOrder);
        p.WriteU8((byte)(isPermanent ? 1 : 0)); p.WriteU8((byte)type);
        p.WriteU8((byte)(logMode ? 1 : 0));
        p.WriteU8((byte)requiredRole); p.WriteU8((byte)writeRole); p.WriteU8((byte)viewRole);
        p.WriteStr(iconUrl); p.WriteStr(bannerUrl); p.WriteStr(textColor);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void DeleteChannel(ushort channelId)
    {
        var p = new PacketBuilder(MessageType.ChannelDelete);
        // Sends the id of the channel to delete.
        p.WriteU16(channelId);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void UpdateChannel(ushort channelId, ushort parentId, string name, string description,
                              string password = "", ushort maxUsers = 0,
                              byte sortOrder = 0, bool isPermanent = false,
                              ChannelType type = ChannelType.Voice,
                              bool logMode = false,
                              UserRole requiredRole = UserRole.Guest,
                              UserRole writeRole = UserRole.Guest,
                              UserRole viewRole = UserRole.Guest,
                              string iconUrl = "", string bannerUrl = "", string textColor = "")
    {
        // The same layout as CreateChannel, prefixed with the id of the channel being changed.
        var p = new PacketBuilder(MessageType.ChannelUpdate);
        p.WriteU16(channelId); p.WriteU16(parentId); p.WriteStr(name); p.WriteStr(description);
        p.WriteStr(password); p.WriteU16(maxUsers); p.WriteU8(sortOrder);
        p.WriteU8((byte)(isPermanent ? 1 : 0)); p.WriteU8((byte)type);
        p.WriteU8((byte)(logMode ? 1 : 0));
        p.WriteU8((byte)requiredRole); p.WriteU8((byte)writeRole); p.WriteU8((byte)viewRole);
        p.WriteStr(iconUrl); p.WriteStr(bannerUrl); p.WriteStr(textColor);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void ReorderChannels(IEnumerable<ushort> orderedIds)
    {
        // The sequence is read once, so the count prefix and the ids written agree.
        var ids = orderedIds.ToList();
        var p = new PacketBuilder(MessageType.ChannelReorder);
        p.WriteU16((ushort)ids.Count);
        foreach (var id in ids) p.WriteU16(id);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void SendDirectMessage(uint toClientId, string text)
    {
        // Recipient client id, then the text.
        var p = new PacketBuilder(MessageType.DmSend);
        p.WriteU32(toClientId); p.WriteStr(text);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void RegisterIdentity(string uniqueId, string nickname)
    {
        var p = new PacketBuilder(MessageType.UserRegister);
        // Unique id, then nickname.
        p.WriteStr(uniqueId); p.WriteStr(nickname);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void UpdateServerSettings(ServerSettingsInfo s)
    {
        var p = new PacketBuilder(MessageType.ServerSettingsUpdate);
        p.WriteStr(s.Name); p.WriteStr(s.Description);
        // AccentColor is cast to uint to fit the 32-bit field.
        p.WriteStr(s.IconUrl); p.WriteStr(s.BannerUrl); p.WriteU32((uint)s.AccentColor);
        p.WriteU16(s.NotifyChannelId);
        p.WriteStr(s.WelcomeMessage);
        p.WriteU16(s.DefaultChannelId);
        p.WriteStr(s.BadgeConfigJson);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void RequestGroupList()
    {
        // The request reuses the GroupList type that the server also uses for its reply, with an
        // empty payload.
        var p = new PacketBuilder(MessageType.GroupList);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void CreateServerGroup(string name, int priority, string color = "#5A7090")
    {
        var p = new PacketBuilder(MessageType.GroupCreate);
        // Priority is cast to uint, so negative priorities wrap.
        p.WriteStr(name); p.WriteU32((uint)priority); p.WriteStr(color);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void DeleteServerGroup(uint groupId)
    {
        var p = new PacketBuilder(MessageType.GroupDelete);
        // Sends the id of the group to delete.
        p.WriteU32(groupId);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void UpdateServerGroup(uint groupId, string name, int priority, string color, uint grantMask = 0)
    {
        var p = new PacketBuilder(MessageType.GroupUpdate);
        // The grant mask follows the color and defaults to 0.
        p.WriteU32(groupId); p.WriteStr(name); p.WriteU32((uint)priority); p.WriteStr(color);
        p.WriteU32(grantMask);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void AssignGroupToUser(uint targetClientId, uint groupId)
    {
        var p = new PacketBuilder(MessageType.AssignGroup);
        // Target client id, then group id.
        p.WriteU32(targetClientId); p.WriteU32(groupId);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void RemoveGroupFromUser(uint targetClientId, uint groupId)
    {
        var p = new PacketBuilder(MessageType.RemoveGroup);
        // Target client id, then group id.
        p.WriteU32(targetClientId); p.WriteU32(groupId);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void CreatePrivilegeKey(UserRole roleGranted, string description = "")
    {
        var p = new PacketBuilder(MessageType.PrivilegeKeyCreate);
        // The role goes out as one byte, then the description.
        p.WriteU8((byte)roleGranted); p.WriteStr(description);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void RevokePrivilegeKey(string token)
    {
        var p = new PacketBuilder(MessageType.PrivilegeKeyRevoke);
        // Sends the key's token string.
        p.WriteStr(token);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void RequestPrivilegeKeyList()
    {
        // Empty payload; the reply arrives as PrivilegeKeyListResponse.
        var p = new PacketBuilder(MessageType.PrivilegeKeyListRequest);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    // Message reactions
    public void SendMessageReaction(ulong messageId)
    {
        var p = new PacketBuilder(MessageType.MessageReact);
        // Only the message id is sent; the server's reply carries a signed delta.
        p.WriteU64(messageId);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    // File sharing
    public void UploadFile(string ext, byte[] data)
    {
        var p = new PacketBuilder(MessageType.FileUpload);
        // Extension and a 32-bit length prefix, then the raw bytes written one at a time.
        p.WriteStr(ext); p.WriteU32((uint)data.Length);
        foreach (byte b in data) p.WriteU8(b);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void RequestFile(string filename)
    {
        var p = new PacketBuilder(MessageType.FileRequest);
        // Sends the file name; the reply arrives as FileData.
        p.WriteStr(filename);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    private void HandleMessageReactUpdate(PacketReader r)
    {
        ulong msgId = r.ReadU64();
        uint  uid   = r.ReadU32();
        // The 32-bit field is reinterpreted as signed, so 0xFFFFFFFF arrives as -1.
        int   delta = (int)r.ReadU32();
        OnMessageReactUpdate?.Invoke(msgId, uid, delta);
    }

    private void HandleFileUploadAck(PacketReader r)
    {
        bool ok = r.ReadU8() != 0;
        // Success flag byte, then the server's message.
        string msg = r.ReadStr();
        OnFileUploaded?.Invoke(ok, msg);
    }

    private void HandleFileData(PacketReader r)
    {
        string filename = r.ReadStr();
        bool found      = r.ReadU8() != 0;
        // A missing file produces no event, so callers get no notice of it.
        if (!found) return;
        uint len        = r.ReadU32();
        // Reads exactly the stated number of bytes after the length prefix.
        byte[] data     = r.ReadBytes((int)len);
        OnFileReceived?.Invoke(filename, data);
    }

    // Custom activity
    public void SendActivityUpdate(string activity)
    {
        var p = new PacketBuilder(MessageType.UserActivityUpdate);
        // Sends the activity text as one string.
        p.WriteStr(activity);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    private void HandleUserActivityUpdate(PacketReader r)
    {
        uint   uid      = r.ReadU32();
        // User id, then the new activity text.
        string activity = r.ReadStr();
        OnUserActivityChanged?.Invoke(uid, activity);
    }

    // ============================================================
    //  CHANNEL CONTENT / WIDGET COMMANDS
    // ============================================================

    /// <summary>Request the current widget content for a channel.</summary>
    public void RequestChannelContent(ushort channelId)
    {
        var p = new PacketBuilder(MessageType.ChannelContentGet);
        // The reply comes back as ChannelContentData for this channel.
        p.WriteU16(channelId);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    /// <summary>Push updated widget content to the server.</summary>
    public void SendChannelContentUpdate(ushort channelId, ChannelContent content)
    {
        var p = new PacketBuilder(MessageType.ChannelContentUpdate);
        p.WriteU16(channelId);
        // The content goes out as one JSON string, mirroring HandleChannelContentData.
        p.WriteStr(content.ToJson());
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    /// <summary>Toggle a social-wall reaction on a channel post.</summary>
    public void ToggleChannelReaction(ushort channelId, string postId, string emoji)
    {
        var p = new PacketBuilder(MessageType.ChannelReactionToggle);
        // Channel id, post id, then emoji; the server answers with a ChannelReactionBcast.
        p.WriteU16(channelId);
        p.WriteStr(postId);
        p.WriteStr(emoji);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    // Message deletion
    public void SendDeleteMessage(ulong serverMsgId)
    {
        var p = new PacketBuilder(MessageType.MessageDelete);
        // Sends the server message id of the message to delete.
        p.WriteU64(serverMsgId);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    // ============================================================
    public void Disconnect()
    {
        // Cancelling first makes the worker's finally skip OnDisconnect; disposing the TCP socket
        // breaks any pending read, and the worker disposes the UDP socket.
        _cts.Cancel();
        _tcp?.Dispose();
    }

    public void JoinChannel(ushort channelId, string password = "")
    {
        var p = new PacketBuilder(MessageType.ChannelJoin);
        // Channel id, then the password, which is empty by default.
        p.WriteU16(channelId); p.WriteStr(password);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void SendChat(string text)
    {
        var p = new PacketBuilder(MessageType.ChatMessage);
        // Only the text is sent; the server decides the channel.
        p.WriteStr(text);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void SendStatus(UserStatus status)
    {
        var p = new PacketBuilder(MessageType.UserStatusUpdate);
        // The status goes out as one byte.
        p.WriteU8((byte)status);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    public void SetVoiceState(VoiceFlags flags)
    {
        var p = new PacketBuilder(MessageType.VoiceStateUpdate);
        // The flags go out as one byte, so only the low 8 bits are sent.
        p.WriteU8((byte)flags);
        _ = SendTcpAsync(p.Finalise(), _cts.Token);
    }

    private void SendUdpHello()
    {
        // Needs both sockets and a non-zero client id, so it does nothing before auth succeeds.
        if (_udp == null || _udpServer == null || MyClientId == 0) return;
        // 20-byte packet: bytes 0–3 client id, 4–5 vServer id, the rest zero, all little-endian.
        var p = new byte[20];
        uint cid = MyClientId; p[0]=(byte)cid; p[1]=(byte)(cid>>8); p[2]=(byte)(cid>>16); p[3]=(byte)(cid>>24);
        ushort vsId = _myVServerId; p[4]=(byte)vsId; p[5]=(byte)(vsId>>8);
        // Not awaited; a send failure goes unobserved.
        _udp.SendAsync(p, 20, _udpServer);
    }

    public void SendVoiceFrame(byte[] opusData, int length)
    {
        // Read once, as the connection may close and clear the fields while a frame is built.
        var udp = _udp;
        var udpServer = _udpServer;
        if (udp == null || udpServer == null) return;

        // A 20-byte header followed by the Opus data.
        var p = new byte[20 + length];
        uint cid = MyClientId;
        p[0]=(byte)cid; p[1]=(byte)(cid>>8); p[2]=(byte)(cid>>16); p[3]=(byte)(cid>>24);
        ushort vsId = _myVServerId; p[4]=(byte)vsId; p[5]=(byte)(vsId>>8);
        // Uses the current channel, so frames follow the user's moves at once.
        ushort chId = MyChannelId;  p[6]=(byte)chId; p[7]=(byte)(chId>>8);
        // Sequence number in bytes 8–11.
        uint seq = _voiceSeq++;
        p[8]=(byte)seq; p[9]=(byte)(seq>>8); p[10]=(byte)(seq>>16); p[11]=(byte)(seq>>24);
        // Milliseconds since system start in bytes 12–15, wrapping with TickCount.
        uint ts = (uint)Environment.TickCount;
        p[12]=(byte)ts; p[13]=(byte)(ts>>8); p[14]=(byte)(ts>>16); p[15]=(byte)(ts>>24);
        p[16] = 0; p[17] = 0; // FrameType = 0 (Voice)
        // The length field is 16 bits, so only lengths up to 65535 fit.
        ushort len = (ushort)length;
        p[18]=(byte)len; p[19]=(byte)(len>>8);
        Array.Copy(opusData, 0, p, 20, length);
        // A socket disposed by the closing connection drops the frame.
        try { udp.SendAsync(p, 20 + length, udpServer); } catch (ObjectDisposedException) { }
    }

    // ============================================================
    //  LOW-LEVEL SEND
    // ============================================================
    private async Task SendTcpAsync(byte[] data, CancellationToken ct)
    {
        // Does nothing while there is no stream, so commands sent before connect or after close
        // are dropped.
        if (_stream == null) return;
        // The wait observes the token, so a cancelled session throws here before writing.
        await _sendLock.WaitAsync(ct);
        try   { await _stream.WriteAsync(data, ct); }
        catch { _connected = false; }
        finally { _sendLock.Release(); }
    }

    public void Dispose()
    {
        // Disposes the token source and both sockets without cancelling first.
        _cts.Dispose();
        _tcp?.Dispose();
        _udp?.Dispose();
    }
}
