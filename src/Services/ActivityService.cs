/*
 * Bridges local game detection to the server. The detector's start and stop events are forwarded
 * to this class's own local events. When the client is connected and activity detection is enabled
 * in settings, the game name is sent, or an empty string on stop. SyncToServer pushes the current
 * state after a handshake. Dispose unhooks both handlers before disposing the detector.
 */
using System;
using GaldaRen.WPF.Network;

namespace GaldaRen.WPF.Services;

public sealed class ActivityService : IDisposable
{
    private readonly GameDetectionService _detector = new();
    private readonly NetworkClient        _net;

    public event Action<string>? LocalGameStarted;
    public event Action?         LocalGameStopped;

    public string CurrentGame => _detector.CurrentGame;

    public ActivityService(NetworkClient net)
    {
        _net = net;
        _detector.GameStarted += OnGameStarted;
        _detector.GameStopped += OnGameStopped;
    }

    public void Start() => _detector.Start();
    public void Stop()  => _detector.Stop();

    /// <summary>Called after handshake to sync current game to server.</summary>
    public void SyncToServer()
    {
        if (!_net.IsConnected) return;
        if (!SettingsService.Instance.Current.ActivityDetectionEnabled) return;
        // A null current game is sent as an empty string, the same value OnGameStopped sends to
        // clear the activity.
        _net.SendActivityUpdate(_detector.CurrentGame ?? "");
    }

    private void OnGameStarted(string game)
    {
        // The local event fires whether or not the client is connected or detection is enabled;
        // only the server update is gated.
        LocalGameStarted?.Invoke(game);
        if (_net.IsConnected && SettingsService.Instance.Current.ActivityDetectionEnabled)
            _net.SendActivityUpdate(game);
    }

    private void OnGameStopped()
    {
        LocalGameStopped?.Invoke();
        if (_net.IsConnected && SettingsService.Instance.Current.ActivityDetectionEnabled)
            _net.SendActivityUpdate("");
    }

    public void Dispose()
    {
        _detector.GameStarted -= OnGameStarted;
        _detector.GameStopped -= OnGameStopped;
        _detector.Dispose();
    }
}
