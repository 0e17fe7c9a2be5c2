/*
 * Drives NetworkClient end to end against a VoiceRun server. Each test starts its own server,
 * connects clients through VoiceRun.Connect, and checks both the event the acting client raises
 * and the events other clients receive. Every wait is built with Next before the call that
 * triggers it, because a handler attached afterwards could miss an event already raised. Each wait
 * fails after five seconds. Disposing the run disconnects the clients it connected and stops the
 * server.
 */
using GaldaRen.WPF.Models;
using GaldaRen.WPF.Network;
using GaldaRen.WPF.ViewModels;
using static GaldaRen.Tests.VoiceRun;

namespace GaldaRen.Tests;

/// <summary>
/// The network jobs driven through NetworkClient, as MainViewModel calls it, against the replacement
/// voice server. UDP 9988 is a single port, so these tests run one at a time.
/// </summary>
[Collection("voice server")]
public class VoiceServerTests
{
    /// <summary>
    /// Keeps only joins of the given client into a non-zero channel. The join that other clients
    /// see when someone connects carries channel 0 (as the connect test asserts for bob), and that
    /// is not a move.
    /// </summary>
    private static Task<ushort> NextJoin(NetworkClient net, uint clientId) =>
        Next<ushort>(h => net.OnUserJoined += (u, ch) => { if (u.ClientId == clientId && ch != 0) h(ch); });

    /// <summary>
    /// Resolves with the first error text the client reports, such as "InvalidPassword" or
    /// "PermissionDenied".
    /// </summary>
    private static Task<string> NextError(NetworkClient net) => Next<string>(h => net.OnError += h);

    /// <summary>Connects alice, bob and carol, and moves carol from the Lobby to Chat.</summary>
    private static async Task<(NetworkClient, NetworkClient, NetworkClient)> ThreeWithCarolInChat(VoiceRun run)
    {
        var alice = await run.Connect("alice");
        var bob = await run.Connect("bob");
        var carol = await run.Connect("carol");
        // Subscribed before JoinChannel. Carol sees her own join, which carries the new channel
        // id.
        var moved = NextJoin(carol, carol.MyClientId);
        carol.JoinChannel(Chat);
        await moved;
        return (alice, bob, carol);
    }

    [Fact]
    public async Task Connect_takes_the_server_password_or_a_key_this_identity_redeemed_and_a_wrong_one_is_InvalidPassword()
    {
        // The server is given the password "pw", so a connect has to present it or a key that
        // stands in for it.
        using var run = new VoiceRun(password: "pw");
        // A fixed identity, so alice can connect again under it later with the key she redeems.
        var alice = await run.Connect("alice", "pw", uniqueId: "alice-id");
        Assert.True(alice.IsConnected);
        Assert.NotEqual(0u, alice.MyClientId);
        Assert.Equal("GaldaRen local server", alice.ServerName);

        // VoiceRun.Connect turns the failed OnConnect into an InvalidOperationException carrying
        // the client's reason.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => run.Connect("bob", "nope"));
        Assert.Contains("InvalidPassword", refused.Message);

        // The bookmark keeps the redeemed key as the server key (MainViewModel.SendPrivilegeKey).
        var accepted = Next<bool>(h => alice.OnPrivilegeKeyResult += (ok, _, _) => h(ok));
        alice.UsePrivilegeKey(run.Server.AdminKey);
        Assert.True(await accepted);
        alice.Disconnect();
        // After alice redeemed the admin key under "alice-id", the same key is accepted in place
        // of the server password, and she arrives as Admin.
        var again = await run.Connect("alice", run.Server.AdminKey, uniqueId: "alice-id");
        Assert.Equal(UserRole.Admin, again.MyRole);
        // Bob connects under a new random identity, so the same key is refused: it only works for
        // the identity that redeemed it.
        refused = await Assert.ThrowsAsync<InvalidOperationException>(() => run.Connect("bob", run.Server.AdminKey));
        Assert.Contains("InvalidPassword", refused.Message);
    }

