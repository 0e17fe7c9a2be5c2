/*
 * Fills the home panel's three lists. Recent servers come from saved settings, and online friends
 * and news are fetched together through ApiService. LoadAsync skips repeat calls until Invalidate
 * is called or forceRefresh is passed. The Has* flags are computed from collection counts, so they
 * are raised by hand after each list is refilled.
 */
using GaldaRen.WPF.Models;
using GaldaRen.WPF.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace GaldaRen.WPF.ViewModels;

/// <summary>ViewModel for the Home panel displayed on startup.</summary>
public sealed class HomePanelViewModel : ViewModelBase
{
    // ── Collections ──────────────────────────────────────────────────────
    public ObservableCollection<RecentServerItem>  RecentServers { get; } = new();
    public ObservableCollection<OnlineFriendItem>  OnlineFriends { get; } = new();
    public ObservableCollection<HomeNewsItem>       NewsItems     { get; } = new();

    // ── State ────────────────────────────────────────────────────────────
    private bool _isLoading;
    /// <summary>
    /// Set at the start of LoadAsync, so a second call made while a load is running returns at
    /// once.
    /// </summary>
    private bool _loaded;
    public bool IsLoading
    {
        get => _isLoading;
        private set { Set(ref _isLoading, value); OnPropertyChanged(nameof(IsIdle)); }
    }

    public bool IsIdle => !_isLoading;
    public bool HasRecentServers => RecentServers.Count > 0;
    public bool HasOnlineFriends => OnlineFriends.Count > 0;
    public bool HasNews          => NewsItems.Count > 0;
    public bool IsLoggedIn       => ApiService.Instance.IsLoggedIn;
    public string GreetingName
    {
        get
        {
            var settings = SettingsService.Instance.Current;
            if (!string.IsNullOrWhiteSpace(settings.AccountUsername)) return settings.AccountUsername;
            if (!string.IsNullOrWhiteSpace(settings.DefaultNickname)) return settings.DefaultNickname;
            // Order of preference: account username, then default nickname, then this fixed word.
            return "Spieler";
        }
    }

    // ── Load ─────────────────────────────────────────────────────────────
    public async Task LoadAsync(bool forceRefresh = false)
    {
        if (_loaded && !forceRefresh) return;
        _loaded   = true;
        IsLoading = true;

        // Recent servers — purely local, no network needed
        RecentServers.Clear();
        // Skips servers whose LastConnected is still MinValue, then keeps the five most recent,
        // newest first.
        var recent = SettingsService.Instance.Current.SavedServers
            .Where(s => s.LastConnected != System.DateTime.MinValue)
            .OrderByDescending(s => s.LastConnected)
            .Take(5)
            .ToList();
        foreach (var s in recent)
            RecentServers.Add(new RecentServerItem(s));

        OnPropertyChanged(nameof(HasRecentServers));
        OnPropertyChanged(nameof(GreetingName));
        OnPropertyChanged(nameof(IsLoggedIn));

        // Friends + News in parallel
        var friendsTask = ApiService.Instance.IsLoggedIn
            ? ApiService.Instance.GetFriendsAsync()
            : Task.FromResult(ApiResult<List<FriendEntry>>.Fail("not logged in"));

        var newsTask = ApiService.Instance.GetNewsAsync();
        // Both tasks have finished after this line, so reading Result below does not block. If
        // either task throws, the exception surfaces here and the rest of the method, including
        // resetting IsLoading, is skipped.
        await Task.WhenAll(friendsTask, newsTask);

        // Online friends
        OnlineFriends.Clear();
        if (friendsTask.Result.IsOk && friendsTask.Result.Data is { } friends)
        {
            // Status is compared to "offline" ignoring case. Any other value, including an empty
            // one, counts as online, and at most 20 are shown.
            foreach (var f in friends
                .Where(f => !string.Equals(f.Status, "offline", System.StringComparison.OrdinalIgnoreCase))
                .Take(20))
            {
                OnlineFriends.Add(new OnlineFriendItem(f));
            }
        }
        OnPropertyChanged(nameof(HasOnlineFriends));

        // News (3 most recent)
        NewsItems.Clear();
        if (newsTask.Result.IsOk && newsTask.Result.Data is { } news)
        {
            // The first three items in the order the API returned them.
            foreach (var n in news.Take(3))
                NewsItems.Add(new HomeNewsItem(n));
        }
        OnPropertyChanged(nameof(HasNews));

        IsLoading = false;
    }

    /// <summary>
    /// Only clears the flag; the next LoadAsync call reloads everything.
    /// </summary>
    public void Invalidate() => _loaded = false;
}
