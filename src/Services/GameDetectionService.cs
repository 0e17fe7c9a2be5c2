using System.Diagnostics;
using System.Text.Json;

namespace GaldaRen.WPF.Services;

/// <summary>
/// Polls the running processes off the UI thread and reports when a known game starts or when
/// none runs any more. The known games come from games.json beside the program
/// (process name → display name).
/// </summary>
public sealed class GameDetectionService : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    private readonly Dictionary<string, string> _knownGames;
    private readonly object _lock = new();
    private Timer? _timer;

    public event Action<string>? GameStarted;
    public event Action? GameStopped;

    public string? CurrentGame { get; private set; }

    public GameDetectionService()
    {
        _knownGames = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "games.json");
            var games = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
            foreach (var (process, name) in games ?? new()) _knownGames[process] = name;
        }
        catch { }
    }

    public void Start()
    {
        lock (_lock) _timer ??= new Timer(_ => Poll(), null, TimeSpan.Zero, PollInterval);
    }

    public void Stop()
    {
        lock (_lock) { _timer?.Dispose(); _timer = null; }
    }

    private void Poll()
    {
        string? found = null;
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                if (found is null && _knownGames.TryGetValue(p.ProcessName, out var name)) found = name;
            }
        }

        if (found == CurrentGame) return;
        // A switch from one game straight to another reports the new game only.
        CurrentGame = found;
        if (found is not null) GameStarted?.Invoke(found);
        else GameStopped?.Invoke();
    }

    public void Dispose() => Stop();
}
