/*
 * Draws a 240-degree arc gauge for a 0–100 score, fills in the score, band and interpretation
 * text, and colours the text and value arc by severity. A change to any of the four dependency
 * properties, or a size change, calls Redraw, which clears and rebuilds the canvas each time.
 * CreateArcPath and PointOn turn a start angle and a sweep into an open path in screen
 * coordinates.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using CalbeLor.LegacyMigrator.ViewModels.Intelligence;

namespace CalbeLor.LegacyMigrator.Controls;

public partial class HealthScoreGauge : UserControl
{
    /// <summary>
    /// The change callback here does nothing; Score redraws come from the OnPropertyChanged
    /// override, like the other three properties.
    /// </summary>
    public static readonly DependencyProperty ScoreProperty = DependencyProperty.Register(
        nameof(Score), typeof(int), typeof(HealthScoreGauge),
        new PropertyMetadata(0, (_, _) => { }));

    public static readonly DependencyProperty BandProperty = DependencyProperty.Register(
        nameof(Band), typeof(string), typeof(HealthScoreGauge),
        new PropertyMetadata("—"));

    public static readonly DependencyProperty InterpretationProperty = DependencyProperty.Register(
        nameof(Interpretation), typeof(string), typeof(HealthScoreGauge),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SeverityProperty = DependencyProperty.Register(
        nameof(Severity), typeof(InsightSeverity), typeof(HealthScoreGauge),
        new PropertyMetadata(InsightSeverity.Information));

    public HealthScoreGauge()
    {
        InitializeComponent();
        // Arc placement depends on the canvas's actual size, which stays zero until layout has
        // run, so each resize has to redraw.
        SizeChanged += (_, _) => Redraw();
    }

    public int Score
    {
        get => (int)GetValue(ScoreProperty);
        set => SetValue(ScoreProperty, value);
    }

    public string Band
    {
        get => (string)GetValue(BandProperty);
        set => SetValue(BandProperty, value);
    }

    public string Interpretation
    {
        get => (string)GetValue(InterpretationProperty);
        set => SetValue(InterpretationProperty, value);
    }

    public InsightSeverity Severity
    {
        get => (InsightSeverity)GetValue(SeverityProperty);
        set => SetValue(SeverityProperty, value);
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == ScoreProperty || e.Property == SeverityProperty
            || e.Property == BandProperty || e.Property == InterpretationProperty)
            Redraw();
    }

    private void Redraw()
    {
        if (ArcCanvas is null || ScoreText is null)
            return;

        ArcCanvas.Children.Clear();
        ScoreText.Text = Score.ToString();
        BandText.Text = Band;
        InterpretationText.Text = Interpretation;

        // Each severity looks up a theme brush by key and falls back to a fixed colour when the
        // key is missing or is not a Brush; Information, and any other value, uses the accent
        // brush.
        BandText.Foreground = Severity switch
        {
            InsightSeverity.Healthy => TryFindResource("SuccessBrush") as Brush ?? Brushes.LimeGreen,
            InsightSeverity.Warning => TryFindResource("WarningBrush") as Brush ?? Brushes.Orange,
            InsightSeverity.Critical => TryFindResource("DangerBrush") as Brush ?? Brushes.IndianRed,
            _ => TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue,
        };
        ScoreText.Foreground = BandText.Foreground;

        var diameter = Math.Min(ArcCanvas.ActualWidth, ArcCanvas.ActualHeight);
        // Below 40 pixels on the shorter side no arcs are drawn, but the text and colours above
        // are already updated.
        if (diameter < 40)
            return;

        var cx = ArcCanvas.ActualWidth / 2;
        // Angles turn clockwise on screen because y grows downward, so the −210° start is at lower
        // left and the 240° sweep ends at lower right (30°), leaving the gap at the bottom. The
        // centre is moved 8 pixels down.
        var cy = ArcCanvas.ActualHeight / 2 + 8;
        // For example, a 200×160 canvas gives radius 60.8 with centre (100, 88).
        var radius = diameter * 0.38;

        // Background arc (240°)
        var background = CreateArcPath(cx, cy, radius, -210, 240);
        background.Stroke = TryFindResource("SoftBorderBrush") as Brush ?? Brushes.Gray;
        background.StrokeThickness = 12;
        background.Fill = null;
        ArcCanvas.Children.Add(background);

        // Scores are clamped to 0–100 and mapped onto the 240° track; 75 gives 180°, and 150 gives
        // the full 240°.
        var sweep = 240.0 * Math.Clamp(Score, 0, 100) / 100.0;
        // A score of 0 gives a zero sweep, so only the background track shows; a score of 1 gives
        // 2.4° and is drawn.
        if (sweep > 0.5)
        {
            var value = CreateArcPath(cx, cy, radius, -210, sweep);
            value.Stroke = Severity switch
            {
                InsightSeverity.Healthy => TryFindResource("SuccessBrush") as Brush ?? Brushes.LimeGreen,
                InsightSeverity.Warning => TryFindResource("WarningBrush") as Brush ?? Brushes.Orange,
                InsightSeverity.Critical => TryFindResource("DangerBrush") as Brush ?? Brushes.IndianRed,
                _ => TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue,
            };
            value.StrokeThickness = 12;
            value.StrokeStartLineCap = PenLineCap.Round;
            value.StrokeEndLineCap = PenLineCap.Round;
            value.Fill = null;
            ArcCanvas.Children.Add(value);
        }
    }

    private static Path CreateArcPath(double cx, double cy, double radius, double startDeg, double sweepDeg)
    {
        var start = PointOn(cx, cy, radius, startDeg);
        var end = PointOn(cx, cy, radius, startDeg + sweepDeg);
        // Two endpoints and a radius fit two arcs; this flag picks the longer one once the sweep
        // passes 180°, as with 192° for a score of 80.
        var largeArc = sweepDeg > 180;

        var figure = new PathFigure
        {
            StartPoint = start,
            IsClosed = false,
        };
        figure.Segments.Add(new ArcSegment(
            end,
            new Size(radius, radius),
            0,
            largeArc,
            SweepDirection.Clockwise,
            isStroked: true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return new Path { Data = geometry };
    }

    private static Point PointOn(double cx, double cy, double r, double deg)
    {
        // With y pointing down, positive angles turn clockwise, matching the Clockwise sweep in
        // CreateArcPath.
        var rad = deg * Math.PI / 180.0;
        return new Point(
            cx + r * Math.Cos(rad),
            cy + r * Math.Sin(rad));
    }
}
