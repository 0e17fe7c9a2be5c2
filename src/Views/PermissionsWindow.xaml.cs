/*
 * Window for permission groups, backed by a PermissionsViewModel built from the optional network
 * client. Groups start loading in the constructor, before the window is shown. The view model is
 * detached when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Network = GaldaRen.WPF.Network;
using GaldaRen.WPF.Helpers;
using GaldaRen.WPF.ViewModels;

namespace GaldaRen.WPF.Views;

public partial class PermissionsWindow : Window
{
    private readonly PermissionsViewModel _vm;

    public PermissionsWindow(Network.NetworkClient? net = null)
    {
        InitializeComponent();
        WindowHelper.EnableRoundedCorners(this, false);
        _vm = new PermissionsViewModel(net);
        DataContext = _vm;
        _vm.LoadGroupsCommand.Execute(null);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Runs before base.OnClosed, which raises the Closed event.
        _vm.Detach();
        base.OnClosed(e);
    }

    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
