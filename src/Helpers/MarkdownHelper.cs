/*
 * Renders a small Markdown subset into a TextBlock through two attached properties. Setting
 * MarkdownText, or changing the MarkdownRefresh counter, clears the block's Inlines, splits the
 * text on '\n' and passes each line to AppendLine, with a LineBreak between lines. AppendLine
 * turns a heading or a "> " blockquote into a styled Span. ParseInline splits the rest with one
 * regex into bold, italic, strikethrough, code and image-key inlines. Image keys are looked up in
 * FileCache, and a missing entry shows placeholder text until a refresh renders the block again.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GaldaRen.WPF.Services;

namespace GaldaRen.WPF.Helpers;

/// <summary>
/// Attached property helper that renders a subset of Markdown into a TextBlock's Inlines.
/// Usage: helpers:MarkdownHelper.MarkdownText="**bold** *italic* `code`"
/// </summary>
public static class MarkdownHelper
{
    /// <summary>
    /// The change callback runs only when the stored string actually changes, so assigning the same
    /// text again does not re-render; MarkdownRefresh covers that case.
    /// </summary>
    public static readonly DependencyProperty MarkdownTextProperty =
        DependencyProperty.RegisterAttached(
            "MarkdownText", typeof(string), typeof(MarkdownHelper),
            new PropertyMetadata(null, OnMarkdownTextChanged));

    // Increment this to force a TextBlock to re-render its cached markdown
    // (e.g. after an image resolves asynchronously).
    public static readonly DependencyProperty MarkdownRefreshProperty =
        DependencyProperty.RegisterAttached(
            "MarkdownRefresh", typeof(int), typeof(MarkdownHelper),
            new PropertyMetadata(0, OnMarkdownRefreshChanged));

    public static void SetMarkdownText(TextBlock element, string? value) =>
        element.SetValue(MarkdownTextProperty, value);

    public static string? GetMarkdownText(TextBlock element) =>
        (string?)element.GetValue(MarkdownTextProperty);

    public static void SetMarkdownRefresh(TextBlock element, int value) =>
        element.SetValue(MarkdownRefreshProperty, value);

    public static int GetMarkdownRefresh(TextBlock element) =>
        (int)element.GetValue(MarkdownRefreshProperty);

    /// <summary>
    /// Re-renders from the current MarkdownText with the same line loop as OnMarkdownTextChanged;
    /// the counter's value itself is never read, only the fact that it changed.
    /// </summary>
    private static void OnMarkdownRefreshChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock tb) return;
        var markdown = GetMarkdownText(tb);
        if (markdown is null) return;
        tb.Inlines.Clear();
        foreach (var line in markdown.Split('\n'))
        {
            if (tb.Inlines.Count > 0) tb.Inlines.Add(new LineBreak());
            AppendLine(tb.Inlines, line);
        }
    }

    private static void OnMarkdownTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock tb) return;
        tb.Inlines.Clear();
        // Inlines are cleared before this check so that null or empty text leaves the block blank
        // instead of keeping the old content.
        if (e.NewValue is not string md || string.IsNullOrEmpty(md)) return;

        foreach (var line in md.Split('\n'))
        {
            // A break is added only once something has been rendered, so leading lines that
            // produce no inlines, such as blank ones, are dropped; a line ending in an image
            // already ends in a LineBreak, so the next line follows a blank gap.
            if (tb.Inlines.Count > 0)
                tb.Inlines.Add(new LineBreak());
            AppendLine(tb.Inlines, line);
        }
    }

    private static void AppendLine(InlineCollection inlines, string line)
    {
        // Headings
        int level = 0;
        string text = line;
        // Counts and strips every leading '#'. "## Title" gives level 2, size 15.5 and text
        // "Title"; "####x" or "#x" fails the test below and is rendered from the untouched line,
        // hashes included.
        while (text.StartsWith('#')) { level++; text = text[1..]; }
        if (level > 0 && level <= 3 && text.StartsWith(' '))
        {
            double[] sizes = { 18, 15.5, 13.5 };
            var span = new Span { FontSize = sizes[level - 1], FontWeight = FontWeights.Bold };
            ParseInline(span.Inlines, text[1..]);
            inlines.Add(span);
            return;
        }

        // Blockquote
        if (line.StartsWith("> "))
        {
            // Needs the space after '>'; a line of just ">" is parsed as ordinary text.
            var span = new Span
            {
                Foreground = new SolidColorBrush(Color.FromRgb(0x8a, 0xa8, 0xc8)),
                FontStyle  = FontStyles.Italic
            };
            ParseInline(span.Inlines, line[2..]);
            inlines.Add(span);
            return;
        }

        ParseInline(inlines, line);
    }

    /// <summary>
    /// Bold is listed before italic so "**a**" is not read as italic around "*a*". Lazy bodies stop
    /// at the nearest closing marker, so "*a* *b*" yields two italics. Groups 2 to 6 hold the bold,
    /// italic, strike, code and image-key bodies, and the key runs up to the first ']'.
    /// </summary>
    private static readonly Regex _tokenRe = new(
        @"(\*\*(.+?)\*\*|\*(.+?)\*|~~(.+?)~~|`(.+?)`|\[img:([^\]]+)\])",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Matched bodies become single Runs and are not parsed again, so markup nested inside another
    /// token is shown literally.
    /// </summary>
    private static void ParseInline(InlineCollection inlines, string text)
    {
        int pos = 0;
        foreach (Match m in _tokenRe.Matches(text))
        {
            if (m.Index > pos)
                inlines.Add(new Run(text[pos..m.Index]));

            if (m.Groups[2].Success)
                inlines.Add(new Bold(new Run(m.Groups[2].Value)));
            else if (m.Groups[3].Success)
                inlines.Add(new Italic(new Run(m.Groups[3].Value)));
            else if (m.Groups[4].Success)
                inlines.Add(new Run(m.Groups[4].Value) { TextDecorations = TextDecorations.Strikethrough });
            else if (m.Groups[5].Success)
            {
                inlines.Add(new Run(m.Groups[5].Value)
                {
                    FontFamily = new FontFamily("Consolas"),
                    Background = new SolidColorBrush(Color.FromArgb(0x3c, 0x3b, 0x82, 0xf6)),
                    Foreground = new SolidColorBrush(Color.FromRgb(0xa0, 0xd0, 0xff)),
                });
            }
            else if (m.Groups[6].Success)
            {
                // Inline image — shown as a block, not truly inline
                string imgKey = m.Groups[6].Value;
                // A null result is treated as not yet cached and gets placeholder text.
                var imgData   = FileCache.TryGet(imgKey);

                // Ensure it starts on a fresh line if not already
                if (inlines.Count > 0 && inlines.LastInline is not LineBreak)
                    inlines.Add(new LineBreak());

                if (imgData is not null)
                {
                    try
                    {
                        // Undecodable bytes throw here and fall through to the text fallback
                        // below.
                        var bmp = LoadBitmap(imgData);
                        var img = new System.Windows.Controls.Image
                        {
                            Source = bmp,
                            MaxHeight = 200,
                            MaxWidth  = 320,
                            Stretch   = System.Windows.Media.Stretch.Uniform,
                            Margin    = new Thickness(0, 4, 0, 4),
                            Cursor    = System.Windows.Input.Cursors.Hand
                        };
                        var capturedData = imgData;
                        img.MouseLeftButtonDown += (_, _) => OpenImageViewer(capturedData);
                        inlines.Add(new InlineUIContainer(img) { BaselineAlignment = BaselineAlignment.Bottom });
                    }
                    catch
                    {
                        // Fallback: render as text link
                        inlines.Add(new Run($"🖼 {imgKey}")
                            { Foreground = new SolidColorBrush(Color.FromRgb(0x5B, 0x9B, 0xD6)) });
                    }
                }
                else
                {
                    // Not yet in cache — show as italic link text
                    inlines.Add(new Run($"🖼 {imgKey}")
                        { Foreground = new SolidColorBrush(Color.FromRgb(0x5B, 0x9B, 0xD6)),
                          FontStyle  = FontStyles.Italic });
                }

                // Closes the image block so text after the token starts on its own line.
                inlines.Add(new LineBreak());
            }

            pos = m.Index + m.Length;
        }

        if (pos < text.Length)
            inlines.Add(new Run(text[pos..]));
    }
    /// <summary>
    /// OnLoad reads the whole stream during EndInit, so the bitmap no longer depends on the
    /// MemoryStream, and Freeze makes it read-only and usable from other threads. Each call decodes
    /// the bytes anew.
    /// </summary>
    internal static BitmapImage LoadBitmap(byte[] data)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.StreamSource = new MemoryStream(data);
        bmp.CacheOption  = BitmapCacheOption.OnLoad;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Shows the image in a maximised, topmost, borderless overlay; ShowDialog blocks until a click
    /// or Escape closes it, and any failure is swallowed so nothing appears.
    /// </summary>
    private static void OpenImageViewer(byte[] data)
    {
        try
        {
            var bmp = LoadBitmap(data);
            var win = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = new SolidColorBrush(Color.FromArgb(0xdc, 0x00, 0x00, 0x00)),
                WindowState = WindowState.Maximized,
                Topmost = true,
                ShowInTaskbar = false
            };
            var img = new System.Windows.Controls.Image
            {
                Source = bmp,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new Thickness(40)
            };
            win.Content = img;
            win.MouseLeftButtonDown += (_, _) => win.Close();
            win.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) win.Close(); };
            win.ShowDialog();
        }
        catch { }
    }
}
