// Stand-in for the web services GaldaRen calls (shared/web-api.md): the account backend of ApiService
// with its WebSocket push channel (WebSocketService), the news, the server-name directory and the
// update manifest (UpdateService). Written from the client's callers; everything is kept in memory.
// The licence calls stand for a licence server and Google sign-in for a sign-in service: both refuse.
// Start: dotnet run --project stubs/Backend -- --port 5187 [--directory:NAME IP:PORT] [--update:version V]
using System.Text.Json;

namespace GaldaRen.Backend;

public static class BackendServer
{
    public static async Task Main(string[] args) => await (await StartAsync(args)).WaitForShutdownAsync();

    /// <summary>
    /// Builds the service and starts it on http://127.0.0.1:{--port, default 5187}. The directory and
    /// the update manifest come from directory.json and update.json beside it, the command line
    /// overriding them (--directory:NAME IP:PORT, --update:version, --update:downloadUrl,
    /// --update:changelog); the news come from news.json.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string[] args)
    {
        var dir = AppContext.BaseDirectory;
        var cfg = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(dir, "directory.json"), optional: true)
            .AddJsonFile(Path.Combine(dir, "update.json"), optional: true)
            .AddCommandLine(args)
            .Build();
        var news = JsonSerializer.Deserialize<List<Article>>(
            File.ReadAllText(Path.Combine(dir, "news.json")), Accounts.Json) ?? [];

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{cfg["port"] ?? "5187"}");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        // Response records are written in snake_case, as the client's records name their fields.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        app.UseWebSockets();

        new Accounts(app.Lifetime.ApplicationStopping).Map(app);

        // Newest first: the home page shows the first three as they come.
        app.MapGet("/api/news", () => Results.Ok(news.OrderByDescending(a => a.CreatedAt)));

        app.MapGet("/api/resolve/{nickname}", (string nickname) =>
        {
            var address = cfg.GetSection("directory")[nickname];
            if (address == null) return Accounts.Error(404, $"No server is registered as \"{nickname}\".");
            var colon = address.LastIndexOf(':');
            return Results.Ok(new Resolved(address[..colon], int.Parse(address[(colon + 1)..]), nickname));
        });

        // UpdateService reads camelCase names here, so the keys are written as they are.
        app.MapGet("/api/update/latest", () =>
        {
            var update = cfg.GetSection("update");
            return Results.Json(new[] { "version", "releaseDate", "downloadUrl", "changelog" }
                .ToDictionary(k => k, k => update[k] ?? ""));
        });

        await app.StartAsync();
        return app;
    }
}

internal sealed record Article(int Id, string Title, string Summary, string Content, string Category,
                             string ImageUrl, string Author, string CreatedAt, bool Pinned);

internal sealed record Resolved(string Ip, int Port, string Nickname);
