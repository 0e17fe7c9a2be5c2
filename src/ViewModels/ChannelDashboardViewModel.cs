/*
 * Builds the view state for a channel dashboard: a header with banner and description, and a list
 * of news posts, each with emoji reaction groups. RequestLoad clears the view and asks the network
 * client for content. LoadContent later fills the view from a ChannelContent and keeps a cloned
 * snapshot in _lastContent. Edit mode works directly on the live Posts collection and the edit
 * fields. Cancel rebuilds the view from the snapshot, while save writes the edited state into the
 * snapshot and sends it. Reaction toggles go straight to the network client, and pushed counts
 * come back through ApplyReactionUpdate, which finds the post and then its emoji group.
 */
using GaldaRen.WPF.Models;
using GaldaRen.WPF.Network;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace GaldaRen.WPF.ViewModels;

/// <summary>
/// One emoji's reaction group on a post: its count, whether the current client is among the
/// reactors, and a command that asks the server to toggle this client's reaction.
/// </summary>
public sealed class ReactionGroupVm : ViewModelBase
{
    private readonly NetworkClient _net;
    private readonly ushort _channelId;
    private readonly string _postId;

    private int _count;
    private bool _isMine;

    public string Emoji { get; }
    /// <summary>
    /// Label is computed from Count, so the Count setter must raise Label as well. Emoji never
    /// changes after construction, so nothing else affects Label.
    /// </summary>
    public int Count { get => _count; set { Set(ref _count, value); OnPropertyChanged(nameof(Label)); } }
    public bool IsMine { get => _isMine; set => Set(ref _isMine, value); }
    public string Label => $"{Emoji} {Count}";

    public RelayCommand ToggleCommand { get; }
    public List<int> UserIds { get; set; } = new();

    public ReactionGroupVm(NetworkClient net, ushort channelId, string postId,
                            string emoji, int count, bool isMine)
    {
        _net       = net;
        _channelId = channelId;
        _postId    = postId;
        Emoji      = emoji;
        _count     = count;
        _isMine    = isMine;

        // The command only sends the toggle. Count and IsMine change only when an update comes
        // back through NewsPostVm.ApplyReactionUpdate.
        ToggleCommand = new RelayCommand(() =>
            _net.ToggleChannelReaction(_channelId, _postId, Emoji));
    }
}

/// <summary>
/// One post in the dashboard list, with fixed author and date texts, editable title and body, and
/// its reaction groups.
/// </summary>
public sealed class NewsPostVm : ViewModelBase
{
    private readonly NetworkClient _net;
    private readonly ushort _channelId;

    public string PostId { get; }
    public string AuthorName { get; }
    public string DateLabel { get; }
    /// <summary>
    /// Takes the first two characters, upper-cased; for example "admin" gives "AD". AuthorName is
    /// never blank, because the constructor falls back to "Admin", so a one-character name is
    /// simply upper-cased whole.
    /// </summary>
    public string AuthorInitials => AuthorName.Length >= 2 ? AuthorName[..2].ToUpper() : AuthorName.ToUpper();

    private string _title = "";
    public string Title { get => _title; set => Set(ref _title, value); }

    private string _body = "";
    public string Body { get => _body; set => Set(ref _body, value); }

    /// <summary>
    /// Has no change notification, so the dashboard sets it before adding the post to Posts. It is
    /// filled only on the first post of each local calendar day; an empty value hides the
    /// separator.
    /// </summary>
    public string DateSeparatorText { get; set; } = "";
    public bool   ShowDateSeparator => !string.IsNullOrEmpty(DateSeparatorText);

    public System.Collections.ObjectModel.ObservableCollection<ReactionGroupVm> Reactions { get; } = new();
    public RelayCommand<string> AddReactionCommand { get; }

