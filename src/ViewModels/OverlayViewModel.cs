/*
 * Keeps an observable list of overlay participants keyed by client id, plus a channel name and a
 * visibility flag for binding. Incoming UserInfo snapshots are merged in or removed by ClientId on
 * the WPF dispatcher thread, so these helpers can be called from any thread. Each participant
 * derives its icon and brush from three state flags, and every flag setter raises change
 * notifications for both derived properties.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GaldaRen.WPF.Models;

namespace GaldaRen.WPF.ViewModels;

/// <summary>Represents a single participant visible in the overlay.</summary>
public sealed class OverlayParticipant : ViewModelBase
{
    private bool _isTalking;
    private bool _isMuted;
    private bool _isDeafened;

    /// <summary>
    /// Identity key used by UpdateParticipant and RemoveParticipant; it is set once at creation, so
    /// a participant's id never changes afterwards.
    /// </summary>
    public uint ClientId { get; init; }

    private string _nickname = "";
    public string Nickname { get => _nickname; set => Set(ref _nickname, value); }

    /// <summary>
    /// Each flag setter also announces StatusColor and StatusIcon, because those are computed and
    /// have no backing field that could raise their own notification.
    /// </summary>
    public bool IsTalking  { get => _isTalking;  set { Set(ref _isTalking,  value); OnPropertyChanged(nameof(StatusColor)); OnPropertyChanged(nameof(StatusIcon)); } }
    public bool IsMuted    { get => _isMuted;    set { Set(ref _isMuted,    value); OnPropertyChanged(nameof(StatusColor)); OnPropertyChanged(nameof(StatusIcon)); } }
    public bool IsDeafened { get => _isDeafened; set { Set(ref _isDeafened, value); OnPropertyChanged(nameof(StatusColor)); OnPropertyChanged(nameof(StatusIcon)); } }

    /// <summary>
    /// Flags are checked in the order talking, muted, deafened, and the first true one wins: a user
    /// who is both talking and muted shows the talking icon, and no flag set gives the plain user
    /// icon.
    /// </summary>
    public string StatusIcon  => IsTalking ? "🔊" : IsMuted ? "🔇" : IsDeafened ? "🔕" : "👤";
    /// <summary>
    /// Uses the same priority order as StatusIcon, and builds a new brush on every read.
    /// </summary>
    public System.Windows.Media.Brush StatusColor => IsTalking
        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x36, 0xC9, 0x87))
        : IsMuted
        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xED, 0x44, 0x4D))
        : IsDeafened
        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0x82, 0x32))
        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x73, 0x82, 0xA2));
}

/// <summary>
/// Lightweight ViewModel for the overlay.
/// Tracks the current channel and its participants with their speaking state.
/// </summary>
public sealed class OverlayViewModel : ViewModelBase
{
    public ObservableCollection<OverlayParticipant> Participants { get; } = new();

    private string _channelName = "";
    public string ChannelName
    {
        get => _channelName;
        set => Set(ref _channelName, value);
    }

    private bool _visible = true;
    public bool Visible
    {
        get => _visible;
        set => Set(ref _visible, value);
    }

    // ── Participant helpers ────────────────────────────────────────────────────

    public void UpdateParticipant(UserInfo u)
    {
        // Invoke runs the change synchronously on the UI thread, where the bound
        // ObservableCollection has to be modified; when Application.Current is null nothing is
        // updated.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // Match by ClientId: an existing entry is updated in place so its bindings stay
            // attached, otherwise a new participant is appended.
            var existing = Participants.FirstOrDefault(p => p.ClientId == u.ClientId);
            if (existing is not null)
            {
                existing.Nickname   = u.Nickname;
                existing.IsTalking  = u.IsTalking;
                existing.IsMuted    = u.IsMuted;
                existing.IsDeafened = u.IsDeafened;
            }
            else
            {
                Participants.Add(new OverlayParticipant
                {
                    ClientId   = u.ClientId,
                    Nickname   = u.Nickname,
                    IsTalking  = u.IsTalking,
                    IsMuted    = u.IsMuted,
                    IsDeafened = u.IsDeafened,
                });
            }
        });
    }

    public void RemoveParticipant(uint clientId)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var p = Participants.FirstOrDefault(x => x.ClientId == clientId);
            // An id that is not in the list is ignored.
            if (p is not null) Participants.Remove(p);
        });
    }

    public void ClearParticipants()
    {
        Application.Current?.Dispatcher.Invoke(() => Participants.Clear());
    }
}
