using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using GaldaRen.WPF.Helpers;
using GaldaRen.WPF.Models;
using GaldaRen.WPF.Network;

namespace GaldaRen.WPF.Views;

/// <summary>
/// Lists the virtual servers and starts or stops the selected one straight over NetworkClient;
/// after each change the list is asked for again.
/// </summary>
public partial class VirtualServersWindow : Window
{
    private readonly NetworkClient _net;

    public ObservableCollection<VServerInfo> Servers { get; } = new();

    public VirtualServersWindow(NetworkClient net)
    {
        _net = net;
        InitializeComponent();
        WindowHelper.EnableRoundedCorners(this, false);
        ServerList.ItemsSource = Servers;

        // Subscribed before the first request so its reply is not missed, and removed on close so
        // a list that arrives later does not touch a closed window.
        _net.OnVServerList += OnServerList;
        Closed += (_, _) => _net.OnVServerList -= OnServerList;
        _net.RequestVServerList();
    }

    /// <summary>The list arrives on the network thread.</summary>
    private void OnServerList(List<VServerInfo> list) => Dispatcher.Invoke(() =>
    {
        // Each list replaces every shown server; an empty list clears the window.
        Servers.Clear();
        foreach (var s in list) Servers.Add(s);
    });

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no server is selected. Only the id is sent, so the shown state may lag
        // until the new list arrives.
        if (ServerList.SelectedItem is not VServerInfo vs) return;
        _net.StartVServer(vs.Id);
        _net.RequestVServerList();
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (ServerList.SelectedItem is not VServerInfo vs) return;
        _net.StopVServer(vs.Id);
        _net.RequestVServerList();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => _net.RequestVServerList();

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