    public NewsPostVm(ChannelNewsPost post, NetworkClient net, ushort channelId,
                       uint myClientId, bool allowReactions)
    {
        _net       = net;
        _channelId = channelId;
        PostId     = post.Id;
        AuthorName = string.IsNullOrWhiteSpace(post.AuthorName) ? "Admin" : post.AuthorName;
        Title      = post.Title;
        Body       = post.Body;

        // Format date in local time
        var dt = System.DateTimeOffset.FromUnixTimeSeconds(post.Timestamp).ToLocalTime();
        // Day, month and four-digit year separated by dots, then two spaces, then the 24-hour
        // time, all in the machine's local time zone.
        DateLabel = dt.ToString("dd.MM.yyyy  HH:mm");

        // Goes through the same toggle call as the group buttons, so the displayed counts still
        // change only via ApplyReactionUpdate. Null or empty input sends nothing.
        AddReactionCommand = new RelayCommand<string>(emoji =>
        {
            if (!string.IsNullOrEmpty(emoji))
                _net.ToggleChannelReaction(_channelId, PostId, emoji);
        });

        // When reactions are disallowed, the post gets no groups from the stored data, but
        // AddReactionCommand above is still created.
        if (!allowReactions) return;

        // Build reaction groups
        foreach (var (emoji, ids) in post.Reactions)
        {
            // Client ids are uint while reaction lists hold int, hence the cast.
            bool mine = ids.Contains((int)myClientId);
            // The group takes the post's own id list as UserIds instead of a copy.
            Reactions.Add(new ReactionGroupVm(net, channelId, post.Id, emoji, ids.Count, mine)
            {
                UserIds = ids
            });
        }
    }

    /// <summary>
    /// Merges one pushed reaction state. A count of zero or less removes the group, or does nothing
    /// if no group exists. A positive count updates the existing group in place, or appends a new
    /// one at the end. This method does not check whether reactions are allowed.
    /// </summary>
    public void ApplyReactionUpdate(string emoji, int count, List<int> userIds, uint myClientId)
    {
        var existing = Reactions.FirstOrDefault(r => r.Emoji == emoji);
        if (count <= 0)
        {
            if (existing != null) Reactions.Remove(existing);
        }
        else
        {
            if (existing != null)
            {
                existing.Count  = count;
                existing.UserIds = userIds;
                existing.IsMine = userIds.Contains((int)myClientId);
            }
            else
            {
                Reactions.Add(new ReactionGroupVm(_net, _channelId, PostId, emoji, count,
                    userIds.Contains((int)myClientId)) { UserIds = userIds });
            }
        }
    }
}

public sealed class ChannelDashboardViewModel : ViewModelBase
{
    private readonly NetworkClient _net;
    private ushort _channelId;
    private bool _isAdmin;
    private bool _isEditMode;
    private bool _hasContent;
    private bool _isLoading;
    private bool _isSaving;
    private uint _messageCount;
    private uint _myClientId;

    public NetworkClient Net => _net;

    public ushort ChannelId      { get => _channelId;      private set => Set(ref _channelId, value); }
    private string _channelName  = "";
    public string ChannelName    { get => _channelName;    private set => Set(ref _channelName, value); }
    private string _headerImageUrl = "";
    public string HeaderImageUrl { get => _headerImageUrl; private set { Set(ref _headerImageUrl, value); OnPropertyChanged(nameof(HasBanner)); } }
    public bool HasBanner => !string.IsNullOrWhiteSpace(_headerImageUrl);
    private string _description = "";
    private double _bannerOffsetY = 0.5;

    public string Description    { get => _description;    private set => Set(ref _description, value); }
    private bool _allowReactions = true;
    public bool AllowReactions   { get => _allowReactions; private set => Set(ref _allowReactions, value); }

    // State
    public bool IsAdmin          { get => _isAdmin;        set { Set(ref _isAdmin, value);         RefreshCommands(); OnPropertyChanged(nameof(ShowEditBtn)); OnPropertyChanged(nameof(ShowAdminBar)); } }
    /// <summary>
    /// ShowViewMode, the admin bar and all four Show* mode flags depend on IsEditMode, so each is
    /// raised here. ContentModeChanged also fires so that listeners re-evaluate the visible area.
    /// </summary>
    public bool IsEditMode       { get => _isEditMode;     set { Set(ref _isEditMode, value);      RefreshCommands(); OnPropertyChanged(nameof(ShowViewMode)); OnPropertyChanged(nameof(ShowEditMode)); OnPropertyChanged(nameof(ShowAdminBar)); OnPropertyChanged(nameof(ShowPosts)); OnPropertyChanged(nameof(ShowUsers)); OnPropertyChanged(nameof(ShowHeaderOnly)); OnPropertyChanged(nameof(ShowChat)); ContentModeChanged?.Invoke(); } }
    public bool HasContent       { get => _hasContent;     set => Set(ref _hasContent, value); }
    public bool IsLoading        { get => _isLoading;      set => Set(ref _isLoading, value); }
    public bool IsSaving         { get => _isSaving;       set => Set(ref _isSaving, value); }
    public uint MessageCount     { get => _messageCount;   set { Set(ref _messageCount, value); OnPropertyChanged(nameof(MessageCountLabel)); } }