    [Fact]
    public async Task After_connect_the_channel_and_user_lists_arrive_and_others_see_the_user_come_and_go()
    {
        using var run = new VoiceRun();
        var alice = await run.Connect("alice");
        // Bob's client is created up front so the list handlers are attached before his connect
        // starts.
        var bob = new NetworkClient();
        var channels = Next<List<ChannelInfo>>(h => bob.OnChannelList += h);
        var users = Next<List<UserInfo>>(h => bob.OnUserList += h);
        // Alice sees bob arrive with channel 0, the value a fresh connection carries.
        var bobArrives = Next<(string, ushort)>(h => alice.OnUserJoined += (u, ch) => h((u.Nickname, ch)));
        await run.Connect("bob", net: bob);

        var list = await channels;
        Assert.Equal(["Lobby", "Chat", "News", "Private"], list.Select(c => c.Name));
        Assert.Equal([ChannelType.Voice, ChannelType.Text, ChannelType.News, ChannelType.Voice], list.Select(c => c.Type));
        Assert.True(list.Single(c => c.Name == "Private").HasPassword);
        // The Lobby count includes both alice and bob, so the list is sent after bob has been
        // placed.
        Assert.Equal(2u, list.Single(c => c.Name == "Lobby").CurrentUsers);
        Assert.Equal(["alice", "bob"], (await users).Select(u => u.Nickname));
        Assert.Equal(Lobby, bob.MyChannelId);
        Assert.Equal(("bob", (ushort)0), await bobArrives);

        var bobLeaves = Next<(uint, ushort)>(h => alice.OnUserLeft += (id, ch) => h((id, ch)));
        bob.Disconnect();
        // A disconnect also reports channel 0 with the leave, not the channel the user was in.
        Assert.Equal((bob.MyClientId, (ushort)0), await bobLeaves);
    }

    [Fact]
    public async Task Joining_a_channel_moves_the_user_for_everyone_and_a_wrong_channel_password_is_refused()
    {
        using var run = new VoiceRun();
        var alice = await run.Connect("alice");
        var bob = await run.Connect("bob");

        // Filtered to alice. A move shows up at bob as a leave that carries the old channel, then
        // a join into the new one.
        var left = Next<ushort>(h => bob.OnUserLeft += (id, ch) => { if (id == alice.MyClientId) h(ch); });
        var seenByBob = NextJoin(bob, alice.MyClientId);
        var own = NextJoin(alice, alice.MyClientId);
        alice.JoinChannel(Chat);
        Assert.Equal(Lobby, await left);
        Assert.Equal(Chat, await seenByBob);
        await own;
        Assert.Equal(Chat, alice.MyChannelId);

        var error = NextError(alice);
        // Private is the only default channel with a password. A wrong one raises an error and
        // does not move her.
        alice.JoinChannel(Private, "wrong");
        Assert.Contains("InvalidPassword", await error);
        own = NextJoin(alice, alice.MyClientId);
        alice.JoinChannel(Private, "secret");
        Assert.Equal(Private, await own);
    }

    [Fact]
    public async Task Admins_create_edit_reorder_and_delete_channels_and_members_may_not()
    {
        using var run = new VoiceRun();
        var admin = await run.ConnectAdmin();
        var bob = await run.Connect("bob");
        // A local function so each step gets a fresh wait, because a completed task cannot report
        // the next list.
        Task<List<ChannelInfo>> NextList() => Next<List<ChannelInfo>>(h => bob.OnChannelList += h);

        var refused = NextError(bob);
        // Bob holds only the Member role, so the server refuses him.
        bob.CreateChannel(0, "Mine", "");
        Assert.Contains("PermissionDenied", await refused);

        var list = NextList();
        // The channel is created with a password and with the Admin and Member roles that are read
        // back below.
        admin.CreateChannel(0, "Games", "play", password: "pw", writeRole: UserRole.Admin, viewRole: UserRole.Member);
        var games = (await list).Last();   // a new channel goes last
        Assert.Equal(("Games", true), (games.Name, games.HasPassword));
        Assert.Equal((UserRole.Admin, UserRole.Member), (games.WriteRole, games.ViewRole));

        // An edit, as DoEditChannel sends it: sort order 0 and the dialog's empty password box.
        list = NextList();
        // The password argument is left empty, as the dialog sends it, and HasPassword is still
        // true afterwards, so an empty password in an edit keeps the stored one.
        admin.UpdateChannel(games.ChannelId, 0, "Gaming", "play", writeRole: games.WriteRole, viewRole: games.ViewRole);
        var edited = (await list).Last();
        Assert.Equal((games.ChannelId, "Gaming", true, UserRole.Admin), (edited.ChannelId, edited.Name, edited.HasPassword, edited.WriteRole));

        list = NextList();
        // The full id order is sent, with the new channel first, and the pushed list comes back in
        // that order.
        admin.ReorderChannels([games.ChannelId, Lobby, Chat, News, Private]);
        Assert.Equal(games.ChannelId, (await list)[0].ChannelId);

        var inside = NextJoin(bob, bob.MyClientId);
        // Bob has to give the channel's password "pw" to get in.
        bob.JoinChannel(games.ChannelId, "pw");
        await inside;
        var back = NextJoin(bob, bob.MyClientId);
        list = NextList();
        // Bob is inside the channel when it is deleted, and the server moves him back to Lobby.
        admin.DeleteChannel(games.ChannelId);
        Assert.Equal(Lobby, await back);
        Assert.DoesNotContain(await list, c => c.ChannelId == games.ChannelId);
    }

