/*
 * Integration tests drive the client's ApiService, WebSocketService and UpdateService against a
 * backend started inside the test process on loopback ports. BackendFixture starts one server for
 * the whole collection and tears it down after all its tests have run. ApiService is a shared
 * singleton, and its Token decides which account each call acts as, so a test switches Token
 * between two accounts part-way through. Live pushes are caught by hooking a TaskCompletionSource
 * onto a WebSocketService event and awaiting it with a five-second limit.
 */
using GaldaRen.Backend;
using GaldaRen.WPF.Services;
using Microsoft.AspNetCore.Builder;

namespace GaldaRen.Tests;

/// <summary>Runs stubs/Backend in the test process on the loopback port the settings point at.</summary>
public sealed class BackendFixture : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before any test in the collection.
    /// </summary>
    private WebApplication _app = null!;

    public async Task InitializeAsync() =>
        _app = await BackendServer.StartAsync(["--port", TestSetup.Ports.Backend.ToString(), "--directory:test-voice", "127.0.0.1:9987"]);

    public async Task DisposeAsync()
    {
        // The shared socket is closed first, so it is not left connected to an app that is being
        // disposed.
        await WebSocketService.Instance.DisconnectAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>ApiService, WebSocketService and UpdateService are process-wide, so these tests run one at a time.</summary>
[CollectionDefinition("web services")]
public sealed class WebServicesCollection : ICollectionFixture<BackendFixture>;

[Collection("web services")]
public class WebServiceTests
{
    private static readonly ApiService Api = ApiService.Instance;
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Shared counter that gives every registration in the run its own suffix.
    /// </summary>
    private static int s_accounts;

    /// <summary>Registers a fresh account and signs in as it, as RegisterDialog does.</summary>
    private static async Task<AuthResponse> SignUpAsync(string name)
    {
        // "anna" becomes, for example, "anna1". Names stay unique even though a taken name is
        // refused.
        name += Interlocked.Increment(ref s_accounts);
        var r = await Api.RegisterAsync(name, name + "@test.example", "secret1");
        Assert.True(r.IsOk, r.Error);
        // Later calls, and the next socket connect, act as this newest account.
        Api.Token = r.Data!.Token;
        return r.Data;
    }

    /// <summary>(Re)connects the WebSocket as the signed-in account, as the splash and the login do.</summary>
    private static async Task ConnectSocketAsync()
    {
        // Disconnecting first makes this a fresh connection, even if an earlier test left the
        // socket open as another account.
        await WebSocketService.Instance.DisconnectAsync();
        await WebSocketService.Instance.ConnectAsync();
        Assert.True(WebSocketService.Instance.IsConnected);
    }

    [Fact]
    public async Task Register_then_login_and_a_wrong_password_or_a_taken_name_is_refused()
    {
        var reg = await SignUpAsync("anna");
        // The same username with a different email must still fail.
        Assert.False((await Api.RegisterAsync(reg.User.Username, "other@test.example", "secret2")).IsOk);

        var login = await Api.LoginAsync(reg.User.Email, "secret1");
        Assert.True(login.IsOk, login.Error);
        Assert.Equal(reg.User.Id, login.Data!.User.Id);

        var wrong = await Api.LoginAsync(reg.User.Email, "secret2");
        Assert.False(wrong.IsOk);
        Assert.Equal("Wrong email or password.", wrong.Error);
    }

    [Fact]
    public async Task Profile_update_and_avatar_upload_show_in_the_profile()
    {
        await SignUpAsync("bert");
        Assert.True((await Api.UpdateProfileAsync("Hallo", "im Spiel")).IsOk);
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "me.png");
        // The bytes open with the PNG signature bytes. The rest are arbitrary and only need to
        // come back unchanged.
        byte[] image = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        await File.WriteAllBytesAsync(file, image);

        var upload = await Api.UploadAvatarAsync(file);
        Assert.True(upload.IsOk, upload.Error);

        var me = (await Api.GetMeAsync()).Data!;
        // upload.Data is the avatar URL, which the profile must now report.
        Assert.Equal(("Hallo", "im Spiel", upload.Data), (me.Bio, me.CustomStatus, me.AvatarUrl));
        using var http = new HttpClient();
        Assert.Equal(image, await http.GetByteArrayAsync(upload.Data));
    }

    [Fact]
    public async Task A_friend_request_reaches_the_addressee_live_and_accepting_makes_both_friends_online_while_their_socket_is_open()
    {
        var carl = await SignUpAsync("carl");
        var dora = await SignUpAsync("dora");
        // dora signed up last, so the socket belongs to her and her pushes are the ones caught
        // here.
        await ConnectSocketAsync();
        var live = new TaskCompletionSource<FriendRequest>();
        // TrySetResult ignores any later pushes instead of throwing.
        Action<FriendRequest> onRequest = r => live.TrySetResult(r);
        WebSocketService.Instance.FriendRequestReceived += onRequest;
        try
        {
            Api.Token = carl.Token;
            var found = (await Api.SearchUsersAsync("dora")).Data!.Single(u => u.Id == dora.User.Id);
            Assert.True((await Api.SendFriendRequestAsync(found.Id)).IsOk);
            // Throws a TimeoutException if the push does not arrive within five seconds.
            var request = await live.Task.WaitAsync(Wait);
            Assert.Equal((carl.User.Id, carl.User.Username), (request.UserId, request.Username));

            Api.Token = dora.Token;
            Assert.Equal(request, (await Api.GetPendingRequestsAsync()).Data!.Single());
            Assert.True((await Api.AcceptFriendRequestAsync(request.RequestId)).IsOk);
            var friend = (await Api.GetFriendsAsync()).Data!.Single();
            // carl shows offline because the only open socket is dora's.
            Assert.Equal((carl.User.Id, "offline"), (friend.Id, friend.Status));
            Api.Token = carl.Token;
            friend = (await Api.GetFriendsAsync()).Data!.Single();
            Assert.Equal((dora.User.Id, "online"), (friend.Id, friend.Status));   // dora's socket is open
        }
        finally { WebSocketService.Instance.FriendRequestReceived -= onRequest; }
    }

    [Fact]
    public async Task A_dm_reaches_the_receiver_live_and_reading_it_clears_the_unread_count()
    {
        var emil = await SignUpAsync("emil");
        var fina = await SignUpAsync("fina");
        // Connected as fina, the receiver, since she signed up last.
        await ConnectSocketAsync();
        var live = new TaskCompletionSource<DmMessage>();
        Action<DmMessage> onDm = m => live.TrySetResult(m);
        WebSocketService.Instance.DmReceived += onDm;
        try
        {
            Api.Token = emil.Token;
            var sent = await Api.SendDmAsync(fina.User.Id, "Hallo Fina");
            Assert.True(sent.IsOk, sent.Error);
            Assert.Equal(sent.Data, await live.Task.WaitAsync(Wait));

            Api.Token = fina.Token;
            var conversation = (await Api.GetConversationsAsync()).Data!.Single();
            // A single unread message gives a count of 1 before it is marked read.
            Assert.Equal((emil.User.Id, "Hallo Fina", 1), (conversation.Id, conversation.LastMessage, conversation.UnreadCount));
            Assert.Equal(sent.Data, (await Api.GetMessagesAsync(emil.User.Id)).Data!.Single());
            Assert.True((await Api.MarkDmsReadAsync(emil.User.Id)).IsOk);
            Assert.Equal(0, (await Api.GetConversationsAsync()).Data!.Single().UnreadCount);

            // Over 8 KB of three-byte characters: the socket's chunks split some of them.
            Api.Token = emil.Token;
            // Each '€' takes three bytes in UTF-8, so the texts are 9000, 9001 and 9002 bytes
            // long. The one- and two-byte leads move the character boundaries relative to the
            // chunk edges.
            foreach (var text in new[] { "", "a", "ab" }.Select(lead => lead + new string('€', 3000)))
            {
                // onDm captures the variable live, not its value, so it completes this new
                // instance.
                live = new TaskCompletionSource<DmMessage>();
                Assert.True((await Api.SendDmAsync(fina.User.Id, text)).IsOk);
                Assert.Equal(text, (await live.Task.WaitAsync(Wait)).Content);
            }
        }
        finally { WebSocketService.Instance.DmReceived -= onDm; }
    }

    [Fact]
    public async Task News_come_with_their_fields()
    {
        var news = await Api.GetNewsAsync();
        Assert.True(news.IsOk, news.Error);
        Assert.NotEmpty(news.Data!);
        // Every article needs a non-empty title and a CreatedAt that DateTime can parse.
        Assert.All(news.Data!, a => Assert.True(a.Title != "" && DateTime.TryParse(a.CreatedAt, out _)));
        // At least one article has to be pinned.
        Assert.Contains(news.Data!, a => a.Pinned);
    }

    [Fact]
    public async Task A_directory_name_resolves_to_its_address_and_an_unknown_one_fails()
    {
        var known = await Api.ResolveNicknameAsync("test-voice");
        Assert.True(known.IsOk, known.Error);
        Assert.Equal(("127.0.0.1", 9987), (known.Data!.Ip, known.Data.Port));

        var unknown = await Api.ResolveNicknameAsync("nobody-here");
        Assert.False(unknown.IsOk);
        // The error must name the unknown nickname.
        Assert.Contains("nobody-here", unknown.Error);
    }

    [Fact]
    public async Task Licence_activation_and_the_licence_list_are_refused()
    {
        await SignUpAsync("gina");
        var activation = await Api.ActivateLicenseAsync("XXXX-XXXX-XXXX");
        Assert.False(activation.IsOk);
        // The refusal text must mention "licence", in any letter case.
        Assert.Contains("licence", activation.Error, StringComparison.OrdinalIgnoreCase);
        Assert.False((await Api.GetLicensesAsync()).IsOk);
    }

    [Fact]
    public async Task The_update_check_tells_a_newer_version_from_the_same_one()
    {
        var current = UpdateService.CurrentVersion;
        // If the current version is 1.4.2, "1.5.0" must count as newer and "1.4.2" must not.
        // ToString(3) gives major.minor.build.
        foreach (var (version, newer) in new[] { ($"{current.Major}.{current.Minor + 1}.0", true), (current.ToString(3), false) })
        {
            // A second server serves the update manifest on its own port. await using disposes it
            // at the end of each iteration, so the port is free for the next one.
            await using var manifest = await BackendServer.StartAsync(["--port", TestSetup.Ports.Update.ToString(), "--update:version", version]);
            var result = await UpdateService.Instance.CheckAsync();
            Assert.False(result.HasError, result.ErrorMessage);
            Assert.Equal((newer, version), (result.IsAvailable, result.RemoteVersion));
        }
    }
}