    /// <summary>
    /// Zero takes the plural form. N0 uses the current culture's digit grouping, so 1500 shows as
    /// "1,500 Nachrichten" under en-US and "1.500 Nachrichten" under de-DE.
    /// </summary>
    public string MessageCountLabel => _messageCount == 1 ? "1 Nachricht" : $"{_messageCount:N0} Nachrichten";

    public void UpdateMessageCount(uint count) => MessageCount = count;

    // View mode
    public bool ShowViewMode => !IsEditMode;
    public bool ShowEditMode => IsEditMode;

    // Admin bar
    public bool ShowEditBtn  => IsAdmin;
    public bool ShowAdminBar => IsAdmin && !IsEditMode;

    // Edit fields
    private string _editHeaderUrl = "";
    public string EditHeaderUrl  { get => _editHeaderUrl; set => Set(ref _editHeaderUrl, value); }
    private string _editDesc = "";
    public string EditDesc  { get => _editDesc; set => Set(ref _editDesc, value); }
    public double BannerOffsetY { get => _bannerOffsetY; set => Set(ref _bannerOffsetY, value); }

    public ObservableCollection<NewsPostVm> Posts { get; } = new();
    public RelayCommand EnterEditCommand  { get; }
    public RelayCommand CancelEditCommand { get; }
    public RelayCommand SaveEditCommand   { get; }
    public RelayCommand AddPostCommand    { get; }
    public RelayCommand<NewsPostVm> DeletePostCommand { get; }

    public static IReadOnlyList<string> QuickEmojis { get; } =
        new[] { "👍", "❤️", "😂", "🎉", "😮", "😢", "🔥", "👀" };

    /// <summary>
    /// Resolves with the uploaded file name on success. It resolves with null on a failed upload,
    /// or when 15 seconds pass first. TrySetResult lets whichever of the event and the timeout
    /// comes first decide, and the later one is ignored. RunContinuationsAsynchronously keeps the
    /// awaiting code from running inline on the thread that completes the task.
    /// </summary>
    public async Task<string?> UploadBannerAsync(byte[] data, string ext)
    {
        var tcs = new System.Threading.Tasks.TaskCompletionSource<string?>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

        // Declared as null first so that the lambda can refer to itself when it unsubscribes.
        Action<bool, string>? handler = null;
        handler = (ok, filenameOrError) =>
        {
            _net.OnFileUploaded -= handler;
            tcs.TrySetResult(ok ? filenameOrError : null);
        };

        // Subscribes before sending, so a reply that arrives quickly is not missed.
        _net.OnFileUploaded += handler;
        _net.UploadFile(ext, data);

        // Timeout: 15 seconds
        _ = Task.Delay(System.TimeSpan.FromSeconds(15)).ContinueWith(_ =>
        {
            _net.OnFileUploaded -= handler;
            tcs.TrySetResult(null);
        });

        return await tcs.Task;
    }

    public ChannelDashboardViewModel(NetworkClient net)
    {
        _net = net;
        EnterEditCommand  = new RelayCommand(EnterEdit,  () => IsAdmin && !IsEditMode);
        CancelEditCommand = new RelayCommand(CancelEdit, () => IsEditMode);
        // SaveEditAsync completes synchronously, so discarding its task loses nothing.
        SaveEditCommand   = new RelayCommand(() => { _ = SaveEditAsync(); }, () => IsAdmin && IsEditMode);
        AddPostCommand    = new RelayCommand(AddPost,    () => IsAdmin && IsEditMode);
        DeletePostCommand = new RelayCommand<NewsPostVm>(DeletePost, p => IsAdmin && IsEditMode);
    }

    /// <summary>
    /// SetEmpty runs right after SetLoading, so until LoadContent arrives the view shows an empty,
    /// not-loading dashboard. In that state _lastContent is a new ChannelContent, and entering edit
    /// mode starts from it.
    /// </summary>
    public void RequestLoad(ushort channelId, string channelName, uint myClientId, bool isAdmin)
    {
        _myClientId = myClientId;
        SetLoading(channelId, channelName);
        SetEmpty(channelId, channelName, isAdmin);
        _net.RequestChannelContent(channelId);
    }

    /// <summary>
    /// Snapshot of the last loaded or saved content. EnterEdit reads its fields, CancelEdit
    /// restores from it, and SaveEditAsync takes post timestamps and reactions from it.
    /// </summary>
    private ChannelContent? _lastContent;
    private DashboardContentMode _contentMode;
    public event Action? ContentModeChanged;

