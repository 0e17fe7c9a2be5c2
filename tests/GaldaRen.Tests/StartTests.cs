/*
 * Tests two start-up paths: settings that are reloaded from disk keep their generated identifier
 * and stored values, and ActivityService finds a running process by its name as a known game. The
 * game test starts a real process and waits up to ten seconds for each event.
 */
using System.Diagnostics;
using GaldaRen.WPF.Network;
using GaldaRen.WPF.Services;

namespace GaldaRen.Tests;

/// <summary>In the web services' collection: SettingsService.Load replaces the settings that hold ApiService's token.</summary>
[Collection("web services")]
public class StartTests
{
    [Fact]
    public void Settings_survive_a_restart_with_the_same_identifier()
    {
        var service = SettingsService.Instance;
        // Load creates the identifier when the settings have none, which the next line checks.
        service.Load();
        var id = service.Current.UniqueIdentifier;
        Assert.False(string.IsNullOrEmpty(id));
        service.Update(s => { s.DefaultNickname = "Tester"; s.LicenseAccepted = true; });

        // Rereads the file, standing in for a restart.
        service.Load();

        Assert.Equal(id, service.Current.UniqueIdentifier);
        Assert.Equal("Tester", service.Current.DefaultNickname);
        Assert.True(service.Current.LicenseAccepted);
    }

    [Fact]
    public async Task A_known_game_that_runs_is_reported_and_its_end_too()
    {
        // A copy of sleep named like a known game's process (games.json: cs2).
        var dir = Directory.CreateTempSubdirectory().FullName;
        var exe = Path.Combine(dir, "cs2");
        // Uses /bin/sleep and Unix file modes, so this test needs a Unix system.
        File.Copy("/bin/sleep", exe);
        // The copy needs execute permission to be started.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);

        using var net = new NetworkClient();
        using var activity = new ActivityService(net);
        var started = new TaskCompletionSource<string>();
        var stopped = new TaskCompletionSource();
        activity.LocalGameStarted += g => started.TrySetResult(g);
        activity.LocalGameStopped += () => stopped.TrySetResult();

        // Sleeps 30 seconds, longer than either ten-second wait, so the process is still running
        // while detection is checked.
        using var game = Process.Start(exe, "30");
        // Started after the process exists, so detection does not depend on the process appearing
        // later.
        activity.Start();
        Assert.Equal("Counter-Strike 2", await started.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("Counter-Strike 2", activity.CurrentGame);

        // Killing the process has to raise LocalGameStopped and clear CurrentGame.
        game.Kill();
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Null(activity.CurrentGame);
    }
}