    [Fact]
    public async Task Chat_reaches_the_senders_channel_with_its_id_and_only_the_sender_or_a_mod_deletes_it()
    {
        using var run = new VoiceRun();
        var (alice, bob, carol) = await ThreeWithCarolInChat(run);

        // A counter, not a wait, because the check is that carol, who is in Chat, receives
        // nothing.
        int carolChats = 0;
        carol.OnChatMessage += (_, _, _, _, _) => Interlocked.Increment(ref carolChats);
        var echo = Next<(string, ushort, ulong)>(h => alice.OnChatMessage += (_, _, t, ch, id) => h((t, ch, id)));
        var atBob = Next<(uint, string, ulong)>(h => bob.OnChatMessage += (cid, _, t, _, id) => h((cid, t, id)));
        // Carol gets Lobby's stats update with count 1 even though she gets no chat message.
        var statsAtCarol = Next<(ushort, uint)>(h => carol.OnChannelStatsUpdate += (ch, n) => h((ch, n)));
        alice.SendChat("hello");

        // Alice receives her own message back with its channel and a non-zero id assigned by the
        // server.
        var (text, channel, id) = await echo;
        Assert.Equal(("hello", Lobby), (text, channel));
        Assert.NotEqual(0ul, id);
        Assert.Equal((alice.MyClientId, "hello", id), await atBob);
        Assert.Equal((Lobby, 1u), await statsAtCarol);   // sent after the chat, so the chat would be in by now
        Assert.Equal(0, carolChats);

        var like = Next<(ulong, uint, int)>(h => alice.OnMessageReactUpdate += (m, u, d) => h((m, u, d)));
        // Bob reacts to alice's message. Alice sees the message id, bob's id and a change of +1.
        bob.SendMessageReaction(id);
        Assert.Equal((id, bob.MyClientId, 1), await like);

        var refused = NextError(bob);
        // Bob is neither the sender nor a moderator, so deleting is refused.
        bob.SendDeleteMessage(id);
        Assert.Contains("PermissionDenied", await refused);
        var deleted = Next<ulong>(h => bob.OnMessageDeleted += h);
        // The sender may delete, and the deletion reaches bob by id.
        alice.SendDeleteMessage(id);
        Assert.Equal(id, await deleted);
    }

    /// <summary>Sends one frame every 50 ms until the wait ends; the UDP hellos may arrive after the first frames.</summary>
    private static async Task<T> SendVoiceUntil<T>(NetworkClient sender, byte[] frame, Task<T> wait)
    {
        // Sends again on each pass until the event has fired.
        while (!wait.IsCompleted)
        {
            sender.SendVoiceFrame(frame, frame.Length);
            // Wakes on the event or after 50 ms, whichever comes first, so sending stops soon
            // after the frame is heard.
            await Task.WhenAny(wait, Task.Delay(50));
        }
        return await wait;
    }

