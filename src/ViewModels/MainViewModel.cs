/*
 * Acts as the main window's state for a voice and text chat client: it owns one network client,
 * the audio engine, the activity watcher and the overlay, and exposes bindable collections,
 * labels, brushes and commands built on them. User actions run through commands or public Do*
 * methods that check the connection state and then call the network client. Server events arrive
 * on other threads, and the handlers in WireNetworkEvents pass most of them to the UI dispatcher,
 * where they update the channel tree, the user list and the per-channel chat history. The channel
 * and user caches, the stored messages keyed by chat channel, and the current chat channel id are
 * shared by the tree builder, the chat path and the permission checks. Talk-indicator timers run
 * on pool threads and are guarded by one lock.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using GaldaRen.WPF.Models;
using GaldaRen.WPF.Network;
using GaldaRen.WPF.Audio;
using GaldaRen.WPF.Services;
using GaldaRen.WPF.Views;

namespace GaldaRen.WPF.ViewModels
{
    /// <summary>
    /// Implements IDisposable so that the talk timers and the owned services are released. Most
    /// derived properties, such as labels, brushes and status texts, are recomputed on every read,
    /// so each setter that changes an input must raise change notifications for them.
    /// </summary>
    public sealed class MainViewModel : ViewModelBase, System.IDisposable
    {
        /// <summary>
        /// Created once per view model and reused for every connection; StartConnect and
        /// DoDisconnect reconnect and disconnect this instance instead of replacing it.
        /// </summary>
        private readonly NetworkClient _net = new();
        private readonly AudioEngine _audio;
        private readonly ActivityService _activity;
        private readonly OverlayService _overlay;
        /// <summary>
        /// Shared with the OverlayService built in the constructor, so changes to participants made
        /// here show up in the overlay window.
        /// </summary>
        private readonly OverlayViewModel _overlayVm = new();

        public NetworkClient            Net         => _net;
        public OverlayViewModel         OverlayViewModel => _overlayVm;
        /// <summary>
        /// Holds only the root-level channel nodes; sub-channels and users are children of these
        /// nodes. TextChannels and VoiceChannels split the same root nodes by type.
        /// </summary>
        public ObservableCollection<ChannelNodeViewModel> Channels     { get; } = new();
        public ObservableCollection<ChannelNodeViewModel> TextChannels { get; } = new();
        public ObservableCollection<ChannelNodeViewModel> VoiceChannels { get; } = new();
        public ObservableCollection<UserViewModel>        Users        { get; } = new();
        /// <summary>
        /// Shows the messages of the current chat channel only, capped at 500 entries; the full
        /// per-channel history lives in _channelMessages.
        /// </summary>
        public ObservableCollection<ChatMessage>          ChatMessages { get; } = new();
        /// <summary>
        /// Receives one system entry for each non-empty line passed to AppendChat and keeps at most
        /// the newest 200.
        /// </summary>
        public ObservableCollection<ChatMessage>          ServerLog    { get; } = new();

        private bool _isConnected;
        /// <summary>
        /// Many derived properties and command states depend on this flag, so the setter raises
        /// notifications for all of them and refreshes the connection-gated commands even when the
        /// value has not changed.
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            private set
            {
                Set(ref _isConnected, value);
                OnPropertyChanged(nameof(ConnectLabel));
                OnPropertyChanged(nameof(ConnectColor));
                OnPropertyChanged(nameof(StatusDotColor));
                OnPropertyChanged(nameof(FooterText));
                OnPropertyChanged(nameof(ShowRegisterBanner));
                OnPropertyChanged(nameof(IsAdmin));
                OnPropertyChanged(nameof(MyStatusText));
                OnPropertyChanged(nameof(MyStatusColor));
                OnPropertyChanged(nameof(MyNickname));
                OnPropertyChanged(nameof(ServerId));
                OnPropertyChanged(nameof(CanWriteInCurrentChannel));
                PermissionsCommand?.Refresh();
                UsePrivKeyCommand?.Refresh();
                ServerSettingsCommand?.Refresh();
                CreateChannelCommand?.Refresh();
                CreateSubChannelCommand?.Refresh();
                EditChannelCommand?.Refresh();
                DeleteChannelCommand?.Refresh();
            }
        }

        // Eindeutige Server-ID = host:port (identisch auf allen Clients für dieselbe Verbindung).
        public string ServerId => IsConnected ? $"{_pendingHost}:{_pendingPort}" : "";

        private bool? _isRegisteredOnServer;
        /// <summary>
        /// Null means unknown (not yet reported or not connected), true means registered and false
        /// means not registered; only false shows the banner and enables RegisterCommand.
        /// </summary>
        public bool? IsRegisteredOnServer
        {
            get => _isRegisteredOnServer;
            private set
            {
                Set(ref _isRegisteredOnServer, value);
                OnPropertyChanged(nameof(ShowRegisterBanner));
            }
        }

        /// <summary>
        /// Compares the backing field with false on purpose, so a null (unknown) state keeps the
        /// banner hidden.
        /// </summary>
        public bool ShowRegisterBanner => IsConnected && _isRegisteredOnServer == false;

        /// <summary>
        /// Role values are compared by order, so any role at or above Admin counts; this is always
        /// false while disconnected, whatever role is still cached.
        /// </summary>
        public bool IsAdmin => IsConnected && _net.MyRole >= Models.UserRole.Admin;

        public bool DeveloperMode => SettingsService.Instance.Current.DeveloperMode;

        private ServerSettingsInfo _serverSettings = new();
        /// <summary>
        /// Replaced whole on each settings event or local edit, and reset to an empty instance on
        /// disconnect; the setter also raises the banner, icon and display-name notifications that
        /// read from it.
        /// </summary>
        public ServerSettingsInfo ServerSettings
        {
            get => _serverSettings;
            private set
            {
                Set(ref _serverSettings, value);
                OnPropertyChanged(nameof(ServerBannerUrl));
                OnPropertyChanged(nameof(ServerIconUrl));
                OnPropertyChanged(nameof(ServerDisplayName));
            }
        }

        public string ServerBannerUrl  => _serverSettings.BannerUrl;
        public string ServerIconUrl    => _serverSettings.IconUrl;
        /// <summary>
        /// Falls back to the name sent at connect time when the settings carry no name or only
        /// whitespace.
        /// </summary>
        public string ServerDisplayName =>
            !string.IsNullOrWhiteSpace(_serverSettings.Name) ? _serverSettings.Name : _serverName;

        private bool _isMuted;
        /// <summary>
        /// Only the toggle and the disconnect paths change this flag; the audio capture side
        /// effects are done by the caller, not by this setter.
        /// </summary>
        public bool IsMuted
        {
            get => _isMuted;
            private set
            {
                Set(ref _isMuted, value);
                OnPropertyChanged(nameof(MuteLabel));
                OnPropertyChanged(nameof(MuteColor));
                OnPropertyChanged(nameof(MyStatusText));
                OnPropertyChanged(nameof(MyStatusColor));
            }
        }

        private bool _isDeafened;
        public bool IsDeafened
        {
            get => _isDeafened;
            private set
            {
                Set(ref _isDeafened, value);
                OnPropertyChanged(nameof(DeafenLabel));
                OnPropertyChanged(nameof(DeafenColor));
                OnPropertyChanged(nameof(MyStatusText));
                OnPropertyChanged(nameof(MyStatusColor));
            }
        }

        private string _serverName = "";
        /// <summary>
        /// The footer text includes the server name, so it is notified together with this value.
        /// </summary>
        public string ServerName
        {
            get => _serverName;
            private set { Set(ref _serverName, value); OnPropertyChanged(nameof(FooterText)); }
        }

        private uint _pingMs;
        /// <summary>
        /// Setting the ping also refreshes the footer and the ping color, which both read this
        /// value.
        /// </summary>
        public uint PingMs
        {
            get => _pingMs;
            private set
            {
                Set(ref _pingMs, value);
                OnPropertyChanged(nameof(FooterText));
                OnPropertyChanged(nameof(PingBrush));
            }
        }

        private string _chatText = "";
        /// <summary>
        /// Append-only text log built by AppendChat and trimmed there once it grows past 50,000
        /// characters.
        /// </summary>
        public string ChatText
        {
            get => _chatText;
            private set => Set(ref _chatText, value);
        }

        private string _chatInput = "";
        public string ChatInput
        {
            get => _chatInput;
            set => Set(ref _chatInput, value);
        }

        private string _statusText = "";
        public string StatusText
        {
            get => _statusText;
            set => Set(ref _statusText, value);
        }

        private string _currentChannelName = "Server";
        /// <summary>
        /// Starts as "Server"; SwitchToChatChannel and the first user list after connecting replace
        /// it.
        /// </summary>
        public string CurrentChannelName
        {
            get => _currentChannelName;
            private set => Set(ref _currentChannelName, value);
        }

        private bool _currentChannelIsNews;
        public bool CurrentChannelIsNews
        {
            get => _currentChannelIsNews;
            private set => Set(ref _currentChannelIsNews, value);
        }

        private System.Windows.Media.Imaging.BitmapImage? _currentChannelBanner;
        /// <summary>
        /// Null when the current channel has no banner or its file is not cached yet;
        /// OnFileReceived fills it in once the file arrives.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapImage? CurrentChannelBanner
        {
            get => _currentChannelBanner;
            private set => Set(ref _currentChannelBanner, value);
        }

        /// <summary>
        /// Remembers which file name belongs to the shown banner so that a file arriving later can
        /// be matched to it.
        /// </summary>
        private string _currentChannelBannerUrl = "";

        private string? _pendingUploadFilename;

        /// <summary>
        /// These two properties read live counts, so RebuildChannelTree raises notifications for
        /// them after it refills the lists.
        /// </summary>
        public bool HasTextChannels  => TextChannels.Count  > 0;
        public bool HasVoiceChannels => VoiceChannels.Count > 0;
        /// <summary>
        /// Used to enable the chat input; OnSendChat repeats the same role check before it sends.
        /// </summary>
        public bool CanWriteInCurrentChannel
        {
            get
            {
                if (!IsConnected) return false;
                var ch = _channelCache.FirstOrDefault(c => c.ChannelId == _currentChatChannelId);
                // A chat channel that is not in the cache, such as id 0 before any channel is
                // joined, does not restrict writing.
                if (ch == null) return true;
                return _net.MyRole >= ch.WriteRole;
            }
        }

        public string ConnectLabel => IsConnected ? "Disconnect" : "Connect";
        /// <summary>
        /// A new brush is built on every read; the disconnected color differs from the connected
        /// one, which StatusDotColor shares.
        /// </summary>
        public Brush  ConnectColor => IsConnected
            ? new SolidColorBrush(Color.FromRgb(54, 201, 135))
            : new SolidColorBrush(Color.FromRgb(60, 130, 230));
        public Brush  StatusDotColor => IsConnected
            ? new SolidColorBrush(Color.FromRgb(54, 201, 135))
            : new SolidColorBrush(Color.FromRgb(115, 130, 162));

        public string MuteLabel  => IsMuted    ? "Unmute"   : "Mute";
        public string DeafenLabel => IsDeafened ? "Undeafen" : "Deafen";
        public Brush  MuteColor  => IsMuted
            ? new SolidColorBrush(Color.FromRgb(237, 68, 77))
            : new SolidColorBrush(Color.FromRgb(115, 130, 162));
        public Brush  DeafenColor => IsDeafened
            ? new SolidColorBrush(Color.FromRgb(230, 130, 50))
            : new SolidColorBrush(Color.FromRgb(115, 130, 162));

        /// <summary>
        /// Example: while connected to a server named Alpha with a ping of 42, this reads
        /// "Connected  •  Alpha  •  42 ms".
        /// </summary>
        public string FooterText => IsConnected
            ? $"Connected  •  {ServerName}  •  {PingMs} ms"
            : "Not connected";

        /// <summary>
        /// Uses three bands: a ping of 30 gets the first brush, 80 (from 50 up to 149) the second,
        /// and 150 or more the third.
        /// </summary>
        public Brush  PingBrush  => PingMs < 50
            ? new SolidColorBrush(Color.FromRgb(54, 201, 135))
            : PingMs < 150 ? new SolidColorBrush(Color.FromRgb(230, 130, 50))
                           : new SolidColorBrush(Color.FromRgb(237, 68, 77));

        /// <summary>
        /// Prefers the nickname of the last connect attempt, then the account user name, and
        /// finally the literal "You" when both are empty.
        /// </summary>
        public string MyNickname
        {
            get
            {
                if (_pendingNickname.Length > 0) return _pendingNickname;
                var accountName = SettingsService.Instance.Current.AccountUsername;
                return accountName.Length > 0 ? accountName : "You";
            }
        }

        public string MyInitials => GetInitials(MyNickname);
        public Brush  MyAvatarBrush => GetAvatarBrush(MyNickname);
        public string MyAvatarUrl => SettingsService.Instance.Current.AccountAvatarUrl;
        public bool   MyHasAvatar => !string.IsNullOrEmpty(SettingsService.Instance.Current.AccountAvatarUrl);

        /// <summary>
        /// Called after the account name or avatar changes, because these properties read settings
        /// directly and raise no notifications on their own.
        /// </summary>
        public void NotifyAccountChanged()
        {
            OnPropertyChanged(nameof(MyNickname));
            OnPropertyChanged(nameof(MyInitials));
            OnPropertyChanged(nameof(MyAvatarBrush));
            OnPropertyChanged(nameof(MyAvatarUrl));
            OnPropertyChanged(nameof(MyHasAvatar));
        }

        /// <summary>
        /// Returns "?" for blank input. Otherwise the name is split on space, dot, dash,
        /// underscore, slash and colon, ignoring empty pieces.
        /// </summary>
        private static string GetInitials(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "?";
            var parts = name.Split(new[] { ' ', '.', '-', '_', '/', ':' })
                            .Where(p => p.Length > 0).ToArray();
            // With two or more pieces, the first letters of the first two are used: "john doe"
            // becomes "JD" and "a.b-c" becomes "AB".
            if (parts.Length >= 2)
                return $"{char.ToUpper(parts[0][0])}{char.ToUpper(parts[1][0])}";
            // With a single piece, the first two characters of the whole name are used: "alice"
            // becomes "AL" and "x" becomes "X".
            return name.Length >= 2
                ? name.Substring(0, 2).ToUpper()
                : name.ToUpper();
        }

        /// <summary>
        /// Maps a name onto one of eight fixed colors, so the same name string gets the same color
        /// within a run.
        /// </summary>
        private static Brush GetAvatarBrush(string name)
        {
            var colors = new[]
            {
                Color.FromRgb(124, 77, 255),
                Color.FromRgb(92,  95, 239),
                Color.FromRgb(0,  176, 240),
                Color.FromRgb(54, 201, 135),
                Color.FromRgb(230, 130, 50),
                Color.FromRgb(237,  68,  77),
                Color.FromRgb(30, 180, 100),
                Color.FromRgb(200,  80, 200),
            };
            // The index is the absolute hash value modulo 8; for example, a hash of -13 gives 13 %
            // 8 = 5, which selects the sixth color.
            var idx   = System.Math.Abs(name.GetHashCode()) % colors.Length;
            var brush = new SolidColorBrush(colors[idx]);
            // Freezing makes the brush read-only, so it can be shared across bindings without
            // tracking changes.
            brush.Freeze();
            return brush;
        }

        private UserStatus _myStatus = UserStatus.Online;
        /// <summary>
        /// A public setter, so the view can bind a status picker to it; the change goes to the chat
        /// server and to the account API.
        /// </summary>
        public UserStatus MyStatus
        {
            get => _myStatus;
            set
            {
                // Set returns false when the value did not change, so picking the same status
                // again sends nothing.
                if (!Set(ref _myStatus, value)) return;
                OnPropertyChanged(nameof(MyStatusText));
                OnPropertyChanged(nameof(MyStatusColor));
                // The chat server is told only while connected, but the account API update below
                // runs in every case.
                if (IsConnected) _net.SendStatus(value);

                var statusStr = value switch
                {
                    UserStatus.Away     => "away",
                    UserStatus.Busy     => "busy",
                    UserStatus.Offline  => "offline",
                    _                   => "online"
                };
                // Fire-and-forget: the task is discarded, so any failure of the API call is not
                // seen here.
                _ = ApiService.Instance.UpdateStatusAsync(statusStr);
            }
        }

        /// <summary>
        /// Holds the current game or activity text; MyStatusText prefers it over the plain status.
        /// </summary>
        private string _myActivity = "";

        /// <summary>
        /// Checks in this order: disconnected, muted, deafened, activity, status. When both muted
        /// and deafened, it shows "Muted"; Offline status is shown as "Invisible".
        /// </summary>
        public string MyStatusText
        {
            get
            {
                if (!IsConnected) return "Offline";
                if (IsMuted)      return "Muted";
                if (IsDeafened)   return "Deafened";
                if (!string.IsNullOrEmpty(_myActivity)) return _myActivity;
                return _myStatus switch
                {
                    UserStatus.Away    => "Away",
                    UserStatus.Busy    => "Busy",
                    UserStatus.Offline => "Invisible",
                    _                  => "Online"
                };
            }
        }

        /// <summary>
        /// Only connection and mute decide the color; deafened and the chosen status do not change
        /// it.
        /// </summary>
        public Brush  MyStatusColor
        {
            get
            {
                if (!IsConnected) return new SolidColorBrush(Color.FromRgb(115, 130, 162));
                if (IsMuted)      return new SolidColorBrush(Color.FromRgb(237, 68, 77));
                return new SolidColorBrush(Color.FromRgb(54, 201, 135));
            }
        }

        public RelayCommand     ConnectCommand             { get; }
        public RelayCommand     MuteCommand                { get; }
        public RelayCommand     DeafenCommand              { get; }
        public RelayCommand     SendChatCommand            { get; }
        public RelayCommand     SettingsCommand            { get; }
        public RelayCommand     PermissionsCommand         { get; }
        public RelayCommand     UsePrivKeyCommand          { get; }
        public RelayCommand     CheckForUpdatesCommand     { get; }
        public RelayCommand     OpenHelpCommand            { get; }
        public RelayCommand<ChannelNodeViewModel>   JoinChannelCommand        { get; }
        public RelayCommand<ChannelNodeViewModel>   CreateSubChannelCommand   { get; }
        public RelayCommand<ChannelNodeViewModel>   EditChannelCommand        { get; }
        public RelayCommand<ChannelNodeViewModel>   DeleteChannelCommand      { get; }
        public RelayCommand                         CreateChannelCommand      { get; }
        public RelayCommand<UserViewModel>          KickUserCommand            { get; }
        public RelayCommand<UserViewModel>          BanUserCommand             { get; }
        public RelayCommand<UserViewModel>          MuteUserCommand            { get; }
        public RelayCommand<UserViewModel>          MoveUserCommand            { get; }
        public RelayCommand<UserNodeViewModel>      MoveUserNodeCommand        { get; }
        public RelayCommand<UserNodeViewModel>      KickUserNodeCommand        { get; }
        public RelayCommand<UserViewModel>          SendDirectMessageCommand   { get; }
        /// <summary>
        /// Rebuilt from the saved settings by RebuildSavedServers, newest connection first.
        /// </summary>
        public ObservableCollection<SavedServerViewModel> SavedServers { get; } = new();

        public RelayCommand<SavedServerViewModel>   ConnectToBookmarkCommand  { get; }
        public RelayCommand<SavedServerViewModel>   RemoveBookmarkCommand     { get; }

        /// <summary>
        /// One direct message window per peer client id. An entry whose window has been closed
        /// (IsLoaded false) is replaced on the next message or open request.
        /// </summary>
        private readonly Dictionary<uint, Views.DmChatWindow> _dmWindows = new();
        /// <summary>
        /// One one-shot timer per client that is currently talking; each new voice frame pushes its
        /// expiry back. Timer callbacks run on pool threads, so every access takes _talkLock.
        /// </summary>
        private readonly Dictionary<uint, System.Threading.Timer> _talkTimers = new();
        private readonly object _talkLock = new();
        /// <summary>
        /// Raised when Connect is pressed while disconnected; the view shows its connect dialog and
        /// then calls StartConnect.
        /// </summary>
        public event System.Action? RequestConnectDialog;
        public RelayCommand     RegisterCommand            { get; }
        public RelayCommand     ServerSettingsCommand      { get; }
        public RelayCommand     ManagePrivilegeKeysCommand { get; }
        public RelayCommand     ManageVirtualServersCommand { get; }
        public RelayCommand<ChatMessage>            LikeMessageCommand   { get; }
        public RelayCommand<ChatMessage>            DeleteMessageCommand { get; }

        /// <summary>
        /// These four values describe the last connect attempt; they feed ServerId, the bookmarks,
        /// the password prompt and the nickname shown. A successful disconnect does not clear them.
        /// </summary>
        private string _pendingHost      = "";
        private ushort _pendingPort      = Protocol.TcpPort;
        private string _pendingNickname  = "";
        private string _pendingServerKey = "";

        /// <summary>
        /// Message history keyed by chat channel id, at most 500 per channel. Key 0 collects
        /// messages received before a channel is known, and the first user list moves them to the
        /// joined channel.
        /// </summary>
        private readonly Dictionary<ushort, List<ChatMessage>> _channelMessages = new();
        /// <summary>
        /// Replaced by each channel list; also read for permission checks, names, types and banners
        /// of chat channels.
        /// </summary>
        private List<ChannelInfo> _channelCache = new();
        /// <summary>
        /// Kept up to date by join and leave events, so tree rebuilds can place users without a
        /// fresh user list.
        /// </summary>
        private List<UserInfo>    _userCache    = new();

        // Events for View dialogs
        public event System.Action?                  RequestSettings;
        public event System.Action?                  RequestPermissions;
        public event System.Action?                  RequestPrivilegeKey;
        public event System.Action?                  RequestManagePrivilegeKeys;
        public event System.Action?                  RequestManageVirtualServers;
        public event System.Action?                  RequestServerSettings;
        public event System.Action<UserViewModel>?   RequestDirectMessage;
        public event System.Action<uint, string>? RequestMoveUser;

        // Fired when channel stats change
        public event System.Action<ushort, uint>? OnChannelStatsChanged;

        // Fired when a channel dialog should open
        public event System.Action<ChannelNodeViewModel>?   RequestJoinChannel;
        public event System.Action<ChannelNodeViewModel>?   RequestCreateChannel;
        public event System.Action<ChannelNodeViewModel>?   RequestEditChannel;
        public event System.Action<ChannelNodeViewModel>?   RequestDeleteChannel;

        // Fired when server requires a password
        public event System.Action<string, ushort, string>? OnServerPasswordRequired;

        // Fired after file upload confirmed
        public event System.Action<string>?          OnFileUploaded;

        // Fired when audio settings dialog should open
        public event System.Action<string, string>?  RequestAudioSettings;

        /// <summary>
        /// The order matters: settings are loaded before the audio settings are applied, and the
        /// network events are wired before any connect can start.
        /// </summary>
        public MainViewModel()
        {
            _audio    = new AudioEngine();
            _activity = new ActivityService(_net);
            _overlay  = new OverlayService(_overlayVm);
            // Load runs before the settings are read by ApplyAudioSettings and by
            // RebuildSavedServers below.
            SettingsService.Instance.Load();
            ApplyAudioSettings();

            ConnectCommand   = new RelayCommand(OnConnectToggle);
            MuteCommand      = new RelayCommand(OnMuteToggle);
            DeafenCommand    = new RelayCommand(OnDeafenToggle);
            // The can-execute check depends on ChatInput, so the command state only updates when
            // the command is refreshed or requeried.
            SendChatCommand  = new RelayCommand(OnSendChat, () => IsConnected && !string.IsNullOrWhiteSpace(ChatInput));
            SettingsCommand  = new RelayCommand(() => RequestSettings?.Invoke());
            PermissionsCommand = new RelayCommand(() => RequestPermissions?.Invoke(), () => IsConnected);
            UsePrivKeyCommand  = new RelayCommand(() => RequestPrivilegeKey?.Invoke(), () => IsConnected);
            CheckForUpdatesCommand = new RelayCommand(OnCheckForUpdates);
            OpenHelpCommand  = new RelayCommand(() => OpenUrl("https://help.example/support"));

            // Does not join directly; the view handles RequestJoinChannel (for example to ask for
            // a password) and then calls DoJoinChannel.
            JoinChannelCommand = new RelayCommand<ChannelNodeViewModel>(vm =>
            {
                if (vm != null && IsConnected) RequestJoinChannel?.Invoke(vm);
            });
            // Raised with no parent node, which the view treats as creating a root channel; the
            // sub-channel command passes the selected node as the parent.
            CreateChannelCommand = new RelayCommand(
                () => RequestCreateChannel?.Invoke(null!),
                () => IsConnected && IsAdmin);
            CreateSubChannelCommand = new RelayCommand<ChannelNodeViewModel>(
                vm => { if (vm != null) RequestCreateChannel?.Invoke(vm); },
                _ => IsConnected && IsAdmin);
            EditChannelCommand = new RelayCommand<ChannelNodeViewModel>(
                vm => { if (vm != null) RequestEditChannel?.Invoke(vm); },
                _ => IsConnected && IsAdmin);
            DeleteChannelCommand = new RelayCommand<ChannelNodeViewModel>(
                vm => { if (vm != null) RequestDeleteChannel?.Invoke(vm); },
                _ => IsConnected && IsAdmin);

            // Sends the kick and logs it locally right away, without waiting for the server to
            // confirm; this command has no can-execute check, unlike the node variant below.
            KickUserCommand = new RelayCommand<UserViewModel>(vm =>
            {
                if (vm == null || !IsConnected) return;
                _net.KickUser(vm.ClientId, "Kicked by admin");
                AppendChat("⚡  Kicked " + vm.Nickname + ".\n");
                AudioNotificationService.Instance.PlayUserKicked();
            });
            BanUserCommand = new RelayCommand<UserViewModel>(vm =>
            {
                if (vm == null || !IsConnected) return;
                _net.BanUser(vm.ClientId, "Banned by admin", 0);
                AppendChat("🔨  Banned " + vm.Nickname + ".\n");
            });
            // Toggles based on the locally known server-mute flag: a user who is not muted gets
            // muted, and a muted user gets unmuted.
            MuteUserCommand = new RelayCommand<UserViewModel>(vm =>
            {
                if (vm == null || !IsConnected) return;
                bool mute = !vm.Info.IsServerMuted;
                _net.SetServerMuted(vm.ClientId, mute);
                AppendChat(mute
                    ? "🔇  Server-muted " + vm.Nickname + ".\n"
                    : "🔊  Server-mute removed from " + vm.Nickname + ".\n");
            });
            MoveUserCommand = new RelayCommand<UserViewModel>(
                vm => { if (vm != null && IsConnected) RequestMoveUser?.Invoke(vm.ClientId, vm.Nickname); },
                vm => IsConnected && IsAdmin);
            MoveUserNodeCommand = new RelayCommand<UserNodeViewModel>(
                vm => { if (vm != null && IsConnected) RequestMoveUser?.Invoke(vm.ClientId, vm.Info.Nickname); },
                vm => IsConnected && IsAdmin);
            KickUserNodeCommand = new RelayCommand<UserNodeViewModel>(vm =>
            {
                if (vm == null || !IsConnected) return;
                _net.KickUser(vm.ClientId, "Kicked by admin");
                AppendChat("⚡  Kicked " + vm.Info.Nickname + ".\n");
            }, _ => IsConnected && IsAdmin);
            SendDirectMessageCommand = new RelayCommand<UserViewModel>(vm =>
            {
                if (vm == null || !IsConnected) return;
                RequestDirectMessage?.Invoke(vm);
            });

            // Only enabled when the server has reported that the identity is not registered; a
            // null registration state keeps it disabled.
            RegisterCommand = new RelayCommand(OnRegisterIdentity,
                () => IsConnected && IsRegisteredOnServer == false);
            ServerSettingsCommand = new RelayCommand(() => RequestServerSettings?.Invoke(),
                () => IsConnected && IsAdmin);
            // These two use the same role check as IsAdmin, written out inline.
            ManagePrivilegeKeysCommand = new RelayCommand(() => RequestManagePrivilegeKeys?.Invoke(),
                () => IsConnected && _net.MyRole >= UserRole.Admin);
            ManageVirtualServersCommand = new RelayCommand(() => RequestManageVirtualServers?.Invoke(),
                () => IsConnected && _net.MyRole >= UserRole.Admin);
            LikeMessageCommand   = new RelayCommand<ChatMessage>(OnLikeMessage);
            DeleteMessageCommand = new RelayCommand<ChatMessage>(OnDeleteMessage);

            // Switching bookmarks first disconnects, which clears the tree and history;
            // StartConnect then begins the new connection.
            ConnectToBookmarkCommand = new RelayCommand<SavedServerViewModel>(vm =>
            {
                if (vm == null) return;
                if (IsConnected) DoDisconnect();
                StartConnect(vm.Host, (ushort)vm.Port, vm.Nickname, vm.ServerKey);
            });
            // Bookmarks are matched by host and port, so every saved entry with that pair is
            // removed, whatever its nickname.
            RemoveBookmarkCommand = new RelayCommand<SavedServerViewModel>(vm =>
            {
                if (vm == null) return;
                // RemoveAll followed by Save persists the change before the visible list is
                // rebuilt from settings.
                SettingsService.Instance.Current.SavedServers
                    .RemoveAll(s => s.Host == vm.Host && s.Port == vm.Port);
                SettingsService.Instance.Save();
                RebuildSavedServers();
            });

            // Fills the bookmark list from the loaded settings before any connection exists.
            RebuildSavedServers();
            WireNetworkEvents();

            // Runs on the audio capture thread. Frames captured while disconnected are dropped
            // rather than queued.
            _audio.OnCaptured = (data, len) =>
            {
                if (!IsConnected) return;
                _net.SendVoiceFrame(data, len);
                // A client id of 0 means the server has not assigned one yet, so there is no node
                // to mark as talking.
                if (_net.MyClientId != 0)
                    MarkTalking(_net.MyClientId);
            };

            // Incoming voice is passed to the audio engine first; the talk indicator is then set
            // for the sender.
            _net.OnVoiceFrame += (clientId, data, len, codec, sequence) =>
            {
                _audio.AddIncomingFrame(clientId, data, len, codec, sequence);
                MarkTalking(clientId);
            };

            // BeginInvoke queues the update without blocking the audio thread. The search stops at
            // the first node for that client, since a client appears in only one channel.
            _audio.RemoteAmplitudeChanged += (clientId, level) =>
            {
                Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    foreach (var ch in AllChannelNodes())
                        foreach (var node in ch.Children.OfType<UserNodeViewModel>())
                            if (node.ClientId == clientId)
                            {
                                node.AudioLevel = level;
                                return;
                            }
                }));
            };

            // Reads the own id before dispatching; with no id yet, the level has no node to
            // update.
            _audio.LocalAmplitudeChanged += level =>
            {
                uint myId = _net.MyClientId;
                // Skips dispatching entirely while the id is still 0, so no UI work is queued
                // before the server assigns an id.
                if (myId == 0) return;
                Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    foreach (var ch in AllChannelNodes())
                        foreach (var node in ch.Children.OfType<UserNodeViewModel>())
                            if (node.ClientId == myId)
                            {
                                node.AudioLevel = level;
                                return;
                            }
                }));
            };

            // Starts the activity watcher before its handlers are attached, so an event raised in
            // between would not reach these handlers.
            _activity.Start();
            // _myActivity is written on the raising thread and then read on the UI thread, where
            // the notification and the own user entry are updated.
            _activity.LocalGameStarted += game =>
            {
                _myActivity = game;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    OnPropertyChanged(nameof(MyStatusText));
                    Users.FirstOrDefault(v => v.ClientId == _net.MyClientId)?.UpdateActivity(game);
                });
            };
            _activity.LocalGameStopped += () =>
            {
                _myActivity = "";
                Application.Current.Dispatcher.Invoke(() =>
                {
                    OnPropertyChanged(nameof(MyStatusText));
                    Users.FirstOrDefault(v => v.ClientId == _net.MyClientId)?.UpdateActivity("");
                });
            };
        }

        /// <summary>
        /// Attaches one handler for each network event. Most marshal to the UI dispatcher with a
        /// blocking Invoke, so collections bound to the view are only changed on the UI thread.
        /// </summary>
        private void WireNetworkEvents()
        {
            // On success, sets the connection state, saves the server as a bookmark and starts
            // open-mic capture unless muted; on failure, it either asks for a password or logs the
            // error.
            _net.OnConnect += (ok, err) => Application.Current.Dispatcher.Invoke(() =>
            {
                if (ok)
                {
                    IsConnected = true;
                    ServerName  = _net.ServerName;
                    StatusText  = $"{_pendingHost}:{_pendingPort}";
                    AppendChat("▶  Connected to server.\n");
                    SaveCurrentServerToBookmarks();
                    AudioNotificationService.Instance.PlayConnected();
                    // Push-to-talk is switched off and capture starts at once, so connecting
                    // begins transmitting unless the user is muted.
                    if (!IsMuted)
                    {
                        _audio.SetPushToTalk(false);
                        _audio.StartCapture();
                    }
                    _activity.SyncToServer();
                    // The IsConnected setter does not refresh these admin commands, so they are
                    // refreshed here once the role from the connect is known.
                    OnPropertyChanged(nameof(IsAdmin));
                    ServerSettingsCommand?.Refresh();
                    ManagePrivilegeKeysCommand?.Refresh();
                    ManageVirtualServersCommand?.Refresh();
                    CreateChannelCommand?.Refresh();
                    CreateSubChannelCommand?.Refresh();
                    EditChannelCommand?.Refresh();
                    DeleteChannelCommand?.Refresh();
                    PermissionsCommand?.Refresh();
                    return;
                }
                // The error text is searched for "InvalidPassword"; a match raises
                // OnServerPasswordRequired with the pending host, port and nickname so that the
                // view can retry.
                IsConnected = false;
                if (err.Contains("InvalidPassword"))
                {
                    StatusText = "Passwort erforderlich";
                    OnServerPasswordRequired?.Invoke(_pendingHost, _pendingPort, _pendingNickname);
                    return;
                }
                StatusText = "Verbindung fehlgeschlagen";
                AppendChat("✖  Connection failed: " + err + "\n");
            });

            // Handles a disconnect started by the server or the network. Besides what DoDisconnect
            // clears, it resets the badge configuration and disposes all talk timers.
            _net.OnDisconnect += reason => Application.Current.Dispatcher.Invoke(() =>
            {
                IsConnected           = false;
                IsMuted               = false;
                IsDeafened            = false;
                IsRegisteredOnServer  = null;
                ServerName            = "";
                StatusText            = "";
                ServerSettings        = new ServerSettingsInfo();
                BadgeConfigService.Instance.Reset();
                _audio.StopCapture();
                // Timers are disposed under the lock because a pending callback could touch the
                // dictionary at the same time.
                lock (_talkLock)
                {
                    foreach (var t in _talkTimers.Values) t.Dispose();
                    _talkTimers.Clear();
                }
                Channels.Clear();
                TextChannels.Clear();
                VoiceChannels.Clear();
                Users.Clear();
                _channelCache = new();
                _userCache    = new();
                _channelMessages.Clear();
                _currentChatChannelId = 0;
                CurrentChannelId      = 0;
                AppendChat("✖  Disconnected: " + reason + "\n");
            });

            // Passes an empty user list, which RebuildChannelTree treats as keeping the cached
            // users.
            _net.OnChannelList += list => Application.Current.Dispatcher.Invoke(() =>
                RebuildChannelTree(list, new List<UserInfo>()));

            // Rebuilds the tree with the cached channels and the new users, then rebuilds the flat
            // user list.
            _net.OnUserList += list => Application.Current.Dispatcher.Invoke(() =>
            {
                RebuildChannelTree(null, list);
                Users.Clear();
                foreach (var u in list)
                    Users.Add(new UserViewModel(u, u.ClientId == _net.MyClientId));

                // The server list may not carry the own current game, so it is reapplied to the
                // own entry.
                var game = _activity.CurrentGame;
                if (!string.IsNullOrEmpty(game))
                    Users.FirstOrDefault(v => v.ClientId == _net.MyClientId)?.UpdateActivity(game);

                // Runs only for the first user list after connecting: the client is in a channel,
                // but no chat channel has been selected yet.
                if (_net.MyChannelId != 0 && _currentChatChannelId == 0)
                {
                    // Messages stored under 0 before the channel was known are moved to the joined
                    // channel, so they stay visible after the switch.
                    if (_channelMessages.TryGetValue(0, out var lobbyMessages) && lobbyMessages.Count > 0)
                    {
                        _channelMessages[_net.MyChannelId] = lobbyMessages;
                        _channelMessages.Remove(0);
                    }
                    _currentChatChannelId = _net.MyChannelId;
                    CurrentChannelId      = _net.MyChannelId;
                    var myCh = _channelCache.FirstOrDefault(c => c.ChannelId == _net.MyChannelId);
                    CurrentChannelName   = myCh?.Name ?? "Lobby";
                    CurrentChannelIsNews = myCh?.Type == ChannelType.News;
                    ApplyChannelBanner(myCh);
                }
            });

            // Handles both server joins (channel argument 0) and channel moves; the user entry is
            // updated in place or added, and the tree node is placed again.
            _net.OnUserJoined += (u, ch) => Application.Current.Dispatcher.Invoke(() =>
            {
                bool isMe        = u.ClientId == _net.MyClientId;
                // ch is the channel argument of the event; a value of 0 marks a join to the
                // server, which alone produces a chat notice.
                bool joinedServer = ch == 0;
                var existing = Users.FirstOrDefault(v => v.ClientId == u.ClientId);
                if (existing != null)
                    existing.Update(u);
                else
                    Users.Add(new UserViewModel(u, isMe));
                AddUserToTree(u);

                // Only users who are in the own current voice channel are shown in the overlay.
                if (u.ChannelId == _net.MyChannelId)
                    _overlayVm.UpdateParticipant(u);

                // When the own client enters a channel, the overlay is reset to that channel and
                // refilled from every known user in it.
                if (isMe && u.ChannelId != 0)
                {
                    var chInfo = _channelCache.FirstOrDefault(c => c.ChannelId == u.ChannelId);
                    _overlayVm.ChannelName = chInfo?.Name ?? "Voice";
                    _overlayVm.ClearParticipants();
                    foreach (var vm in Users)
                        if (vm.ChannelId == u.ChannelId)
                            _overlayVm.UpdateParticipant(vm.Info);
                    if (SettingsService.Instance.Current.OverlayEnabled)
                        _overlay.Show();
                }

                // The first channel the own client enters also becomes the chat channel; later
                // moves do not switch chat here.
                if (isMe && u.ChannelId != 0 && _currentChatChannelId == 0)
                    SwitchToChatChannel(u.ChannelId);

                // Join notices are further filtered by the notification channel setting.
                if (joinedServer && ShouldShowJoinLeaveNotification())
                    AppendChat("→  " + u.Nickname + " joined.\n");
            });

            // A channel argument of 0 means the user left the server; any other value is a channel
            // change, which only removes the old tree node.
            _net.OnUserLeft += (clientId, ch) => Application.Current.Dispatcher.Invoke(() =>
            {
                bool leftServer = ch == 0;
                bool isMe       = clientId == _net.MyClientId;
                // For a channel change only the tree is updated, because the user stays in Users
                // and OnUserJoined places them again.
                if (!leftServer)
                {
                    RemoveUserFromTree(clientId);
                    if (isMe)
                        AudioNotificationService.Instance.PlayChannelSwitch();
                    return;
                }
                // On leaving the server, the notice and sound depend on the notification rules,
                // but the user is removed from the list, the tree, the audio streams and the
                // overlay in every case.
                var user = Users.FirstOrDefault(v => v.ClientId == clientId);
                if (user != null)
                {
                    if (ShouldShowJoinLeaveNotification())
                    {
                        AppendChat("←  " + user.Nickname + " left.\n");
                        if (SettingsService.Instance.Current.SoundOnUserLeave)
                            AudioNotificationService.Instance.PlayUserLeft();
                    }
                    Users.Remove(user);
                }
                RemoveUserFromTree(clientId);
                _audio.RemoveStream(clientId);
                _overlayVm.RemoveParticipant(clientId);
            });

            // Accepts messages for channel 0 or the own channel; the message is stored under the
            // current chat channel by StoreAndDisplay.
            _net.OnChatMessage += (clientId, nick, text, channelId, msgId) => Application.Current.Dispatcher.Invoke(() =>
            {
                // Example: while in channel 5, a message for channel 7 is dropped, but messages
                // for 0 and 5 are kept.
                if (channelId != 0 && channelId != _net.MyChannelId) return;
                bool isOwn = clientId == _net.MyClientId;
                AddChatMessage(nick, text, isOwn, msgId);
                if (!isOwn && SettingsService.Instance.Current.SoundOnMessage)
                    AudioNotificationService.Instance.PlayChatMessage();
            });

            // Marks every stored and shown copy of the message as deleted instead of removing it;
            // id 0 never matches, so local-only messages are untouched.
            _net.OnMessageDeleted += serverMsgId => Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var list in _channelMessages.Values)
                    foreach (var m in list)
                        if (m.ServerMessageId == serverMsgId && serverMsgId != 0)
                            m.IsDeleted = true;
                foreach (var m in ChatMessages)
                    if (m.ServerMessageId == serverMsgId && serverMsgId != 0)
                        m.IsDeleted = true;
            });

            // Others' likes; the own one was already counted by OnLikeMessage. The displayed list
            // holds the stored messages, so the stored lists alone are counted.
            _net.OnMessageReactUpdate += (serverMsgId, clientId, delta) => Application.Current.Dispatcher.Invoke(() =>
            {
                if (clientId == _net.MyClientId || serverMsgId == 0) return;
                foreach (var list in _channelMessages.Values)
                    foreach (var m in list)
                        if (m.ServerMessageId == serverMsgId)
                            m.LikeCount = System.Math.Max(0, m.LikeCount + delta);
            });

            // The ping setter refreshes the footer text and the ping color.
            _net.OnPingUpdate += ms => Application.Current.Dispatcher.Invoke(() => PingMs = ms);

            // Results of key creation are ignored here; only the use of a key is reported in the
            // chat.
            _net.OnPrivilegeKeyResult += (ok, msg, isCreation) => Application.Current.Dispatcher.Invoke(() =>
            {
                if (isCreation) return;
                if (ok)
                    AppendChat("🔑  Privilege key accepted! " + msg + "\n");
                else
                    AppendChat("✖  Privilege key rejected: " + msg + "\n");
            });

            // Updates the user's role and logs only a real change; for the own client, the
            // admin-gated commands are refreshed as well.
            _net.OnUserRoleChanged += (clientId, role) => Application.Current.Dispatcher.Invoke(() =>
            {
                var user = Users.FirstOrDefault(v => v.ClientId == clientId);
                if (user != null)
                {
                    // Compared before UpdateRole so that a repeated role report logs nothing.
                    bool changed = user.Info.Role != role;
                    user.UpdateRole(role);
                    if (changed)
                        AppendChat($"↑  {user.Nickname}'s role changed to {role}.\n");
                }
                if (clientId == _net.MyClientId)
                {
                    OnPropertyChanged(nameof(IsAdmin));
                    ServerSettingsCommand?.Refresh();
                    ManagePrivilegeKeysCommand?.Refresh();
                    ManageVirtualServersCommand?.Refresh();
                    CreateChannelCommand?.Refresh();
                    CreateSubChannelCommand?.Refresh();
                    EditChannelCommand?.Refresh();
                    DeleteChannelCommand?.Refresh();
                }
            });

            _net.OnUserUpdated += u => Application.Current.Dispatcher.Invoke(() =>
            {
                Users.FirstOrDefault(v => v.ClientId == u.ClientId)?.Update(u);
                // Updates the first tree node found for that client, then stops.
                foreach (var ch in AllChannelNodes())
                    foreach (var node in ch.Children.OfType<UserNodeViewModel>())
                        if (node.ClientId == u.ClientId)
                        {
                            node.Update(u);
                            return;
                        }
            });

            _net.OnError += msg => Application.Current.Dispatcher.Invoke(() =>
                AppendChat("⚠  " + msg + "\n"));

            // Opens a window for the sender when none is open, then hands it the message.
            _net.OnDirectMessage += (fromId, fromNick, text) => Application.Current.Dispatcher.Invoke(() =>
            {
                // A window that has been closed is no longer loaded, so a new one replaces the
                // dictionary entry.
                if (!_dmWindows.TryGetValue(fromId, out var win) || !win.IsLoaded)
                {
                    win = new DmChatWindow(fromId, fromNick, _net);
                    _dmWindows[fromId] = win;
                    win.Show();
                }
                win.ReceiveMessage(fromNick, text);
            });

            // The registration state from the server enables or disables RegisterCommand and shows
            // the banner when it is false.
            _net.OnIdentityStatus += isRegistered => Application.Current.Dispatcher.Invoke(() =>
            {
                IsRegisteredOnServer = isRegistered;
                RegisterCommand.Refresh();
                if (isRegistered)
                    AppendChat("✔  Your identity is registered on this server.\n");
            });

            // A failed registration leaves the state unchanged; only success sets it to true.
            _net.OnRegisterResult += (ok, msg) => Application.Current.Dispatcher.Invoke(() =>
            {
                if (ok) IsRegisteredOnServer = true;
                AppendChat(ok ? "✔  " + msg + "\n" : "✖  Registration failed: " + msg + "\n");
                RegisterCommand.Refresh();
            });

            // Applies server settings sent by the server: the name, the badge configuration and
            // user badges, and refreshes the bookmark so it gets the new name and icon.
            _net.OnServerSettings += settings => Application.Current.Dispatcher.Invoke(() =>
            {
                ServerSettings = settings;
                if (!string.IsNullOrWhiteSpace(settings.Name)) ServerName = settings.Name;
                OnPropertyChanged(nameof(FooterText));
                OnPropertyChanged(nameof(ServerDisplayName));
                // The badge configuration arrives as JSON inside the settings and must be applied
                // before the badges are refreshed.
                BadgeConfigService.Instance.Apply(settings.BadgeConfigJson);
                RefreshBadges();
                // Bookmarks are only saved while connected, so settings that arrive during
                // disconnect handling do not create an entry.
                if (IsConnected)
                    SaveCurrentServerToBookmarks();
            });

            _net.OnUserStatusChanged += (clientId, status) => Application.Current.Dispatcher.Invoke(() =>
                Users.FirstOrDefault(v => v.ClientId == clientId)?.UpdateStatus(status));

            // Failed uploads are dropped silently; on success, the second argument is the stored
            // file name.
            _net.OnFileUploaded += (ok, filenameOrError) => Application.Current.Dispatcher.Invoke(() =>
            {
                if (!ok) return;
                _pendingUploadFilename = filenameOrError;
                OnFileUploaded?.Invoke(filenameOrError);
            });

            // A received file is cached and then given to everything that refers to it: channel
            // banners, the current banner and chat images.
            _net.OnFileReceived += (filename, data) => Application.Current.Dispatcher.Invoke(() =>
            {
                Services.FileCache.Store(filename, data);
                // Every channel node whose banner uses this file name gets the data, not only the
                // first one.
                foreach (var node in AllChannelNodes())
                    if (node.BannerUrl == filename)
                        node.SetBannerImageData(data);

                // The second test covers a banner file that arrives after the current channel was
                // set before its cache entry existed.
                if (_currentChannelBannerUrl == filename ||
                    _channelCache.FirstOrDefault(c => c.ChannelId == _currentChatChannelId)?.BannerUrl == filename)
                {
                    _currentChannelBannerUrl = filename;
                    CurrentChannelBanner = Helpers.MarkdownHelper.LoadBitmap(data);
                }

                // Messages are matched by the literal tag text; for a file "a.png", the tag is
                // "[img:a.png]".
                var tag = "[img:" + filename + "]";
                foreach (var list in _channelMessages.Values)
                    foreach (var m in list)
                        if (m.Text.Contains(tag))
                            m.RefreshImages();
            });

            // Updates the message count in the cache and in the tree node, then raises
            // OnChannelStatsChanged for views that show counts.
            _net.OnChannelStatsUpdate += (channelId, msgCount) => Application.Current.Dispatcher.Invoke(() =>
            {
                var info = _channelCache.FirstOrDefault(c => c.ChannelId == channelId);
                if (info != null) info.MessageCount = msgCount;
                FindChannelNode(channelId)?.UpdateMessageCount(msgCount);
                OnChannelStatsChanged?.Invoke(channelId, msgCount);
            });

            // For the own client, the activity also drives MyStatusText; the user entry and the
            // first matching tree node are updated for everyone.
            _net.OnUserActivityChanged += (clientId, activity) => Application.Current.Dispatcher.Invoke(() =>
            {
                if (clientId == _net.MyClientId)
                {
                    _myActivity = activity;
                    OnPropertyChanged(nameof(MyStatusText));
                }
                Users.FirstOrDefault(v => v.ClientId == clientId)?.UpdateActivity(activity);
                foreach (var ch in AllChannelNodes())
                    foreach (var node in ch.Children.OfType<UserNodeViewModel>())
                        if (node.ClientId == clientId)
                        {
                            // The node's Info is changed in place and passed back to Update so
                            // that its bound values refresh.
                            node.Info.Activity = activity;
                            node.Update(node.Info);
                            return;
                        }
            });

            // Runs on the raising thread: the avatar URL is saved to settings there, and only the
            // notifications are sent to the UI thread.
            WebSocketService.Instance.ProfileUpdated += (_, avatarUrl) =>
            {
                // An empty URL is ignored, so a profile event without an avatar keeps the current
                // one.
                if (string.IsNullOrEmpty(avatarUrl)) return;
                SettingsService.Instance.Current.AccountAvatarUrl = avatarUrl;
                SettingsService.Instance.Save();
                Application.Current.Dispatcher.Invoke(NotifyAccountChanged);
            };
        }

        /// <summary>
        /// The confirmation comes back through the network OnFileUploaded event handled above.
        /// </summary>
        public void UploadFile(string ext, byte[] data)
            => _net.UploadFile(ext, data);

        public void RequestFile(string filename)
            => _net.RequestFile(filename);

        /// <summary>
        /// Forwards dialog values to the server; the literal 0 fills the same parameter slot in the
        /// create and update calls.
        /// </summary>
        public void DoCreateChannel(ChannelDialogResult result, ushort parentId)
        {
            if (!IsConnected) return;
            _net.CreateChannel(parentId, result.Name, result.Description, result.Password,
                result.MaxUsers, 0, result.IsPermanent, result.Type, result.IsLogChannel,
                result.RequiredRole, result.WriteRole, result.ViewRole,
                result.IconUrl, result.BannerUrl, result.TextColor);
        }

        /// <summary>
        /// The channel id and parent come from the dialog result; nothing changes locally until the
        /// server sends a new channel list.
        /// </summary>
        public void DoEditChannel(ChannelDialogResult result)
        {
            if (!IsConnected) return;
            _net.UpdateChannel(result.ChannelId, result.ParentId, result.Name, result.Description,
                result.Password, result.MaxUsers, 0, result.IsPermanent, result.Type,
                result.IsLogChannel, result.RequiredRole, result.WriteRole, result.ViewRole,
                result.IconUrl, result.BannerUrl, result.TextColor);
        }

        /// <summary>
        /// Sends only the request; the tree updates when the server sends the new channel list.
        /// </summary>
        public void DoDeleteChannel(ushort channelId)
        {
            if (!IsConnected) return;
            _net.DeleteChannel(channelId);
        }

        /// <summary>
        /// Chat switches to the channel before the join is sent, so messages arriving afterwards
        /// are stored under the new channel.
        /// </summary>
        public void DoJoinChannel(ushort channelId, string password = "")
        {
            if (!IsConnected) return;
            SwitchToChatChannel(channelId);   // Chat-Channel sofort mitwechseln
            _net.JoinChannel(channelId, password);
        }

        /// <summary>
        /// The admin check repeats the can-execute rule of the move commands for callers that come
        /// from dialogs.
        /// </summary>
        public void DoMoveUser(uint clientId, ushort targetChannelId)
        {
            if (!IsConnected || !IsAdmin) return;
            _net.MoveUser(clientId, targetChannelId);
        }

        /// <summary>
        /// Sends the new settings and also applies them locally at once, so the name, badges and
        /// display update without waiting for the server.
        /// </summary>
        public void DoUpdateServerSettings(ServerSettingsInfo s)
        {
            if (!IsConnected || !IsAdmin) return;
            _net.UpdateServerSettings(s);
            ServerSettings = s;
            if (!string.IsNullOrWhiteSpace(s.Name)) ServerName = s.Name;
            OnPropertyChanged(nameof(ServerDisplayName));
            BadgeConfigService.Instance.Apply(s.BadgeConfigJson);
            RefreshBadges();
        }

        /// <summary>
        /// Badges are refreshed in the flat user list and in the user nodes directly below the root
        /// channels.
        /// </summary>
        private void RefreshBadges()
        {
            foreach (var u in Users)
                u.RefreshBadge();
            foreach (var ch in Channels)
                foreach (var child in ch.Children)
                    if (child is UserNodeViewModel un)
                        un.RefreshBadge();
        }

        /// <summary>
        /// Channel ids are sent in the given order; the tree changes when the server replies with a
        /// channel list.
        /// </summary>
        public void DoReorderChannels(IEnumerable<ushort> orderedIds)
        {
            if (!IsConnected) return;
            _net.ReorderChannels(orderedIds);
        }

        /// <summary>
        /// Opens or focuses a window for the given peer; with no open window, a new one is created
        /// and registered.
        /// </summary>
        public void OpenDirectMessage(uint toClientId, string toNick)
        {
            if (!IsConnected) return;
            if (!_dmWindows.TryGetValue(toClientId, out var win) || !win.IsLoaded)
            {
                win = new DmChatWindow(toClientId, toNick, _net);
                _dmWindows[toClientId] = win;
                win.Show();
            }
            else win.Activate();
        }

        /// <summary>
        /// Registers the stored unique identifier under the nickname the network client holds; the
        /// reply arrives through OnRegisterResult.
        /// </summary>
        private void OnRegisterIdentity()
        {
            if (!IsConnected) return;

            string fp = Services.SettingsService.Instance.Current.UniqueIdentifier;
            _net.RegisterIdentity(fp, _net.MyNickname);
        }

        /// <summary>
        /// Connect and disconnect share one button: while connected it disconnects, otherwise it
        /// asks the view for the connect dialog.
        /// </summary>
        private void OnConnectToggle()
        {
            if (IsConnected) { DoDisconnect(); return; }
            RequestConnectDialog?.Invoke();
        }

        /// <summary>
        /// The token is stored as the pending server key and saved in the bookmark, so later
        /// connects to this server send it again.
        /// </summary>
        public void SendPrivilegeKey(string token)
        {
            if (!IsConnected) return;
            _pendingServerKey = token;
            _net.UsePrivilegeKey(token);
            SaveCurrentServerToBookmarks();
        }

        /// <summary>
        /// Resets registration state and chat history, then starts an asynchronous connect; the
        /// result arrives through OnConnect.
        /// </summary>
        public void StartConnect(string host, ushort port, string nickname, string serverKey)
        {
            // Nickname always from account
            var accountName = Services.SettingsService.Instance.Current.AccountUsername;
            if (!string.IsNullOrWhiteSpace(accountName))
                nickname = accountName;

            _pendingHost      = host;
            _pendingPort      = port;
            _pendingNickname  = nickname;
            _pendingServerKey = serverKey;
            // Unknown until the server reports it, so the banner stays hidden during the connect.
            IsRegisteredOnServer = null;
            StatusText = "Verbinde…";
            // History from an earlier server is dropped, and chat restarts under key 0 until a
            // channel is known.
            _channelMessages.Clear();
            _currentChatChannelId = 0;
            ChatMessages.Clear();

            string fp = Services.SettingsService.Instance.Current.UniqueIdentifier;
            // Sends the stored unique identifier along with the connect request.
            _net.ConnectAsync(host, port, nickname, serverKey, fp);
        }

        /// <summary>
        /// Resets every connection-bound value and clears the tree and history, then logs the
        /// disconnect in the chat.
        /// </summary>
        private void DoDisconnect()
        {
            _net.Disconnect();
            _audio.StopCapture();
            IsConnected           = false;
            IsMuted               = false;
            IsDeafened            = false;
            IsRegisteredOnServer  = null;
            ServerName            = "";
            StatusText            = "";
            ServerSettings        = new ServerSettingsInfo();
            Channels.Clear();
            TextChannels.Clear();
            VoiceChannels.Clear();
            Users.Clear();
            _channelCache = new();
            _userCache    = new();
            _channelMessages.Clear();
            _currentChatChannelId = 0;
            CurrentChannelId      = 0;
            AppendChat("✖  Disconnected.\n");
        }

        /// <summary>
        /// Inserts or updates the bookmark for the pending host and port and persists it; with no
        /// pending host, nothing is saved.
        /// </summary>
        private void SaveCurrentServerToBookmarks()
        {
            if (string.IsNullOrEmpty(_pendingHost)) return;
            var settings  = Services.SettingsService.Instance.Current;
            // Prefers the name the server sent; before that arrives, the host is used as the
            // bookmark name.
            var name      = !string.IsNullOrEmpty(_net.ServerName) ? _net.ServerName : _pendingHost;
            // Bookmarks are keyed by host and port, so reconnecting to the same address updates
            // the entry instead of adding a new one.
            var existing  = settings.SavedServers
                .FirstOrDefault(s => s.Host == _pendingHost && s.Port == _pendingPort);
            var serverIconUrl = _serverSettings?.IconUrl ?? "";
            if (existing != null)
            {
                existing.Name          = name;
                existing.Nickname      = _pendingNickname;
                existing.ServerKey     = _pendingServerKey;
                existing.LastConnected = System.DateTime.Now;
                // An empty icon from the server keeps a previously saved icon.
                if (!string.IsNullOrWhiteSpace(serverIconUrl))
                    existing.IconUrl = serverIconUrl;
            }
            else
            {
                settings.SavedServers.Add(new SavedServer
                {
                    Name          = name,
                    Host          = _pendingHost,
                    Port          = _pendingPort,
                    Nickname      = _pendingNickname,
                    ServerKey     = _pendingServerKey,
                    IconUrl       = serverIconUrl,
                    LastConnected = System.DateTime.Now
                });
            }
            Services.SettingsService.Instance.Save();
            RebuildSavedServers();
        }

        /// <summary>
        /// Recreates all bookmark view models from settings, ordered by last connection with the
        /// newest first.
        /// </summary>
        private void RebuildSavedServers()
        {
            var settings = Services.SettingsService.Instance.Current;
            SavedServers.Clear();
            foreach (var s in settings.SavedServers.OrderByDescending(x => x.LastConnected))
                SavedServers.Add(new SavedServerViewModel(s));
        }

        /// <summary>
        /// Logs the start at once, then checks for updates off the UI thread and logs the result on
        /// the dispatcher.
        /// </summary>
        private void OnCheckForUpdates()
        {
            AppendChat("↺  Checking for updates…\n");
            // Discarded task: an exception thrown by CheckAsync is not reported in the chat.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                var result = await Services.UpdateService.Instance.CheckAsync();
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    if (result.HasError)
                        AppendChat("⚠  Update check failed: " + result.ErrorMessage + "\n");
                    else if (result.IsAvailable)
                        AppendChat($"🆕  Update available: v{result.RemoteVersion}  –  {result.DownloadUrl}\n");
                    else
                        AppendChat("✔  GaldaRen is up to date.\n");
                });
            });
        }

        /// <summary>
        /// Opens the address through the shell; any failure to start it is swallowed, so the
        /// command does nothing in that case.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try { System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Reapplies settings that this view model mirrors after the settings dialog closes:
        /// developer mode, language, audio and overlay.
        /// </summary>
        public void NotifySettingsChanged()
        {
            OnPropertyChanged(nameof(DeveloperMode));
            LanguageService.Instance.ApplyFromSettings();
            ApplyAudioSettings();
            ApplyOverlaySettings();
        }

        /// <summary>
        /// Copies the codec, noise gate and gain control settings from the stored settings into the
        /// audio engine.
        /// </summary>
        private void ApplyAudioSettings()
        {
            var s = SettingsService.Instance.Current;
            _audio.ApplyOpusSettings(s);
            _audio.NoiseGateEnabled   = s.NoiseGateEnabled;
            _audio.NoiseGateThreshold = s.NoiseGateThreshold;
            _audio.AgcEnabled         = s.AgcEnabled;
            _audio.AgcTarget          = s.AgcTarget;
        }

        /// <summary>
        /// Only hides the overlay; enabling it again shows it on the next own channel join.
        /// </summary>
        private void ApplyOverlaySettings()
        {
            if (!SettingsService.Instance.Current.OverlayEnabled)
                _overlay.Hide();
        }

        // Called when the PTT key is pressed/released
        public void StartPtt()
        {
            // Ignored while disconnected or muted, so holding the key while muted sends nothing.
            if (!IsConnected || IsMuted) return;
            _audio.StartCapture();
            _audio.SetPushToTalk(true);
        }

        /// <summary>
        /// Only switches push-to-talk off; capture keeps running, as StartPtt left it.
        /// </summary>
        public void StopPtt()
        {
            _audio.SetPushToTalk(false);
        }

        /// <summary>
        /// Muting stops capture; unmuting restarts it only for open mic, because push-to-talk
        /// starts capture on key press.
        /// </summary>
        private void OnMuteToggle()
        {
            IsMuted = !IsMuted;
            if (IsMuted)
                _audio.StopCapture();
            else if (IsConnected && !SettingsService.Instance.Current.PushToTalkEnabled)
                _audio.StartCapture();
            // The server is sent the combined mute and deafen flags, not just the one that
            // changed.
            if (IsConnected) _net.SetVoiceState(CurrentVoiceFlags());
        }

        /// <summary>
        /// Deafening does not change mute or capture; only the playback side of the audio engine is
        /// told.
        /// </summary>
        private void OnDeafenToggle()
        {
            IsDeafened = !IsDeafened;
            _audio.SetDeafened(IsDeafened);
            if (IsConnected) _net.SetVoiceState(CurrentVoiceFlags());
        }

        /// <summary>
        /// Example: muted and deafened gives Muted | Deafened; neither gives None.
        /// </summary>
        private VoiceFlags CurrentVoiceFlags()
        {
            var f = VoiceFlags.None;
            if (IsMuted)    f |= VoiceFlags.Muted;
            if (IsDeafened) f |= VoiceFlags.Deafened;
            return f;
        }

        /// <summary>
        /// Sends the trimmed input text to the server; the own message is shown when the server
        /// echoes it through OnChatMessage.
        /// </summary>
        private void OnSendChat()
        {
            var text = ChatInput.Trim();
            if (string.IsNullOrEmpty(text)) return;
            var ch = _channelCache.FirstOrDefault(c => c.ChannelId == _currentChatChannelId);
            // On a role below the channel's write role, a system message is logged and the input
            // cleared without sending.
            if (ch != null && _net.MyRole < ch.WriteRole)
            {
                AddSystemMessage($"⛔  Keine Berechtigung zum Schreiben in «{ch.Name}» (benötigt: {ch.WriteRole}).");
                ChatInput = "";
                return;
            }
            _net.SendChat(text);
            ChatInput = "";
        }

        // ── Overlay API ─────────────────────────────────────────────────────

        public void ToggleOverlay() => _overlay.Toggle();
        public void ShowOverlay()   => _overlay.Show();
        public void HideOverlay()   => _overlay.Hide();

        /// <summary>
        /// Replaces the overlay's channel name and participant list with the given values.
        /// </summary>
        public void NotifyOverlayChannelChanged(string channelName, IEnumerable<UserInfo> participants)
        {
            _overlayVm.ChannelName = channelName;
            _overlayVm.ClearParticipants();
            foreach (var p in participants)
                _overlayVm.UpdateParticipant(p);
        }

        /// <summary>
        /// Toggles the like locally first and then tells the server; the server's own update is
        /// ignored for the own client.
        /// </summary>
        private void OnLikeMessage(ChatMessage? msg)
        {
            if (msg == null) return;
            msg.IsLikedByMe = !msg.IsLikedByMe;
            // Unliking never takes the count below 0: a count of 0 stays 0.
            msg.LikeCount   = msg.IsLikedByMe ? msg.LikeCount + 1 : System.Math.Max(0, msg.LikeCount - 1);
            if (IsConnected)
                _net.SendMessageReaction(msg.ServerMessageId);
        }

        /// <summary>
        /// Moderators and above may delete any message; other users may delete only their own.
        /// </summary>
        private void OnDeleteMessage(ChatMessage? msg)
        {
            if (msg == null || !IsConnected) return;
            if (_net.MyRole < UserRole.Mod && !msg.IsOwn) return;
            // Messages with a server id are deleted through the server and marked when it reports
            // the deletion; messages without one are marked locally.
            if (msg.ServerMessageId != 0)
                _net.SendDeleteMessage(msg.ServerMessageId);
            else
                msg.IsDeleted = true;
        }

        // ── Channel switching ─────────────────────────────────────────────────

        private ushort _currentChatChannelId;

        /// <summary>
        /// Bindable id of the current chat channel; raises a notification only on a real change.
        /// </summary>
        public ushort CurrentChannelId
        {
            get => _currentChannelId;
            private set { if (_currentChannelId == value) return; _currentChannelId = value; OnPropertyChanged(nameof(CurrentChannelId)); }
        }
        private ushort _currentChannelId;

        /// <summary>
        /// Shows the last 300 stored messages of the new channel and updates its name, type, write
        /// permission and banner; switching to the current channel does nothing.
        /// </summary>
        private void SwitchToChatChannel(ushort channelId)
        {
            // The early return keeps ChatMessages from being cleared and refilled when the channel
            // is unchanged.
            if (_currentChatChannelId == channelId) return;
            _currentChatChannelId = channelId;
            CurrentChannelId = channelId;
            ChatMessages.Clear();
            // Only up to 300 of the up to 500 stored messages are shown on a switch.
            if (_channelMessages.TryGetValue(channelId, out var stored))
                foreach (var m in stored.TakeLast(300)) ChatMessages.Add(m);
            var ch = _channelCache.FirstOrDefault(c => c.ChannelId == channelId);
            // An uncached channel is named "Server" for id 0 and "Channel 12" for id 12.
            CurrentChannelName    = ch?.Name ?? (channelId == 0 ? "Server" : $"Channel {channelId}");
            CurrentChannelIsNews  = ch?.Type == ChannelType.News;
            OnPropertyChanged(nameof(CanWriteInCurrentChannel));
            ApplyChannelBanner(ch);
        }

        /// <summary>
        /// Loads the banner from the file cache only; if it is not cached, the banner stays null
        /// until OnFileReceived supplies the data.
        /// </summary>
        private void ApplyChannelBanner(ChannelInfo? ch)
        {
            _currentChannelBannerUrl = ch?.BannerUrl ?? "";
            if (!string.IsNullOrEmpty(_currentChannelBannerUrl))
            {
                var cached = Services.FileCache.TryGet(_currentChannelBannerUrl);
                CurrentChannelBanner = cached != null ? Helpers.MarkdownHelper.LoadBitmap(cached) : null;
            }
            else CurrentChannelBanner = null;
        }

        /// <summary>
        /// Exposes the cached channel list read-only, for dialogs such as the move and channel
        /// editors.
        /// </summary>
        public IReadOnlyList<ChannelInfo> ChannelInfos => _channelCache;

        // ── Channel tree building ─────────────────────────────────────────────

        private void RebuildChannelTree(List<ChannelInfo>? channels, List<UserInfo> users)
        {
            // A null channel list keeps the cache, which is how a user list alone rebuilds the
            // tree.
            if (channels != null) _channelCache = channels;
            // An empty user list keeps the cached users, so a channel list does not remove users
            // from the tree.
            if (users.Count > 0)  _userCache = users;

            Channels.Clear();
            TextChannels.Clear();
            VoiceChannels.Clear();

            // Sorted once by SortOrder so that siblings appear in that order at every level.
            var sorted = _channelCache.OrderBy(c => c.SortOrder).ToList();
            // Root nodes go into Channels and the split lists, not into the collection passed
            // here.
            BuildNodes(0, new ObservableCollection<TreeNodeViewModel>());   // root-level combined list

            OnPropertyChanged(nameof(HasTextChannels));
            OnPropertyChanged(nameof(HasVoiceChannels));

            // Every channel banner is requested again on each rebuild; the files arrive through
            // OnFileReceived.
            foreach (var c in _channelCache.Where(c => !string.IsNullOrEmpty(c.BannerUrl)))
                _net.RequestFile(c.BannerUrl);

            // Reapplies the banner of the current chat channel in case its banner URL changed in
            // the new list.
            if (_currentChatChannelId != 0)
            {
                var ch = _channelCache.FirstOrDefault(c => c.ChannelId == _currentChatChannelId);
                ApplyChannelBanner(ch);
            }

            // Adds each visible child channel of parentId with its users first and its
            // sub-channels after them.
            void BuildNodes(ushort parentId, ObservableCollection<TreeNodeViewModel> target)
            {
                foreach (var ch in sorted.Where(c => c.ParentId == parentId))
                {
                    // A channel whose view role is above the own role is skipped together with all
                    // of its sub-channels and users.
                    if (_net.MyRole < ch.ViewRole) continue;
                    var node = new ChannelNodeViewModel(ch);
                    // Add users in this channel
                    foreach (var u in _userCache.Where(u => u.ChannelId == ch.ChannelId))
                        node.Children.Add(new UserNodeViewModel(u, u.ClientId == _net.MyClientId));
                    // Recursively add sub-channels
                    BuildNodes(ch.ChannelId, node.Children);

                    // Root channels are sorted by type: text and news go to TextChannels, all
                    // other types to VoiceChannels.
                    if (parentId == 0)
                    {
                        Channels.Add(node);
                        if (node.IsTextChannel || node.IsNewsChannel)
                            TextChannels.Add(node);
                        else
                            VoiceChannels.Add(node);
                    }
                    else
                    {
                        target.Add(node);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the user's cache entry, then updates or adds the node in the target channel.
        /// The caller removes any node in a previous channel first.
        /// </summary>
        private void AddUserToTree(UserInfo u)
        {
            _userCache.RemoveAll(x => x.ClientId == u.ClientId);
            _userCache.Add(u);
            var node = FindChannelNode(u.ChannelId);
            // A channel that has no node (hidden by role or channel 0) only updates the cache.
            if (node == null) return;
            var existing = node.Children.OfType<UserNodeViewModel>().FirstOrDefault(x => x.ClientId == u.ClientId);
            if (existing != null)
                existing.Update(u);
            else
                node.Children.Add(new UserNodeViewModel(u, u.ClientId == _net.MyClientId));
        }

        /// <summary>
        /// Removes the user from the cache and the first tree node found for that client.
        /// </summary>
        private void RemoveUserFromTree(uint clientId)
        {
            _userCache.RemoveAll(x => x.ClientId == clientId);
            foreach (var ch in AllChannelNodes())
            {
                var node = ch.Children.OfType<UserNodeViewModel>().FirstOrDefault(x => x.ClientId == clientId);
                // Stops after the first match, since a client is placed in at most one channel.
                if (node != null) { ch.Children.Remove(node); break; }
            }
        }

        /// <summary>
        /// Depth-first search over all channel nodes; returns null when the channel is not shown.
        /// </summary>
        private ChannelNodeViewModel? FindChannelNode(ushort channelId)
        {
            foreach (var ch in AllChannelNodes())
                if (ch.ChannelId == channelId) return ch;
            return null;
        }

        /// <summary>
        /// Lazily enumerates every channel node, each parent before its sub-channels; user nodes
        /// are skipped and not descended into.
        /// </summary>
        private IEnumerable<ChannelNodeViewModel> AllChannelNodes()
        {
            // Static, so it captures no instance state; only the root collection passed in is
            // used.
            static IEnumerable<ChannelNodeViewModel> Recurse(IEnumerable<TreeNodeViewModel> nodes)
            {
                foreach (var n in nodes)
                    if (n is ChannelNodeViewModel cn)
                    {
                        yield return cn;
                        foreach (var child in Recurse(cn.Children))
                            yield return child;
                    }
            }
            return Recurse(Channels);
        }

        /// <summary>
        /// Called for every voice frame: an existing timer for the client is pushed back to 1500
        /// ms, and only a new timer marks the client as talking.
        /// </summary>
        private void MarkTalking(uint clientId)
        {
            lock (_talkLock)
            {
                // Returning here means later frames cost only a timer change, with no UI work.
                if (_talkTimers.TryGetValue(clientId, out var existing))
                {
                    existing.Change(1500, Timeout.Infinite);
                    return;
                }
                // One-shot timer: Timeout.Infinite disables repeats, so StopTalking runs once,
                // 1500 ms after the last frame.
                _talkTimers[clientId] = new System.Threading.Timer(
                    _ => StopTalking(clientId), null, 1500, Timeout.Infinite);
            }

            // Dispatched outside the lock with a blocking Invoke, so the calling audio or network
            // thread waits for the UI update.
            Application.Current.Dispatcher.Invoke(() => UpdateTalkingState(clientId, true));
        }

        /// <summary>
        /// Runs on a pool thread when a timer fires; it removes and disposes the timer under the
        /// lock, then clears the flag on the UI thread.
        /// </summary>
        private void StopTalking(uint clientId)
        {
            lock (_talkLock)
            {
                if (_talkTimers.TryGetValue(clientId, out var t))
                {
                    t.Dispose();
                    _talkTimers.Remove(clientId);
                }
            }
            Application.Current.Dispatcher.Invoke(() => UpdateTalkingState(clientId, false));
        }

        /// <summary>
        /// Sets or clears the Talking flag on the first node for the client and passes it to the
        /// overlay; clients with no node are ignored.
        /// </summary>
        private void UpdateTalkingState(uint clientId, bool talking)
        {
            foreach (var ch in AllChannelNodes())
            {
                var node = ch.Children.OfType<UserNodeViewModel>().FirstOrDefault(x => x.ClientId == clientId);
                if (node == null) continue;
                if (talking)
                    node.Info.Flags |= VoiceFlags.Talking;
                else
                    node.Info.Flags &= ~VoiceFlags.Talking;
                node.Update(node.Info);
                _overlayVm.UpdateParticipant(node.Info);
                // Stops after the first match, as each client has at most one node.
                return;
            }
        }

        /// <summary>
        /// Decides whether join and leave notices are shown, based on the own channel and the
        /// server's notification channel.
        /// </summary>
        private bool ShouldShowJoinLeaveNotification()
        {
            // Always show in the channel itself if it is a log channel
            var myChNode = AllChannelNodes().FirstOrDefault(c => c.ChannelId == _net.MyChannelId);
            if (myChNode?.IsLogChannel == true) return true;

            ushort notifyId = _serverSettings.NotifyChannelId;
            if (notifyId == 0) return true;                      // 0 = visible to all
            // Example: with notification channel 4, notices are shown only while the own client is
            // in channel 4, unless the own channel is a log channel.
            return _net.MyChannelId == notifyId;
        }

        /// <summary>
        /// Public entry point so that views can write lines to the chat log and the server log.
        /// </summary>
        public void AppendChatPublic(string line) => AppendChat(line);

        /// <summary>
        /// Appends to the text log and mirrors the trimmed line into ServerLog; lines that are
        /// empty after trimming go only to the text log.
        /// </summary>
        private void AppendChat(string line)
        {
            ChatText += line;
            // Once the text passes 50,000 characters, only the last 40,000 are kept: 50,010
            // characters shrink to 40,000.
            if (ChatText.Length > 50000)
                ChatText = ChatText[^40000..];

            // Trailing newlines and spaces are removed so that the server log holds single-line
            // entries.
            var clean = line.TrimEnd('\n', '\r', ' ');
            if (!string.IsNullOrEmpty(clean))
                AddSystemMessage(clean);
        }

        /// <summary>
        /// Captures the file name in image tags: "[img:cat.png]" yields "cat.png"; a closing
        /// bracket ends the name.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _imgTagRe =
            new(@"\[img:([^\]]+)\]", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Builds a user message, stores and shows it, then requests each image it references that
        /// is not yet cached.
        /// </summary>
        private void AddChatMessage(string sender, string text, bool isOwn, ulong serverMsgId = 0)
        {
            var msg = new ChatMessage
            {
                Sender          = sender,
                Text            = text,
                Timestamp       = System.DateTime.Now,
                IsOwn           = isOwn,
                IsSystem        = false,
                ServerMessageId = serverMsgId
            };
            StoreAndDisplay(msg);

            // Request any referenced images that are not yet cached
            foreach (System.Text.RegularExpressions.Match m in _imgTagRe.Matches(text))
            {
                // Group 1 holds the file name without the tag brackets.
                var fn = m.Groups[1].Value;
                if (!Services.FileCache.Contains(fn))
                    _net.RequestFile(fn);
            }
        }

        /// <summary>
        /// Adds a system entry to ServerLog only, not to the chat history; blank text is ignored.
        /// </summary>
        private void AddSystemMessage(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            var msg = new ChatMessage { Sender = "", Text = text, Timestamp = System.DateTime.Now, IsOwn = false, IsSystem = true };
            ServerLog.Add(msg);
            // Removes the oldest entries until 200 remain.
            while (ServerLog.Count > 200)
                ServerLog.RemoveAt(0);
        }

        /// <summary>
        /// Stores the message under the current chat channel and also shows it, capping both lists
        /// at 500 entries.
        /// </summary>
        private void StoreAndDisplay(ChatMessage msg)
        {
            // Creates the channel's list on first use, including key 0 before any channel is
            // known.
            if (!_channelMessages.TryGetValue(_currentChatChannelId, out var list))
                _channelMessages[_currentChatChannelId] = list = new List<ChatMessage>();
            list.Add(msg);
            if (list.Count > 500) list.RemoveAt(0);
            ChatMessages.Add(msg);
            TrimMessages();
        }

        /// <summary>
        /// Drops the oldest shown messages until 500 remain.
        /// </summary>
        private void TrimMessages()
        {
            while (ChatMessages.Count > 500)
                ChatMessages.RemoveAt(0);
        }


        /// <summary>
        /// Disposes the talk timers under the lock first so that no callback runs against disposed
        /// services, then releases the owned services.
        /// </summary>
        public void Dispose()
        {
            lock (_talkLock)
            {
                foreach (var t in _talkTimers.Values) t.Dispose();
                _talkTimers.Clear();
            }
            _activity.Dispose();
            _overlay.Dispose();
            _net.Dispose();
            _audio.Dispose();
        }
    }
}
