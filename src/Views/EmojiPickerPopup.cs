using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace GaldaRen.WPF.Views;

/// <summary>
/// Emoji palette popup. Reusable for any <see cref="TextBox"/> chat input — click an
/// emoji and it's inserted at the caret, exactly like the main channel chat.
/// </summary>
public sealed class EmojiPickerPopup : Popup
{
    /// <summary>Curated emoji set shared by every chat surface.</summary>
    private static readonly string[] Emojis =
    [
        "😀","😄","😂","🤣","😊","😍","🥰","😎","🤔","😢","😡","🥳","😴","🤩","😇",
        "👋","👍","👎","🙌","🤝","❤️","🔥","✅","⚡","🎉","🎮","🎵","🎸","🏆","⭐",
        "🌙","☀️","🌈","💀","👻","🤖","💯","🔑","🛡","⚔️","🗡","🏹","🎯","💣","💥",
        "🌊","🌟","💤","📢","📣"
    ];

    private readonly Action<string> _onEmoji;

    /// <summary>Picker that inserts into a plain <see cref="TextBox"/> at its caret.</summary>
    public EmojiPickerPopup(TextBox target) : this(emoji =>
    {
        // The emoji is inserted at the caret and the caret moves past it by emoji.Length UTF-16
        // units. For example, a two-unit emoji at index 3 leaves the caret at 5.
        int at = target.CaretIndex;
        target.Text = target.Text.Insert(at, emoji);
        target.CaretIndex = at + emoji.Length;
        target.Focus();
        // Assigning Text programmatically may not push a binding whose trigger is LostFocus, so
        // the source is updated explicitly.
        target.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }) { }

    /// <summary>Picker that inserts into a <see cref="WysiwygEditor"/> (rich-text chat input).</summary>
    public EmojiPickerPopup(WysiwygEditor editor) : this(editor.InsertTextAtCaret) { }

    private EmojiPickerPopup(Action<string> onEmoji)
    {
        _onEmoji       = onEmoji;
        // Top placement opens the palette above the input it serves.
        Placement      = PlacementMode.Top;
        AllowsTransparency = true;
        // StaysOpen false closes the palette on any outside click. A pick also closes it
        // explicitly.
        StaysOpen      = false;
        PopupAnimation = PopupAnimation.Fade;

        // A width of 280 fits seven 38-pixel buttons per row, 266 pixels in all, so the 50 emojis
        // fill eight rows.
        var wrap = new WrapPanel { Width = 280, Background = Brushes.Transparent };

        var border = new Border
        {
            Background      = new SolidColorBrush(Color.FromRgb(17,  24,  39)),
            BorderBrush     = new SolidColorBrush(Color.FromRgb(30,  45,  69)),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(10),
            Padding         = new Thickness(8),
            Child           = wrap,
            Effect          = new DropShadowEffect
            {
                Color      = Colors.Black,
                BlurRadius = 20,
                ShadowDepth= 4,
                Opacity    = 0.6
            }
        };

        Child = border;

        foreach (var emoji in Emojis)
        {
            var btn = new Button
            {
                Content         = emoji,
                FontSize        = 20,
                Width           = 38,
                Height          = 38,
                Background      = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor          = System.Windows.Input.Cursors.Hand,
                ToolTip         = emoji,
            };
            // A per-iteration local gives each handler its own emoji.
            var captured = emoji;
            btn.Click += (_, _) => { _onEmoji(captured); IsOpen = false; };
            wrap.Children.Add(btn);
        }
    }
}
