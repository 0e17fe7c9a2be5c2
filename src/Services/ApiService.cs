/*
 * Wraps the chat backend's REST endpoints behind one ApiService instance. Most methods return an
 * ApiResult that carries either parsed data or an error string, so they never throw to the caller.
 * Public methods build a path and payload, then hand off to a few private helpers or build an
 * HttpRequestMessage directly. Every request goes through one static HttpClient with a 15-second
 * timeout and one set of JSON options. AddAuth attaches the bearer token that Token keeps in the
 * persisted settings, so a token must be stored before authorized calls. Failure bodies are
 * reduced to a message by TryGetError.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GaldaRen.WPF.Models;

namespace GaldaRen.WPF.Services;

/// <summary>
/// Success depends only on Error being null, so a success result can still hold null Data. For
/// example, a 2xx response whose body is the JSON literal null deserializes to null and gives IsOk
/// true with Data null.
/// </summary>
public record ApiResult<T>(T? Data, string? Error)
{
    public bool IsOk => Error == null;
    public static ApiResult<T> Ok(T data) => new(data, null);
    public static ApiResult<T> Fail(string e) => new(default, e);
}

/// <summary>
/// Binds the response's token and user fields by explicit JSON name. None of the auth methods store
/// the returned token, so it must be assigned to Token before AddAuth can send it.
/// </summary>
public record AuthResponse([property: JsonPropertyName("token")] string Token,
                            [property: JsonPropertyName("user")] UserProfile User);

public sealed class ApiService
{
    /// <summary>
    /// The private constructor makes this the only instance; its state lives in static fields and
    /// in the settings service.
    /// </summary>
    public static readonly ApiService Instance = new();
    /// <summary>
    /// Read once when the type initializes. Paths are appended by plain concatenation and each
    /// starts with '/', so a trailing slash here would produce a double slash.
    /// </summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("GALDAREN_API_URL") ?? "https://chat-backend.example";
    /// <summary>
    /// One client is shared by every request. A timeout surfaces as an exception, which each
    /// method's catch turns into a Fail result with the exception message.
    /// </summary>
    private static readonly HttpClient s_http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Case-insensitive matching lets response fields bind regardless of casing. WhenWritingNull
    /// drops null properties from request bodies. The converter applies to every serialize and
    /// deserialize call that passes these options.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new BoolFromIntConverter() }
    };

    private ApiService() { }

    /// <summary>
    /// Backed by the persisted settings, so every assignment also saves the settings. Assigning
    /// null stores an empty string, which IsLoggedIn and AddAuth both treat as having no token.
    /// </summary>
    public string? Token
    {
        get => SettingsService.Instance.Current.ApiToken;
        set { SettingsService.Instance.Current.ApiToken = value ?? ""; SettingsService.Instance.Save(); }
    }
    public bool IsLoggedIn => !string.IsNullOrEmpty(Token);

    // ── Auth ──────────────────────────────────────────────────────────────────

    public async Task<ApiResult<AuthResponse>> RegisterAsync(string username, string email, string password)
    {
        // Registration sends multipart form fields, while both login methods send JSON.
        // PostFormAsync attaches no Authorization header.
        var form = new MultipartFormDataContent();
        form.Add(new StringContent(username), "username");
        form.Add(new StringContent(email), "email");
        form.Add(new StringContent(password), "password");
        return await PostFormAsync<AuthResponse>("/api/auth/register", form);
    }

    public async Task<ApiResult<AuthResponse>> LoginAsync(string email, string password) =>
        await PostJsonAsync<AuthResponse>("/api/auth/login", new { email, password });

    public async Task<ApiResult<AuthResponse>> LoginWithGoogleAsync(string idToken) =>
        await PostJsonAsync<AuthResponse>("/api/auth/google", new { idToken });

    // ── Profile ───────────────────────────────────────────────────────────────

    public async Task<ApiResult<UserProfile>> GetMeAsync() =>
        await GetAsync<UserProfile>("/api/profile/me");

    /// <summary>
    /// Reads the whole file into memory and picks the MIME type from the extension alone. A file
    /// read error, or a success body without avatar_url, throws into the catch, and the exception
    /// message becomes the error.
    /// </summary>
    public async Task<ApiResult<string>> UploadAvatarAsync(string filePath)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            var bytes = await File.ReadAllBytesAsync(filePath);
            var content = new ByteArrayContent(bytes);
            // For example, photo.PNG is sent as image/png, and an unknown extension falls back to
            // application/octet-stream.
            content.Headers.ContentType = new MediaTypeHeaderValue(GetMimeType(filePath));
            // The part name avatar and the bare file name, without its directory, go into the
            // part's Content-Disposition.
            form.Add(content, "avatar", Path.GetFileName(filePath));
            var req = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/api/profile/me/avatar") { Content = form };
            AddAuth(req);
            var resp = await s_http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                var doc = JsonDocument.Parse(body);
                // A JSON null in avatar_url maps to an empty string, so a success result here
                // never carries null.
                return ApiResult<string>.Ok(doc.RootElement.GetProperty("avatar_url").GetString() ?? "");
            }
            return ApiResult<string>.Fail(TryGetError(body));
        }
        catch (Exception ex) { return ApiResult<string>.Fail(ex.Message); }
    }

    /// <summary>
    /// Same flow as UploadAvatarAsync, but with the banner field and the banner_url response key.
    /// </summary>
    public async Task<ApiResult<string>> UploadBannerAsync(string filePath)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            var bytes = await File.ReadAllBytesAsync(filePath);
            var content = new ByteArrayContent(bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue(GetMimeType(filePath));
            form.Add(content, "banner", Path.GetFileName(filePath));
            var req = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/api/profile/me/banner") { Content = form };
            AddAuth(req);
            var resp = await s_http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                var doc = JsonDocument.Parse(body);
                return ApiResult<string>.Ok(doc.RootElement.GetProperty("banner_url").GetString() ?? "");
            }
            return ApiResult<string>.Fail(TryGetError(body));
        }
        catch (Exception ex) { return ApiResult<string>.Fail(ex.Message); }
    }

    /// <summary>
    /// Same upload flow, posted to the server icon endpoint with the icon field; the URL is read
    /// from icon_url.
    /// </summary>
    public async Task<ApiResult<string>> UploadServerIconAsync(string filePath)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            var bytes = await File.ReadAllBytesAsync(filePath);
            var content = new ByteArrayContent(bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue(GetMimeType(filePath));
            form.Add(content, "icon", Path.GetFileName(filePath));
            var req = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/api/servers/icon") { Content = form };
            AddAuth(req);
            var resp = await s_http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                var doc = JsonDocument.Parse(body);
                return ApiResult<string>.Ok(doc.RootElement.GetProperty("icon_url").GetString() ?? "");
            }
            return ApiResult<string>.Fail(TryGetError(body));
        }
        catch (Exception ex) { return ApiResult<string>.Fail(ex.Message); }
    }

    /// <summary>
    /// Same upload flow, with the banner field and banner_url key, sent to the server banner
    /// endpoint rather than the profile banner endpoint.
    /// </summary>
    public async Task<ApiResult<string>> UploadServerBannerAsync(string filePath)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            var bytes = await File.ReadAllBytesAsync(filePath);
            var content = new ByteArrayContent(bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue(GetMimeType(filePath));
            form.Add(content, "banner", Path.GetFileName(filePath));
            var req = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/api/servers/banner") { Content = form };
            AddAuth(req);
            var resp = await s_http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                var doc = JsonDocument.Parse(body);
                return ApiResult<string>.Ok(doc.RootElement.GetProperty("banner_url").GetString() ?? "");
            }
            return ApiResult<string>.Fail(TryGetError(body));
        }
        catch (Exception ex) { return ApiResult<string>.Fail(ex.Message); }
    }

    /// <summary>
    /// The anonymous objects decide which keys exist. customStatus is included only when it is
    /// non-null, and a null bio is dropped by WhenWritingNull. So calling with (null, null) sends
    /// an empty JSON object.
    /// </summary>
    public async Task<ApiResult<bool>> UpdateProfileAsync(string? bio, string? customStatus = null)
    {
        try
        {
            object body = customStatus != null ? new { bio, customStatus } : (object)new { bio };
            var req = new HttpRequestMessage(HttpMethod.Put, $"{BaseUrl}/api/profile/me")
            { Content = JsonContent.Create(body, options: s_json) };
            AddAuth(req);
            var resp = await s_http.SendAsync(req);
            if (resp.IsSuccessStatusCode) return ApiResult<bool>.Ok(true);
            return ApiResult<bool>.Fail(TryGetError(await resp.Content.ReadAsStringAsync()));
        }
        catch (Exception ex) { return ApiResult<bool>.Fail(ex.Message); }
    }

    /// <summary>
    /// Success returns true without reading the response body; on failure the body goes through
    /// TryGetError.
    /// </summary>
    public async Task<ApiResult<bool>> ChangePasswordAsync(string currentPassword, string newPassword)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Put, $"{BaseUrl}/api/auth/password")
            { Content = JsonContent.Create(new { currentPassword, newPassword }, options: s_json) };
            AddAuth(req);
            var resp = await s_http.SendAsync(req);
            if (resp.IsSuccessStatusCode)
            {
                return ApiResult<bool>.Ok(true);
            }
            return ApiResult<bool>.Fail(TryGetError(await resp.Content.ReadAsStringAsync()));
        }
        catch (Exception ex) { return ApiResult<bool>.Fail(ex.Message); }
    }

    /// <summary>
    /// Best effort: it returns at once without a token, and PutJsonAsync ignores both the response
    /// status and any exception. It writes a status key to the same profile endpoint that
    /// UpdateProfileAsync uses.
    /// </summary>
    public async Task UpdateStatusAsync(string status)
    {
        if (!IsLoggedIn) return;
        try { await PutJsonAsync("/api/profile/me", new { status }); } catch { }
    }

    // ── Friends ───────────────────────────────────────────────────────────────

    public async Task<ApiResult<List<FriendEntry>>> GetFriendsAsync() =>
        await GetAsync<List<FriendEntry>>("/api/friends");

    public async Task<ApiResult<List<FriendRequest>>> GetPendingRequestsAsync() =>
        await GetAsync<List<FriendRequest>>("/api/friends/pending");

    /// <summary>
    /// The friend request methods put the id in the path and post an empty JSON object. They report
    /// only whether the status code was successful.
    /// </summary>
    public async Task<ApiResult<bool>> SendFriendRequestAsync(int userId) =>
        await PostJsonOkAsync($"/api/friends/request/{userId}");

    public async Task<ApiResult<bool>> AcceptFriendRequestAsync(int requestId) =>
        await PostJsonOkAsync($"/api/friends/accept/{requestId}");

    public async Task<ApiResult<bool>> RejectFriendRequestAsync(int requestId) =>
        await PostJsonOkAsync($"/api/friends/reject/{requestId}");

    /// <summary>
    /// Sends a DELETE with no body, with the friend id in the path. Success is judged by status
    /// code alone.
    /// </summary>
    public async Task<ApiResult<bool>> RemoveFriendAsync(int friendId)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Delete, $"{BaseUrl}/api/friends/{friendId}");
            AddAuth(req);
            var resp = await s_http.SendAsync(req);
            if (resp.IsSuccessStatusCode) return ApiResult<bool>.Ok(true);
            return ApiResult<bool>.Fail(TryGetError(await resp.Content.ReadAsStringAsync()));
        }
        catch (Exception ex) { return ApiResult<bool>.Fail(ex.Message); }
    }

    /// <summary>
    /// The query is escaped so that spaces or '&amp;' stay inside the q parameter. For example, a
    /// b&amp;c becomes a%20b%26c.
    /// </summary>
    public async Task<ApiResult<List<UserSearchResult>>> SearchUsersAsync(string query) =>
        await GetAsync<List<UserSearchResult>>($"/api/profile/search?q={Uri.EscapeDataString(query)}");

    // ── DMs ───────────────────────────────────────────────────────────────────

    public async Task<ApiResult<List<DmConversation>>> GetConversationsAsync() =>
        await GetAsync<List<DmConversation>>("/api/dms/conversations");

    /// <summary>
    /// before is passed through escaped as a query parameter; null leaves the URL without a query
    /// string.
    /// </summary>
    public async Task<ApiResult<List<DmMessage>>> GetMessagesAsync(int userId, string? before = null)
    {
        var url = $"/api/dms/{userId}";
        if (before != null) url += $"?before={Uri.EscapeDataString(before)}";
        return await GetAsync<List<DmMessage>>(url);
    }

    public async Task<ApiResult<DmMessage>> SendDmAsync(int userId, string content) =>
        await PostJsonAsync<DmMessage>($"/api/dms/{userId}", new { content });

    /// <summary>
    /// Sends a PATCH with no body. Only the status code decides the result.
    /// </summary>
    public async Task<ApiResult<bool>> MarkDmsReadAsync(int userId)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Patch, $"{BaseUrl}/api/dms/{userId}/read");
            AddAuth(req);
            var resp = await s_http.SendAsync(req);
            if (resp.IsSuccessStatusCode) return ApiResult<bool>.Ok(true);
            return ApiResult<bool>.Fail(TryGetError(await resp.Content.ReadAsStringAsync()));
        }
        catch (Exception ex) { return ApiResult<bool>.Fail(ex.Message); }
    }

    // ── Servers / News ────────────────────────────────────────────────────────

    public async Task<ApiResult<List<ServerEntry>>> GetServersAsync() =>
        await GetAsync<List<ServerEntry>>("/api/servers");

    public async Task<ApiResult<List<NewsArticle>>> GetNewsAsync() =>
        await GetAsync<List<NewsArticle>>("/api/news");

    // ── Nickname Resolution ───────────────────────────────────────────────────

    public async Task<ApiResult<NicknameResolveResult>> ResolveNicknameAsync(string nickname) =>
        await GetAsync<NicknameResolveResult>($"/api/resolve/{Uri.EscapeDataString(nickname)}");

    /// <summary>
    /// Unlike PostJsonOkAsync, the _Body variant serializes the given object, here nickname, ip and
    /// port.
    /// </summary>
    public async Task<ApiResult<bool>> RegisterNicknameAsync(string nickname, string ip, int port) =>
        await PostJsonOkAsync_Body("/api/nickname", new { nickname, ip, port });

    // ── Channel Content ───────────────────────────────────────────────────────

    private async Task<ApiResult<string>> GetChannelContentAsync(string serverId, ushort channelId)
    {
        // The channel's data comes back as a JSON string inside the response's content property,
        // and the server id is escaped for the path. This request is built without calling
        // AddAuth, so it carries no Authorization header.
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get,
                $"{BaseUrl}/api/channels/{Uri.EscapeDataString(serverId)}/{channelId}");
            var resp = await s_http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                var doc = JsonDocument.Parse(body);
                // A JSON null content becomes "{}", which GetServerConfigAsync parses into default
                // settings.
                return ApiResult<string>.Ok(doc.RootElement.GetProperty("content").GetString() ?? "{}");
            }
            return ApiResult<string>.Fail(TryGetError(body));
        }
        catch (Exception ex) { return ApiResult<string>.Fail(ex.Message); }
    }

    /// <summary>
    /// contentJson is sent as a string value, so JSON text ends up nested inside the outer content
    /// property rather than as an object.
    /// </summary>
    private async Task<ApiResult<bool>> SetChannelContentAsync(string serverId, ushort channelId, string contentJson)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Put,
                $"{BaseUrl}/api/channels/{Uri.EscapeDataString(serverId)}/{channelId}")
            { Content = JsonContent.Create(new { content = contentJson }, options: s_json) };
            AddAuth(req);
            var resp = await s_http.SendAsync(req);
            if (resp.IsSuccessStatusCode) return ApiResult<bool>.Ok(true);
            return ApiResult<bool>.Fail(TryGetError(await resp.Content.ReadAsStringAsync()));
        }
        catch (Exception ex) { return ApiResult<bool>.Fail(ex.Message); }
    }

    /// <summary>
    /// Channel 0 holds the server configuration. Empty content, or content without
    /// defaultChannelId, yields a ServerSettingsInfo with its defaults. Malformed JSON or a
    /// non-integer value throws into the catch and becomes Fail.
    /// </summary>
    public async Task<ApiResult<ServerSettingsInfo>> GetServerConfigAsync(string serverId)
    {
        try
        {
            var r = await GetChannelContentAsync(serverId, 0);
            if (!r.IsOk) return ApiResult<ServerSettingsInfo>.Fail(r.Error ?? "");
            var cfg = new ServerSettingsInfo();
            if (!string.IsNullOrWhiteSpace(r.Data))
            {
                using var doc = JsonDocument.Parse(r.Data);
                // The int is cast to ushort without a range check. In the default unchecked
                // context, 70000 wraps to 4464 (70000 − 65536).
                if (doc.RootElement.TryGetProperty("defaultChannelId", out var dc))
                    cfg.DefaultChannelId = (ushort)dc.GetInt32();
            }
            return ApiResult<ServerSettingsInfo>.Ok(cfg);
        }
        catch (Exception ex) { return ApiResult<ServerSettingsInfo>.Fail(ex.Message); }
    }

    public async Task<ApiResult<bool>> SetServerConfigAsync(string serverId, ServerSettingsInfo cfg)
    {
        // Builds the JSON by hand; DefaultChannelId 5 gives {"defaultChannelId":5}, the key
        // GetServerConfigAsync reads back.
        var payload = $"{{\"defaultChannelId\":{cfg.DefaultChannelId}}}";
        return await SetChannelContentAsync(serverId, 0, payload);
    }

    // ── Licenses ──────────────────────────────────────────────────────────────

    public async Task<ApiResult<List<LicenseEntry>>> GetLicensesAsync() =>
        await GetAsync<List<LicenseEntry>>("/api/licenses/me");

    /// <summary>
    /// The key travels in the JSON body under licenseKey, and success is judged by status code
    /// only.
    /// </summary>
    public async Task<ApiResult<bool>> ActivateLicenseAsync(string licenseKey) =>
        await PostJsonOkAsync_Body("/api/licenses/activate", new { licenseKey });

    // ── Shared HTTP helpers ───────────────────────────────────────────────────

    private async Task<ApiResult<bool>> PostJsonOkAsync_Body(string path, object body)
    {
        // Same pattern as PostJsonOkAsync, but the caller supplies the body object instead of an
        // empty one.
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path)
            { Content = JsonContent.Create(body, options: s_json) };
            AddAuth(req);
            var resp = await s_http.SendAsync(req);
            if (resp.IsSuccessStatusCode) return ApiResult<bool>.Ok(true);
            return ApiResult<bool>.Fail(TryGetError(await resp.Content.ReadAsStringAsync()));
        }
        catch (Exception ex) { return ApiResult<bool>.Fail(ex.Message); }
    }

    /// <summary>
    /// Sets the header only when a token exists, so calls without one carry no Authorization header
    /// rather than an empty bearer value. Token is read from settings on every call, so a newly
    /// stored token applies to the next request.
    /// </summary>
    private void AddAuth(HttpRequestMessage req)
    {
        if (!string.IsNullOrEmpty(Token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
    }

    /// <summary>
    /// Reads the body before checking the status, so the same text serves both deserialization and
    /// TryGetError. A 2xx body that fails to deserialize as T is caught and returned as Fail with
    /// the serializer's message.
    /// </summary>
    private async Task<ApiResult<T>> GetAsync<T>(string path)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path);
            AddAuth(req);
            var resp = await s_http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
                return ApiResult<T>.Ok(JsonSerializer.Deserialize<T>(body, s_json));
            return ApiResult<T>.Fail(TryGetError(body));
        }
        catch (Exception ex) { return ApiResult<T>.Fail(ex.Message); }
    }

    /// <summary>
    /// Same flow as GetAsync, but it posts the body object as JSON and attaches the token if one
    /// exists.
    /// </summary>
    private async Task<ApiResult<T>> PostJsonAsync<T>(string path, object body)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path)
            { Content = JsonContent.Create(body, options: s_json) };
            AddAuth(req);
            var resp = await s_http.SendAsync(req);
            var resBody = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
                return ApiResult<T>.Ok(JsonSerializer.Deserialize<T>(resBody, s_json));
            return ApiResult<T>.Fail(TryGetError(resBody));
        }
        catch (Exception ex) { return ApiResult<T>.Fail(ex.Message); }
    }

    /// <summary>
    /// Posts an empty JSON object rather than no content, and discards any success body.
    /// </summary>
    private async Task<ApiResult<bool>> PostJsonOkAsync(string path)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path)
            { Content = JsonContent.Create(new { }, options: s_json) };
            AddAuth(req);
            var resp = await s_http.SendAsync(req);
            if (resp.IsSuccessStatusCode) return ApiResult<bool>.Ok(true);
            return ApiResult<bool>.Fail(TryGetError(await resp.Content.ReadAsStringAsync()));
        }
        catch (Exception ex) { return ApiResult<bool>.Fail(ex.Message); }
    }

    /// <summary>
    /// Ignores errors and non-success statuses alike; the caller gets no result to inspect.
    /// </summary>
    private async Task PutJsonAsync(string path, object body)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Put, BaseUrl + path)
            { Content = JsonContent.Create(body, options: s_json) };
            AddAuth(req);
            await s_http.SendAsync(req);
        }
        catch { }
    }

    /// <summary>
    /// Uses PostAsync directly, without AddAuth, and deserializes a 2xx body into T just as
    /// GetAsync does.
    /// </summary>
    private async Task<ApiResult<T>> PostFormAsync<T>(string path, MultipartFormDataContent form)
    {
        try
        {
            var resp = await s_http.PostAsync(BaseUrl + path, form);
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
                return ApiResult<T>.Ok(JsonSerializer.Deserialize<T>(body, s_json));
            return ApiResult<T>.Fail(TryGetError(body));
        }
        catch (Exception ex) { return ApiResult<T>.Fail(ex.Message); }
    }

    /// <summary>
    /// Returns the error property when the body is a JSON object whose error is a string; otherwise
    /// it returns the raw body. For example, {"error":"Email taken"} gives Email taken, while an
    /// HTML page or an empty body comes back unchanged. A non-object root or a non-string error
    /// value throws inside the try and also falls back to the body.
    /// </summary>
    private static string TryGetError(string body)
    {
        try
        {
            var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var e)) return e.GetString() ?? body;
        }
        catch { }
        return body;
    }

    /// <summary>
    /// The extension is lower-cased, so .JPG maps like .jpg. A path without an extension yields an
    /// empty string and gets the octet-stream default.
    /// </summary>
    private static string GetMimeType(string path) => Path.GetExtension(path).ToLower() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        _ => "application/octet-stream"
    };
}
