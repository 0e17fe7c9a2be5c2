/*
 * Immutable records that System.Text.Json fills from snake_case JSON. Each positional parameter's
 * JsonPropertyName attribute lands on the generated property, so the JSON key decides the match,
 * not the C# name. Deserialization binds through the primary constructor. Under default options, a
 * missing key leaves its parameter at the default value, so even non-nullable strings can arrive
 * as null.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http.Headers;

namespace GaldaRen.WPF.Services;

/// <summary>
/// created_at stays the raw server string; nothing here parses it, so callers handle ordering or
/// formatting.
/// </summary>
public record DmMessage(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("sender_id")] int SenderId,
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("content")] string Content,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    [property: JsonPropertyName("sender_username")] string SenderUsername,
    [property: JsonPropertyName("sender_avatar")] string SenderAvatar
);

/// <summary>
/// The address arrives as separate ip and port fields rather than one combined endpoint string.
/// </summary>
public record ServerEntry(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("ip")] string Ip,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("country")] string Country,
    [property: JsonPropertyName("current_users")] int CurrentUsers,
    [property: JsonPropertyName("max_slots")] int MaxSlots,
    [property: JsonPropertyName("password_protected")] bool PasswordProtected,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("icon_url")] string IconUrl,
    [property: JsonPropertyName("banner_url")] string BannerUrl
)
{
    /// <summary>
    /// These getter-only properties have no constructor parameter, so deserialization never sets
    /// them. They are recomputed from the bound fields on every read, and null or empty both count
    /// as absent.
    /// </summary>
    public bool HasIcon => !string.IsNullOrEmpty(IconUrl);
    public bool HasDescription => !string.IsNullOrEmpty(Description);
    /// <summary>
    /// The first character is upper-cased with the current culture, so Name "alpha" gives "A",
    /// while a null or empty Name gives "?".
    /// </summary>
    public string Initials => !string.IsNullOrEmpty(Name) ? Name[0].ToString().ToUpper() : "?";
}

public record NicknameResolveResult(
    [property: JsonPropertyName("ip")] string Ip,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("nickname")] string Nickname
);

public record LicenseEntry(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("license_key")] string LicenseKey,
    [property: JsonPropertyName("plan_name")] string PlanName,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("max_slots")] int MaxSlots,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("expires_at")] string ExpiresAt,
    [property: JsonPropertyName("activated_at")] string ActivatedAt,
    [property: JsonPropertyName("bound_ip")] string BoundIp
);

/// <summary>
/// The nullable annotations only mark fields that may be absent; deserialization does not enforce
/// them.
/// </summary>
public record UserProfile(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("avatar_url")] string? AvatarUrl,
    [property: JsonPropertyName("banner_url")] string? BannerUrl,
    [property: JsonPropertyName("bio")] string? Bio,
    [property: JsonPropertyName("profile_id")] string? ProfileId,
    [property: JsonPropertyName("custom_status")] string? CustomStatus
);

/// <summary>
/// Id and FriendshipId are separate values from separate keys, so passing one where the other is
/// expected silently targets the wrong record.
/// </summary>
public record FriendEntry(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("friendship_id")] int FriendshipId,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("avatar_url")] string AvatarUrl,
    [property: JsonPropertyName("status")] string Status
);

/// <summary>
/// Binds both GET /api/friends/pending and the WebSocket friend_request envelope.
/// </summary>
public record FriendRequest(
    [property: JsonPropertyName("request_id")] int RequestId,
    [property: JsonPropertyName("user_id")] int UserId,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("created_at")] string CreatedAt
);

public record UserSearchResult(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("profile_id")] string ProfileId
);

/// <summary>
/// A missing last_message stays null, and a missing unread_count becomes 0.
/// </summary>
public record DmConversation(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("avatar_url")] string AvatarUrl,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("last_message")] string? LastMessage,
    [property: JsonPropertyName("unread_count")] int UnreadCount
);