    public DashboardContentMode ContentMode
    {
        get => _contentMode;
        set
        {
            Set(ref _contentMode, value);
            OnPropertyChanged(nameof(ShowPosts));
            OnPropertyChanged(nameof(ShowUsers));
            OnPropertyChanged(nameof(ShowHeaderOnly));
            OnPropertyChanged(nameof(ShowChat));
            OnPropertyChanged(nameof(ContentModePosts));
            OnPropertyChanged(nameof(ContentModeUsers));
            OnPropertyChanged(nameof(ContentModeHeaderOnly));
            OnPropertyChanged(nameof(ContentModeChat));
            ContentModeChanged?.Invoke();
        }
    }

    /// <summary>
    /// Radio-button style: setting true switches the mode and setting false is ignored. The
    /// ContentMode setter raises all four flags.
    /// </summary>
    public bool ContentModePosts      { get => ContentMode == DashboardContentMode.Posts;      set { if (value) ContentMode = DashboardContentMode.Posts; } }
    public bool ContentModeUsers      { get => ContentMode == DashboardContentMode.Users;      set { if (value) ContentMode = DashboardContentMode.Users; } }
    public bool ContentModeHeaderOnly { get => ContentMode == DashboardContentMode.HeaderOnly; set { if (value) ContentMode = DashboardContentMode.HeaderOnly; } }
    public bool ContentModeChat       { get => ContentMode == DashboardContentMode.Chat;       set { if (value) ContentMode = DashboardContentMode.Chat; } }

    /// <summary>
    /// Each Show flag also requires view mode, so all four are false while editing.
    /// </summary>
    public bool ShowPosts      => ContentMode == DashboardContentMode.Posts      && ShowViewMode;
    public bool ShowUsers      => ContentMode == DashboardContentMode.Users      && ShowViewMode;
    public bool ShowHeaderOnly => ContentMode == DashboardContentMode.HeaderOnly && ShowViewMode;
    public bool ShowChat       => ContentMode == DashboardContentMode.Chat       && ShowViewMode;

