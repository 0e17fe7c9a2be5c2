/*
 * Provides two lightweight WPF elements that draw a bound sequence of float values with
 * DrawingContext. Collection change events, or a new source, only set a dirty flag. A 33 ms
 * DispatcherTimer, running while the element is loaded, triggers at most one redraw per tick, so
 * bursts of samples are merged. AudioGraphControl scales values from zero up to a maximum and
 * draws a filled area, a line, a marker with the latest value, grid lines and a label.
 * WaveformControl plots values between -1 and 1 around a center line.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace GaldaRen.WPF.Views.Controls;

/// <summary>
/// Lightweight oscilloscope-style line graph using WPF DrawingContext.
/// Draws a value time-series as a polyline with gradient fill,
/// for real-time audio metrics (levels, bitrate, packets).
/// </summary>
public sealed class AudioGraphControl : FrameworkElement
{
    /// <summary>
    /// LineColor, FillColor, MaxValue and LabelText are registered with AffectsRender, so changing
    /// any of them triggers a redraw without waiting for the timer.
    /// </summary>
    public static readonly DependencyProperty LineColorProperty =
        DependencyProperty.Register(nameof(LineColor), typeof(Color), typeof(AudioGraphControl),
            new FrameworkPropertyMetadata(Color.FromRgb(59, 130, 246), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillColorProperty =
        DependencyProperty.Register(nameof(FillColor), typeof(Color), typeof(AudioGraphControl),
            new FrameworkPropertyMetadata(Color.FromArgb(60, 59, 130, 246), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MaxValueProperty =
        DependencyProperty.Register(nameof(MaxValue), typeof(float), typeof(AudioGraphControl),
            new FrameworkPropertyMetadata(100.0f, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LabelTextProperty =
        DependencyProperty.Register(nameof(LabelText), typeof(string), typeof(AudioGraphControl),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(AudioGraphControl),
            new FrameworkPropertyMetadata(null, OnItemsSourceChanged));

    public Color LineColor { get => (Color)GetValue(LineColorProperty); set => SetValue(LineColorProperty, value); }
    public Color FillColor { get => (Color)GetValue(FillColorProperty); set => SetValue(FillColorProperty, value); }
    public float MaxValue { get => (float)GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }
    public string LabelText { get => (string)GetValue(LabelTextProperty); set => SetValue(LabelTextProperty, value); }
    public IEnumerable? ItemsSource { get => (IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

    /// <summary>
    /// The timer ticks about 30 times a second and calls InvalidateVisual only when _dirty is set,
    /// then clears the flag. It starts on Loaded and stops on Unloaded.
    /// </summary>
    private readonly DispatcherTimer _timer;
    private bool _dirty = false;

    public AudioGraphControl()
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += (_, _) => { if (_dirty) { _dirty = false; InvalidateVisual(); } };
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// Moves the CollectionChanged handler from the old source to the new one, so a replaced
    /// collection no longer drives redraws. A source that raises no change events is redrawn only
    /// when this property is set again or another render cause occurs.
    /// </summary>
    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var ctrl = (AudioGraphControl)d;
        if (e.OldValue is INotifyCollectionChanged oldObs)
            oldObs.CollectionChanged -= ctrl.OnCollectionChanged;
        if (e.NewValue is INotifyCollectionChanged newObs)
            newObs.CollectionChanged += ctrl.OnCollectionChanged;
        ctrl._dirty = true;
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        _dirty = true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        double h = ActualHeight;
        // Below 4 pixels in either dimension nothing is drawn, not even the background.
        if (w < 4 || h < 4) return;

        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(16, 24, 39)), null,
            new Rect(0, 0, w, h));

        // Only boxed float items are plotted; items of any other type, such as double or int, are
        // skipped.
        var values = new List<float>();
        if (ItemsSource != null)
            foreach (var v in ItemsSource)
                if (v is float f) values.Add(f);

        // At least two points are needed for a line, so with fewer values only the background and
        // the label appear.
        if (values.Count < 2) { DrawLabel(dc, w, h); return; }

        // The scale is at least MaxValue and grows to 10% above the peak. With MaxValue 100 and a
        // peak of 120 the scale is 132, which puts the peak at about 91% of the height; a peak of
        // 50 keeps the scale at 100.
        float maxVal = Math.Max(MaxValue, values.Max() * 1.1f);
        // The first point sits at x 0 and the last at the right edge, so 101 values across 200
        // pixels are 2 pixels apart.
        double stepX = w / (values.Count - 1);

        var points = new Point[values.Count];
        for (int i = 0; i < values.Count; i++)
        {
            double x = i * stepX;
            // Screen y grows downward, so the ratio is subtracted from the height. Values below
            // zero clamp to the bottom edge and values above the scale clamp to the top.
            double y = h - (h * Math.Clamp(values[i] / maxVal, 0, 1));
            points[i] = new Point(x, y);
        }

        // The fill outline starts at the bottom-left, rises to the first point, follows the series
        // and drops to the bottom-right before closing. Its stroke flags have no visible effect
        // because this geometry is drawn without a pen.
        var fillFigure = new PathFigure { StartPoint = new Point(0, h) };
        fillFigure.Segments.Add(new LineSegment(points[0], false));
        for (int i = 1; i < points.Length; i++)
            fillFigure.Segments.Add(new LineSegment(points[i], true));
        fillFigure.Segments.Add(new LineSegment(new Point(w, h), false));
        fillFigure.IsClosed = true;

        var fillGeom = new PathGeometry(new[] { fillFigure });
        // The 90 degree angle runs the gradient vertically, from alpha 100 down to alpha 10. Only
        // FillColor's RGB channels are used, so its own alpha has no effect here.
        var gradFill = new LinearGradientBrush(
            Color.FromArgb(100, FillColor.R, FillColor.G, FillColor.B),
            Color.FromArgb(10, FillColor.R, FillColor.G, FillColor.B), 90);
        dc.DrawGeometry(gradFill, null, fillGeom);

        var lineFigure = new PathFigure { StartPoint = points[0] };
        for (int i = 1; i < points.Length; i++)
            lineFigure.Segments.Add(new LineSegment(points[i], true));
        var lineGeom = new PathGeometry(new[] { lineFigure });

        var pen = new Pen(new SolidColorBrush(LineColor), 1.5) { LineJoin = PenLineJoin.Round };
        dc.DrawGeometry(null, pen, lineGeom);

        // Marks the newest sample with a dot of radius 3 in the line color.
        var last = points[^1];
        dc.DrawEllipse(new SolidColorBrush(LineColor), null, last, 3, 3);

        if (values.Count > 0)
        {
            var lastValText = MakeText($"{values[^1]:F0}", LineColor, 9);
            // Keeps the value text inside the control: shifted left near the right edge and
            // clamped vertically to 1 px from top and bottom; a control lower than the text keeps
            // it 1 px from the top.
            dc.DrawText(lastValText, new Point(Math.Min(last.X + 5, w - lastValText.Width - 2),
                Math.Clamp(last.Y - lastValText.Height / 2, 1, Math.Max(1, h - lastValText.Height - 1))));
        }

        var gridPen = new Pen(new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)), 1)
        {
            DashStyle = DashStyles.Dot
        };
        // Draws dotted lines at a quarter, half and three quarters of the height, after the series
        // so they lie on top of it.
        for (int i = 1; i < 4; i++)
        {
            double y = (h / 4) * i;
            dc.DrawLine(gridPen, new Point(0, y), new Point(w, y));
        }

        DrawLabel(dc, w, h);
    }

    /// <summary>
    /// Draws the label at the top-left in translucent white; nothing is drawn when LabelText is
    /// empty.
    /// </summary>
    private void DrawLabel(DrawingContext dc, double w, double h)
    {
        if (string.IsNullOrEmpty(LabelText)) return;
        var txt = MakeText(LabelText, Color.FromArgb(120, 255, 255, 255), 9);
        dc.DrawText(txt, new Point(4, 2));
    }

    private static FormattedText MakeText(string text, Color color, double size) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size,
            new SolidColorBrush(color), 96);
}

/// <summary>
/// Waveform control for mic level or audio level display.
/// </summary>
public sealed class WaveformControl : FrameworkElement
{
    public static readonly DependencyProperty LineColorProperty =
        DependencyProperty.Register(nameof(LineColor), typeof(Color), typeof(WaveformControl),
            new FrameworkPropertyMetadata(Color.FromRgb(34, 197, 94)));

    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(WaveformControl),
            new FrameworkPropertyMetadata(null, OnItemsSourceChanged));

    public Color LineColor { get => (Color)GetValue(LineColorProperty); set => SetValue(LineColorProperty, value); }
    public IEnumerable? ItemsSource { get => (IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

    private readonly DispatcherTimer _timer;
    private bool _dirty = false;

    public WaveformControl()
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += (_, _) => { if (_dirty) { _dirty = false; InvalidateVisual(); } };
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// Works like the graph control's handler: it swaps the CollectionChanged subscription from the
    /// old source to the new one and sets the dirty flag.
    /// </summary>
    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var ctrl = (WaveformControl)d;
        if (e.OldValue is INotifyCollectionChanged oldObs)
            oldObs.CollectionChanged -= ctrl.OnChanged;
        if (e.NewValue is INotifyCollectionChanged newObs)
            newObs.CollectionChanged += ctrl.OnChanged;
        ctrl._dirty = true;
    }

    private void OnChanged(object? s, NotifyCollectionChangedEventArgs e) => _dirty = true;

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        double h = ActualHeight;
        if (w < 4 || h < 4) return;

        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(16, 24, 39)), null,
            new Rect(0, 0, w, h));

        var values = new List<float>();
        if (ItemsSource != null)
            foreach (var v in ItemsSource)
                if (v is float f) values.Add(f);

        // With fewer than two values only the background is drawn, without even the center line.
        if (values.Count < 2) return;

        double midY = h / 2;
        double stepX = w / (values.Count - 1);

        var gridPen = new Pen(new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)), 1);
        dc.DrawLine(gridPen, new Point(0, midY), new Point(w, midY));

        // Values are clamped to -1..1 and placed around the center line, with +1 at the top and -1
        // at the bottom. With a height of 100, midY is 50 and a value of 0.5 lands at y 25.
        var lineFigure = new PathFigure { StartPoint = new Point(0, midY - Math.Clamp(values[0], -1, 1) * midY) };
        for (int i = 1; i < values.Count; i++)
        {
            double x = i * stepX;
            double y = midY - (Math.Clamp(values[i], -1, 1) * midY);
            lineFigure.Segments.Add(new LineSegment(new Point(x, y), true));
        }
        var lineGeom = new PathGeometry(new[] { lineFigure });
        var pen = new Pen(new SolidColorBrush(LineColor) { Opacity = 0.9 }, 1.5)
        {
            LineJoin = PenLineJoin.Round
        };
        dc.DrawGeometry(null, pen, lineGeom);

        // The fill covers the area between the curve and the center line. Its ends are unstroked
        // segments from and back to the center line, and it is drawn after the line in the line
        // color at alpha 30.
        var fillFigure = new PathFigure { StartPoint = new Point(0, midY) };
        fillFigure.Segments.Add(new LineSegment(new Point(0, midY - Math.Clamp(values[0], -1, 1) * midY), false));
        for (int i = 1; i < values.Count; i++)
        {
            double x = i * stepX;
            double y = midY - (Math.Clamp(values[i], -1, 1) * midY);
            fillFigure.Segments.Add(new LineSegment(new Point(x, y), true));
        }
        fillFigure.Segments.Add(new LineSegment(new Point(w, midY), false));
        fillFigure.IsClosed = true;
        var fillGeom = new PathGeometry(new[] { fillFigure });
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(30, LineColor.R, LineColor.G, LineColor.B)), null, fillGeom);
    }
}
