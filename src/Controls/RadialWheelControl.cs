/*
 * Draws a tool-selection wheel as a custom control, with no visual tree. OnRender draws each entry
 * of Choices as a ring sector around the center, a glow behind them and a hub on top. The hovered
 * segment is enlarged and recolored, and the hub shows that choice's name and category.
 * HoveredIndex is driven from outside; its change callback relays each new value through
 * HoverChanged. The brushes, pens and typefaces are built once in the static constructor and
 * shared by all instances, while text and geometry are rebuilt on every render.
 */
using System.Collections.Generic;
using Donustur.Core.Math;
using Donustur.Core.Models;
using WpfPathFigure = System.Windows.Media.PathFigure;
using WpfLineSegment = System.Windows.Media.LineSegment;
using WpfArcSegment = System.Windows.Media.ArcSegment;
using WpfPathGeometry = System.Windows.Media.PathGeometry;
using WpfSweepDirection = System.Windows.Media.SweepDirection;

namespace Donustur.UI.Controls;

public sealed class RadialWheelControl : System.Windows.Controls.Control
{
    /// <summary>
    /// AffectsRender makes any new list trigger a redraw, but changes inside the same list object
    /// do not, since the property value itself stays unchanged.
    /// </summary>
    public static readonly System.Windows.DependencyProperty ChoicesProperty =
        System.Windows.DependencyProperty.Register(
            nameof(Choices),
            typeof(IReadOnlyList<ToolChoice>),
            typeof(RadialWheelControl),
            new System.Windows.FrameworkPropertyMetadata(System.Array.Empty<ToolChoice>(), System.Windows.FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The default of -1 means no segment is hovered. An index at or past Choices.Count highlights
    /// nothing, and the hub then shows its default text.
    /// </summary>
    public static readonly System.Windows.DependencyProperty HoveredIndexProperty =
        System.Windows.DependencyProperty.Register(
            nameof(HoveredIndex),
            typeof(int),
            typeof(RadialWheelControl),
            new System.Windows.FrameworkPropertyMetadata(-1, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender, OnHoveredIndexChanged));

    /// <summary>
    /// Read only by the hub's default subtitle; zero or less selects the alternate subtitle text.
    /// </summary>
    public static readonly System.Windows.DependencyProperty FileCountProperty =
        System.Windows.DependencyProperty.Register(
            nameof(FileCount),
            typeof(int),
            typeof(RadialWheelControl),
            new System.Windows.FrameworkPropertyMetadata(0, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly System.Windows.DependencyProperty FileSummaryProperty =
        System.Windows.DependencyProperty.Register(
            nameof(FileSummary),
            typeof(string),
            typeof(RadialWheelControl),
            new System.Windows.FrameworkPropertyMetadata(string.Empty, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Plain properties rather than dependency properties, so setting them does not trigger a
    /// redraw. The constructor reads OuterRadius only once, to size the control.
    /// </summary>
    public double OuterRadius { get; set; } = 175;
    public double InnerRadius { get; set; } = 48;
    public IReadOnlyList<ToolChoice> Choices
    {
        get => (IReadOnlyList<ToolChoice>)GetValue(ChoicesProperty);
        set => SetValue(ChoicesProperty, value);
    }

    public int HoveredIndex
    {
        get => (int)GetValue(HoveredIndexProperty);
        set => SetValue(HoveredIndexProperty, value);
    }

    public int FileCount
    {
        get => (int)GetValue(FileCountProperty);
        set => SetValue(FileCountProperty, value);
    }

    public string FileSummary
    {
        get => (string)GetValue(FileSummaryProperty);
        set => SetValue(FileSummaryProperty, value);
    }

    /// <summary>
    /// Raised from OnHoveredIndexChanged with the new index, including -1 when the hover clears.
    /// </summary>
    public event Action<int>? HoverChanged;

    /// <summary>
    /// WPF calls this only when the stored value actually changes, so assigning the same index
    /// twice does not raise HoverChanged.
    /// </summary>
    private static void OnHoveredIndexChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (d is RadialWheelControl wheel)
        {
            wheel.HoverChanged?.Invoke((int)e.NewValue);
        }
    }

    // ─── Cached brushes / pens / geometries ────────────────────────────────

    // Glow ring
    private static readonly System.Windows.Media.RadialGradientBrush GlowBrush;

    // Active segment fill — vivid indigo gradient
    private static readonly System.Windows.Media.LinearGradientBrush ActiveSegmentBrush;
    private static readonly System.Windows.Media.Pen ActiveSegmentPen;

    // Inactive segment fill — deep dark glass with subtle border
    private static readonly System.Windows.Media.SolidColorBrush DefaultSegmentBrush;
    private static readonly System.Windows.Media.Pen DefaultSegmentPen;

    // Center hub
    private static readonly System.Windows.Media.RadialGradientBrush HubShadowBrush;
    private static readonly System.Windows.Media.SolidColorBrush HubFillBrush;
    private static readonly System.Windows.Media.Pen HubBorderPen;

    // Typefaces (cached to avoid per-frame overhead)
    private static readonly System.Windows.Media.Typeface SegmentTypefaceRegular;
    private static readonly System.Windows.Media.Typeface SegmentTypefaceBold;
    private static readonly System.Windows.Media.Typeface HubTitleTypeface;
    private static readonly System.Windows.Media.Typeface HubSubtitleTypeface;

    // Text brushes
    private static readonly System.Windows.Media.SolidColorBrush TextWhiteBrush;
    private static readonly System.Windows.Media.SolidColorBrush TextNormalBrush;
    private static readonly System.Windows.Media.SolidColorBrush TextSubBrush;

    /// <summary>
    /// Runs once per application domain before the first instance exists; every instance shares the
    /// frozen resources created here.
    /// </summary>
    static RadialWheelControl()
    {
        // Makes the control look up a default style keyed by its own type instead of inheriting
        // the base Control style key.
        System.Windows.FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
            typeof(RadialWheelControl),
            new System.Windows.FrameworkPropertyMetadata(typeof(RadialWheelControl)));

        // Glow
        GlowBrush = new System.Windows.Media.RadialGradientBrush
        {
            GradientOrigin = new System.Windows.Point(0.5, 0.5),
            Center = new System.Windows.Point(0.5, 0.5),
            RadiusX = 0.5,
            RadiusY = 0.5
        };
        // Fully transparent inside 30% of the radius, since the segments cover that area anyway.
        // The glow is only visible as a fade toward the edge.
        GlowBrush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(40, 99, 102, 241), 0.30));
        GlowBrush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Colors.Transparent, 1.0));
        // Freezing makes these shared static resources immutable, so WPF skips change tracking for
        // them on every render.
        GlowBrush.Freeze();

        // Active segment: premium linear gradient indigo to sky blue
        ActiveSegmentBrush = new System.Windows.Media.LinearGradientBrush(
            System.Windows.Media.Color.FromRgb(99, 102, 241),
            System.Windows.Media.Color.FromRgb(14, 165, 233),
            new System.Windows.Point(0.0, 0.0),
            new System.Windows.Point(1.0, 1.0));
        ActiveSegmentBrush.Freeze();

        ActiveSegmentPen = new System.Windows.Media.Pen(
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 255, 255, 255)), 2.0);
        // The pen's brush is frozen first, so the pen can then be frozen with an already-frozen
        // brush.
        ActiveSegmentPen.Brush.Freeze();
        ActiveSegmentPen.Freeze();

        // Default segment: dark glass with hairline border
        DefaultSegmentBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(200, 24, 27, 36));
        DefaultSegmentBrush.Freeze();

        DefaultSegmentPen = new System.Windows.Media.Pen(
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(70, 255, 255, 255)), 1.0);
        DefaultSegmentPen.Brush.Freeze();
        DefaultSegmentPen.Freeze();

        // Hub shadow
        HubShadowBrush = new System.Windows.Media.RadialGradientBrush();
        HubShadowBrush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(160, 0, 0, 0), 0.70));
        HubShadowBrush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Colors.Transparent, 1.0));
        HubShadowBrush.Freeze();

        HubFillBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 20, 28));
        HubFillBrush.Freeze();

        HubBorderPen = new System.Windows.Media.Pen(
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(120, 99, 102, 241)), 2.0);
        HubBorderPen.Brush.Freeze();
        HubBorderPen.Freeze();

        // Typefaces  — Segoe UI Variable (Win11) with fallback
        var fontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI, Arial");
        // Each family string is a comma-separated fallback list; WPF uses the first family
        // installed on the machine.
        var hubFontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI");
        SegmentTypefaceRegular = new System.Windows.Media.Typeface(fontFamily, System.Windows.FontStyles.Normal, System.Windows.FontWeights.SemiBold, System.Windows.FontStretches.Normal);
        SegmentTypefaceBold = new System.Windows.Media.Typeface(fontFamily, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Bold, System.Windows.FontStretches.Normal);
        HubTitleTypeface = new System.Windows.Media.Typeface(hubFontFamily, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Bold, System.Windows.FontStretches.Normal);
        HubSubtitleTypeface = new System.Windows.Media.Typeface(hubFontFamily, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);

        // Text brushes
        TextWhiteBrush = System.Windows.Media.Brushes.White;
        // TextWhiteBrush comes from the predefined Brushes set, which is already frozen, so only
        // the two custom text brushes need Freeze here.
        TextNormalBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 225, 235));
        TextNormalBrush.Freeze();
        TextSubBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(156, 163, 175));
        TextSubBrush.Freeze();
    }

    /// <summary>
    /// Sizes the control from the default OuterRadius: 175 * 2 + 20 = 370. That leaves 10 units on
    /// each side for the glow drawn at OuterRadius + 10 and the hovered segment at OuterRadius + 5.
    /// </summary>
    public RadialWheelControl()
    {
        Width = OuterRadius * 2 + 20;
        Height = OuterRadius * 2 + 20;
    }

    /// <summary>
    /// Draws in this order: glow, then segments, then hub. The hub is drawn last so it covers the
    /// segments' inner edges and their inner border strokes.
    /// </summary>
    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        base.OnRender(dc);

        double centerX = ActualWidth / 2;
        double centerY = ActualHeight / 2;

        // ActualWidth and ActualHeight are still zero before the first layout pass, so the center
        // falls back to the fixed Width and Height from the constructor.
        if (centerX <= 0 || centerY <= 0)
        {
            centerX = Width / 2;
            centerY = Height / 2;
        }

        var choices = Choices;
        int count = choices?.Count ?? 0;
        // With no choices, nothing at all is drawn, including the glow and the hub.
        if (count == 0) return;

        // Example: 4 choices give a 90° slot with a 2.5° gap, so each drawn sector spans 87.5°. A
        // single choice gets no gap, so it spans the full 360°, which CreateAnnularSectorGeometry
        // draws as a ring.
        double sweepAngle = 360.0 / count;
        double gapDegrees = count > 1 ? 2.5 : 0.0;

        // Draw outer glow halo
        dc.DrawEllipse(GlowBrush, null, new System.Windows.Point(centerX, centerY),
            OuterRadius + 10, OuterRadius + 10);

        // Draw segments
        for (int i = 0; i < count; i++)
        {
            bool isHovered = i == HoveredIndex;
            var choice = choices![i];
            // The sector is placed around the center angle that WheelMath gives for this index, so
            // any hit-testing that uses WheelMath matches the drawn layout.
            double centerAngle = WheelMath.GetSegmentCenterAngle(i, count);
            // Centers the shortened sweep on the slot's center angle, leaving half the gap on each
            // side. Example: for 4 choices, the sector starts 43.75° before the center angle.
            double startAngle = centerAngle - (sweepAngle - gapDegrees) / 2.0;
            double sweepAngleActual = sweepAngle - gapDegrees;

            // Only the hovered segment grows outward, by 5 units; its inner radius stays put so
            // the hub edge stays aligned.
            var geometry = CreateAnnularSectorGeometry(
                centerX, centerY, InnerRadius,
                isHovered ? OuterRadius + 5.0 : OuterRadius,
                startAngle, sweepAngleActual);

            System.Windows.Media.Brush fillBrush = isHovered ? ActiveSegmentBrush : DefaultSegmentBrush;
            var pen = isHovered ? ActiveSegmentPen : DefaultSegmentPen;

            dc.DrawGeometry(fillBrush, pen, geometry);

            // Label
            double labelRadius = (InnerRadius + OuterRadius) / 2.0;
            // Labels sit midway between the radii, (48 + 175) / 2 = 111.5 with the defaults. This
            // uses the unenlarged OuterRadius, so a hovered label does not move.
            var labelPoint = WheelMath.GetPointOnCircle(centerX, centerY, labelRadius, centerAngle);
            DrawSegmentLabel(dc, choice.DisplayName, labelPoint.X, labelPoint.Y, isHovered);
        }

        // Center hub circle
        DrawCenterHub(dc, centerX, centerY);
    }

    /// <summary>
    /// Hovered labels switch to bold, white and 14 instead of 12.5, so the text grows together with
    /// the sector.
    /// </summary>
    private void DrawSegmentLabel(System.Windows.Media.DrawingContext dc, string text, double x, double y, bool isHovered)
    {
        var typeface = isHovered ? SegmentTypefaceBold : SegmentTypefaceRegular;
        var brush = isHovered ? TextWhiteBrush : TextNormalBrush;
        double fontSize = isHovered ? 14.0 : 12.5;

        var formattedText = new System.Windows.Media.FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentUICulture,
            System.Windows.FlowDirection.LeftToRight,
            typeface,
            fontSize,
            brush,
            1.0);

        // Shifts the drawing origin by half the measured text size, so the text is centered on the
        // given point instead of starting at it.
        dc.DrawText(formattedText, new System.Windows.Point(x - formattedText.Width / 2, y - formattedText.Height / 2));
    }

    /// <summary>
    /// The shadow is drawn 6 units past InnerRadius before the filled hub, so only a soft dark ring
    /// shows outside the hub's border.
    /// </summary>
    private void DrawCenterHub(System.Windows.Media.DrawingContext dc, double centerX, double centerY)
    {
        // Shadow
        dc.DrawEllipse(HubShadowBrush, null, new System.Windows.Point(centerX, centerY), InnerRadius + 6, InnerRadius + 6);

        // Hub fill and border
        dc.DrawEllipse(HubFillBrush, HubBorderPen, new System.Windows.Point(centerX, centerY), InnerRadius, InnerRadius);

        string title, subtitle;
        // Re-checks the index against Choices, so an out-of-range HoveredIndex falls back to the
        // default text instead of throwing.
        if (HoveredIndex >= 0 && Choices is not null && HoveredIndex < Choices.Count)
        {
            var active = Choices[HoveredIndex];
            title = active.DisplayName;
            subtitle = active.Category;
        }
        else
        {
            // The subtitle shows the file count when FileCount is positive, and a fixed prompt
            // otherwise.
            title = "LD Converter";
            subtitle = FileCount > 0 ? $"{FileCount} dosya" : "Bırakın";
        }

        var titleText = new System.Windows.Media.FormattedText(
            title,
            System.Globalization.CultureInfo.CurrentUICulture,
            System.Windows.FlowDirection.LeftToRight,
            HubTitleTypeface,
            11.0,
            TextWhiteBrush,
            1.0);
        // The title's top sits 13 units above center and the subtitle's top 3 units below, so the
        // two lines stack around the hub center. Both are centered horizontally by their measured
        // widths.
        dc.DrawText(titleText, new System.Windows.Point(centerX - titleText.Width / 2, centerY - 13));

        var subText = new System.Windows.Media.FormattedText(
            subtitle,
            System.Globalization.CultureInfo.CurrentUICulture,
            System.Windows.FlowDirection.LeftToRight,
            HubSubtitleTypeface,
            9.5,
            TextSubBrush,
            1.0);
        dc.DrawText(subText, new System.Windows.Point(centerX - subText.Width / 2, centerY + 3));
    }

    /// <summary>
    /// Builds one closed sector outline: line outward from the inner start point, arc along the
    /// outer circle, line inward, then arc back along the inner circle. The result is frozen
    /// because a new geometry is built for each segment on every render.
    /// </summary>
    private static System.Windows.Media.Geometry CreateAnnularSectorGeometry(
        double centerX, double centerY,
        double innerR, double outerR,
        double startAngleDeg, double sweepAngleDeg)
    {
        // A lone choice sweeps the full 360°, where each arc would end on its own start point and
        // be dropped, so the whole ring is drawn as the outer circle less the inner one.
        if (sweepAngleDeg >= 360)
        {
            // With EvenOdd, the area inside both ellipses counts twice and stays unfilled, which
            // leaves the hub hole open.
            var ring = new System.Windows.Media.GeometryGroup { FillRule = System.Windows.Media.FillRule.EvenOdd };
            ring.Children.Add(new System.Windows.Media.EllipseGeometry(new System.Windows.Point(centerX, centerY), outerR, outerR));
            ring.Children.Add(new System.Windows.Media.EllipseGeometry(new System.Windows.Point(centerX, centerY), innerR, innerR));
            ring.Freeze();
            return ring;
        }

        // Example: start 46.25° with sweep 87.5° ends at 133.75°; the four corner points are taken
        // at these two angles on both radii.
        double endAngleDeg = startAngleDeg + sweepAngleDeg;

        var pInnerStart = WheelMath.GetPointOnCircle(centerX, centerY, innerR, startAngleDeg);
        var pOuterStart = WheelMath.GetPointOnCircle(centerX, centerY, outerR, startAngleDeg);
        var pOuterEnd = WheelMath.GetPointOnCircle(centerX, centerY, outerR, endAngleDeg);
        var pInnerEnd = WheelMath.GetPointOnCircle(centerX, centerY, innerR, endAngleDeg);

        // Arcs wider than 180° need the large-arc flag to pick the long way around. With two or
        // more choices, OnRender's sweeps stay at or below 177.5°.
        bool isLargeArc = sweepAngleDeg > 180;

        // IsClosed adds the closing edge back to StartPoint, so the last arc ending there leaves
        // no visible seam.
        var figure = new WpfPathFigure
        {
            StartPoint = new System.Windows.Point(pInnerStart.X, pInnerStart.Y),
            IsClosed = true,
            IsFilled = true
        };

        figure.Segments.Add(new WpfLineSegment(new System.Windows.Point(pOuterStart.X, pOuterStart.Y), isStroked: true));

        // Both arcs have equal X and Y radii, so the rotation angle of 0 has no effect on their
        // shape.
        figure.Segments.Add(new WpfArcSegment(
            new System.Windows.Point(pOuterEnd.X, pOuterEnd.Y),
            new System.Windows.Size(outerR, outerR),
            0,
            isLargeArc,
            WpfSweepDirection.Clockwise,
            isStroked: true));

        figure.Segments.Add(new WpfLineSegment(new System.Windows.Point(pInnerEnd.X, pInnerEnd.Y), isStroked: true));

        // The inner arc runs in the opposite direction to the outer one because it travels back
        // from the end angle to the start angle.
        figure.Segments.Add(new WpfArcSegment(
            new System.Windows.Point(pInnerStart.X, pInnerStart.Y),
            new System.Windows.Size(innerR, innerR),
            0,
            isLargeArc,
            WpfSweepDirection.Counterclockwise,
            isStroked: true));

        var pathGeometry = new WpfPathGeometry();
        pathGeometry.Figures.Add(figure);
        pathGeometry.Freeze();

        return pathGeometry;
    }
}
