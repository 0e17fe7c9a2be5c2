using System.Windows.Media;
using GaldaRen.WPF.Models;

namespace GaldaRen.WPF.ViewModels;

public sealed class ChannelNodeViewModel : TreeNodeViewModel
{
    private ChannelInfo _info;
    public ChannelNodeViewModel(ChannelInfo info)
    {
        _info = info;
        // The user count in DisplayName depends on the loaded children, so any change to the
        // children must refresh the name.
        Children.CollectionChanged += (_, _) => OnPropertyChanged(nameof(DisplayName));
    }

    public ChannelInfo Info
    {
        get => _info;
        set
        {
            // Every property derived from the info object is raised here; a new derived property
            // needs its own line added.
            _info = value;
            OnPropertyChanged(nameof(Info));
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(HasPassword));
            OnPropertyChanged(nameof(ChannelIcon));
            OnPropertyChanged(nameof(IsSpacer));
            OnPropertyChanged(nameof(IconUrl));
            OnPropertyChanged(nameof(BannerUrl));
            OnPropertyChanged(nameof(TextColor));
            OnPropertyChanged(nameof(TextColorBrush));
            OnPropertyChanged(nameof(HasCustomTextColor));
            OnPropertyChanged(nameof(ChannelId));
            OnPropertyChanged(nameof(ParentId));
            OnPropertyChanged(nameof(SortOrder));
            OnPropertyChanged(nameof(IsLogChannel));
            OnPropertyChanged(nameof(MessageCount));
            OnPropertyChanged(nameof(DevTooltip));
            OnPropertyChanged(nameof(IsVoiceChannel));
            OnPropertyChanged(nameof(IsTextChannel));
            OnPropertyChanged(nameof(IsNewsChannel));
            OnPropertyChanged(nameof(ChannelTypeLabel));
        }
    }
    public ushort ChannelId  => _info.ChannelId;
    public ushort ParentId   => _info.ParentId;
    public byte   SortOrder  => _info.SortOrder;
    public bool   HasPassword => _info.HasPassword;
    public bool   IsLogChannel => _info.IsLogChannel;
    public bool   IsSpacer    => _info.Type == ChannelType.Spacer;
    public string? IconUrl    => _info.IconUrl;
    public string? BannerUrl  => _info.BannerUrl;
    public string? TextColor  => _info.TextColor;
    public uint    MessageCount => _info.MessageCount;

    /// <summary>
    /// Updates the live message count and raises PropertyChanged when it changes.
    /// </summary>
    public void UpdateMessageCount(uint newCount)
    {
        // An equal count returns early, so bindings are not notified needlessly.
        if (_info.MessageCount == newCount) return;
        _info.MessageCount = newCount;
        OnPropertyChanged(nameof(MessageCount));
    }

    /// <summary>True when TextColor holds a valid colour string.</summary>
    public bool HasCustomTextColor => TextColorBrush is not null;

    /// <summary>
    /// Parses the TextColor string into a frozen <see cref="SolidColorBrush"/>.
    /// Returns null when TextColor is absent or malformed.
    /// </summary>
    public System.Windows.Media.Brush? TextColorBrush
    {
        get
        {
            var raw = _info.TextColor;
            if (string.IsNullOrWhiteSpace(raw)) return null;
            try
            {
                // ColorConverter accepts named colours and hex forms; any parse failure or bad
                // cast returns null rather than throwing.
                var brush = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(raw.Trim()));
                // The brush is frozen so it can be shared across threads, and a new one is built
                // on every get.
                brush.Freeze();
                return brush;
            }
            catch { return null; }
        }
    }

    // ── Channel banner image ──────────────────────────────────────────────────
    private System.Windows.Media.Imaging.BitmapImage? _bannerImage;

    /// <summary>Banner image. null if not yet loaded or decoding failed.</summary>
    public System.Windows.Media.Imaging.BitmapImage? BannerImage => _bannerImage;

    /// <summary>
    /// Builds the banner image from downloaded bytes.
    /// </summary>
    public void SetBannerImageData(byte[] data)
    {
        try
        {
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = new System.IO.MemoryStream(data);
            // OnLoad decodes all bytes during EndInit, so the image stays valid once the stream is
            // gone.
            bmp.CacheOption  = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();           // cross-thread safe
            _bannerImage = bmp;
        }
        catch { _bannerImage = null; }
        OnPropertyChanged(nameof(BannerImage));
    }

    /// <summary>Developer tooltip: shows numeric ChannelId and ParentId.</summary>
    public string DevTooltip =>
        $"Channel ID: {_info.ChannelId}  |  Parent: {_info.ParentId}  |  Type: {_info.Type}  |  LogMode: {_info.IsLogChannel}";

    /// <summary>Channel name, with lock icon if password-protected and user count if available.</summary>
    public override string DisplayName
    {
        get
        {
            var name = _info.Name;
            
            // Spacers don't show lock icons or user counts
            if (_info.Type == ChannelType.Spacer)
                return name;

            if (_info.HasPassword) name += "  🔒";
            
            // Show user count if available (either from server or from counting loaded children)
            if (_info.MaxUsers > 0)
            {
                // Loaded children take priority over the server count; zero loaded users falls
                // back to CurrentUsers, e.g. none loaded and CurrentUsers 3 with MaxUsers 10 gives
                // "[3/10]".
                var loadedUserCount = Children.OfType<UserNodeViewModel>().Count();
                var displayCount = loadedUserCount > 0 ? loadedUserCount : (int)_info.CurrentUsers;
                name += $"  [{displayCount}/{_info.MaxUsers}]";
            }
            
            return name;
        }
    }

    /// <summary>Emoji-style icon based on channel type.</summary>
    public string ChannelIcon
    {
        get
        {
            // Prefer server-provided iconUrl; fall back to type-based emoji only when absent
            if (!string.IsNullOrEmpty(_info.IconUrl)) return _info.IconUrl!;
            return _info.Type switch
            {
                ChannelType.Text   => "#",
                ChannelType.News   => "📢",
                ChannelType.Spacer => "",          // Spacers have no icon
                _                  => _info.HasPassword ? "🔒" : "🔊"
            };
        }
    }

    /// <summary>True for voice channels.</summary>
    public bool IsVoiceChannel => _info.Type == ChannelType.Voice;

    /// <summary>True for text-only channels.</summary>
    public bool IsTextChannel => _info.Type == ChannelType.Text;

    /// <summary>True for news channels.</summary>
    public bool IsNewsChannel => _info.Type == ChannelType.News;

    /// <summary>Badge label shown ONLY for text and news channels; empty otherwise.</summary>
    public string ChannelTypeLabel => _info.Type switch
    {
        ChannelType.Text => "TEXT",
        ChannelType.News => "NEWS",
        _                => ""     // no tag needed
    };
}
