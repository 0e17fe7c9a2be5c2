/*
 * Defines the news article shape read from JSON with snake_case field names. It adds a converter
 * that reads a boolean given either as true or false or as a number.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GaldaRen.WPF.Services;

public record NewsArticle(
    [property: JsonPropertyName("id")]         int    Id,
    [property: JsonPropertyName("title")]      string Title,
    [property: JsonPropertyName("summary")]    string Summary,
    [property: JsonPropertyName("content")]    string Content,
    [property: JsonPropertyName("category")]   string Category,
    [property: JsonPropertyName("image_url")]  string ImageUrl,
    [property: JsonPropertyName("author")]     string Author,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    [property: JsonPropertyName("pinned")]     bool   Pinned
);

internal sealed class BoolFromIntConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Any non-zero number reads as true and zero as false, while other non-boolean tokens make
        // GetBoolean throw; Write always emits a JSON boolean.
        if (reader.TokenType == JsonTokenType.Number) return reader.GetInt32() != 0;
        return reader.GetBoolean();
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
        => writer.WriteBooleanValue(value);
}
