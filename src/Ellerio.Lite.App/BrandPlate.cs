/*
 * Two custom-drawn WPF elements that paint decorative backgrounds entirely in OnRender. Their
 * brushes, pens, geometry and pattern images are built once in static fields and frozen so every
 * instance can share them. BrandPlate fills a backdrop and an upper band with a faint stripe
 * hatch. In full mode it adds a dot grid, a tilted ring and sparkles, then draws a rotated rounded
 * plate holding an image from the application's resources. ComicPrint paints a plain or accent
 * background with offset ellipses and two stretched copies of a graded dot pattern.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ellerio.Lite.App;

internal sealed class BrandPlate : FrameworkElement
{
    private static readonly Brush Night = ColorBrush("#132239");
    private static readonly Brush Cyan = ColorBrush("#53BAFF");
    private static readonly Brush Dot = ColorBrush("#355C84");
    private static readonly Brush Offset = ColorBrush("#070D18");
    private static readonly Brush Cream = ColorBrush("#AAE5FF");
    private static readonly Pen Stripe = new(ColorBrush("#1C4F73"), 10);
    /// <summary>
    /// Static initializers run top to bottom, so Offset must stay declared above Edge (and Stripe
    /// above Hatch), or these would read null.
    /// </summary>
    private static readonly Pen Edge = new(Offset, 4);
    /// <summary>
    /// Eight-pointed star centred on the origin: long points reach 14 units along the axes and
    /// short ones sit at 4, so DrawSpark can place and scale it.
    /// </summary>
    private static readonly Geometry Spark = Geometry.Parse("M0,-14 L4,-4 L14,0 L4,4 L0,14 L-4,4 L-14,0 L-4,-4 Z");
    private static readonly DrawingImage Hatch = CreateHatch();
    private static readonly ImageSource Mark = LoadMark();
    private readonly bool _compact;
    public BrandPlate(bool compact = false) => _compact = compact;

    protected override void OnRender(DrawingContext dc)
    {
        var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) return;
        dc.PushClip(new RectangleGeometry(bounds));
        dc.DrawRectangle(Night, null, bounds);
        // Compact mode fills the full height with the band; otherwise it covers the top 49%, e.g.
        // height 300 gives a band 147 tall.
        Rect color = new(0, 0, bounds.Width, _compact ? bounds.Height : bounds.Height * .49);
        dc.DrawRectangle(Cyan, null, color);
        dc.PushClip(new RectangleGeometry(color));
        dc.PushOpacity(.27);
        // The hatch is drawn at least 200 tall and clipped to the band, so a short band shows only
        // the top slice of the stripes instead of squashing them.
        dc.DrawImage(Hatch, new Rect(0, 0, bounds.Width, Math.Max(200, color.Height)));
        // Pops the opacity and the band clip, leaving the outer bounds clip from the start active
        // until the end.
        dc.Pop(); dc.Pop();
        if (!_compact)
        {
            for (double y = color.Bottom + 18; y < bounds.Bottom; y += 14)
                for (double x = 14; x < bounds.Right; x += 14) dc.DrawEllipse(Dot, null, new(x, y), .9, .9);
            dc.DrawRectangle(Offset, null, new Rect(0, color.Bottom, bounds.Width, 4));
            Point o = new(bounds.Width * .52, bounds.Height * .49);
            dc.PushTransform(new RotateTransform(-17, o.X, o.Y));
            dc.DrawEllipse(null, new Pen(Offset, 7), o, bounds.Width * .43, bounds.Height * .17);
            dc.DrawEllipse(null, new Pen(Cream, 3), o, bounds.Width * .43, bounds.Height * .17);
            dc.Pop();
            DrawSpark(dc, new(bounds.Width * .77, bounds.Height * .23), .95, Cream);
            DrawSpark(dc, new(bounds.Width * .22, bounds.Height * .72), .76, Cyan);
            DrawSpark(dc, new(bounds.Width * .80, bounds.Height * .75), .53, Cream);
        }
        // Full mode takes 46% of the width capped at 174, e.g. width 300 gives 138 and width 500
        // gives 174.
        double size = _compact ? 53 : Math.Min(bounds.Width * .46, 174);
        Point m = _compact ? new(43, bounds.Height / 2) : new(bounds.Width * .5, bounds.Height * .5);
        dc.PushTransform(new RotateTransform(-10, m.X, m.Y));
        Rect plate = new(m.X - size / 2, m.Y - size / 2, size, size);
        // Rect is a struct, so shadow is a copy and moving it leaves plate in place.
        Rect shadow = plate; shadow.Offset(3, _compact ? 4 : 9);
        dc.DrawRoundedRectangle(Offset, null, shadow, size * .15, size * .15);
        dc.DrawRoundedRectangle(ColorBrush("#0B1220"), Edge, plate, size * .19, size * .19);
        dc.DrawRoundedRectangle(null, new(Cyan, 2), new Rect(plate.X + 4, plate.Y + 4, size - 8, size - 8), size * .14, size * .14);
        dc.DrawImage(Mark, new Rect(plate.X + size * .13, plate.Y + size * .13, size * .74, size * .74));
        // Pops the plate rotation and the outer bounds clip, balancing every push in this method.
        dc.Pop(); dc.Pop();
    }

    private static void DrawSpark(DrawingContext dc, Point center, double scale, Brush color)
    {
        // Pushed in this order, the scale applies first about the origin and the result is then
        // moved to center, so the star grows around its own middle.
        dc.PushTransform(new TranslateTransform(center.X, center.Y));
        dc.PushTransform(new ScaleTransform(scale, scale));
        // The Edge outline is scaled too, so smaller sparks get thinner borders.
        dc.DrawGeometry(color, Edge, Spark);
        dc.Pop(); dc.Pop();
    }

    private static DrawingImage CreateHatch()
    {
        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 600, 260));
            // Stripes run 45 apart from bottom-left to top-right; x goes from -100 to 800, giving
            // 21 lines.
            for (int x = -100; x < 820; x += 45)
                dc.DrawLine(Stripe, new(x - 160, 260), new(x + 20, 0));
        }
        var image = new DrawingImage(group); image.Freeze(); return image;
    }

    internal static BitmapImage LoadMark() => LoadImage("ellerio-mark.png");
    internal static BitmapImage LoadImage(string relativePath)
    {
        // Resolves the file inside the Assets folder of the DalnoTra assembly; the image is frozen
        // so static fields can share it.
        var image = new BitmapImage(new Uri("pack://application:,,,/DalnoTra;component/Assets/" + relativePath));
        image.Freeze(); return image;
    }
    private static Brush ColorBrush(string value)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
        brush.Freeze(); return brush;
    }
}

internal sealed class ComicPrint : FrameworkElement
{
    private static readonly Brush Paper = Fill("#0B1220");
    private static readonly Brush Dots = Fill("#35577B");
    private static readonly Brush Shade = Fill("#14243A");
    private static readonly Brush Banner = Fill("#218BC9");
    private static readonly Brush BannerDepth = Fill("#17689F");
    private static readonly Pen Sweep = new(Fill("#254360"), 2.5);
    private static readonly DrawingImage DotField = PrintDots();

    public bool Accent { get; init; }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 1 || h <= 1) return;
        Rect bounds = new(0, 0, w, h);
        dc.PushClip(new RectangleGeometry(bounds));
        dc.DrawRectangle(Accent ? Banner : Paper, null, bounds);
        // Centred above the top edge, so only the lower part of the ellipse shows.
        dc.DrawEllipse(Accent ? BannerDepth : Shade, null, new(w * .77, -35), w * .60, h * .53);
        dc.DrawEllipse(null, Sweep, new(w * .83, -51), w * .56, h * .55);
        dc.PushOpacity(Accent ? .66 : .42);
        dc.DrawImage(DotField, new Rect(w * .39, 0, w * .65, h * .54));
        dc.DrawImage(DotField, new Rect(0, h * .70, w * .49, h * .36));
        dc.Pop(); dc.Pop();
    }

    private static DrawingImage PrintDots()
    {
        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 440, 230));
            for (int row = 0; row < 24; row++)
                for (int col = 0; col < 42; col++)
                {
                    // Dots are largest at column 24 of row 0 and shrink by 1/26 per column away
                    // and 1/30 per row down, e.g. column 24 row 0 gives radius 2.97 and column 0
                    // row 0 about 0.52; clamped grades keep a 0.32 minimum.
                    double grade = Math.Max(0, 1 - Math.Abs(col - 24) / 26.0 - row / 30.0);
                    double r = .32 + grade * 2.65;
                    dc.DrawEllipse(Dots, null, new(5 + col * 10, 5 + row * 9), r, r);
                }
        }
        var image = new DrawingImage(group); image.Freeze(); return image;
    }
    private static SolidColorBrush Fill(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze(); return brush;
    }
}
