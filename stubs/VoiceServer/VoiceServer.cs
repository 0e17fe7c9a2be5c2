// Part of stubs/VoiceServer, the replacement voice server for local runs and tests (not a product server).
// Transport: the TCP listener and one reader per connection, the UDP voice relay on port 9988 and the
// ping timer, all on 127.0.0.1 only. The packet handlers and the in-memory state are in Handlers.cs.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace GaldaRen.Stubs.Voice;

/// <summary>One TCP connection and, once authenticated, the user behind it.</summary>
public sealed class Session(TcpClient tcp)
{
    public readonly TcpClient Tcp = tcp;
    public readonly IPAddress Address = ((IPEndPoint)tcp.Client.RemoteEndPoint!).Address;
    public uint   Id;                     // 0 until authenticated
    public bool   Dropped;                // refused, kicked or banned: further packets are ignored
    public string Nick = "", UniqueId = "", AvatarUrl = "", Bio = "", Activity = "";
    public Role   Role = Role.Member;
    public byte   Flags, Status;
    public bool   ServerMuted;
    public ushort ChannelId;
    public uint   Ping;                   // last measured round trip in ms
    public long   PingSentAt;
    public IPEndPoint? Udp;               // learnt from the client's UDP hello
    private readonly object _writeLock = new();

    public void Send(Packet p) => Send(p.ToBytes());

    public void Send(byte[] data)
    {
        try { lock (_writeLock) Tcp.GetStream().Write(data); }
        catch { /* the reader notices the closed connection */ }
    }

    /// <summary>Ends the connection after what was sent: the client sees the close and closes its side.</summary>
    public void Drop()
    {
        Dropped = true;
        try { Tcp.Client.Shutdown(SocketShutdown.Send); } catch { }
    }
}

/// <summary>
/// The replacement voice server. Start binds TCP on 127.0.0.1 (port 0 picks a free one) and UDP on
/// 127.0.0.1:9988, where the client always sends voice; Stop closes everything.
/// </summary>
public sealed partial class VoiceServer : IDisposable
{
    public const int UdpPort = 9988;
    private const int MaxBody = 4 * 1024 * 1024;

    private readonly ServerConfig _cfg;
    private readonly object _gate = new();
    private readonly HashSet<Session> _connections = new();
    private readonly CancellationTokenSource _cts = new();
    private TcpListener? _listener;
    private UdpClient? _udp;
    private Timer? _pingTimer;

    /// <summary>The TCP port in use once started.</summary>
    public int Port { get; private set; }
    /// <summary>Receives one line per connect, disconnect and dropped packet; null stays quiet.</summary>
    public Action<string>? Log { get; set; }

    public int Start(int tcpPort = 9987)
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, UdpPort));
        _listener = new TcpListener(IPAddress.Loopback, tcpPort);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoop();
        _ = UdpLoop();
        var every = TimeSpan.FromSeconds(Math.Max(1, _cfg.PingSeconds));
        _pingTimer = new Timer(_ => SendPings(), null, every, every);
        return Port;
    }

    public void Stop()
    {
        _cts.Cancel();
        _pingTimer?.Dispose();
        _listener?.Stop();
        _udp?.Dispose();
        lock (_gate)
            foreach (var c in _connections) c.Tcp.Dispose();
    }

    public void Dispose() => Stop();

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener!.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            tcp.NoDelay = true;
            _ = Serve(new Session(tcp));
        }
    }

    /// <summary>Reads whole packets from one connection and hands each to Handle under the state lock.</summary>
    private async Task Serve(Session s)
    {
        lock (_gate) _connections.Add(s);
        var stream = s.Tcp.GetStream();
        var head = new byte[12];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(head, _cts.Token);
                if (BinaryPrimitives.ReadUInt32LittleEndian(head) != Packet.Magic) break;
                var type = (Msg)BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(5));
                var len = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(7));
                if (len > MaxBody) break;
                var body = new byte[len];
                await stream.ReadExactlyAsync(body, _cts.Token);
                lock (_gate)
                {
                    if (s.Dropped) continue;
                    try { Handle(s, type, new Body(body)); }
                    catch (Exception ex) { Log?.Invoke($"dropped {type} from client {s.Id}: {ex.Message}"); }
                }
            }
        }
        catch { /* closed, reset or stopped */ }
        finally
        {
            lock (_gate) { _connections.Remove(s); Leave(s); }
            s.Tcp.Dispose();
        }
    }

    /// <summary>
    /// A datagram with no payload is a client's hello: its address is learnt when it comes from the
    /// client's TCP peer address. Voice from that address goes unchanged to the other members of the
    /// sender's channel, unless the sender is server-muted.
    /// </summary>
    private async Task UdpLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult d;
            try { d = await _udp!.ReceiveAsync(_cts.Token); }
            catch (SocketException) { continue; }
            catch { return; }
            var b = d.Buffer;
            if (b.Length < 20) continue;
            uint senderId = BinaryPrimitives.ReadUInt32LittleEndian(b);
            ushort payload = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(18));
            lock (_gate)
            {
                if (!_sessions.TryGetValue(senderId, out var s)) continue;
                if (payload == 0)
                {
                    if (d.RemoteEndPoint.Address.Equals(s.Address)) s.Udp = d.RemoteEndPoint;
                    continue;
                }
                if (!d.RemoteEndPoint.Equals(s.Udp) || s.ServerMuted) continue;
                foreach (var m in Members(s.ChannelId))
                    if (m != s && m.Udp != null)
                        try { _udp.Send(b, b.Length, m.Udp); } catch (SocketException) { }
            }
        }
    }

    /// <summary>Each Ping carries the round trip measured from the previous Pong.</summary>
    private void SendPings()
    {
        lock (_gate)
            foreach (var s in _sessions.Values)
            {
                s.PingSentAt = Stopwatch.GetTimestamp();
                s.Send(new Packet(Msg.Ping).U32(s.Ping));
            }
    }

    private static void Pong(Session s)
    {
        if (s.PingSentAt != 0)
            s.Ping = (uint)Stopwatch.GetElapsedTime(s.PingSentAt).TotalMilliseconds;
    }
}
