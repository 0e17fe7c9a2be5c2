using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GaldaRen.WPF.Services;

/// <summary>
/// Persistent WebSocket connection to the server.
/// Receives real-time messages and DM updates.
/// </summary>
public sealed class WebSocketService
{
    /// <summary>
    /// Single shared connection. A new connect cancels the previous token so the old receive loop
    /// stops.
    /// </summary>
    public static readonly WebSocketService Instance = new();

    private static readonly string WsBaseUrl = Environment.GetEnvironmentVariable("GALDAREN_WS_URL") ?? "wss://voice-server.example/ws";

    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private bool _hasConnectedBefore;

    // Fires(event type, payload)
    public event Action<string, JsonObject>? EventReceived;

    // Fires when a DM arrives on the current user's side
    public event Action<DmMessage>? DmReceived;

    // Fires when a user's status changes.
    public event Action<int, string>? StatusUpdated;
    public event Action<int, string>? ProfileUpdated;
    public event Action<FriendRequest>? FriendRequestReceived;
    public event Action? Reconnected;
    public event Action? FriendAccepted;

    private WebSocketService() { }

    public bool IsConnected => _ws?.State == WebSocketState.Open;

    /// <summary>
    /// Returns without error when there is no token or the connect throws. A failed connect is
    /// retried only when the receive loop made it after a dropped connection.
    /// </summary>
    public async Task ConnectAsync()
    {
        if (IsConnected) return;
        var token = ApiService.Instance.Token;
        if (string.IsNullOrEmpty(token)) return;

        // The old loop reads the _ws field, which is about to point at the new socket. Cancelling
        // its token makes it exit instead of reading from that socket.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        // The socket replaced here is closed or failed to connect; its handle is released.
        _ws?.Dispose();
        _ws  = new ClientWebSocket();

        try
        {
            var uri = new Uri($"{WsBaseUrl}?token={Uri.EscapeDataString(token)}");
            await _ws.ConnectAsync(uri, _cts.Token);
            // Reconnected fires only on the second and later successful connects, never on the
            // first.
            if (_hasConnectedBefore) Reconnected?.Invoke();
            _hasConnectedBefore = true;
            // The loop runs without being awaited. It catches its own exceptions and drives
            // reconnection.
            _ = ReceiveLoopAsync(_cts.Token);
        }
        catch { }
    }

    public async Task DisconnectAsync()
    {
        _cts?.Cancel();
        if (_ws?.State == WebSocketState.Open)
        {
            try { await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "disconnect", CancellationToken.None); }
            catch { }
        }
        _ws?.Dispose();
        _ws = null;
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        var buffer = new byte[1024 * 8];
        // A message's bytes are decoded once it is whole, so a character split across two chunks
        // stays intact.
        var message = new MemoryStream();
        bool shouldReconnect = false;

        try
        {
            while (!ct.IsCancellationRequested && _ws?.State == WebSocketState.Open)
            {
                message.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    // A server close ends the loop without a reconnect attempt.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Server closed the connection
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                HandleMessage(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
            }
        }
        catch (OperationCanceledException) { }
        catch { shouldReconnect = true; }

        // Brief pause to avoid a tight reconnect loop, then retry until the socket is open again or
        // the user is signed out. A failed attempt leaves its own token in _cts, which
        // DisconnectAsync cancels.
        while (shouldReconnect && !ct.IsCancellationRequested)
        {
            await Task.Delay(3_000, ct).ConfigureAwait(false);
            // Does nothing if another caller has already reopened the socket.
            await ConnectAsync().ConfigureAwait(false);
            shouldReconnect = !IsConnected && !string.IsNullOrEmpty(ApiService.Instance.Token);
            ct = _cts?.Token ?? ct;
        }
    }

    private void HandleMessage(string json)
    {
        // Any malformed or mistyped message is dropped here, and the receive loop keeps going.
        try
        {
            var obj = JsonNode.Parse(json)?.AsObject();
            if (obj is null) return;

            var evt = obj["event"]?.GetValue<string>() ?? "";
            // Raised for every parsed object before the typed events. evt is "" when the field is
            // missing.
            EventReceived?.Invoke(evt, obj);

            switch (evt)
            {
                case "dm_received":
                    // The DM sits under "message". If that field is missing, this throws and the
                    // message is dropped.
                    var msg = JsonSerializer.Deserialize<DmMessage>(
                        obj["message"]!.ToJsonString(),
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true,
                            Converters = { new BoolFromIntConverter() }
                        });
                    if (msg is not null) DmReceived?.Invoke(msg);
                    break;

                case "profile_updated":
                    {
                        // A missing userId becomes 0. Events are raised only for positive ids with
                        // a non-null string.
                        var userId = obj["userId"]?.GetValue<int>() ?? 0;
                        var avatarUrl = obj["avatarUrl"]?.GetValue<string>();
                        if (userId > 0 && avatarUrl != null) ProfileUpdated?.Invoke(userId, avatarUrl);
                    }
                    break;

                case "status_updated":
                    {
                        var userId = obj["userId"]?.GetValue<int>() ?? 0;
                        var status = obj["status"]?.GetValue<string>();
                        if (userId > 0 && status != null) StatusUpdated?.Invoke(userId, status);
                    }
                    break;

                case "friend_request":
                    // Unlike dm_received, the whole envelope object is deserialized as the
                    // request.
                    var fr = JsonSerializer.Deserialize<FriendRequest>(
                        obj.ToJsonString(),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (fr is not null) FriendRequestReceived?.Invoke(fr);
                    break;

                case "friend_accepted":
                    // No payload is passed on.
                    FriendAccepted?.Invoke();
                    break;
            }
        }
        catch { }
    }
}
