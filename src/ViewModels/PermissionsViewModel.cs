/*
 * Edits server groups and their permission flags for a WPF editor. A fixed list of twenty
 * permission rows is seeded first, and each row's position is its bit index, both in the per-group
 * bool arrays cached by group id and in the uint mask sent to the server. Selecting a group writes
 * the visible rows back into the previous group's cache entry and loads the new group's entry into
 * the rows. Groups come from built-in defaults, then settings-saved groups, then the server's list
 * when a NetworkClient is present; add, rename, delete and save update the server, the local list
 * and the persisted settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GaldaRen.WPF.Models;
using GaldaRen.WPF.Network;
using GaldaRen.WPF.Services;

namespace GaldaRen.WPF.ViewModels;

/// <summary>Represents one permission row in the permissions editor.</summary>
public sealed class PermissionRowViewModel : ViewModelBase
{
    private bool _granted;
    private int _value = 1;
    private bool _inherited;
    private string _source = "";

    public string Name        { get; init; } = "";
    public string Description { get; init; } = "";

    public bool Granted
    {
        get => _granted;
        set => Set(ref _granted, value);
    }

    public int Value
    {
        get => _value;
        set => Set(ref _value, value);
    }

    public bool Inherited
    {
        get => _inherited;
        set => Set(ref _inherited, value);
    }

    public string Source
    {
        get => _source;
        set => Set(ref _source, value);
    }
}

/// <summary>ViewModel for a group in the list.</summary>
public sealed class GroupListItem : ViewModelBase
{
    public uint   ServerId { get; init; }   // uint server-wide ID from the protocol
    public long   Id       { get; init; }
    public string Name     { get; init; } = "";
    public int    Priority { get; init; }
    public string Color    { get; init; } = "#5A7090";

    /// <summary>
    /// Example: Name "Member" with Priority 10 gives "Member  (p=10)".
    /// </summary>
    public string Label => $"{Name}  (p={Priority})";

    public SolidColorBrush BadgeBrush
    {
        get
        {
            // An unparsable Color string makes ConvertFromString throw, and the catch falls back
            // to the same colour as the default Color value, so a bad value from settings or the
            // server still yields a badge.
            try { return new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(Color)); }
            catch { return new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x5A, 0x70, 0x90)); }
        }
    }
}

/// <summary>
/// ViewModel for the permissions editor.
///
/// Wires up server communication:
///   - Loads group list from server
///   - Saves permission bits via UpdateServerGroup
///   - Creates/deletes groups via CreateServerGroup/DeleteServerGroup
/// </summary>
public sealed class PermissionsViewModel : ViewModelBase
{
    private readonly NetworkClient? _net;
    private GroupListItem? _selectedGroup;

    // Per-group permission data: groupId -> bool values per permission row
    private readonly Dictionary<long, bool[]> _groupPerms = new();

    /// <summary>
    /// net is optional: with null the editor works offline on defaults and saved settings only, and
    /// every server call is skipped.
    /// </summary>
    public PermissionsViewModel(NetworkClient? net = null)
    {
        _net = net;

        Groups      = new ObservableCollection<GroupListItem>();
        Permissions = new ObservableCollection<PermissionRowViewModel>();

        LoadGroupsCommand   = new RelayCommand(OnLoadGroups);
        SaveCommand         = new RelayCommand(OnSave, CanSave);
        AddGroupCommand     = new RelayCommand(OnAddGroup,    () => !string.IsNullOrWhiteSpace(NewGroupName));
        DeleteGroupCommand  = new RelayCommand(OnDeleteGroup, () => SelectedGroup is not null);
        RenameGroupCommand  = new RelayCommand(OnRenameGroup, () => SelectedGroup is not null && !string.IsNullOrWhiteSpace(NewGroupName));

        // Subscribe to server group list response
        if (_net is not null)
            _net.OnGroupList += OnGroupListReceived;

        // Rows must exist before any group is loaded, since every cached array is sized from
        // Permissions.Count.
        SeedPermissionRows();
    }

    /// <summary>Detach all event subscriptions so this ViewModel can be GC'd.</summary>
    public void Detach()
    {
        // Pairs with the subscription in the constructor; while subscribed, the NetworkClient
        // event keeps this instance reachable.
        if (_net is not null)
            _net.OnGroupList -= OnGroupListReceived;
    }

    public ObservableCollection<GroupListItem>       Groups      { get; }
    public ObservableCollection<PermissionRowViewModel> Permissions { get; }

    public GroupListItem? SelectedGroup
    {
        get => _selectedGroup;
        set
        {
            // Writes the outgoing group's visible checkboxes into the cache before switching, so
            // unsaved edits survive moving between groups.
            if (_selectedGroup is not null)
                SaveCurrentPermsToCache(_selectedGroup.Id);

            Set(ref _selectedGroup, value);
            // Commands whose CanExecute depends on the selection are re-queried after every change
            // of it.
            DeleteGroupCommand.Refresh();
            RenameGroupCommand.Refresh();
            SaveCommand.Refresh();
            // A null selection leaves the rows showing the previous group's values.
            if (value is not null)
                LoadPermissionsForGroup(value.Id);
        }
    }

    private string _newGroupName = "";
    public string NewGroupName
    {
        get => _newGroupName;
        set { Set(ref _newGroupName, value); AddGroupCommand.Refresh(); RenameGroupCommand.Refresh(); }
    }

    private int _newGroupPriority = 10;
    public int NewGroupPriority
    {
        get => _newGroupPriority;
        set => Set(ref _newGroupPriority, value);
    }

    private string _status = "";
    public string Status { get => _status; private set => Set(ref _status, value); }

    // ── Commands ───────────────────────────────────────────────────────────────

    public RelayCommand LoadGroupsCommand  { get; }
    public RelayCommand SaveCommand        { get; }
    public RelayCommand AddGroupCommand    { get; }
    public RelayCommand DeleteGroupCommand { get; }
    public RelayCommand RenameGroupCommand { get; }

    // ── Logic ──────────────────────────────────────────────────────────────────

    private void OnLoadGroups()
    {
        // First load saved groups (or defaults if first run), then refresh from server
        LoadDefaultGroups();
        // Order matters: defaults clear Groups and the cache, saved groups then replace or add by
        // Id, and the server reply arrives last and replaces the list again.
        ApplySavedGroups();
        if (_net is not null) { Status = "Gruppen vom Server werden geladen…"; _net.RequestGroupList(); }
    }

    /// <summary>Merge Settings.SavedGroups into the in-memory group list + perms cache.</summary>
    private void ApplySavedGroups()
    {
        var saved = SettingsService.Instance.Current.SavedGroups;
        if (saved is null || saved.Count == 0) return;

        foreach (var sg in saved)
        {
            // Matching by Id: a saved group with id 2 replaces the default Member item at the same
            // index, so list order is kept.
            var existing = Groups.FirstOrDefault(g => g.Id == sg.Id);
            if (existing is not null)
            {
                // Replace with richer info (name/priority/color come from settings)
                var idx = Groups.IndexOf(existing);
                Groups[idx] = new GroupListItem
                {
                    Id       = sg.Id,
                    Name     = sg.Name,
                    Priority = sg.Priority,
                    Color    = sg.Color,
                };
            }
            else Groups.Add(new GroupListItem { Id = sg.Id, Name = sg.Name, Priority = sg.Priority, Color = sg.Color });

            // Restore permission bits
            int n = Permissions.Count;
            // Saved bits are fitted to the current row count: with 20 rows and 15 saved values,
            // rows 15 to 19 start unchecked, and extra saved values are dropped.
            var perms = new bool[n];
            for (int i = 0; i < n && i < sg.Permissions.Count; i++) perms[i] = sg.Permissions[i];
            // Overwrites any default bits stored under the same id.
            _groupPerms[sg.Id] = perms;
        }
    }

    /// <summary>Persist current group list + permission cache to SettingsService.</summary>
    private void PersistGroupsToSettings()
    {
        // Flushes the visible rows first, so the stored bits include edits that were not yet
        // saved.
        if (SelectedGroup is not null)
            SaveCurrentPermsToCache(SelectedGroup.Id);

        var list = new List<SavedGroup>(Groups.Count);
        foreach (var g in Groups)
        {
            // A group without a cache entry is stored with all permissions off.
            bool[] perms = _groupPerms.TryGetValue(g.Id, out var p) ? p : new bool[Permissions.Count];
            list.Add(new SavedGroup
            {
                Id          = g.Id,
                Name        = g.Name,
                Priority    = g.Priority,
                Color       = g.Color,
                Permissions = perms.ToList(),
            });
        }

        SettingsService.Instance.Update(s => s.SavedGroups = list);
    }

    private void OnGroupListReceived(List<ServerGroupInfo> list)
    {
        // The list is rebuilt through the dispatcher because Groups is bound to the UI.
        Application.Current.Dispatcher.Invoke(() =>
        {
            // The server list replaces all current items, while _groupPerms is left as is, so
            // cached bits still apply to server groups whose id matches a local one.
            Groups.Clear();
            foreach (var g in list)
                Groups.Add(new GroupListItem { ServerId = g.Id, Id = g.Id, Name = g.Name, Priority = g.Priority, Color = g.Color });
            Status = $"{Groups.Count} Gruppen geladen.";
        });
    }

    private void LoadDefaultGroups()
    {
        Groups.Clear();
        _groupPerms.Clear();

        // Must equal the row count from SeedPermissionRows; every index passed to With has to be
        // below it.
        int n = 20; // number of permission bits

        // Static local functions cannot capture locals, so the size is passed in by ref.
        static bool[] AllTrue(ref int n) => Enumerable.Repeat(true, n).ToArray();
        static bool[] With(int[] on, ref int n) { var p = new bool[n]; foreach(var i in on) p[i]=true; return p; }

        // The numbers in each set are row positions from SeedPermissionRows, so reordering those
        // rows changes what every default group grants.
        var defaults = new[]
        {
            // Guest: JOIN_CHANNEL, SPEAK, REACT_MESSAGES
            (new GroupListItem { Id=1, Name="Guest",         Priority=0,   Color="#5A7090" }, With(new[]{0,1,18}, ref n)),
            // Member: + TEXT_CHAT, USE_PRIVILEGE_KEY
            (new GroupListItem { Id=2, Name="Member",        Priority=10,  Color="#22C55E" }, With(new[]{0,1,2,15,18}, ref n)),
            // Moderator: + MOVE, KICK, SERVER_MUTE, ASSIGN_GROUPS, VIEW_BANS, POST_NEWS, MODERATE_REACTIONS
            (new GroupListItem { Id=3, Name="Moderator",     Priority=50,  Color="#3B82F6" }, With(new[]{0,1,2,3,4,9,11,13,15,17,18,19}, ref n)),
            // Admin: everything except CREATE_PRIVILEGE_KEY
            (new GroupListItem { Id=4, Name="Admin",         Priority=90,  Color="#F59E0B" }, With(new[]{0,1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,17,18,19}, ref n)),
            // Server Owner: all 20 bits
            (new GroupListItem { Id=5, Name="Server Owner",  Priority=100, Color="#EF4444" }, AllTrue(ref n)),
        };

        foreach (var (g, p) in defaults) { Groups.Add(g); _groupPerms[g.Id] = p; }
        Status = _net is null ? "Standardgruppen (offline)." : "Standardgruppen – Server wird abgefragt…";
    }

    private void LoadPermissionsForGroup(long groupId)
    {
        // An unknown id shows all rows unchecked, and a shorter array leaves the remaining rows
        // unchecked too. Inherited and Source are cleared because this editor fills in only direct
        // grants.
        bool[] granted = _groupPerms.TryGetValue(groupId, out var p) ? p : new bool[Permissions.Count];
        for (int i = 0; i < Permissions.Count; i++)
        {
            Permissions[i].Granted   = i < granted.Length && granted[i];
            Permissions[i].Inherited = false;
            Permissions[i].Source    = "";
        }
        var grp = Groups.FirstOrDefault(g => g.Id == groupId);
        Status  = "Berechtigungen für: " + (grp?.Name ?? $"#{groupId}");
    }

    private void SaveCurrentPermsToCache(long groupId)
    {
        // A fresh array is stored each time, so the cache holds a snapshot rather than a live view
        // of the rows.
        var bits = new bool[Permissions.Count];
        for (int i = 0; i < Permissions.Count; i++) bits[i] = Permissions[i].Granted;
        _groupPerms[groupId] = bits;
    }

    private bool CanSave() => SelectedGroup is not null;

    private void OnSave()
    {
        if (SelectedGroup is null) return;
        SaveCurrentPermsToCache(SelectedGroup.Id);

        // Build bitmask from current permissions
        uint bits = 0;
        // Row i sets bit i, and rows past 31 would not fit in the uint. Example: Guest's rows 0, 1
        // and 18 give 1 + 2 + 262144 = 262147.
        for (int i = 0; i < Permissions.Count && i < 32; i++)
            if (Permissions[i].Granted) bits |= 1u << i;

        // The mask goes to the server before settings are written; offline only the local copy is
        // kept.
        if (_net is not null)
            _net.UpdateServerGroup((uint)SelectedGroup.Id, SelectedGroup.Name, SelectedGroup.Priority, SelectedGroup.Color, bits);

        PersistGroupsToSettings();
        Status = "'" + SelectedGroup.Name + "' gespeichert.";
    }

    private void OnAddGroup()
    {
        if (string.IsNullOrWhiteSpace(NewGroupName)) return;
        // The server request and the local insert are independent, and the local item keeps
        // GroupListItem's default colour, which matches the colour sent.
        _net?.CreateServerGroup(NewGroupName, NewGroupPriority, "#5A7090");
        // The local id is the current maximum plus 1, or 100 when the list is empty. For example,
        // defaults 1–5 give 6. Online, the group list requested below replaces it with the
        // server's group and id.
        long id = Groups.Count == 0 ? 100 : Groups.Max(g => g.Id) + 1;
        Groups.Add(new GroupListItem { Id = id, Name = NewGroupName, Priority = NewGroupPriority });
        _groupPerms[id] = new bool[Permissions.Count]; // all false
        PersistGroupsToSettings();
        Status = "Gruppe '" + NewGroupName + "' erstellt.";
        // Clearing the name also disables AddGroupCommand through the NewGroupName setter.
        NewGroupName = "";
        _net?.RequestGroupList();
    }

    private void OnRenameGroup()
    {
        if (SelectedGroup is null || string.IsNullOrWhiteSpace(NewGroupName)) return;
        // The bitmask is built from the group's rows as in OnSave, so the rename keeps its
        // permissions on the server.
        uint bits = 0;
        for (int i = 0; i < Permissions.Count && i < 32; i++)
            if (Permissions[i].Granted) bits |= 1u << i;
        _net?.UpdateServerGroup((uint)SelectedGroup.Id, NewGroupName, SelectedGroup.Priority, SelectedGroup.Color, bits);
        int idx = Groups.IndexOf(SelectedGroup);
        if (idx >= 0)
        {
            var old = Groups[idx];
            // GroupListItem properties are init-only, so a rename swaps in a new item with the
            // same id, priority and colour.
            Groups[idx] = new GroupListItem { Id = old.Id, Name = NewGroupName, Priority = old.Priority, Color = old.Color };
            // Reselecting runs the setter: the rows are cached under the unchanged id and reloaded
            // from it, so the checkboxes stay as they were.
            SelectedGroup = Groups[idx];
        }
        PersistGroupsToSettings();
        Status = "Gruppe umbenannt zu '" + NewGroupName + "'.";
        NewGroupName = "";
        // Refresh group list from server to confirm rename persisted
        _net?.RequestGroupList();
    }

    private void OnDeleteGroup()
    {
        if (SelectedGroup is null) return;
        _net?.DeleteServerGroup((uint)SelectedGroup.Id);
        _groupPerms.Remove(SelectedGroup.Id);
        Groups.Remove(SelectedGroup);
        // Clearing the selection re-queries Delete, Rename and Save so they become disabled.
        SelectedGroup = null;
        PersistGroupsToSettings();
        Status = "Gruppe gelöscht.";
    }

    private void SeedPermissionRows()
    {
        // The order here fixes each permission's bit index: JOIN_CHANNEL is bit 0 and
        // MODERATE_REACTIONS is bit 19, and both the defaults and the server mask rely on that.
        var perms = new[]
        {
            ("JOIN_CHANNEL",         "Kanal betreten"),
            ("SPEAK",                "Sprache übertragen"),
            ("TEXT_CHAT",            "Textnachrichten senden"),
            ("MOVE_USERS",           "Benutzer in andere Kanäle verschieben"),
            ("KICK_USERS",           "Benutzer vom Server kicken"),
            ("BAN_USERS",            "IP-Adressen sperren"),
            ("CREATE_CHANNELS",      "Neue Kanäle erstellen"),
            ("DELETE_CHANNELS",      "Kanäle löschen"),
            ("EDIT_CHANNELS",        "Kanäle umbenennen / konfigurieren"),
            ("SERVER_MUTE",          "Andere Benutzer stumm schalten"),
            ("MANAGE_ROLES",         "Servergruppen zuweisen / entfernen"),
            ("ASSIGN_GROUPS",        "Gruppen an andere zuweisen"),
            ("ADMIN_CONSOLE",        "Admin-Konsole verwenden"),
            ("VIEW_BANS",            "Bannliste einsehen"),
            ("MANAGE_BANS",          "Bans hinzufügen / entfernen"),
            ("USE_PRIVILEGE_KEY",    "Privilege-Keys einlösen"),
            ("CREATE_PRIVILEGE_KEY", "Privilege-Keys erstellen (Owner)"),
            ("POST_NEWS",            "In Ankündigungskanälen schreiben"),
            ("REACT_MESSAGES",       "Nachrichten liken / reagieren"),
            ("MODERATE_REACTIONS",   "Reaktionen von Nachrichten entfernen"),
        };

        foreach (var (name, desc) in perms)
            Permissions.Add(new PermissionRowViewModel { Name = name, Description = desc });
    }
}
