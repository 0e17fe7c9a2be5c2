/*
 * Modal prompt for a channel password. Enter or the OK handler copies the PasswordBox text into
 * Password and sets DialogResult to true, which closes the dialog. Escape or the Cancel handler
 * sets DialogResult to false. The title bar drags the window.
 */
using System.Windows;
using System.Windows.Input;
using GaldaRen.WPF.Helpers;

namespace GaldaRen.WPF.Views
{
    public partial class ChannelPasswordDialog : Window
    {
        /// <summary>
        /// Stays empty unless Ok_Click ran, so callers should read it only after a true
        /// DialogResult.
        /// </summary>
        public string Password { get; private set; } = "";

        public ChannelPasswordDialog()
        {
            InitializeComponent();
            WindowHelper.EnableRoundedCorners(this);
            // Focus is set once the window has loaded, so the user can type the password at once.
            Loaded += (_, _) => PwBox.Focus();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void PwBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)      Ok_Click(sender, e);
            if (e.Key == Key.Escape) Cancel_Click(sender, e);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Password     = PwBox.Password;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
