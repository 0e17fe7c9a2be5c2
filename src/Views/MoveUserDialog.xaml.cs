using System.Windows;
using GaldaRen.WPF.Models;

namespace GaldaRen.WPF.Views;

/// <summary>
/// Chooses the channel a user is moved to, from the channels the client knows.
/// </summary>
public partial class MoveUserDialog : Window
{
    /// <summary>
    /// Set only when the dialog ends through Move with a channel selected.
    /// </summary>
    public ushort ChannelId { get; private set; }

    public MoveUserDialog(string nickname, IEnumerable<ChannelInfo> channels)
    {
        InitializeComponent();
        Helpers.WindowHelper.EnableRoundedCorners(this, false);
        TitleText.Text = $"Move {nickname} to…";
        ChannelList.ItemsSource = channels;
    }

    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Move_Click(object sender, RoutedEventArgs e)
    {
        if (ChannelList.SelectedItem is not ChannelInfo channel) return;
        ChannelId    = channel.ChannelId;
        DialogResult = true;
    }
}