    /// <summary>
    /// Sets IsAdmin before IsEditMode, so the final IsEditMode change refreshes the commands with
    /// the new admin state.
    /// </summary>
    public void LoadContent(ushort channelId, string channelName, ChannelContent content,
                             uint myClientId, bool isAdmin)
    {
        _myClientId = myClientId;
        // The clone keeps the snapshot separate from the passed object, its posts and reactions
        // included.
        _lastContent = content.Clone();

        ChannelId     = channelId;
        ChannelName   = channelName;
        HeaderImageUrl = content.HeaderImageUrl;
        Description   = content.Description;
        AllowReactions = content.AllowReactions;
        BannerOffsetY = content.BannerOffsetY;
        ContentMode = content.ContentMode;
        IsAdmin       = isAdmin;
        IsLoading    = false;
        IsEditMode   = false;

        // Populate posts
        Posts.Clear();
        // Oldest first. OrderBy is stable, so posts with equal timestamps keep their incoming
        // order.
        var sorted = content.Posts.OrderBy(p => p.Timestamp).ToList();
        System.DateTime? lastDate = null;
        foreach (var p in sorted)
        {
            var vm = new NewsPostVm(p, _net, channelId, myClientId, content.AllowReactions);
            var postDt = System.DateTimeOffset.FromUnixTimeSeconds(p.Timestamp).ToLocalTime().Date;
            // Separators are compared by local date. With two posts on one day and a third on the
            // next, the first and third get a separator. The text shows the day without a leading
            // zero, the German month name and the year.
            if (lastDate == null || postDt != lastDate.Value)
            {
                vm.DateSeparatorText = postDt.ToString("d. MMMM yyyy",
                    System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
                lastDate = postDt;
            }
            Posts.Add(vm);
        }

        HasContent = true;
    }

    /// <summary>
    /// Clears the display and the posts. It leaves _lastContent and ContentMode untouched.
    /// </summary>
    public void SetLoading(ushort channelId, string channelName)
    {
        ChannelId   = channelId;
        ChannelName = channelName;
        IsLoading   = true;
        HasContent  = false;
        IsEditMode  = false;
        Posts.Clear();
        HeaderImageUrl = "";
        Description    = "";
    }

    /// <summary>
    /// Marks the view as having content even though it is empty. It replaces the snapshot with a
    /// new ChannelContent, so a later edit or save starts from that.
    /// </summary>
    public void SetEmpty(ushort channelId, string channelName, bool isAdmin)
    {
        ChannelId    = channelId;
        ChannelName  = channelName;
        IsAdmin      = isAdmin;
        IsLoading    = false;
        HasContent   = true;
        IsEditMode   = false;
        HeaderImageUrl = "";
        Description    = "";
        ContentMode = DashboardContentMode.Posts;
        Posts.Clear();
        _lastContent = new ChannelContent();
    }

    /// <summary>
    /// Updates for post ids not in the list are ignored. _myClientId comes from the last
    /// RequestLoad or LoadContent.
    /// </summary>
    public void ApplyReactionUpdate(string postId, string emoji, int count,
                                     List<int> userIds)
    {
        var post = Posts.FirstOrDefault(p => p.PostId == postId);
        post?.ApplyReactionUpdate(emoji, count, userIds, _myClientId);
    }

    // ----- Actions -----

    private void EnterEdit()
    {
        EditHeaderUrl = _lastContent?.HeaderImageUrl ?? "";
        EditDesc      = _lastContent?.Description     ?? "";
        BannerOffsetY = _lastContent?.BannerOffsetY  ?? 0.5;
        // Sets the live ContentMode, so the view switches at once; CancelEdit's reload puts back
        // the snapshot's mode.
        ContentMode = _lastContent?.ContentMode ?? DashboardContentMode.Posts;
        IsEditMode    = true;
    }

    /// <summary>
    /// With no snapshot, this only leaves edit mode. Passing _lastContent back into LoadContent is
    /// allowed because LoadContent clones it before storing it.
    /// </summary>
    private void CancelEdit()
    {
        IsEditMode = false;
        // Restore to last known content: LoadContent sets the header, description, offset and
        // mode, and brings added, deleted and edited posts back to the snapshot's posts and texts.
        if (_lastContent != null)
            LoadContent(_channelId, ChannelName, _lastContent, _myClientId, IsAdmin);
    }

    /// <summary>
    /// Writes into the snapshot object itself. AllowReactions is copied from the display property,
    /// which edit mode does not change here.
    /// </summary>
    private System.Threading.Tasks.Task SaveEditAsync()
    {
        // Build updated content from current UI state
        _lastContent ??= new ChannelContent();
        _lastContent.HeaderImageUrl = EditHeaderUrl.Trim();
        _lastContent.Description    = EditDesc.Trim();
        _lastContent.AllowReactions = AllowReactions;
        _lastContent.BannerOffsetY = BannerOffsetY;
        _lastContent.ContentMode   = ContentMode;

        // Sync posts
        _lastContent.Posts = Posts.Select(p =>
        {
            var stored = _lastContent.Posts.FirstOrDefault(x => x.Id == p.PostId);
            // Every saved post gets the current client's id as AuthorId, while its AuthorName is
            // kept.
            return new ChannelNewsPost
            {
                Id         = p.PostId,
                Title      = p.Title.Trim(),
                Body       = p.Body.Trim(),
                AuthorName = p.AuthorName,
                AuthorId   = _myClientId,
                // A post keeps its date; only one added in this edit is dated now.
                Timestamp  = stored?.Timestamp ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Reactions  = stored?.Reactions ?? new(),
            };
        }).ToList();

        // Copies the saved values back to the display properties. Posts itself is left as edited
        // and is not rebuilt from the saved list.
        HeaderImageUrl = _lastContent.HeaderImageUrl;
        Description    = _lastContent.Description;
        BannerOffsetY  = _lastContent.BannerOffsetY;
        ContentMode    = _lastContent.ContentMode;
        IsEditMode     = false;

        // Sent after the view has already left edit mode. No reply is awaited, and the returned
        // task is already complete.
        _net.SendChannelContentUpdate(_channelId, _lastContent);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// Appends a post with German placeholder texts. No timestamp is set here; SaveEditAsync stamps
    /// it with the current time when no stored post matches its id.
    /// </summary>
    private void AddPost()
    {
        var newPost = new ChannelNewsPost
        {
            Title      = "Neue Ankündigung",
            Body       = "Schreibe hier den Inhalt deiner Ankündigung…",
            AuthorName = "Admin",
            AuthorId   = _myClientId,
        };
        Posts.Add(new NewsPostVm(newPost, _net, _channelId, _myClientId, _allowReactions));
    }

    private void DeletePost(NewsPostVm? vm)
    {
        // A null command parameter is ignored. Removal stays local until the next save.
        if (vm != null) Posts.Remove(vm);
    }

    /// <summary>
    /// Every CanExecute predicate reads IsAdmin or IsEditMode, so both setters call this.
    /// </summary>
    private void RefreshCommands()
    {
        EnterEditCommand.Refresh();
        CancelEditCommand.Refresh();
        SaveEditCommand.Refresh();
        AddPostCommand.Refresh();
        DeletePostCommand.Refresh();
    }
}
