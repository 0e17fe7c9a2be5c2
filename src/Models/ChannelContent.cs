/*
 * Holds a dashboard channel's banner, description, content mode, reaction switch and news posts,
 * and turns it to and from compact JSON. FromJson and ToJson share one options object, so the same
 * case-insensitive naming applies in both directions. Clone gives an independent copy, down to
 * each post's reaction lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GaldaRen.WPF.Models;

/// <summary>
/// Inhoud van een dashboard-kanaal (nieuws, etc.).
/// Wordt als JSON opgeslagen in de server en naar clients teruggestuurd.
/// </summary>
public sealed class ChannelContent
{
    [JsonPropertyName("headerImageUrl")]
    public string HeaderImageUrl { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("contentMode")]
    public DashboardContentMode ContentMode { get; set; } = DashboardContentMode.Posts;

    [JsonPropertyName("allowReactions")]
    public bool AllowReactions { get; set; } = true;

    /// <summary>Verticale positie van de banner-afbeelding (0.0 = boven, 0.5 = midden, 1.0 = onder).</summary>
    [JsonPropertyName("bannerOffsetY")]
    public double BannerOffsetY { get; set; } = 0.5;

    [JsonPropertyName("posts")]
    public List<ChannelNewsPost> Posts { get; set; } = new();

    /// <summary>
    /// Property names match regardless of case when reading, output has no whitespace, and null
    /// properties are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions s_opts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static ChannelContent? FromJson(string json)
    {
        // Blank input, malformed JSON and any exception from the deserializer all yield null, and
        // so does the JSON literal null. Callers must therefore check for null rather than catch.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<ChannelContent>(json, s_opts); }
        catch { return null; }
    }

    public string ToJson() => JsonSerializer.Serialize(this, s_opts);

    /// <summary>
    /// Posts and their reaction lists are copied, so editing the clone leaves this instance
    /// untouched.
    /// </summary>
    public ChannelContent Clone() => new()
    {
        HeaderImageUrl = HeaderImageUrl,
        Description    = Description,
        AllowReactions = AllowReactions,
        BannerOffsetY  = BannerOffsetY,
        ContentMode    = ContentMode,
        Posts          = Posts.Select(p => p.Clone()).ToList(),
    };
}

public sealed class ChannelNewsPost
{
    /// <summary>
    /// Each new post gets a 32-digit hex GUID without hyphens. A deserialized post keeps the id
    /// from its JSON; only a post whose JSON has no id gets a fresh one.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("body")]
    public string Body { get; set; } = "";

    [JsonPropertyName("authorId")]
    public uint AuthorId { get; set; }

    [JsonPropertyName("authorName")]
    public string AuthorName { get; set; } = "";

    /// <summary>
    /// Unix seconds in UTC, taken when the object is constructed; any timestamp present in the JSON
    /// overwrites it.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public long Timestamp { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>emoji → lijst van ClientIds die gereageerd hebben</summary>
    [JsonPropertyName("reactions")]
    public Dictionary<string, List<int>> Reactions { get; set; } = new();

    /// <summary>
    /// The clone keeps the same Id, so original and copy match by id. The reaction dictionary and
    /// each of its lists are new, while the strings inside are shared.
    /// </summary>
    public ChannelNewsPost Clone() => new()
    {
        Id = Id, Title = Title, Body = Body,
        AuthorId = AuthorId, AuthorName = AuthorName,
        Timestamp = Timestamp,
        Reactions = Reactions.ToDictionary(kv => kv.Key, kv => kv.Value.ToList()),
    };
}
