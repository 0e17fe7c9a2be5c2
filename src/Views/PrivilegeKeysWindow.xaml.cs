using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using GaldaRen.WPF.Helpers;
using GaldaRen.WPF.Models;
using GaldaRen.WPF.Network;

namespace GaldaRen.WPF.Views;

/// <summary>
/// Lists, creates and revokes the server's privilege keys straight over NetworkClient; after each
/// change the list is asked for again.
/// </summary>
public partial class PrivilegeKeysWindow : Window
{
    private readonly NetworkClient _net;

    public ObservableCollection<PrivilegeKeyInfo> Keys { get; } = new();

    public PrivilegeKeysWindow(NetworkClient net)
    {
        _net = net;
        InitializeComponent();
        WindowHelper.EnableRoundedCorners(this, false);
        KeyList.ItemsSource = Keys;
        RoleBox.ItemsSource = Enum.GetValues<UserRole>();
        RoleBox.SelectedItem = UserRole.Member;

        // Subscribed before the first request so its reply is not missed, and removed on close so
        // a list that arrives later does not touch a closed window.
        _net.OnPrivilegeKeyList += OnKeyList;
        Closed += (_, _) => _net.OnPrivilegeKeyList -= OnKeyList;
        _net.RequestPrivilegeKeyList();
    }

    /// <summary>The list arrives on the network thread.</summary>
    private void OnKeyList(List<PrivilegeKeyInfo> list) => Dispatcher.Invoke(() =>
    {
        // Each list replaces every shown key; an empty list clears the window.
        Keys.Clear();
        foreach (var k in list) Keys.Add(k);
    });

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no role is picked.
        if (RoleBox.SelectedItem is not UserRole role) return;
        // The description is trimmed; an empty one is still sent.
        _net.CreatePrivilegeKey(role, DescBox.Text.Trim());
        DescBox.Text = "";
        _net.RequestPrivilegeKeyList();
    }

    private void Revoke_Click(object sender, RoutedEventArgs e)
    {
        if (KeyList.SelectedItem is not PrivilegeKeyInfo key) return;
        _net.RevokePrivilegeKey(key.Token);
        _net.RequestPrivilegeKeyList();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (KeyList.SelectedItem is PrivilegeKeyInfo key && !string.IsNullOrEmpty(key.Token))
            Clipboard.SetText(key.Token);
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => _net.RequestPrivilegeKeyList();

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