    [Fact]
    public async Task Voice_reaches_the_senders_channel_only()
    {
        using var run = new VoiceRun();
        var (alice, bob, carol) = await ThreeWithCarolInChat(run);
        int carolFrames = 0;
        // Counts every frame that reaches carol. She is in Chat and must hear none.
        carol.OnVoiceFrame += (_, _, _, _, _) => Interlocked.Increment(ref carolFrames);

        byte[] frame = [1, 2, 3, 4, 5];
        // The payload starts 20 bytes into the delivered buffer, and len is its length, so the
        // slice should equal the five bytes sent.
        var heard = Next<(uint, byte[])>(h => alice.OnVoiceFrame += (id, data, len, _, _) => h((id, data[20..(20 + len)])));
        var (from, opus) = await SendVoiceUntil(bob, frame, heard);
        Assert.Equal(bob.MyClientId, from);
        Assert.Equal(frame, opus);
        // A 200 ms grace period lets any frame wrongly routed to carol arrive before the count is
        // checked.
        await Task.Delay(200);
        Assert.Equal(0, carolFrames);
    }

    [Fact]
    public async Task With_the_admin_key_users_are_moved_kicked_and_banned()
    {
        using var run = new VoiceRun();
        var admin = await run.ConnectAdmin();
        var bob = await run.Connect("bob", uniqueId: "bob-id");
        var carol = await run.Connect("carol");

        var moved = NextJoin(bob, bob.MyClientId);
        // The admin moves bob without his own request. Bob sees his join into Chat, and his
        // MyChannelId follows.
        admin.MoveUser(bob.MyClientId, Chat);
        Assert.Equal(Chat, await moved);
        Assert.Equal(Chat, bob.MyChannelId);

        var kickedMsg = NextError(carol);
        var carolGone = Next<string>(h => carol.OnDisconnect += h);
        // A kicked user's leave carries channel 0, like an ordinary disconnect.
        var carolLeft = Next<ushort>(h => admin.OnUserLeft += (id, ch) => { if (id == carol.MyClientId) h(ch); });
        // The kick reason reaches carol through OnError before her connection closes.
        admin.KickUser(carol.MyClientId, "spam");
        Assert.Contains("spam", await kickedMsg);
        await carolGone;
        Assert.Equal(0, await carolLeft);

        var bannedMsg = NextError(bob);
        var bobGone = Next<string>(h => bob.OnDisconnect += h);
        admin.BanUser(bob.MyClientId, "trolling");
        Assert.Contains("Banned", await bannedMsg);
        await bobGone;
        // The ban is tied to the identity "bob-id", so connecting under it again is refused with
        // "Banned".
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => run.Connect("bob", uniqueId: "bob-id"));
        Assert.Contains("Banned", again.Message);
    }

    [Fact]
    public async Task Privilege_keys_are_created_listed_revoked_and_used_once()
    {
        using var run = new VoiceRun();
        var admin = await run.ConnectAdmin();
        var bob = await run.Connect("bob");
        Task<(bool, string, bool)> NextResult(NetworkClient n) =>
            Next<(bool, string, bool)>(h => n.OnPrivilegeKeyResult += (ok, msg, flag) => h((ok, msg, flag)));
        Task<List<PrivilegeKeyInfo>> NextKeys() => Next<List<PrivilegeKeyInfo>>(h => admin.OnPrivilegeKeyList += h);

        var created = NextResult(admin);
        // The result's message is the new token, and its third flag marks the result as a creation
        // rather than a use.
        admin.CreatePrivilegeKey(UserRole.Mod, "for bob");
        var (ok, token, isCreation) = await created;
        Assert.True(ok && isCreation);
        var keys = NextKeys();
        admin.RequestPrivilegeKeyList();
        var key = Assert.Single(await keys);   // the admin key is used up
        Assert.Equal((token, UserRole.Mod, "for bob"), (key.Token, key.RoleGranted, key.Description));

        keys = NextKeys();
        // After the revoke, the pushed list is empty, and the revoked token no longer works for
        // bob.
        admin.RevokePrivilegeKey(token);
        Assert.Empty(await keys);
        var revoked = NextResult(bob);
        bob.UsePrivilegeKey(token);
        Assert.False((await revoked).Item1);

        created = NextResult(admin);
        admin.CreatePrivilegeKey(UserRole.Mod, "");
        token = (await created).Item2;
        // The admin sees bob's role change as soon as bob redeems the key.
        var roleSeen = Next<(uint, UserRole)>(h => admin.OnUserRoleChanged += (id, r) => h((id, r)));
        var used = NextResult(bob);
        bob.UsePrivilegeKey(token);
        Assert.True((await used).Item1);
        Assert.Equal(UserRole.Mod, bob.MyRole);
        Assert.Equal((bob.MyClientId, UserRole.Mod), await roleSeen);
        var twice = NextResult(bob);
        // A key works only once: the second use fails.
        bob.UsePrivilegeKey(token);
        Assert.False((await twice).Item1);
    }

    [Fact]
    public async Task An_identity_registers_once_and_is_known_on_the_next_connect()
    {
        using var run = new VoiceRun();
        var alice = new NetworkClient();
        // During connect the server reports whether the identity is registered. "alice-id" is not
        // yet.
        var unknown = Next<bool>(h => alice.OnIdentityStatus += h);
        await run.Connect("alice", uniqueId: "alice-id", net: alice);
        Assert.False(await unknown);

        var status = Next<bool>(h => alice.OnIdentityStatus += h);
        var result = Next<(bool, string)>(h => alice.OnRegisterResult += (ok, msg) => h((ok, msg)));
        // A successful registration raises both the status true and a successful result.
        alice.RegisterIdentity("alice-id", alice.MyNickname);
        Assert.True(await status);
        Assert.True((await result).Item1);
        var again = Next<(bool, string)>(h => alice.OnRegisterResult += (ok, msg) => h((ok, msg)));
        // Registering the same identity a second time fails.
        alice.RegisterIdentity("alice-id", alice.MyNickname);
        Assert.False((await again).Item1);

        alice.Disconnect();
        var next = new NetworkClient();
        var known = Next<bool>(h => next.OnIdentityStatus += h);
        // A new client with the same identity is reported as known, so the registration is kept by
        // the server and not by the client.
        await run.Connect("alice", uniqueId: "alice-id", net: next);
        Assert.True(await known);
    }

    [Fact]
    public async Task Server_settings_from_an_admin_reach_everyone_and_a_member_is_refused()
    {
        using var run = new VoiceRun();
        var admin = await run.ConnectAdmin();
        var bob = await run.Connect("bob");

        var refused = NextError(bob);
        // A Member's settings update is refused.
        bob.UpdateServerSettings(new ServerSettingsInfo { Name = "Mine" });
        Assert.Contains("PermissionDenied", await refused);

        var seen = Next<ServerSettingsInfo>(h => bob.OnServerSettings += h);
        // Every field sent comes back at bob through OnServerSettings.
        admin.UpdateServerSettings(new ServerSettingsInfo
            { Name = "Renamed", WelcomeMessage = "Hi", NotifyChannelId = News, DefaultChannelId = Chat, BadgeConfigJson = "{}" });
        var s = await seen;
        Assert.Equal(("Renamed", "Hi", News, Chat, "{}"), (s.Name, s.WelcomeMessage, s.NotifyChannelId, s.DefaultChannelId, s.BadgeConfigJson));
    }

    [Fact]
    public async Task Bot_tokens_are_created_listed_and_revoked()
    {
        using var run = new VoiceRun();
        var admin = await run.ConnectAdmin();

        var created = Next<BotTokenInfo>(h => admin.OnBotTokenCreated += h);
        // The permission bits 0x3 are returned as 3.
        admin.CreateBotToken("helper", "does things", 0x3);
        var bot = await created;
        Assert.Equal(("helper", "does things", 3u), (bot.BotName, bot.Description, bot.Permissions));
        Assert.NotEmpty(bot.Token);

        var list = Next<List<BotTokenInfo>>(h => admin.OnBotTokenList += h);
        // Revoke and request are sent back to back. The listed token stays in the list, marked
        // inactive.
        admin.RevokeBotToken(bot.Id);
        admin.RequestBotTokenList();
        var entry = Assert.Single(await list);
        Assert.Equal(("helper", false), (entry.BotName, entry.Active));
    }

    [Fact]
    public async Task Server_groups_are_listed_created_updated_and_deleted()
    {
        using var run = new VoiceRun();
        var admin = await run.ConnectAdmin();
        // Subscribes before sending, so each group list answer is caught.
        async Task<List<ServerGroupInfo>> After(Action send)
        {
            var list = Next<List<ServerGroupInfo>>(h => admin.OnGroupList += h);
            send();
            return await list;
        }

        // A new server starts with no groups.
        Assert.Empty(await After(admin.RequestGroupList));
        var g = Assert.Single(await After(() => admin.CreateServerGroup("Mods", 10, "#FF0000")));
        Assert.Equal(("Mods", 10, "#FF0000"), (g.Name, g.Priority, g.Color));
        // A negative priority is stored as given.
        g = Assert.Single(await After(() => admin.UpdateServerGroup(g.Id, "Moderators", -1, "#00FF00", 7)));
        Assert.Equal(("Moderators", -1, "#00FF00"), (g.Name, g.Priority, g.Color));
        Assert.Empty(await After(() => admin.DeleteServerGroup(g.Id)));
    }

    [Fact]
    public async Task Stopping_the_virtual_server_disconnects_its_users_until_it_is_started()
    {
        using var run = new VoiceRun();
        var admin = await run.ConnectAdmin();
        var bob = await run.Connect("bob");
        async Task<VServerInfo> After(Action send)
        {
            var list = Next<List<VServerInfo>>(h => admin.OnVServerList += h);
            send();
            return Assert.Single(await list);
        }

        // The one virtual server counts two online users, the admin and bob, and listens on the
        // run's TCP port.
        var vs = await After(admin.RequestVServerList);
        Assert.Equal((true, (ushort)2, (ushort)run.Server.Port), (vs.IsRunning, vs.OnlineUsers, vs.Port));
        var bobGone = Next<string>(h => bob.OnDisconnect += h);
        // Stopping disconnects bob, and new connects are refused until the server is started
        // again.
        Assert.False((await After(() => admin.StopVServer(vs.Id))).IsRunning);
        await bobGone;
        await Assert.ThrowsAsync<InvalidOperationException>(() => run.Connect("carol"));

        // After StartVServer the same port accepts connects again.
        Assert.True((await After(() => admin.StartVServer(vs.Id))).IsRunning);
        Assert.True((await run.Connect("carol")).IsConnected);
    }

    [Fact]
    public async Task A_direct_message_reaches_the_receiver()
    {
        using var run = new VoiceRun();
        var alice = await run.Connect("alice");
        var bob = await run.Connect("bob");
        // The direct message carries the sender's id and nickname along with the text.
        var dm = Next<(uint, string, string)>(h => bob.OnDirectMessage += (id, nick, text) => h((id, nick, text)));
        alice.SendDirectMessage(bob.MyClientId, "psst");
        Assert.Equal((alice.MyClientId, "alice", "psst"), await dm);
    }

    [Fact]
    public async Task Channel_content_is_stored_and_a_reaction_changes_it_for_everyone()
    {
        using var run = new VoiceRun();
        var admin = await run.ConnectAdmin();
        var bob = await run.Connect("bob");

        // A content update is pushed to the other clients.
        var pushed = Next<ChannelContent>(h => bob.OnChannelContent += (_, c) => h(c));
        admin.SendChannelContentUpdate(News, new ChannelContent
            { Description = "Weekly", Posts = { new ChannelNewsPost { Id = "p1", Title = "Patch notes" } } });
        Assert.Equal("Patch notes", (await pushed).Posts.Single().Title);

        var reaction = Next<(ushort, string, string, int, List<int>)>(h =>
            admin.OnChannelReactionUpdate += (ch, post, emoji, total, ids) => h((ch, post, emoji, total, ids)));
        // Bob's toggle reaches the admin with the total count and the list of reacting user ids.
        bob.ToggleChannelReaction(News, "p1", "👍");
        var (channel, postId, emoji, count, users) = await reaction;
        Assert.Equal((News, "p1", "👍", 1), (channel, postId, emoji, count));
        Assert.Equal([(int)bob.MyClientId], users);

        // The admin's dashboard saves its snapshot, taken before the reaction: the reaction stays.
        pushed = Next<ChannelContent>(h => bob.OnChannelContent += (_, c) => h(c));
        // The post sent here carries no reactions, yet after reloading, bob's reaction on p1 is
        // still stored.
        admin.SendChannelContentUpdate(News, new ChannelContent
            { Description = "Weekly 2", Posts = { new ChannelNewsPost { Id = "p1", Title = "Patch notes" } } });
        await pushed;
        var loaded = Next<(ushort, ChannelContent)>(h => bob.OnChannelContent += (ch, c) => h((ch, c)));
        // Reads the stored content back from the server instead of using the pushed copy.
        bob.RequestChannelContent(News);
        var (loadedChannel, content) = await loaded;
        Assert.Equal((News, "Weekly 2"), (loadedChannel, content.Description));
        Assert.Equal([(int)bob.MyClientId], content.Posts.Single().Reactions["👍"]);

        // In the admin's dashboard a cancelled edit brings the loaded posts back, and a save keeps each post's date.
        var dashboard = new ChannelDashboardViewModel(admin);
        dashboard.LoadContent(News, "News", new ChannelContent
            { Posts = { new ChannelNewsPost { Id = "p1", Title = "Patch notes", Timestamp = 1_700_000_000 } } }, admin.MyClientId, isAdmin: true);
        dashboard.EnterEditCommand.Execute(null);
        dashboard.Posts[0].Title = "Draft";
        dashboard.AddPostCommand.Execute(null);
        // Cancelling drops both the edited title and the added post.
        dashboard.CancelEditCommand.Execute(null);
        Assert.Equal("Patch notes", dashboard.Posts.Single().Title);
        pushed = Next<ChannelContent>(h => bob.OnChannelContent += (_, c) => h(c));
        dashboard.EnterEditCommand.Execute(null);
        // Saving without changes pushes the content, and the post's timestamp of 1,700,000,000 is
        // still the one loaded.
        dashboard.SaveEditCommand.Execute(null);
        Assert.Equal(1_700_000_000, (await pushed).Posts.Single().Timestamp);
    }

    [Fact]
    public async Task An_uploaded_file_is_stored_under_a_new_name_and_downloaded_by_another_client()
    {
        using var run = new VoiceRun();
        var alice = await run.Connect("alice");
        var bob = await run.Connect("bob");
        // 70,000 bytes whose values repeat every 256, so any lost or reordered chunk shows up in
        // the comparison.
        var data = Enumerable.Range(0, 70_000).Select(i => (byte)i).ToArray();   // spans many TCP reads

        var uploaded = Next<(bool, string)>(h => alice.OnFileUploaded += (ok, name) => h((ok, name)));
        // Only the extension is sent. The server chooses the stored name, which ends in ".png".
        alice.UploadFile("png", data);
        var (ok, name) = await uploaded;
        Assert.True(ok);
        Assert.EndsWith(".png", name);

        var received = Next<(string, byte[])>(h => bob.OnFileReceived += (n, d) => h((n, d)));
        // Bob fetches the file by the name alice was given and receives it byte for byte.
        bob.RequestFile(name);
        var (receivedName, bytes) = await received;
        Assert.Equal(name, receivedName);
        Assert.Equal(data, bytes);
    }

    [Fact]
    public async Task Status_activity_and_voice_state_reach_others_and_are_in_the_next_user_list()
    {
        using var run = new VoiceRun();
        var alice = await run.Connect("alice");
        var bob = await run.Connect("bob");

        var status = Next<(uint, UserStatus)>(h => bob.OnUserStatusChanged += (id, s) => h((id, s)));
        // Each change is sent on its own and reaches bob through its own event, with alice's id.
        alice.SendStatus(UserStatus.Away);
        Assert.Equal((alice.MyClientId, UserStatus.Away), await status);
        var activity = Next<(uint, string)>(h => bob.OnUserActivityChanged += (id, a) => h((id, a)));
        alice.SendActivityUpdate("Counter-Strike 2");
        Assert.Equal((alice.MyClientId, "Counter-Strike 2"), await activity);
        var voice = Next<UserInfo>(h => bob.OnUserUpdated += h);
        alice.SetVoiceState(VoiceFlags.Muted | VoiceFlags.Deafened);
        var v = await voice;
        Assert.True(v.IsMuted && v.IsDeafened);

        var carol = new NetworkClient();
        var users = Next<List<UserInfo>>(h => carol.OnUserList += h);
        await run.Connect("carol", net: carol);
        // Carol joins after all three changes, and alice's entry in her first user list already
        // shows them.
        var a = (await users).Single(u => u.Nickname == "alice");
        Assert.Equal((UserStatus.Away, "Counter-Strike 2", true), (a.Status, a.Activity, a.IsMuted));
    }
}
