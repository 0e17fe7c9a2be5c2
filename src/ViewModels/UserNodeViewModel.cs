/*
 * Tree-node view model for one user. It wraps an immutable-looking UserInfo snapshot and derives
 * display text, icons, colors and the role badge from it. Update swaps the snapshot and raises
 * change notifications for every derived property. AudioLevel is kept apart from the snapshot and
 * only drives a scale value. Badge text and brushes come from the shared BadgeConfigService,
 * looked up on each read.
 */
using System;
using System.Windows.Media;
using GaldaRen.WPF.Models;

namespace GaldaRen.WPF.ViewModels;

public sealed class UserNodeViewModel : TreeNodeViewModel
{
    private UserInfo _info;
    private bool _isSelf;
    /// <summary>
    /// Starts at 0.5, so DisplayAudioScale reads 1.0 until the first real level arrives.
    /// </summary>
    private float _audioLevel = 0.5f;

    public UserNodeViewModel(UserInfo info, bool isSelf = false)
    {
        _info   = info;
        _isSelf = isSelf;
    }

    public uint  ClientId => _info.ClientId;
    public UserInfo Info  => _info;
    public bool  IsBot    => _info.IsBot;
    public string BotDescription => _info.BotDescription;

    /// <summary>
    /// Replaces the whole snapshot and re-raises every property derived from it, the role badge
    /// included.
    /// </summary>
    public void Update(UserInfo info)
    {
        _info = info;
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(StatusIcon));
        OnPropertyChanged(nameof(StatusColor));
        OnPropertyChanged(nameof(NameColor));
        OnPropertyChanged(nameof(IsTalking));
        OnPropertyChanged(nameof(IsMuted));
        OnPropertyChanged(nameof(IsDeafened));
        OnPropertyChanged(nameof(IsServerMuted));
        OnPropertyChanged(nameof(IsBot));
        OnPropertyChanged(nameof(BotDescription));
        OnPropertyChanged(nameof(Activity));
        OnPropertyChanged(nameof(HasActivity));
        OnPropertyChanged(nameof(ShowRoleBadge));
        OnPropertyChanged(nameof(DevTooltip));
        // Badge label and brushes are raised through RefreshBadge rather than listed here, so both
        // paths notify the same three properties.
        RefreshBadge();
    }

    public override string DisplayName
    {
        get
        {
            string name = _info.Nickname;
            // The arrow prefix marks the local user; it is fixed at construction because _isSelf
            // never changes.
            if (_isSelf) name = "▶ " + name;
            return name;
        }
    }
    public bool IsTalking      => _info.IsTalking;
    public bool IsMuted        => _info.IsMuted;
    public bool IsDeafened     => _info.IsDeafened;
    public bool IsServerMuted  => _info.IsServerMuted;

    public float AudioLevel
    {
        get => _audioLevel;
        set
        {
            // Changes under 0.008 are dropped, so tiny level jitter raises no notification. The
            // setter notifies DisplayAudioScale but never AudioLevel itself.
            if (Math.Abs(_audioLevel - value) < 0.008f) return;
            _audioLevel = value;
            OnPropertyChanged(nameof(DisplayAudioScale));
        }
    }

    /// <summary>
    /// The level is multiplied by 5 and clamped to 0.15–1.0. For example, 0.1 gives 0.5, 0.01 gives
    /// 0.05 which is raised to 0.15, and 0.3 gives 1.5 which is capped at 1.0.
    /// </summary>
    public double DisplayAudioScale => Math.Max(0.15, Math.Min(1.0, _audioLevel * 5.0));

    /// <summary>
    /// The first match wins: bot, talking, server-muted, muted, deafened, then the shield for Mod
    /// or higher. Talking therefore hides a mute, and server mute and self mute share one icon.
    /// </summary>
    public string StatusIcon => _info.IsBot ? "🤖"
        : _info.IsTalking    ? "🔊"
        : _info.IsServerMuted ? "🔇"
        : _info.IsMuted      ? "🔇"
        : _info.IsDeafened   ? "🔕"
        : _info.Role >= UserRole.Mod ? "🛡" : "👤";

    /// <summary>
    /// Bot and server mute are not checked here, so a server-muted user who is not self-muted keeps
    /// the neutral color.
    /// </summary>
    public Brush StatusColor => _info.IsTalking ? new SolidColorBrush(Color.FromRgb(54, 201, 135))
        : _info.IsMuted     ? new SolidColorBrush(Color.FromRgb(237,  68,  77))
        : _info.IsDeafened  ? new SolidColorBrush(Color.FromRgb(230, 130,  50))
        : new SolidColorBrush(Color.FromRgb(115, 130, 162));

    /// <summary>
    /// The local user keeps the blue name color whatever their voice state.
    /// </summary>
    public Brush NameColor => _isSelf
        ? new SolidColorBrush(Color.FromRgb(110, 175, 255))
        : _info.IsBot    ? new SolidColorBrush(Color.FromRgb(251, 191,  36))
        : _info.IsTalking ? new SolidColorBrush(Color.FromRgb(54,  201, 135))
        : _info.IsMuted   ? new SolidColorBrush(Color.FromRgb(237,  68,  77))
        : new SolidColorBrush(Color.FromRgb(218, 224, 248));

    public string RoleLabel => Services.BadgeConfigService.Instance.Label(_info.Role);
    /// <summary>
    /// Guests get no badge; every other role shows one.
    /// </summary>
    public bool ShowRoleBadge => _info.Role != UserRole.Guest;

    public Brush RoleBadgeForeground => Services.BadgeConfigService.Instance.ForegroundBrush(_info.Role);
    public Brush RoleBadgeBackground => Services.BadgeConfigService.Instance.BackgroundBrush(_info.Role);

    /// <summary>
    /// Public so badge visuals can be re-raised without supplying a new snapshot.
    /// </summary>
    public void RefreshBadge()
    {
        OnPropertyChanged(nameof(RoleLabel));
        OnPropertyChanged(nameof(RoleBadgeForeground));
        OnPropertyChanged(nameof(RoleBadgeBackground));
    }
    /// <summary>
    /// Returns an empty string when there is no activity, so bindings never see null.
    /// </summary>
    public string Activity     => !string.IsNullOrEmpty(_info.Activity) ? $"🎮 Spielt {_info.Activity}" : "";
    public bool   HasActivity  => !string.IsNullOrEmpty(_info.Activity);
    /// <summary>
    /// Bots show ID and description only; other users show client, channel, role and ping.
    /// </summary>
    public string DevTooltip =>
        _info.IsBot
            ? $"🤖 BOT  |  ID: {_info.ClientId}  |  {_info.BotDescription}"
            : $"Client ID: {_info.ClientId}  |  Channel: {_info.ChannelId}  |  Role: {_info.Role}  |  Ping: {_info.Ping} ms";
}
