using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace GaldaRen.WPF.Views
{
    public partial class WysiwygEditor : System.Windows.Controls.UserControl
    {
        // -- Dependency-Properties ---------------------------------------------

        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(WysiwygEditor),
                new PropertyMetadata(""));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(nameof(Text), typeof(string), typeof(WysiwygEditor),
                new FrameworkPropertyMetadata("",
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnTextPropertyChanged));

        public static readonly DependencyProperty SubmitOnEnterProperty =
            DependencyProperty.Register(nameof(SubmitOnEnter), typeof(bool), typeof(WysiwygEditor),
                new PropertyMetadata(false));

        public string Placeholder
        {
            get => (string)GetValue(PlaceholderProperty);
            set => SetValue(PlaceholderProperty, value);
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        private bool _updatingText;

        private static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is WysiwygEditor wysiwyg && !wysiwyg._updatingText)
                wysiwyg.SetPlainText((string)e.NewValue ?? "");
        }

        public bool SubmitOnEnter
        {
            get => (bool)GetValue(SubmitOnEnterProperty);
            set => SetValue(SubmitOnEnterProperty, value);
        }

        // -- Event ------------------------------------------------------------

        public event EventHandler? SubmitRequested;

        // -- Konstruktor ------------------------------------------------------

        public WysiwygEditor()
        {
            InitializeComponent();
            Editor.Document.Blocks.Clear();
        }

        // -- Markdown extrahieren ---------------------------------------------

        /// <summary>Wandelt FlowDocument-Inhalt zurück in Markdown (**bold**, *italic*, `code`).</summary>
        public string GetMarkdown()
        {
            var sb = new StringBuilder();
            foreach (var block in Editor.Document.Blocks)
            {
                if (block is not Paragraph para) continue;
                foreach (Inline inline in para.Inlines)
                    sb.Append(InlineToMarkdown(inline));
                sb.AppendLine();
            }
            return sb.ToString().TrimEnd();
        }

        // -- Markdown setzen --------------------------------------------------

        /// <summary>Setzt reinen Text als einzige Paragraph-Zeile (kein Markdown-Parsing nötig bei Neuset-up).</summary>
        public void SetPlainText(string text)
        {
            _updatingText = true;
            try
            {
                Editor.Document.Blocks.Clear();
                if (!string.IsNullOrEmpty(text))
                {
                    var para = new Paragraph();
                    para.Inlines.Add(new Run(text));
                    Editor.Document.Blocks.Add(para);
                }
                UpdatePlaceholder();
            }
            finally { _updatingText = false; }
        }

        public void Clear()
        {
            _updatingText = true;
            try
            {
                Editor.Document.Blocks.Clear();
                UpdatePlaceholder();
            }
            finally { _updatingText = false; }
        }

        public void InsertTextAtCaret(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Editor.CaretPosition.InsertTextInRun(text);
            Editor.Focus();
        }

        public bool IsEmpty
        {
            get
            {
                var doc = Editor.Document;
                if (doc is null) return true;
                return string.IsNullOrWhiteSpace(new TextRange(doc.ContentStart, doc.ContentEnd).Text);
            }
        }

        // -- Toolbar-Actions --------------------------------------------------

        private void Bold_Click(object sender, RoutedEventArgs e)
        {
            EditingCommands.ToggleBold.Execute(null, Editor);
            Editor.Focus();
        }

        private void Italic_Click(object sender, RoutedEventArgs e)
        {
            EditingCommands.ToggleItalic.Execute(null, Editor);
            Editor.Focus();
        }

        private void Underline_Click(object sender, RoutedEventArgs e)
        {
            EditingCommands.ToggleUnderline.Execute(null, Editor);
            Editor.Focus();
        }

        private void Code_Click(object sender, RoutedEventArgs e)
        {
            var sel = Editor.Selection;
            if (!sel.IsEmpty)
            {
                var fontProp = sel.GetPropertyValue(TextElement.FontFamilyProperty) as FontFamily;
                bool isCode = fontProp?.Source?.Contains("Consolas") == true
                           || fontProp?.Source?.Contains("Courier") == true;
                sel.ApplyPropertyValue(TextElement.FontFamilyProperty,
                    isCode ? new FontFamily("Segoe UI") : new FontFamily("Consolas"));
                sel.ApplyPropertyValue(TextElement.ForegroundProperty,
                    isCode ? new SolidColorBrush(Color.FromRgb(200, 216, 238))
                           : new SolidColorBrush(Color.FromRgb(125, 211, 252)));
            }
            Editor.Focus();
        }

        // -- Tastatur ----------------------------------------------------------

        private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.B && Keyboard.Modifiers == ModifierKeys.Control)
            { EditingCommands.ToggleBold.Execute(null, Editor); e.Handled = true; return; }
            if (e.Key == Key.I && Keyboard.Modifiers == ModifierKeys.Control)
            { EditingCommands.ToggleItalic.Execute(null, Editor); e.Handled = true; return; }
            if (e.Key == Key.U && Keyboard.Modifiers == ModifierKeys.Control)
            { EditingCommands.ToggleUnderline.Execute(null, Editor); e.Handled = true; return; }
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            { SubmitRequested?.Invoke(this, EventArgs.Empty); e.Handled = true; return; }
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None && SubmitOnEnter)
            { SubmitRequested?.Invoke(this, EventArgs.Empty); e.Handled = true; return; }
        }

        private void Editor_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePlaceholder();
            UpdateToolbarState();
            if (!_updatingText)
            {
                _updatingText = true;
                try { SetCurrentValue(TextProperty, GetMarkdown()); }
                finally { _updatingText = false; }
            }
        }

        // -- Hilfsmethoden -----------------------------------------------------

        private void UpdatePlaceholder()
        {
            PlaceholderText.Visibility = IsEmpty
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }

        private void UpdateToolbarState()
        {
            var sel = Editor.Selection;
            if (sel is null) return;

            // Bold
            var boldVal = sel.GetPropertyValue(TextElement.FontWeightProperty);
            BoldBtn.IsChecked = boldVal is FontWeight fw && fw == FontWeights.Bold;

            // Italic
            var italicVal = sel.GetPropertyValue(TextElement.FontStyleProperty);
            ItalicBtn.IsChecked = italicVal is FontStyle fs && fs == FontStyles.Italic;

            // Underline
            var underlineVal = sel.GetPropertyValue(Inline.TextDecorationsProperty);
            UnderlineBtn.IsChecked = underlineVal is TextDecorationCollection tdc && tdc.Count > 0;

            // Code (Consolas)
            var fontVal = sel.GetPropertyValue(TextElement.FontFamilyProperty) as FontFamily;
            CodeBtn.IsChecked = fontVal?.Source?.Contains("Consolas") == true
                             || fontVal?.Source?.Contains("Courier")  == true;
        }

        /// <summary>Rekonstruiert Markdown aus einem Inline-Element.</summary>
        private static string InlineToMarkdown(Inline inline)
        {
            if (inline is Run run)
            {
                string txt = run.Text;
                if (string.IsNullOrEmpty(txt)) return "";

                bool bold   = run.FontWeight == FontWeights.Bold;
                bool italic = run.FontStyle  == FontStyles.Italic;
                bool underl = run.TextDecorations?.Count > 0;
                bool code   = run.FontFamily?.Source?.Contains("Consolas") == true
                           || run.FontFamily?.Source?.Contains("Courier")  == true;

                if (code)   txt = $"`{txt}`";
                if (bold)   txt = $"**{txt}**";
                if (italic) txt = $"*{txt}*";
                if (underl) txt = $"__{txt}__";
                return txt;
            }
            if (inline is Span span)
            {
                var sb = new StringBuilder();
                foreach (var child in span.Inlines) sb.Append(InlineToMarkdown(child));
                return sb.ToString();
            }
            // Shift+Enter inserts a LineBreak, which ends the line as a new paragraph does.
            if (inline is LineBreak) return Environment.NewLine;
            return "";
        }
    }
}
