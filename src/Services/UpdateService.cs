/*
 * Downloads a JSON update manifest, parses its version and compares it with the running assembly's
 * version, folding every failure into an UpdateCheckResult instead of throwing. The manifest
 * address comes from GALDAREN_UPDATE_URL when set, read once per process.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GaldaRen.WPF.Services;

public sealed record UpdateCheckResult(
    bool   IsAvailable,
    string RemoteVersion,
    string DownloadUrl,
    string Changelog,
    string? ErrorMessage = null)
{
    public bool HasError => ErrorMessage != null;

    /// <summary>
    /// Error results carry empty strings and IsAvailable false, so callers check HasError before
    /// the other fields.
    /// </summary>
    public static UpdateCheckResult Error(string msg) =>
        new(false, "", "", "", msg);
}

/// <summary>
/// Fetches the update manifest and reports whether a newer version is available.
/// </summary>
public sealed class UpdateService
{
    public static readonly UpdateService Instance = new();

    private static readonly string ManifestUrl = Environment.GetEnvironmentVariable("GALDAREN_UPDATE_URL") ?? "https://voice-server.example/api/update/latest";

    /// <summary>Version string shown to the user.</summary>
    public const string DisplayVersion = "1.2.0-Frozen";

    /// <summary>
    /// The assembly version, not DisplayVersion, drives the comparison; 1.2.0 is used only when the
    /// assembly has none.
    /// </summary>
    public static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 2, 0);

    private UpdateService() { }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            var json     = await s_http.GetStringAsync(ManifestUrl, ct);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, s_opts)
                           ?? throw new InvalidDataException("Empty manifest");

            // Version.TryParse accepts two to four numeric parts, so "1.3.0" parses but a value
            // with a text suffix becomes an error result.
            if (!Version.TryParse(manifest.Version, out var remote))
                throw new InvalidDataException($"Invalid version string: {manifest.Version}");

            // Parts compare numerically in order, so remote 1.10.0 beats current 1.9.0; a missing
            // part ranks below 0, so remote 1.2 is not newer than 1.2.0.
            bool available = remote > CurrentVersion;

            return new UpdateCheckResult(
                available,
                manifest.Version,
                manifest.DownloadUrl,
                manifest.Changelog);
        }
        // Only the caller's token counts as a cancellation; the client's 10 s timeout is an error.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return UpdateCheckResult.Error("Update check cancelled."); }
        catch (Exception ex)               { return UpdateCheckResult.Error(ex.Message); }
    }

    private static readonly HttpClient s_http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Matching ignores case, so a manifest key written "Version" still fills the version field.
    /// </summary>
    private static readonly JsonSerializerOptions s_opts = new() { PropertyNameCaseInsensitive = true };
}

internal sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version      { get; set; } = "";

    [JsonPropertyName("releaseDate")]
    public string ReleaseDate  { get; set; } = "";

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl  { get; set; } = "";

    [JsonPropertyName("changelog")]
    public string Changelog    { get; set; } = "";
}
