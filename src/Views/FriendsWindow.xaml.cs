/*
 * Defines the view models and the code-behind of a friends window: a friend list, pending
 * requests, user search, and direct-message conversations with a chat panel. The constructor binds
 * five observable collections to list controls and wires typed commands. It subscribes to
 * WebSocketService events and starts LoadAllAsync, which fetches the user's own id before the
 * friend, request and conversation lists load in parallel. The nullable _activeDmUserId decides
 * where incoming messages go, whether unread counters rise and whether sending is allowed. Every
 * list change runs through Dispatcher.Invoke, and the socket handlers are removed again when the
 * window closes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GaldaRen.WPF.Helpers;
using GaldaRen.WPF.Services;

namespace GaldaRen.WPF.Views
{
    // ── ViewModels ────────────────────────────────────────────────────────

    public sealed class ConvVm : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// UserId is the other participant's user id; OnDmReceived, OnStatusUpdated and OpenDmPanel
        /// find the row by matching this value.
        /// </summary>
        public int    UserId      { get; init; }
        public string Username    { get; init; } = "";
        public string AvatarUrl   { get; init; } = "";
        private string _status = "offline";
        public string Status
        {
            get => _status;
            // An unchanged value returns early, so repeated status pushes raise no
            // PropertyChanged.
            set { if (_status == value) return; _status = value; Notify(nameof(Status)); }
        }
        private string? _lastMessage;
        public string? LastMessage
        {
            get => _lastMessage;
            // Unlike Status, this setter notifies on every assignment, even when the text is the
            // same.
            set { _lastMessage = value; Notify(nameof(LastMessage)); }
        }
        private int _unreadCount;
        public int UnreadCount
        {
            get => _unreadCount;
            // UnreadVisibility is derived from the count, so both names are raised or the badge
            // would not collapse when the count drops to 0.
            set { _unreadCount = value; Notify(nameof(UnreadCount)); Notify(nameof(UnreadVisibility)); }
        }
        /// <summary>
        /// Takes the first character of the name in upper case, for example "anna" gives "A"; an
        /// empty name gives "?".
        /// </summary>
        public string Initial => Username.Length > 0 ? Username[0].ToString().ToUpper() : "?";
        public System.Windows.Visibility UnreadVisibility =>
            UnreadCount > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        private void Notify(string p) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    public sealed class DmBubbleVm : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// One id shared by all bubbles, set by LoadAllAsync after GetMeAsync succeeds; until then
        /// it is 0, so IsOwn holds only for a sender id of 0.
        /// </summary>
        private static int _myId;
        public static void SetMyId(int id) => _myId = id;

        public int    SenderId       { get; init; }
        public string SenderUsername { get; init; } = "";
        public string Content        { get; init; } = "";
        public string CreatedAt      { get; init; } = "";

        /// <summary>
        /// Computed on every read from the static id, not stored per bubble.
        /// </summary>
        public bool IsOwn => SenderId == _myId;

        public string TimeStr
        {
            get
            {
                // A CreatedAt without an offset parses as Unspecified, which ToLocalTime treats as
                // UTC; one with an offset or "Z" already parses as local time and stays unchanged.
                // Text that cannot be parsed shows no time.
                if (!DateTime.TryParse(CreatedAt, out var dt)) return "";
                return dt.ToLocalTime().ToString("HH:mm");
            }
        }

        /// <summary>
        /// Own messages sit on the right and others' on the left; the two RGB colours below follow
        /// the same split.
        /// </summary>
        public System.Windows.HorizontalAlignment HAlign =>
            IsOwn ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;

        public System.Windows.Media.Color BubbleColor =>
            IsOwn ? System.Windows.Media.Color.FromRgb(0x1E, 0x50, 0xB4)
                  : System.Windows.Media.Color.FromRgb(0x1A, 0x2B, 0x3C);

        /// <summary>
        /// The sender name is shown only above other people's bubbles.
        /// </summary>
        public System.Windows.Visibility SenderVisibility =>
            IsOwn ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    public sealed class FriendVm : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Id is the friend's user id; it is used to open DMs, remove the friend, apply status
        /// updates and flag search results.
        /// </summary>
        public int    Id           { get; init; }
        public int    FriendshipId { get; init; }
        public string Username     { get; init; } = "";
        public string AvatarUrl    { get; init; } = "";
        private string _status = "offline";
        public string Status
        {
            get => _status;
            set { if (_status == value) return; _status = value; PropertyChanged?.Invoke(this, new(nameof(Status))); }
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Has no change notification; request rows are replaced by clearing and reloading rather than
    /// edited in place.
    /// </summary>
    public sealed class RequestVm
    {
        public int    RequestId { get; init; }
        public int    UserId    { get; init; }
        public string Username  { get; init; } = "";
        /// <summary>
        /// Preformatted local date as "dd.MM.yyyy", or empty when the server timestamp cannot be
        /// parsed.
        /// </summary>
        public string Since     { get; init; } = "";
    }

    public sealed class SearchResultVm : System.ComponentModel.INotifyPropertyChanged
    {
        public int    Id        { get; init; }
        public string Username  { get; init; } = "";
        public string ProfileId { get; init; } = "";
        private bool _isAlreadyFriend;
        /// <summary>
        /// Set from FriendItems when the search row is built, and set to true again by AddFriend
        /// after a request is sent.
        /// </summary>
        public bool IsAlreadyFriend
        {
            get => _isAlreadyFriend;
            set { if (_isAlreadyFriend == value) return; _isAlreadyFriend = value; PropertyChanged?.Invoke(this, new(nameof(IsAlreadyFriend))); }
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    // ── FriendsWindow ─────────────────────────────────────────────────────

    public partial class FriendsWindow : Window
    {
        /// <summary>
        /// Null until a conversation is opened; SendDm refuses to send without it, and OnDmReceived
        /// compares sender ids against it.
        /// </summary>
        private int? _activeDmUserId;
        /// <summary>
        /// Stays null if GetMeAsync fails; an int compared with a null int? is never equal, so
        /// DoSearch then filters out nobody.
        /// </summary>
        private int? _myUserId;

        public bool HasActiveDm => _activeDmUserId.HasValue;

        public ICommand OpenDmCommand        { get; }
        public ICommand OpenDmByFriendCommand{ get; }
        public ICommand RemoveFriendCommand  { get; }
        public ICommand AcceptRequestCommand { get; }
        public ICommand RejectRequestCommand { get; }
        public ICommand AddFriendCommand     { get; }

        public ObservableCollection<FriendVm>        FriendItems  { get; } = new();
        public ObservableCollection<RequestVm>       RequestItems { get; } = new();
        public ObservableCollection<SearchResultVm>  SearchItems  { get; } = new();
        public ObservableCollection<ConvVm>          ConvItems    { get; } = new();
        public ObservableCollection<DmBubbleVm>      DmMsgs       { get; } = new();

        public FriendsWindow()
        {
            InitializeComponent();
            WindowHelper.EnableRoundedCorners(this);

            // The window is its own DataContext so XAML bindings can reach the commands and
            // HasActiveDm.
            DataContext      = this;
            FriendsList.ItemsSource  = FriendItems;
            RequestsList.ItemsSource = RequestItems;
            SearchResults.ItemsSource= SearchItems;
            ConvList.ItemsSource     = ConvItems;
            DmMessages.ItemsSource   = DmMsgs;

            // Each RelayCmd passes the command parameter to a typed handler; a parameter of
            // another type arrives as null, which every handler checks first.
            OpenDmCommand         = new RelayCmd<ConvVm>(OpenDmFromConv);
            OpenDmByFriendCommand = new RelayCmd<FriendVm>(OpenDmFromFriend);
            RemoveFriendCommand   = new RelayCmd<FriendVm>(RemoveFriend);
            AcceptRequestCommand  = new RelayCmd<RequestVm>(AcceptRequest);
            RejectRequestCommand  = new RelayCmd<RequestVm>(RejectRequest);
            AddFriendCommand      = new RelayCmd<SearchResultVm>(AddFriend);

            // WebSocket-Events abonnieren (kanonische Quelle für Echtzeit-Updates)
            WebSocketService.Instance.DmReceived          += OnDmReceived;
            // The singleton service keeps a reference to this window through these handlers until
            // UnhookWebSocket removes them.
            WebSocketService.Instance.StatusUpdated       += OnStatusUpdated;
            WebSocketService.Instance.FriendRequestReceived += OnFriendRequestReceived;
            WebSocketService.Instance.FriendAccepted      += OnFriendAccepted;
            WebSocketService.Instance.Reconnected         += OnReconnected;

            // The task is discarded, so the constructor returns before any data arrives and the
            // lists fill later.
            _ = LoadAllAsync();
        }

        private async Task LoadAllAsync()
        {
            // The own id is fetched before the lists load because bubble alignment and the search
            // self-filter depend on it.
            var meResult = await ApiService.Instance.GetMeAsync();
            if (meResult.IsOk && meResult.Data != null)
            {
                _myUserId = meResult.Data.Id;
                DmBubbleVm.SetMyId(meResult.Data.Id);
            }
            // The three loads run concurrently; each one fills only its own collection, so their
            // order does not matter.
            await Task.WhenAll(LoadFriendsAsync(), LoadRequestsAsync(), LoadConversationsAsync());
        }

        // ── Daten laden ──────────────────────────────────────────────────

        private async Task LoadFriendsAsync()
        {
            var r = await ApiService.Instance.GetFriendsAsync();
            // On a failed call or null data the current list is left as it is instead of being
            // cleared.
            if (!r.IsOk || r.Data == null) return;
            // Bound ObservableCollections must be changed on the UI thread, so the rebuild is
            // marshalled there with Dispatcher.Invoke.
            Dispatcher.Invoke(() =>
            {
                // Rebuilds the list from scratch, so friends removed on the server vanish here
                // too.
                FriendItems.Clear();
                foreach (var f in r.Data)
                    FriendItems.Add(new FriendVm
                    {
                        Id          = f.Id,
                        FriendshipId= f.FriendshipId,
                        Username    = f.Username,
                        AvatarUrl   = f.AvatarUrl,
                        Status      = f.Status
                    });
                // Picks the German plural suffix: a count of 1 gives "1 Freund", while 0 or 3 give
                // "0 Freunde" or "3 Freunde".
                FriendsCountLabel.Text =
                    $"{FriendItems.Count} Freund{(FriendItems.Count != 1 ? "e" : "")}";
            });
        }

        private async Task LoadRequestsAsync()
        {
            var r = await ApiService.Instance.GetPendingRequestsAsync();
            if (!r.IsOk || r.Data == null) return;
            Dispatcher.Invoke(() =>
            {
                RequestItems.Clear();
                foreach (var f in r.Data)
                {
                    RequestItems.Add(new RequestVm
                    {
                        RequestId = f.RequestId,
                        UserId    = f.UserId,
                        Username  = f.Username,
                        Since     = DateTime.TryParse(f.CreatedAt, out var dt) ? dt.ToLocalTime().ToString("dd.MM.yyyy") : ""
                    });
                }
            });
        }

        private async Task LoadConversationsAsync()
        {
            var r = await ApiService.Instance.GetConversationsAsync();
            if (!r.IsOk || r.Data == null) return;
            Dispatcher.Invoke(() =>
            {
                // Server unread counts replace any counts accumulated locally from live messages.
                ConvItems.Clear();
                foreach (var c in r.Data)
                    ConvItems.Add(new ConvVm
                    {
                        UserId      = c.Id,
                        Username    = c.Username,
                        AvatarUrl   = c.AvatarUrl,
                        Status      = c.Status,
                        LastMessage = c.LastMessage,
                        UnreadCount = c.UnreadCount
                    });
            });
        }

        // ── Command-Handler (typisiert) ──────────────────────────────────

        private async void OpenDmFromConv(ConvVm? conv)
        {
            // Null means the command parameter was missing or not a ConvVm.
            if (conv == null) return;
            await OpenDmPanel(conv.UserId, conv.Username);
        }

        private async void OpenDmFromFriend(FriendVm? friend)
        {
            if (friend == null) return;
            await OpenDmPanel(friend.Id, friend.Username);
        }

        private async Task OpenDmPanel(int userId, string username)
        {
            // The id is set before the first await, so a DM arriving while history loads already
            // counts as active and does not raise the unread badge.
            _activeDmUserId        = userId;
            DmHeaderText.Text      = $"💬  {username}";
            // Clears the previous conversation's bubbles at once instead of leaving them visible
            // during the load.
            DmMsgs.Clear();

            var result = await ApiService.Instance.GetMessagesAsync(userId);
            if (result.IsOk && result.Data != null)
                Dispatcher.Invoke(() =>
                {
                    // A conversation opened meanwhile keeps its own messages; live messages that
                    // arrived while loading are in the loaded list too, so they are cleared first.
                    if (_activeDmUserId != userId) return;
                    DmMsgs.Clear();
                    foreach (var m in result.Data)
                        DmMsgs.Add(MakeBubble(m));
                    // Jumps to the newest message after the history is filled.
                    DmScroll.ScrollToBottom();
                });

            // Runs whether or not the history loaded, and its result is not checked.
            await ApiService.Instance.MarkDmsReadAsync(userId);

            var conv = ConvItems.FirstOrDefault(c => c.UserId == userId);
            // Only the local badge is reset; a friend without a conversation row gets no new row
            // here.
            if (conv != null) conv.UnreadCount = 0;
        }

        private void OnDmReceived(DmMessage msg)
        {
            Dispatcher.Invoke(() =>
            {
                // In aktiver Konversation anzeigen
                if (_activeDmUserId == msg.SenderId)
                {
                    // Only messages from the open partner become bubbles; the user's own sent
                    // messages are added by SendDm from the server reply.
                    DmMsgs.Add(MakeBubble(msg));
                    DmScroll.ScrollToBottom();
                }

                // Conv-Liste aktualisieren
                var conv = ConvItems.FirstOrDefault(c => c.UserId == msg.SenderId);
                if (conv != null)
                {
                    conv.LastMessage = msg.Content;
                    // The unread count rises only for conversations that are not open, so reading
                    // an open chat never shows a badge.
                    if (_activeDmUserId != msg.SenderId) conv.UnreadCount++;
                }
                else
                {
                    // A first message from someone unknown adds a row at the top with one unread;
                    // Status stays "offline" and AvatarUrl empty until a status push or reload
                    // fills them.
                    ConvItems.Insert(0, new ConvVm
                    {
                        UserId      = msg.SenderId,
                        Username    = msg.SenderUsername,
                        LastMessage = msg.Content,
                        UnreadCount = 1
                    });
                }
            });
        }

        /// <summary>
        /// Copies the server message fields into a view model; alignment and colour come from the
        /// static own id at display time.
        /// </summary>
        private static DmBubbleVm MakeBubble(DmMessage m) => new()
        {
            SenderId       = m.SenderId,
            SenderUsername = m.SenderUsername,
            Content        = m.Content,
            CreatedAt      = m.CreatedAt
        };

        // ── DM senden ────────────────────────────────────────────────────

        private void DmInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Plain Enter sends and is marked handled; Shift+Enter is not handled here, so the
            // TextBox receives it.
            if (e.Key == Key.Return && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                SendDm();
                e.Handled = true;
            }
        }

        private void DmSend_Click(object sender, RoutedEventArgs e) => SendDm();

        private async void SendDm()
        {
            // Without an open conversation there is no recipient, so nothing is sent.
            if (!_activeDmUserId.HasValue) return;
            var content = DmInput.Text.Trim();
            // Whitespace-only input is trimmed to empty and ignored.
            if (string.IsNullOrEmpty(content)) return;

            // The box is cleared before the awaited send, so the user can keep typing while the
            // request runs.
            DmInput.Text = "";
            var result = await ApiService.Instance.SendDmAsync(_activeDmUserId.Value, content);
            if (result.IsOk && result.Data != null)
                Dispatcher.Invoke(() =>
                {
                    // The bubble is built from the server's reply, so its timestamp and sender
                    // come from the server.
                    DmMsgs.Add(MakeBubble(result.Data));
                    DmScroll.ScrollToBottom();
                });
        }

        // ── Anfrage-Aktionen ────────────────────────────────────────────

        private async void AcceptRequest(RequestVm? req)
        {
            if (req == null) return;
            var r = await ApiService.Instance.AcceptFriendRequestAsync(req.RequestId);
            if (r.IsOk)
            {
                // An accepted request leaves the pending list and adds a friend, so both lists are
                // reloaded.
                await Task.WhenAll(LoadFriendsAsync(), LoadRequestsAsync());
            }
        }

        private async void RejectRequest(RequestVm? req)
        {
            if (req == null) return;
            var r = await ApiService.Instance.RejectFriendRequestAsync(req.RequestId);
            if (r.IsOk) await LoadRequestsAsync();
        }

        private async void RemoveFriend(FriendVm? friend)
        {
            if (friend == null) return;
            // Removal happens only after the user answers Yes in the confirmation dialog.
            var answer = MessageBox.Show(
                $"Möchtest du {friend.Username} als Freund entfernen?",
                "Freund entfernen", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;
            // The friend's user id is sent, not FriendshipId.
            var r = await ApiService.Instance.RemoveFriendAsync(friend.Id);
            if (r.IsOk) await LoadFriendsAsync();
        }

        private async void AddFriend(SearchResultVm? result)
        {
            if (result == null) return;
            var r = await ApiService.Instance.SendFriendRequestAsync(result.Id);
            if (r.IsOk)
            {
                Dispatcher.Invoke(() =>
                {
                    // Marks the row as handled as soon as the request is sent, although the
                    // friendship is still only pending.
                    result.IsAlreadyFriend = true;
                    MessageBox.Show($"Freundschaftsanfrage an {result.Username} gesendet!",
                                   "Anfrage gesendet", MessageBoxButton.OK, MessageBoxImage.Information);
                });
            }
        }

        // ── Suche ────────────────────────────────────────────────────────

        private async void Search_Click(object sender, RoutedEventArgs e) => await DoSearch();

        private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                await DoSearch();
                e.Handled = true;
            }
        }

        private async Task DoSearch()
        {
            var q = SearchBox.Text.Trim();
            // Queries shorter than two characters after trimming are ignored and leave earlier
            // results in place.
            if (q.Length < 2) return;

            var r = await ApiService.Instance.SearchUsersAsync(q);
            if (!r.IsOk || r.Data == null) return;

            Dispatcher.Invoke(() =>
            {
                SearchItems.Clear();
                foreach (var u in r.Data)
                {
                    // Hides the user's own account from the results.
                    if (u.Id == _myUserId) continue;
                    SearchItems.Add(new SearchResultVm
                    {
                        Id              = u.Id,
                        Username        = u.Username,
                        ProfileId       = u.ProfileId,
                        IsAlreadyFriend = FriendItems.Any(f => f.Id == u.Id)
                    });
                }
            });
        }

        // ── Tab-Wechsel ──────────────────────────────────────────────────

        private void TabFriends_Click(object sender, RoutedEventArgs e)  => ShowPanel(PanelFriends);
        /// <summary>
        /// Switching to the Requests tab also reloads the pending requests every time.
        /// </summary>
        private void TabRequests_Click(object sender, RoutedEventArgs e) { ShowPanel(PanelRequests); _ = LoadRequestsAsync(); }
        private void TabSearch_Click(object sender, RoutedEventArgs e)   => ShowPanel(PanelSearch);

        private void ShowPanel(System.Windows.UIElement active)
        {
            // Exactly one of the three panels is visible; the comparison is by reference, so only
            // these three panel objects match.
            PanelFriends.Visibility   = ReferenceEquals(active, PanelFriends)   ? Visibility.Visible : Visibility.Collapsed;
            PanelRequests.Visibility  = ReferenceEquals(active, PanelRequests)  ? Visibility.Visible : Visibility.Collapsed;
            PanelSearch.Visibility    = ReferenceEquals(active, PanelSearch)    ? Visibility.Visible : Visibility.Collapsed;
        }

        // ── Fenster-Controls ─────────────────────────────────────────────

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is started only while the left button is down, because it requires a
            // pressed left button.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        // ── WebSocket-Handler ────────────────────────────────────────────

        /// <summary>Statusänderung eines Kontakts — direkt von WebSocketService, kein Polling nötig.</summary>
        private void OnStatusUpdated(int userId, string status)
        {
            // A user can appear in both lists, so both are searched and updated independently.
            Dispatcher.Invoke(() =>
            {
                var friend = FriendItems.FirstOrDefault(f => f.Id == userId);
                if (friend != null) friend.Status = status;

                var conv = ConvItems.FirstOrDefault(c => c.UserId == userId);
                if (conv != null) conv.Status = status;
            });
        }

        /// <summary>
        /// Eingehende Freundschaftsanfrage in Echtzeit hinzufügen.
        /// Verhindert Duplikate anhand der RequestId.
        /// </summary>
        private void OnFriendRequestReceived(FriendRequest req)
        {
            Dispatcher.Invoke(() =>
            {
                // The server may push a request the list already holds from a reload, so a
                // matching RequestId is ignored.
                if (RequestItems.Any(r => r.RequestId == req.RequestId)) return;
                // New requests go to the top, and Since uses the local arrival time because the
                // event carries no timestamp here.
                RequestItems.Insert(0, new RequestVm
                {
                    RequestId = req.RequestId,
                    UserId    = req.UserId,
                    Username  = req.Username,
                    Since     = DateTime.Now.ToString("dd.MM.yyyy")
                });
            });
        }

        /// <summary>
        /// WebSocket hat sich neu verbunden — Listen auffrischen, da Events
        /// während der Trennung verloren gegangen sein könnten.
        /// </summary>
        private void OnReconnected() => _ = LoadAllAsync();

        /// <summary>
        /// Gegenseite hat eine Freundschaftsanfrage akzeptiert —
        /// Freundesliste neu laden, damit der neue Freund sofort erscheint.
        /// </summary>
        private void OnFriendAccepted() =>
            Dispatcher.Invoke(() => _ = LoadFriendsAsync());

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // OnClosed unhooks again after Close; removing a handler that is no longer attached
            // does nothing, so the second call is harmless.
            UnhookWebSocket();
            Close();
        }

        private void UnhookWebSocket()
        {
            WebSocketService.Instance.DmReceived            -= OnDmReceived;
            WebSocketService.Instance.StatusUpdated          -= OnStatusUpdated;
            WebSocketService.Instance.FriendRequestReceived  -= OnFriendRequestReceived;
            WebSocketService.Instance.FriendAccepted         -= OnFriendAccepted;
            WebSocketService.Instance.Reconnected            -= OnReconnected;
        }

        /// <summary>
        /// Covers closes that do not go through the close button, so the handlers are removed on
        /// every closing path.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            UnhookWebSocket();
            base.OnClosed(e);
        }
    }

    // ── Relay-Command ────────────────────────────────────────────────────
    internal sealed class RelayCmd<T> : ICommand
    {
        /// <summary>
        /// Handler that receives the command parameter after the type check in Execute.
        /// </summary>
        private readonly Action<T?> _execute;
        public RelayCmd(Action<T?> execute) => _execute = execute;
        /// <summary>
        /// Commands are always enabled; CanExecuteChanged is declared only to satisfy ICommand.
        /// </summary>
        public bool CanExecute(object? p) => true;
        /// <summary>
        /// A parameter of type T is passed through; null or any other type becomes default, for
        /// example a FriendVm sent to a RelayCmd&lt;ConvVm&gt; arrives as null.
        /// </summary>
        public void Execute(object? p) => _execute(p is T t ? t : default);
        public event EventHandler? CanExecuteChanged;
    }
}
