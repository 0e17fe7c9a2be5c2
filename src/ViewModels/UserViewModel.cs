/*
 * Per-user view model for list views. It holds a UserInfo snapshot plus a fixed self flag. It
 * exposes names, status text, icons, brushes, ping, avatar and role data computed on each read.
 * Update and UpdateRole replace the snapshot and raise everything through RefreshAll.
 * UpdateActivity and UpdateStatus change one field on the held snapshot and raise only the
 * properties that read that field.
 */
using System;
using System.Windows.Media;
using GaldaRen.WPF.Models;

namespace GaldaRen.WPF.ViewModels;

public sealed class UserViewModel : ViewModelBase
{
    private UserInfo _info;
    private bool _isSelf;

    public UserViewModel(UserInfo info, bool isSelf = false)
    {
        _info   = info;
        _isSelf = isSelf;
    }

    public uint   ClientId   => _info.ClientId;
    public ushort ChannelId  => _info.ChannelId;
    public UserInfo Info     => _info;
    public bool IsBot        => _info.IsBot;
    public string BotDescription => _info.BotDescription;

    public void Update(UserInfo info)
    {
        _info = info;
        RefreshAll();
    }

    /// <summary>
    /// StatusText is raised because it falls back to the activity when the user is not a bot and no
    /// voice flag is set.
    /// </summary>
    public void UpdateActivity(string activity)
    {
        _info.Activity = activity;
        OnPropertyChanged(nameof(Activity));
        OnPropertyChanged(nameof(HasActivity));
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// Copies the snapshot with the new role instead of setting it in place; the voice flags and
    /// the activity are carried over.
    /// </summary>
    public void UpdateRole(UserRole role)
    {
        // Every field is listed by hand. A field added to UserInfo but not listed here would be
        // reset by a role change.
        _info = new UserInfo
        {
            ClientId  = _info.ClientId, VServerId  = _info.VServerId, ChannelId = _info.ChannelId,
            Nickname  = _info.Nickname, Role       = role,            Flags     = _info.Flags,
            Ping      = _info.Ping,     AvatarUrl  = _info.AvatarUrl,
            Bio       = _info.Bio,      Status     = _info.Status
            , IsBot = _info.IsBot, BotDescription = _info.BotDescription, Activity = _info.Activity
        };
        RefreshAll();
    }

    public void UpdateStatus(UserStatus status)
    {
        // The status only affects the icon, the colors and PresenceLabel. StatusText shows it only
        // when no bot, voice or activity case applies first.
        _info.Status = status;
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusIcon));
        OnPropertyChanged(nameof(StatusColor));
        OnPropertyChanged(nameof(PresenceLabel));
    }

    /// <summary>
    /// Raised after a full snapshot swap.
    /// </summary>
    private void RefreshAll()
    {
        OnPropertyChanged(nameof(Nickname));
        OnPropertyChanged(nameof(PingText));
        OnPropertyChanged(nameof(RoleLabel));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusIcon));
        OnPropertyChanged(nameof(NameBrush));
        OnPropertyChanged(nameof(AvatarBrush));
        OnPropertyChanged(nameof(AvatarUrl));
        OnPropertyChanged(nameof(HasAvatar));
        OnPropertyChanged(nameof(PingBrush));
        OnPropertyChanged(nameof(IsTalking));
        OnPropertyChanged(nameof(IsAdmin));
        OnPropertyChanged(nameof(IsMod));
        OnPropertyChanged(nameof(PresenceLabel));
        OnPropertyChanged(nameof(Activity));
        OnPropertyChanged(nameof(HasActivity));
        OnPropertyChanged(nameof(IsBot));
        OnPropertyChanged(nameof(BotDescription));
        OnPropertyChanged(nameof(ShowRoleBadge));
        // RefreshBadge raises RoleLabel again; the badge brushes are raised only through this
        // call.
        RefreshBadge();
        OnPropertyChanged(nameof(StatusColor));
        OnPropertyChanged(nameof(AvatarLetter));
    }

    /// <summary>
    /// The self marker is baked into Nickname, so AvatarLetter also reads the raw UserInfo nickname
    /// rather than this property.
    /// </summary>
    public string  Nickname   => _isSelf ? $"▶ {_info.Nickname}" : _info.Nickname;
    public string  PingText   => $"{_info.Ping} ms";
    public bool    IsTalking  => _info.IsTalking;

    // Rolle / Badge
    public string RoleLabel => Services.BadgeConfigService.Instance.Label(_info.Role);
    /// <summary>
    /// Guests get no badge; every other role shows one.
    /// </summary>
    public bool ShowRoleBadge => _info.Role != Models.UserRole.Guest;
    public Brush RoleBadgeForeground => Services.BadgeConfigService.Instance.ForegroundBrush(_info.Role);
    public Brush RoleBadgeBackground => Services.BadgeConfigService.Instance.BackgroundBrush(_info.Role);
    public void RefreshBadge()
    {
        OnPropertyChanged(nameof(RoleLabel));
        OnPropertyChanged(nameof(RoleBadgeForeground));
        OnPropertyChanged(nameof(RoleBadgeBackground));
    }
    /// <summary>
    /// The first match wins: bot (with its description or a plain label), talking, muted, deafened,
    /// activity, then presence. For example, a muted user who is playing shows "🔇 Muted", and an
    /// idle Away user shows "Away".
    /// </summary>
    public string  StatusText => _info.IsBot ? (!string.IsNullOrEmpty(_info.BotDescription) ? $"🤖 {_info.BotDescription}" : "🤖 Bot")
        : _info.IsTalking    ? "🔊 Talking"
        : _info.IsMuted      ? "🔇 Muted"
        : _info.IsDeafened   ? "🔕 Deafened"
        : string.IsNullOrEmpty(_info.Activity) ? PresenceLabel : $"🎮 Spielt {_info.Activity}";

    public string  Activity   => _info.Activity;
    public bool    HasActivity => !string.IsNullOrEmpty(_info.Activity);

    /// <summary>
    /// Unlike StatusText, this ignores the activity and falls through to a presence glyph. Online
    /// and any other unlisted status get a dot.
    /// </summary>
    public string StatusIcon => _info.IsBot ? "🤖"
        : _info.IsTalking    ? "🔊"
        : _info.IsMuted      ? "🔇"
        : _info.IsDeafened   ? "🔕"
        : _info.Status switch
        {
            UserStatus.Away    => "🌙",
            UserStatus.Busy    => "⛔",
            UserStatus.Offline => "👻",
            _ => "●"
        };

    /// <summary>
    /// Offline is shown as "Invisible"; every status not listed reads "Online".
    /// </summary>
    public string  PresenceLabel => _info.Status switch
    {
        UserStatus.Away    => "Away",
        UserStatus.Busy    => "Busy",
        UserStatus.Offline => "Invisible",
        _ => "Online"
    };

    /// <summary>
    /// Self beats bot, which beats the voice states. Deafened is colored here but not in
    /// UserNodeViewModel's NameColor.
    /// </summary>
    public Brush NameBrush => _isSelf ? new SolidColorBrush(Color.FromRgb(110, 175, 255))
        : _info.IsBot    ? new SolidColorBrush(Color.FromRgb(251, 191,  36))
        : _info.IsTalking ? new SolidColorBrush(Color.FromRgb(54,  201, 135))
        : _info.IsMuted   ? new SolidColorBrush(Color.FromRgb(237,  68,  77))
        : _info.IsDeafened? new SolidColorBrush(Color.FromRgb(230, 130,  50))
        : new SolidColorBrush(Color.FromRgb(218, 224, 248));

    /// <summary>
    /// Only talking and muted change the avatar tint; every other state gets the default blue.
    /// </summary>
    public Brush AvatarBrush => _info.IsTalking ? new SolidColorBrush(Color.FromRgb(54, 201, 135))
        : _info.IsMuted ? new SolidColorBrush(Color.FromRgb(237, 68, 77))
        : new SolidColorBrush(Color.FromRgb(60, 130, 230));

    /// <summary>
    /// Voice states override presence. Busy reuses the muted red, and Online reuses the talking
    /// green.
    /// </summary>
    public Brush StatusColor => _info.IsTalking ? new SolidColorBrush(Color.FromRgb(54,  201, 135))
        : _info.IsMuted     ? new SolidColorBrush(Color.FromRgb(237,  68,  77))
        : _info.IsDeafened  ? new SolidColorBrush(Color.FromRgb(230, 130,  50))
        : _info.Status switch
        {
            UserStatus.Away    => new SolidColorBrush(Color.FromRgb(250, 168,  26)),
            UserStatus.Busy    => new SolidColorBrush(Color.FromRgb(237,  68,  77)),
            UserStatus.Offline => new SolidColorBrush(Color.FromRgb(115, 130, 162)),
            _                  => new SolidColorBrush(Color.FromRgb( 54, 201, 135))
        };

    public Brush PingBrush
    {
        get
        {
            // Thresholds are exclusive upper bounds: 49 ms is green, 50 to 149 ms orange, and 150
            // ms or more red.
            uint p = _info.Ping;
            return p < 50  ? new SolidColorBrush(Color.FromRgb(54,  201, 135)) :
                   p < 150 ? new SolidColorBrush(Color.FromRgb(230, 130,  50)) :
                             new SolidColorBrush(Color.FromRgb(237,  68,  77));
        }
    }

    /// <summary>Falls kein Avatar-Bild geladen werden kann: erster Buchstabe als Fallback.</summary>
    public string AvatarLetter => !string.IsNullOrEmpty(_info.Nickname) ? _info.Nickname[0].ToString().ToUpper() : "?";
    /// <summary>
    /// HasAvatar treats an empty URL the same as null.
    /// </summary>
    public string? AvatarUrl => _info.AvatarUrl;
    public bool HasAvatar => !string.IsNullOrEmpty(_info.AvatarUrl);

    /// <summary>
    /// Both rely on enum order, so an Admin also reads as IsMod.
    /// </summary>
    public bool IsAdmin => _info.Role >= UserRole.Admin;
    public bool IsMod   => _info.Role >= UserRole.Mod;
}
