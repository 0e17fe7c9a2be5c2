/*
 * Tests the voice protocol's readers and the client's framing checks. Bodies are written with the
 * program's own PacketBuilder, the header is cut off, and the rest goes through a PacketReader
 * into the models' Deserialise methods, so the writer and the reader are tested together. One test
 * plays a raw loopback server that logs the client in and then sends a bad header. Another checks
 * that ChannelContent parses JSON leniently and copies deeply.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using GaldaRen.WPF.Models;
using GaldaRen.WPF.Network;

namespace GaldaRen.Tests;

/// <summary>
/// The rules of the voice protocol's framing and records that the network jobs rest on. In the voice
/// server's collection: a connected client sends its UDP hello to port 9988.
/// </summary>
[Collection("voice server")]
public class ProtocolRuleTests
{
    /// <summary>The body of a packet written by the program's own PacketBuilder.</summary>
    private static byte[] BodyBytes(Action<PacketBuilder> write)
    {
        // The message type does not matter here, because only the body after the header is kept.
        var p = new PacketBuilder(MessageType.ChannelList);
        write(p);
        // Finalise returns the header followed by the body. Slicing from HeaderSize leaves the
        // bytes starting at the first body field.
        return p.Finalise()[Protocol.HeaderSize..];
    }

    /// <summary>
    /// Wraps the body in a PacketReader, the input every Deserialise method here takes.
    /// </summary>
    private static PacketReader Body(Action<PacketBuilder> write) => new(BodyBytes(write));

    [Fact]
    public void Settings_and_groups_without_their_optional_trailing_fields_take_the_defaults()
    {
        var settings = ServerSettingsInfo.Deserialise(Body(p =>
        {
            // The body stops right after the string "Hi", so every later settings field is absent
            // and Deserialise has to supply it.
            p.WriteStr("Old"); p.WriteStr(""); p.WriteStr(""); p.WriteStr(""); p.WriteU32(0x112233);
            p.WriteU16(3); p.WriteStr("Hi");
        }));
        // "Hi" is read as the welcome message, and DefaultChannelId, which was never written,
        // comes out as 1.
        Assert.Equal(("Hi", (ushort)1), (settings.WelcomeMessage, settings.DefaultChannelId));

        // The group body ends after the priority with no colour field, so Color falls back to
        // "#5A7090" while -2 is read unchanged.
        var group = ServerGroupInfo.Deserialise(Body(p => { p.WriteU32(4); p.WriteStr("Mods"); p.WriteI32(-2); }));
        Assert.Equal(("Mods", -2, "#5A7090"), (group.Name, group.Priority, group.Color));
    }

    [Fact]
    public void A_channel_block_skips_fields_newer_than_the_client_and_the_old_unprefixed_format_still_reads()
    {
        // Two length-prefixed channels; the first carries a field after viewRole that the client does not know.
        var list = Body(p =>
        {
            // Record 7 carries the extra trailing fields and record 8 does not, so one list checks
            // both the skip and the fallback.
            foreach (var (id, name, extra) in new[] { ((ushort)7, "Neu", true), ((ushort)8, "Next", false) })
            {
                // Each record is built on its own so that its byte length is known before the U16
                // length prefix is written in front of it.
                var block = BodyBytes(b =>
                {
                    b.WriteU16(id); b.WriteU16(0); b.WriteStr(name); b.WriteStr("");
                    b.WriteU8(1); b.WriteU16(0); b.WriteU32(2); b.WriteU8(0); b.WriteU8(0); b.WriteU8(0);
                    b.WriteU8((byte)ChannelType.Text); b.WriteU8(0);
                    // The record's last values are read as the icon URL, message count and the two
                    // roles 3 and 1. The U32 after them is unknown to the client, and only the
                    // length prefix lets the reader step over it.
                    if (extra) { b.WriteStr("icon"); b.WriteStr(""); b.WriteStr("#FFFFFF"); b.WriteU32(9); b.WriteU8(3); b.WriteU8(1); b.WriteU32(0xDEAD); }
                });
                // Because of the prefix, the first Deserialise stops exactly where the second
                // record's prefix begins, and AtEnd confirms that after two reads.
                p.WriteU16((ushort)block.Length);
                foreach (var x in block) p.WriteU8(x);
            }
        });
        var first = ChannelInfo.Deserialise(list);
        var second = ChannelInfo.Deserialise(list);
        Assert.Equal(((ushort)7, "Neu", "icon", 9u), (first.ChannelId, first.Name, first.IconUrl, first.MessageCount));
        // The roles come from the extra bytes 3 and 1. Record 8 has no such bytes, so both its
        // roles default to Guest below.
        Assert.Equal((UserRole.Admin, UserRole.Member), (first.WriteRole, first.ViewRole));
        Assert.Equal(((ushort)8, "Next", ChannelType.Text, true), (second.ChannelId, second.Name, second.Type, second.HasPassword));
        Assert.Equal((UserRole.Guest, UserRole.Guest), (second.WriteRole, second.ViewRole));
        Assert.True(list.AtEnd);

        // A reader over part of an array: offset 1 and length 2 cover only the bytes 1 and 0.
        var slice = new PacketReader([9, 1, 0, 5], 1, 2);
        // The tuple is evaluated left to right. Remaining is 2, ReadU16 reads 1,0 as 1
        // (little-endian), and the ReadU8 past the slice's end gives 0, not the 5 that follows in
        // the array.
        Assert.Equal((2, (ushort)1, 0), (slice.Remaining, slice.ReadU16(), slice.ReadU8()));
        Assert.True(slice.AtEnd);

        // A record with no length prefix, in the older format, is still read field by field up to
        // the channel type.
        var old = ChannelInfo.Deserialise(Body(p =>
        {
            p.WriteU16(3); p.WriteU16(0); p.WriteStr("Alt"); p.WriteStr("");
            p.WriteU8(0); p.WriteU16(5); p.WriteU32(1); p.WriteU8(0); p.WriteU8(1); p.WriteU8(0);
            p.WriteU8((byte)ChannelType.News); p.WriteU8(0);
        }));
        Assert.Equal(((ushort)3, "Alt", (ushort)5, ChannelType.News), (old.ChannelId, old.Name, old.MaxUsers, old.Type));
    }

    [Fact]
    public async Task A_wrong_magic_or_a_body_over_4_MiB_ends_the_connection_and_the_next_connect_starts_clean()
    {
        // Each bad packet is a bare header. Here the first byte is flipped so the magic no longer
        // matches.
        var wrongMagic = new PacketBuilder(MessageType.ChatMessage).Finalise();
        wrongMagic[0] ^= 0xFF;
        var tooLong = new PacketBuilder(MessageType.ChatMessage).Finalise();
        // The four bytes at offset 7 of the header are overwritten with MaxPacket + 1, one byte
        // over the body size the client accepts.
        BinaryPrimitives.WriteUInt32LittleEndian(tooLong.AsSpan(7), Protocol.MaxPacket + 1);

        // One client for both: the second connect reads no bytes the first connection left unread.
        using var net = new NetworkClient();
        foreach (var bad in new[] { wrongMagic, tooLong })
        {
            // A loopback peer that answers the handshake as a server does, then sends the bad header.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Subscribed before ConnectAsync so the result can't be missed. Handlers from the
            // earlier pass stay attached, but their tasks have already completed, so they change
            // nothing.
            var connected = VoiceRun.Next<bool>(h => net.OnConnect += (ok, _) => h(ok));
            var closed = VoiceRun.Next<string>(h => net.OnDisconnect += h);
            // The listener was bound to port 0, so the port the OS chose is read back from its
            // endpoint.
            net.ConnectAsync("127.0.0.1", (ushort)((IPEndPoint)listener.LocalEndpoint).Port, "alice", "");
            using var peer = await listener.AcceptTcpClientAsync();
            // Only the single accepted connection is needed, so the listener is stopped before the
            // handshake.
            listener.Stop();
            var stream = peer.GetStream();
            // Exactly one header's worth of the client's hello is read before the answers are
            // sent.
            await stream.ReadExactlyAsync(new byte[Protocol.HeaderSize]);   // Hello
            var ack = new PacketBuilder(MessageType.HelloAck);
            // The client only needs a HelloAck it can parse. The field values are not checked
            // here.
            ack.WriteU8(0); ack.WriteU16(1); ack.WriteStr("raw"); ack.WriteI32(0); ack.WriteI32(0);
            var auth = new PacketBuilder(MessageType.AuthResponse);
            // An Ok AuthResponse with client id 7 and role Member completes the login, which
            // raises OnConnect(true).
            auth.WriteU16((ushort)ErrorCode.Ok); auth.WriteU32(7); auth.WriteU8((byte)UserRole.Member);
            await stream.WriteAsync(ack.Finalise());
            await stream.WriteAsync(auth.Finalise());
            Assert.True(await connected);

            // The bad header arrives only after the login, so the close is caused by the framing
            // check and not by the handshake.
            await stream.WriteAsync(bad);
            Assert.Equal("Connection closed", await closed);
            Assert.False(net.IsConnected);
        }
    }

    [Fact]
    public void Unreadable_channel_content_reads_as_none_and_a_snapshot_keeps_its_posts_when_the_content_changes()
    {
        // Truncated JSON returns null instead of throwing.
        Assert.Null(ChannelContent.FromJson("{\"posts\": 5"));

        var content = new ChannelContent { Posts = { new ChannelNewsPost { Title = "A", Reactions = { ["👍"] = [1] } } } };
        // The clone is deep: changing the original's title and adding to its reaction list
        // afterwards leaves the snapshot's values unchanged.
        var snapshot = content.Clone();
        content.Posts[0].Title = "B";
        content.Posts[0].Reactions["👍"].Add(2);
        Assert.Equal("A", snapshot.Posts[0].Title);
        Assert.Equal([1], snapshot.Posts[0].Reactions["👍"]);
    }
}
