using System;
using System.Windows;
using System.Windows.Media;

namespace BRAVINO.Controls;

/// <summary>
/// Tło (tylko rysowanie, bez hit-testu) pasków wykresów pomiarów: delikatny
/// blask w prawym górnym rogu, cienka ramka oraz trzy pofalowane linie
/// w dolnej części, każda z niską alfą w kolorze akcentu.
/// Geometria budowana raz (zamrożone DrawingGroup), po zmianie rozmiaru
/// lub akcentu ([Accent]) przebudowywana leniwie w OnRender.
/// </summary>
public sealed class MeasurementBackdrop : FrameworkElement
{
    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Color), typeof(MeasurementBackdrop),
            new FrameworkPropertyMetadata(Colors.SteelBlue,
                FrameworkPropertyMetadataOptions.AffectsRender,
                (d, _) => ((MeasurementBackdrop)d).ResetDrawing()));

    public Color Accent
    {
        get => (Color)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    private DrawingGroup? _background;
    private DrawingGroup? _waves;
    private RectangleGeometry? _clip;

    public MeasurementBackdrop()
    {
        IsHitTestVisible = false;
        Focusable = false;
    }

    private void ResetDrawing()
    {
        _background = null;
        _waves = null;
        _clip = null;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        ResetDrawing();
        base.OnRenderSizeChanged(info);
    }

    private SolidColorBrush Tint(byte alpha)
    {
        var brush = new SolidColorBrush(Color.FromArgb(
            (byte)(alpha * Accent.A / 255), Accent.R, Accent.G, Accent.B));
        brush.Freeze();
        return brush;
    }

    protected override void OnRender(DrawingContext context)
    {
        double w = ActualWidth, h = ActualHeight;
        // With zero size nothing is cached, so the first render with a real size builds
        // everything.
        if (w <= 0 || h <= 0) return;

        // Both groups are rebuilt together. Size changes and Accent changes clear them.
        if (_background is null || _waves is null)
        {
            // Radius 8 matches the frame, whose 3px pen is centred on a 1.5px inset with radius 7,
            // so its outer edge meets the clip.
            _clip = new RectangleGeometry(new Rect(0, 0, w, h), 8, 8);
            _clip.Freeze();

            _background = new DrawingGroup();
            using (var c = _background.Open())
            {
                // Winieta: bardzo delikatny blask w prawym górnym rogu,
                // gasnący w stronę przezroczystości.
                var glow = new RadialGradientBrush(
                    Color.FromArgb((byte)(55 * Accent.A / 255), Accent.R, Accent.G, Accent.B),
                    Colors.Transparent)
                {
                    Center = new Point(0.9, 0.1),
                    GradientOrigin = new Point(0.9, 0.1),
                    RadiusX = 1.2,
                    RadiusY = 1.4,
                };
                glow.Freeze();
                c.DrawRectangle(glow, null, new Rect(0, 0, w, h));

                // Ramka: zaokrąglona linia (3px) odsunięta od krawędzi.
                c.DrawRoundedRectangle(null,
                    new Pen(Tint(22), 3),
                    new Rect(1.5, 1.5, Math.Max(0, w - 3), Math.Max(0, h - 3)), 7, 7);
            }
            _background.Freeze();

            // Trzy łagodnie pofalowane linie w dolnej części — krzywe Beziera
            // naprzemiennie nad/pod linią bazową; kolejne przesunięte w dół.
            // Pod każdą wypełnienie do dołu z bardzo niską alfą, a sama linia
            // rysowana dwukrotnie: szeroka poświata i cienki obrys.
            _waves = new DrawingGroup();
            using (var c = _waves.Open())
            {
                for (int i = 0; i < 3; i++)
                {
                    // Baselines sit at 0.56h, 0.68h and 0.80h. For h = 200 that is 112, 136 and
                    // 160.
                    double y = h * (0.56 + i * 0.12); // wysokość linii bazowej
                    var path = new StreamGeometry();
                    StreamGeometry stroke;
                    using (var g = path.Open())
                    {
                        // The figure runs from -0.12w to 1.15w and down to 1.10h, so the wave ends
                        // and the fill's edges fall outside the clip.
                        g.BeginFigure(new Point(-w * 0.12, y), isFilled: true, isClosed: true);
                        g.BezierTo(new Point(w * 0.18, y - h * 0.32), new Point(w * 0.45, y + h * 0.32),
                            new Point(w * 0.72, y), isStroked: true, isSmoothJoin: false);
                        g.BezierTo(new Point(w * 0.90, y - h * 0.19), new Point(w * 1.05, y - h * 0.22),
                            new Point(w * 1.15, y + h * 0.05), isStroked: true, isSmoothJoin: false);
                        g.LineTo(new Point(w * 1.15, h * 1.10), isStroked: true, isSmoothJoin: false);
                        g.LineTo(new Point(-w * 0.12, h * 1.10), isStroked: true, isSmoothJoin: false);
                    }
                    path.Freeze();
                    // Fill alpha grows with depth: 11, 15, 19.
                    c.DrawGeometry(Tint((byte)(11 + i * 4)), null, path);

                    // Repeats only the two Bezier segments of the fill path, so the outline skips
                    // the fill's sides and bottom. Keep these points in step with the fill.
                    stroke = new StreamGeometry();
                    using (var g = stroke.Open())
                    {
                        g.BeginFigure(new Point(-w * 0.12, y), isFilled: false, isClosed: false);
                        g.BezierTo(new Point(w * 0.18, y - h * 0.32), new Point(w * 0.45, y + h * 0.32),
                            new Point(w * 0.72, y), isStroked: true, isSmoothJoin: false);
                        g.BezierTo(new Point(w * 0.90, y - h * 0.19), new Point(w * 1.05, y - h * 0.22),
                            new Point(w * 1.15, y + h * 0.05), isStroked: true, isSmoothJoin: false);
                    }
                    stroke.Freeze();
                    // The wide faint pen is drawn first so the thin brighter line lies on top.
                    c.DrawGeometry(null, new Pen(Tint(10), 6), stroke);
                    c.DrawGeometry(null, new Pen(Tint(38), 0.8), stroke);
                }
            }
            _waves.Freeze();
        }

        // Clip to the rounded rectangle so the overhanging wave geometry is trimmed. Pop must pair
        // with this push.
        context.PushClip(_clip!);
        context.DrawDrawing(_background!);
        context.DrawDrawing(_waves!);
        context.Pop();
    }
}
