/*
 * Backs a server-settings dialog: it copies a ServerSettingsInfo into editable text fields, and on
 * save it trims and validates them into a new ServerSettingsInfo raised through the Saved event.
 * Badge labels and colours are read from BadgeConfigService when the dialog is built and are
 * written back as a JSON string. When a NetworkClient is supplied, the dialog also lists, creates
 * and revokes bot tokens and lists plugins. Requests go out through the client, and the replies
 * come back as client events that are handled on the WPF dispatcher. Cleanup must be called when
 * the dialog closes, to detach those event handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using GaldaRen.WPF.Models;
using GaldaRen.WPF.Network;
using GaldaRen.WPF.Services;
// BotTokenInfo и ServerSettingsInfo из GaldaRen.WPF.Models

namespace GaldaRen.WPF.ViewModels
{
    /// <summary>
    /// ViewModel окна настроек сервера.
    /// </summary>
    public sealed class ServerSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Null when the dialog is opened offline; the network commands then stay disabled, and the
        /// connection URLs show a placeholder host.
        /// </summary>
        private readonly NetworkClient? _net;

        /// <summary>
        /// Raised only by DoSave, with a newly built settings object; the view model never changes
        /// the instance it was given.
        /// </summary>
        public event Action<ServerSettingsInfo>? Saved;
        public event Action? Cancelled;

        public RelayCommand SaveCommand   { get; }
        public RelayCommand CancelCommand { get; }

        private string _name = "";
        private string _description = "";
        private string _iconUrl = "";
        private string _bannerUrl = "";
        /// <summary>
        /// Channel ids are kept as text so the user can type anything; they are only parsed into
        /// ushort when saving.
        /// </summary>
        private string _notifyChannelIdText = "0";
        private string _defaultChannelIdText = "0";
        private string _welcomeMessage = "";
        /// <summary>
        /// Not editable here, so the colour passed in is written back unchanged on save.
        /// </summary>
        private readonly int _accentColor;

        public string Name
        {
            get => _name;
            // Save is only allowed for a non-blank name, so its command is refreshed here, and the
            // fallback letter is re-announced because it is derived from the name.
            set { Set(ref _name, value); SaveCommand.Refresh(); OnPropertyChanged(nameof(IconFallbackLetter)); }
        }
        public string Description
        {
            get => _description;
            set => Set(ref _description, value);
        }
        public string IconUrl
        {
            get => _iconUrl;
            set { Set(ref _iconUrl, value); OnPropertyChanged(nameof(HasIcon)); }
        }
        public string BannerUrl
        {
            get => _bannerUrl;
            set { Set(ref _bannerUrl, value); OnPropertyChanged(nameof(HasBanner)); }
        }
        public string NotifyChannelIdText
        {
            get => _notifyChannelIdText;
            set => Set(ref _notifyChannelIdText, value);
        }
        public string DefaultChannelIdText
        {
            get => _defaultChannelIdText;
            set => Set(ref _defaultChannelIdText, value);
        }
        public string WelcomeMessage
        {
            get => _welcomeMessage;
            set => Set(ref _welcomeMessage, value);
        }

        public bool HasIcon => !string.IsNullOrWhiteSpace(_iconUrl);
        public bool HasBanner => !string.IsNullOrWhiteSpace(_bannerUrl);
        /// <summary>
        /// Uses the first character of the trimmed name, upper-cased, so " alice " gives "A"; a
        /// blank name gives "?".
        /// </summary>
        public string IconFallbackLetter => string.IsNullOrWhiteSpace(_name) ? "?" : _name.Trim()[..1].ToUpper();

        // ── Bot API management ────────────────────────────────────────────────

        private bool _botApiLoading;
        public bool BotApiLoading
        {
            get => _botApiLoading;
            set => Set(ref _botApiLoading, value);
        }

        private string _newBotName = "";
        public string NewBotName
        {
            get => _newBotName;
            set { Set(ref _newBotName, value); CreateBotTokenCommand.Refresh(); }
        }

        private string _newBotDescription = "";
        public string NewBotDescription
        {
            get => _newBotDescription;
            set => Set(ref _newBotDescription, value);
        }

        private BotTokenInfo? _justCreatedToken;
        /// <summary>
        /// Holds the token just returned by the server, so the view can show it until
        /// DismissCreatedCommand sets it back to null.
        /// </summary>
        public BotTokenInfo? JustCreatedToken
        {
            get => _justCreatedToken;
            set { Set(ref _justCreatedToken, value); OnPropertyChanged(nameof(HasJustCreatedToken)); }
        }
        public bool HasJustCreatedToken => _justCreatedToken != null;

        // Разрешения (биты)
        private bool _permRead    = true;
        private bool _permSend    = true;
        private bool _permVoice;
        private bool _permUsers;
        private bool _permChannels;
        private bool _permRoles;
        private bool _permAdmin;

        /// <summary>
        /// Each flag maps to one bit in DoCreateBotToken; Read and Send start checked and the rest
        /// start cleared.
        /// </summary>
        public bool PermRead     { get => _permRead;     set => Set(ref _permRead, value); }
        public bool PermSend     { get => _permSend;     set => Set(ref _permSend, value); }
        public bool PermVoice    { get => _permVoice;    set => Set(ref _permVoice, value); }
        public bool PermUsers    { get => _permUsers;    set => Set(ref _permUsers, value); }
        public bool PermChannels { get => _permChannels; set => Set(ref _permChannels, value); }
        public bool PermRoles    { get => _permRoles;    set => Set(ref _permRoles, value); }
        public bool PermAdmin    { get => _permAdmin;    set => Set(ref _permAdmin, value); }

        /// <summary>
        /// Filled only on the dispatcher thread, by the reply handlers and by the revoke callback
        /// in MakeItemVm.
        /// </summary>
        public ObservableCollection<BotTokenItemVm> BotTokens { get; } = new();

        public RelayCommand LoadBotTokensCommand    { get; }
        public RelayCommand CreateBotTokenCommand   { get; }
        public RelayCommand DismissCreatedCommand   { get; }

        // ── Badge customization ───────────────────────────────────────────────

        private string _ownerLabel = "";
        private string _adminLabel  = "";
        private string _modLabel    = "";
        private string _memberLabel = "";
        private string _ownerColor  = "";
        private string _adminColor  = "";
        private string _modColor    = "";
        private string _memberColor = "";

        /// <summary>
        /// Blank labels are allowed while editing; DoSave falls back to the configured label for
        /// any label that is blank after trimming.
        /// </summary>
        public string OwnerLabel  { get => _ownerLabel;  set => Set(ref _ownerLabel, value); }
        public string AdminLabel  { get => _adminLabel;   set => Set(ref _adminLabel, value); }
        public string ModLabel    { get => _modLabel;     set => Set(ref _modLabel, value); }
        public string MemberLabel { get => _memberLabel;  set => Set(ref _memberLabel, value); }

        public string OwnerColor  { get => _ownerColor;  set => Set(ref _ownerColor, value); }
        public string AdminColor  { get => _adminColor;  set => Set(ref _adminColor, value); }
        public string ModColor    { get => _modColor;    set => Set(ref _modColor, value); }
        public string MemberColor { get => _memberColor; set => Set(ref _memberColor, value); }

        // ── Plugin Manager ────────────────────────────────────────────────────

        private bool _pluginsLoading;
        public bool PluginsLoading
        {
            get => _pluginsLoading;
            set { Set(ref _pluginsLoading, value); OnPropertyChanged(nameof(HasNoPlugins)); }
        }

        /// <summary>
        /// True only when no load is in progress and the list is empty, so an empty list does not
        /// show the empty state while a request is still pending.
        /// </summary>
        public bool HasNoPlugins => !_pluginsLoading && LoadedPlugins.Count == 0;

        public ObservableCollection<PluginInfoDto> LoadedPlugins { get; } = [];

        public RelayCommand LoadPluginsCommand { get; }

        // ── Bot API connection info ───────────────────────────────────────────

        public string ServerGatewayUrl => _net?.IsConnected == true
            ? $"ws://{_net.ServerHost}:9989/gateway"
            : "ws://server:9989/gateway";

        /// <summary>
        /// When connected, uses the client's current host; otherwise it shows a placeholder host so
        /// the connection instructions still render.
        /// </summary>
        public string ServerRestUrl => _net?.IsConnected == true
            ? $"http://{_net.ServerHost}:9988/api/v1"
            : "http://server:9988/api/v1";

        /// <summary>
        /// The state is copied field by field into the backing fields, not through the setters.
        /// This avoids change notifications and calls to commands that are not created yet.
        /// </summary>
        public ServerSettingsViewModel(ServerSettingsInfo initial, NetworkClient? net = null)
        {
            _name             = initial.Name;
            _description      = initial.Description;
            _iconUrl          = initial.IconUrl;
            _bannerUrl        = initial.BannerUrl;
            _notifyChannelIdText  = initial.NotifyChannelId.ToString();
            _defaultChannelIdText = initial.DefaultChannelId.ToString();
            _welcomeMessage   = initial.WelcomeMessage;
            _accentColor      = initial.AccentColor;
            _net              = net;

            // Загружаем значки из конфига
            var badges       = BadgeConfigService.Instance;
            // Each role's current label and colour are copied so that editing them does not touch
            // the shared configuration until the caller saves.
            _ownerLabel      = badges.Get(UserRole.Owner).Label;
            _adminLabel      = badges.Get(UserRole.Admin).Label;
            _modLabel        = badges.Get(UserRole.Mod).Label;
            _memberLabel     = badges.Get(UserRole.Member).Label;
            _ownerColor      = badges.Get(UserRole.Owner).HexColor;
            _adminColor      = badges.Get(UserRole.Admin).HexColor;
            _modColor        = badges.Get(UserRole.Mod).HexColor;
            _memberColor     = badges.Get(UserRole.Member).HexColor;

            // The can-execute lambdas capture the constructor's net parameter, which is the same
            // object as _net, so every network command is disabled while disconnected.
            SaveCommand             = new RelayCommand(DoSave, () => !string.IsNullOrWhiteSpace(_name));
            CancelCommand           = new RelayCommand(() => Cancelled?.Invoke());
            LoadBotTokensCommand    = new RelayCommand(DoLoadBotTokens, () => net?.IsConnected == true);
            CreateBotTokenCommand   = new RelayCommand(DoCreateBotToken, () => !string.IsNullOrWhiteSpace(_newBotName) && net?.IsConnected == true);
            DismissCreatedCommand   = new RelayCommand(() => JustCreatedToken = null);
            LoadPluginsCommand      = new RelayCommand(DoLoadPlugins, () => net?.IsConnected == true);

            // These subscriptions keep this instance reachable from the client until Cleanup
            // removes them.
            if (net != null)
            {
                net.OnBotTokenList    += OnBotTokenListReceived;
                net.OnBotTokenCreated += OnBotTokenCreatedReceived;
                net.OnPluginList      += OnPluginListReceived;
            }
        }

        private void DoSave()
        {
            // Сериализуем значки как JSON перед отправкой
            var badges = BadgeConfigService.Instance;
            // Each label is trimmed, falls back to the configured label when empty, and is
            // upper-cased. Each colour is trimmed and loses a leading '#', so "#ff0000" becomes
            // "ff0000". An empty colour stays empty.
            var badgeJson = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["owner"]  = new { label = (_ownerLabel.Trim().Length  > 0 ? _ownerLabel.Trim()  : badges.Get(UserRole.Owner).Label).ToUpperInvariant(),  color = _ownerColor.Trim().TrimStart('#')  },
                ["admin"]  = new { label = (_adminLabel.Trim().Length  > 0 ? _adminLabel.Trim()  : badges.Get(UserRole.Admin).Label).ToUpperInvariant(),  color = _adminColor.Trim().TrimStart('#')  },
                ["mod"]    = new { label = (_modLabel.Trim().Length    > 0 ? _modLabel.Trim()    : badges.Get(UserRole.Mod).Label).ToUpperInvariant(),    color = _modColor.Trim().TrimStart('#')    },
                ["member"] = new { label = (_memberLabel.Trim().Length > 0 ? _memberLabel.Trim() : badges.Get(UserRole.Member).Label).ToUpperInvariant(), color = _memberColor.Trim().TrimStart('#') },
            });

            // A channel id that fails to parse as ushort becomes 0. For example, "12" gives 12,
            // while "abc", "-1" or "70000" each give 0.
            Saved?.Invoke(new ServerSettingsInfo
            {
                Name             = Name.Trim(),
                Description      = Description.Trim(),
                IconUrl          = IconUrl.Trim(),
                BannerUrl        = BannerUrl.Trim(),
                AccentColor      = _accentColor,
                NotifyChannelId  = ushort.TryParse(NotifyChannelIdText.Trim(),  out var ch)  ? ch  : (ushort)0,
                DefaultChannelId = ushort.TryParse(DefaultChannelIdText.Trim(), out var dch) ? dch : (ushort)0,
                WelcomeMessage   = WelcomeMessage.Trim(),
                BadgeConfigJson  = badgeJson
            });
        }

        /// <summary>
        /// Sets the loading flag and empties the list before sending the request; the flag stays
        /// set until OnBotTokenListReceived arrives.
        /// </summary>
        private void DoLoadBotTokens()
        {
            BotApiLoading = true;
            BotTokens.Clear();
            // The null-forgiving operator relies on the command only being enabled when a client
            // exists and is connected.
            _net!.RequestBotTokenList();
        }

        private void DoCreateBotToken()
        {
            // Admin replaces every other bit rather than adding to them. With Admin checked the
            // mask is 64. With Read, Send and Voice checked it is 1|2|32 = 35.
            uint perms = 0;
            if (_permAdmin)    perms = 1u << 6;
            else
            {
                if (_permRead)     perms |= 1u << 0;
                if (_permSend)     perms |= 1u << 1;
                if (_permUsers)    perms |= 1u << 2;
                if (_permChannels) perms |= 1u << 3;
                if (_permRoles)    perms |= 1u << 4;
                if (_permVoice)    perms |= 1u << 5;
            }

            // The result is not applied here; it arrives later through OnBotTokenCreatedReceived.
            _net!.CreateBotToken(_newBotName.Trim(), _newBotDescription.Trim(), perms);
        }

        /// <summary>
        /// Each item gets a callback that removes the first list entry with the revoked id; an id
        /// that is no longer in the list is ignored.
        /// </summary>
        private BotTokenItemVm MakeItemVm(BotTokenInfo info) =>
            new BotTokenItemVm(info, _net!, id =>
            {
                var item = BotTokens.FirstOrDefault(x => x.Id == id);
                if (item != null) BotTokens.Remove(item);
            });

        /// <summary>
        /// Replaces the whole list with the server's reply, so any optimistic removals or
        /// insertions made earlier are overwritten.
        /// </summary>
        private void OnBotTokenListReceived(List<BotTokenInfo> tokens)
        {
            // Network events may be raised off the UI thread, and bound collections must change on
            // the dispatcher. If there is no current Application, the reply is dropped.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                BotApiLoading = false;
                BotTokens.Clear();
                foreach (var t in tokens)
                    BotTokens.Add(MakeItemVm(t));
            });
        }

        private void OnBotTokenCreatedReceived(BotTokenInfo token)
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                // Setting JustCreatedToken also raises HasJustCreatedToken so the reveal panel
                // appears.
                JustCreatedToken = token;
                // The new token goes to the top without asking the server for the list again.
                BotTokens.Insert(0, MakeItemVm(token));

                // Reset form
                NewBotName        = "";
                // Clearing NewBotName also refreshes the create command, which becomes disabled
                // until a new name is typed.
                NewBotDescription = "";
            });
        }

        // ── Plugin Manager ────────────────────────────────────────────────────

        private void DoLoadPlugins()
        {
            // The setter raises HasNoPlugins before the list is cleared, so the empty-state flag
            // is false while loading.
            PluginsLoading = true;
            LoadedPlugins.Clear();
            _net!.RequestPluginList();
        }

        private void OnPluginListReceived(List<PluginInfoDto> plugins)
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                PluginsLoading = false;
                LoadedPlugins.Clear();
                foreach (var p in plugins)
                    LoadedPlugins.Add(p);
                // Raised again because the setter above fired before the list was refilled, when
                // the count was still stale.
                OnPropertyChanged(nameof(HasNoPlugins));
            });
        }

        /// <summary>
        /// Detaches the three handlers added in the constructor; without this, later replies would
        /// still update this dialog after it closes.
        /// </summary>
        public void Cleanup()
        {
            if (_net != null)
            {
                _net.OnBotTokenList    -= OnBotTokenListReceived;
                _net.OnBotTokenCreated -= OnBotTokenCreatedReceived;
                _net.OnPluginList      -= OnPluginListReceived;
            }
        }
    }

    // ── BotTokenItemVm ────────────────────────────────────────────────────────

    public sealed class BotTokenItemVm : ViewModelBase
    {
        /// <summary>
        /// One bot token row, built from a BotTokenInfo. Every displayed value is fixed at
        /// construction; only the revoking flag changes.
        /// </summary>
        private readonly NetworkClient _net;
        /// <summary>
        /// Supplied by the parent and called with this item's id when the user revokes it.
        /// </summary>
        private readonly Action<ulong> _onRevoked;
        private bool _isRevoking;

        public ulong Id          { get; }
        public string BotName    { get; }
        public string Description{ get; }
        public string Token      { get; }
        public uint Permissions  { get; }
        public bool Active       { get; }
        public long CreatedAt    { get; }

        public string PermissionsDisplay { get; }
        /// <summary>
        /// CreatedAt is read as Unix seconds and shown in local time as "yyyy-MM-dd HH:mm".
        /// </summary>
        public string CreatedAtDisplay   => DateTimeOffset.FromUnixTimeSeconds(CreatedAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm");

        public bool IsRevoking
        {
            get => _isRevoking;
            // Refreshing keeps RevokeCommand disabled while a revoke is pending, so the request is
            // not sent twice.
            set { Set(ref _isRevoking, value); RevokeCommand.Refresh(); }
        }

        public bool HasToken => !string.IsNullOrEmpty(Token);

        public RelayCommand RevokeCommand      { get; }
        public RelayCommand CopyTokenCommand   { get; }

        public BotTokenItemVm(BotTokenInfo info, NetworkClient net, Action<ulong> onRevoked)
        {
            _net      = net;
            _onRevoked = onRevoked;

            Id                = info.Id;
            BotName           = info.BotName;
            Description       = info.Description;
            Token             = info.Token;
            Permissions       = info.Permissions;
            Active            = info.Active;
            CreatedAt         = info.CreatedAt;
            PermissionsDisplay = info.PermissionsDisplay;

            // Copying is only enabled when the server included the token text, which HasToken also
            // reports to the view.
            RevokeCommand    = new RelayCommand(DoRevoke, () => !_isRevoking);
            CopyTokenCommand = new RelayCommand(DoCopyToken, () => !string.IsNullOrEmpty(Token));
        }

        /// <summary>
        /// Sends the revoke request and then removes the row through the parent callback without
        /// waiting for a reply.
        /// </summary>
        private void DoRevoke()
        {
            IsRevoking = true;
            _net.RevokeBotToken(Id);
            _onRevoked(Id); // удаляем из списка оптимистично
        }

        private void DoCopyToken()
        {
            // Re-checks the token here as well, so an empty string is never put on the clipboard
            // even if the command runs without its guard.
            if (!string.IsNullOrEmpty(Token))
                System.Windows.Clipboard.SetText(Token);
        }
    }
}
