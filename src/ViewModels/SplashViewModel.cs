/*
 * Drives the startup splash screen. RunAsync goes through a fixed series of steps, and each one
 * sets StatusText and Progress and then may wait. Along the way it checks for updates and shows a
 * modal dialog on the UI thread when one is available. When signed in, it refreshes the account
 * profile and reconnects the WebSocket. Finally it calls onComplete. Progress rises through 15,
 * 30, 50, 60, 75, 88 or 92, and ends at 100.
 */
using GaldaRen.WPF.Services;
using GaldaRen.WPF.Models;
using System.Windows;
using GaldaRen.WPF.Views;

namespace GaldaRen.WPF.ViewModels;

public sealed class SplashViewModel : ViewModelBase
{
    private double _progress;
    /// <summary>
    /// The private setter lets only this class move the bar, and it raises a change even when the
    /// value is the same.
    /// </summary>
    public double Progress { get => _progress; private set { _progress = value; OnPropertyChanged(); } }

    private string _statusText = "Starting up…";
    public string StatusText { get => _statusText; private set { _statusText = value; OnPropertyChanged(); } }

    /// <summary>
    /// Runs the loading sequence, then calls <paramref name="onComplete"/> when done.
    /// </summary>
    public async Task RunAsync(Action onComplete)
    {
        // ── 1. Settings load ──────────────────────────────────────────────────
        await Step("Loading settings…", 15, delayMs: 200);

        // ── 2. Language pack ──────────────────────────────────────────────────
        await Step("Applying language pack…", 30, delayMs: 150);

        // ── 3. Audio engine ───────────────────────────────────────────────────
        await Step("Initialising audio engine…", 50, delayMs: 250);

        // ── 4. Checking for updates ──────────────────────────────────────────
        await Step("Checking for updates…", 60, delayMs: 0);
        // Startup waits for the update check, and the awaited InvokeAsync around ShowDialog holds
        // the splash until the dialog is closed.
        var updateResult = await UpdateService.Instance.CheckAsync();
        if (updateResult.IsAvailable)
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var updateDialog = new Views.UpdateAvailableDialog(updateResult.RemoteVersion, updateResult.Changelog, updateResult.DownloadUrl);
                updateDialog.ShowDialog();
            });
        }

        // ── 5. Connect ────────────────────────────────────────────────────────
        await Step("Connecting to services…", 75, 100);

        // ── 6. Restore auth session (re-fetch user profile when logged in) ────
        if (ApiService.Instance.IsLoggedIn)
        {
            await Step("Restoring account session…", 88, 100);
            // Refresh user profile with live data from server
            var meResult = await ApiService.Instance.GetMeAsync();
            if (meResult.IsOk && meResult.Data is not null)
            {
                var s = SettingsService.Instance.Current;
                // ?? keeps the locally stored value whenever the server returns null for a field.
                s.AccountAvatarUrl    = meResult.Data.AvatarUrl    ?? s.AccountAvatarUrl;
                s.AccountBio          = meResult.Data.Bio          ?? s.AccountBio;
                s.AccountCustomStatus = meResult.Data.CustomStatus ?? s.AccountCustomStatus;
                s.AccountBannerUrl    = meResult.Data.BannerUrl    ?? s.AccountBannerUrl;
                SettingsService.Instance.Save();
            }
            // Reconnect WebSocket
            await WebSocketService.Instance.ConnectAsync();
            // Sets Progress directly without a delay, so the status still reads "Restoring account
            // session…".
            Progress = 92;
        }
        else
        {
            await Step("Ready to sign in…", 92, 150);
        }

        // ── 7. Done ───────────────────────────────────────────────────────────
        await Step("Launching GaldaRen…", 100, 350);
        // Runs only after the final 350 ms pause, with Progress at 100.
        onComplete();
    }

    private async Task Step(string text, double progress, int delayMs)
    {
        StatusText = text;
        Progress   = progress;
        // A delay of zero or less skips the wait, as in the update-check step.
        if (delayMs > 0) await Task.Delay(delayMs);
    }
}
