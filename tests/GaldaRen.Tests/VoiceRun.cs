using GaldaRen.Stubs.Voice;
using GaldaRen.WPF.Network;

namespace GaldaRen.Tests;

/// <summary>
/// The replacement voice server (stubs/VoiceServer) on 127.0.0.1 with a free TCP port and UDP 9988,
/// its default channels, and the NetworkClients connected to it, all closed on Dispose.
/// </summary>
internal sealed class VoiceRun : IDisposable
{
    /// <summary>Ids of the default channels, numbered in the order ServerConfig lists them.</summary>
    public const ushort Lobby = 1, Chat = 2, News = 3, Private = 4;

    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(5);
    private readonly List<NetworkClient> _clients = new();

    public VoiceServer Server { get; }

    public VoiceRun(string password = "")
    {
        Server = new VoiceServer(new ServerConfig { Password = password });
        Server.Start(0);
    }

    /// <summary>
    /// Connects as MainViewModel.StartConnect does and returns once the pushed user list is in; a
    /// refused connect throws with the client's reason.
    /// </summary>
    public async Task<NetworkClient> Connect(string nick, string key = "", string? uniqueId = null, NetworkClient? net = null)
    {
        net ??= new NetworkClient();
        _clients.Add(net);
        var ready = Next<bool>(h => net.OnUserList += _ => h(true), failOn: net);
        net.ConnectAsync("127.0.0.1", (ushort)Server.Port, nick, key, uniqueId ?? Guid.NewGuid().ToString("N"));
        await ready;
        return net;
    }

    /// <summary>Connects and redeems the server's admin key, as PrivilegeKeyDialog does.</summary>
    public async Task<NetworkClient> ConnectAdmin()
    {
        var net = await Connect("admin");
        var accepted = Next<bool>(h => net.OnPrivilegeKeyResult += (ok, _, _) => h(ok));
        net.UsePrivilegeKey(Server.AdminKey);
        Assert.True(await accepted);
        return net;
    }

    /// <summary>
    /// The first value the subscribed handler reports, within five seconds. With a client given, a
    /// failed connect of that client ends the wait with its reason.
    /// </summary>
    public static Task<T> Next<T>(Action<Action<T>> subscribe, NetworkClient? failOn = null)
    {
        var got = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (failOn != null)
            failOn.OnConnect += (ok, err) => { if (!ok) got.TrySetException(new InvalidOperationException(err)); };
        subscribe(v => got.TrySetResult(v));
        return got.Task.WaitAsync(Limit);
    }

    public void Dispose()
    {
        foreach (var c in _clients) c.Disconnect();
        Server.Stop();
    }
}
