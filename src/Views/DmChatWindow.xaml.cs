/*
 * Shows a one-to-one message window with one partner, rendering each message as a DmBubble in the
 * bound Messages collection. Incoming text enters through ReceiveMessage, and outgoing text from
 * Enter or the Send button passes through SendMessage, which sends it to the partner's client id
 * before adding the bubble locally. Both paths scroll to the newest bubble.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GaldaRen.WPF.Helpers;
using GaldaRen.WPF.Network;

namespace GaldaRen.WPF.Views;

/// <summary>
/// Display model for one bubble: alignment, color, sender visibility and time text are all computed
/// from IsOwn and Timestamp, so a bubble's look is fixed once it is created.
/// </summary>
public sealed class DmBubble : INotifyPropertyChanged
{
    public string  Sender    { get; init; } = "";
    public string  Text      { get; init; } = "";
    public bool    IsOwn     { get; init; }
    public DateTime Timestamp { get; init; } = DateTime.Now;

    public string TimeStr => Timestamp.ToString("HH:mm");

    // Right-aligned for own messages, left-aligned for others
    public System.Windows.HorizontalAlignment HAlign =>
        IsOwn ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;

    // Blue bubble for own, dark-accent for others
    public System.Windows.Media.Color BubbleColor =>
        IsOwn
            ? System.Windows.Media.Color.FromRgb(30, 80, 180)
            : System.Windows.Media.Color.FromRgb(26, 43, 60);

    public Visibility SenderVisibility =>
        IsOwn ? Visibility.Collapsed : Visibility.Visible;

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Private DM chat window — Telegram-style bubbles, receives routed messages.
/// </summary>
public partial class DmChatWindow : Window
{
    private readonly uint  _partnerClientId;
    private readonly string _partnerNick;
    private readonly NetworkClient _net;

    public ObservableCollection<DmBubble> Messages { get; } = new();

    /// <summary>
    /// The partner id is the target of every send, while the nickname only feeds the custom title
    /// text and the window Title.
    /// </summary>
    public DmChatWindow(uint partnerClientId, string partnerNick, NetworkClient net)
    {
        _partnerClientId = partnerClientId;
        _partnerNick     = partnerNick;
        _net             = net;

        InitializeComponent();
        WindowHelper.EnableRoundedCorners(this, false);
        TitleText.Text = $"DM  ·  {_partnerNick}";
        MsgList.ItemsSource = Messages;
        Title = $"DM – {_partnerNick}";
    }

    /// <summary>Called when a DM arrives from this partner.</summary>
    public void ReceiveMessage(string fromNick, string text)
    {
        Messages.Add(new DmBubble { Sender = fromNick, Text = text, IsOwn = false, Timestamp = DateTime.Now });
        MsgScroll.ScrollToBottom();

        if (!IsActive)
            FlashTaskbar();
    }

    // ── Input handling ────────────────────────────────────────────────────────

    private void Send_Click(object sender, RoutedEventArgs e) => SendMessage();

    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Plain Enter sends and is marked handled, so the TextBox does not process that key;
        // Shift+Enter is left to the TextBox's own handling.
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            SendMessage();
            e.Handled = true;
        }
    }

    private void SendMessage()
    {
        var text = InputBox.Text.Trim();
        // Whitespace-only input is dropped after trimming, so nothing is sent or shown.
        if (string.IsNullOrEmpty(text)) return;

        _net.SendDirectMessage(_partnerClientId, text);
        // The own bubble is added right after the send call, without waiting for any reply, and
        // holds the trimmed text.
        Messages.Add(new DmBubble { Sender = "You", Text = text, IsOwn = true, Timestamp = DateTime.Now });
        InputBox.Text = "";
        MsgScroll.ScrollToBottom();
    }

    // ── Window chrome ─────────────────────────────────────────────────────────

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 1)
            DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    // ── Taskbar flash when hidden behind other windows ────────────────────────

    private void FlashTaskbar()
    {
        // Strips an existing marker before adding one, so repeated messages keep a single "[NEW] "
        // prefix; for example, "[NEW] DM – X" first becomes "DM – X".
        var orig = Title.StartsWith("[NEW] ") ? Title.Substring("[NEW] ".Length) : Title;
        Title = "[NEW] " + orig;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // Each call starts its own two-second timer, which restores the unmarked title once and
        // then stops itself.
        timer.Tick += (_, _) => { Title = orig; timer.Stop(); };
        timer.Start();
    }
}
