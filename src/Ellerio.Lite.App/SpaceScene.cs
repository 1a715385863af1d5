/*
 * Draws an animated rocket launch on a fixed 900×480 unit canvas, scaled to cover whatever size
 * the element is given. Every drawing position comes from a single elapsed-seconds value. That
 * value is a preview time, the running stopwatch, or a fixed 1.8 seconds, which shows a frame
 * after the climb is complete. When animated, Loaded and Unloaded start and stop the stopwatch. A
 * rendering hook then invalidates the element at a capped rate. DepartAsync records the moment the
 * exit begins, and the next 440 ms of frames move the rocket and scenery through a quadratic
 * fly-off.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Ellerio.Lite.App;

internal sealed class SpaceScene : FrameworkElement
{
    private const double WidthUnits = 900;
    private const double HeightUnits = 480;
    private static readonly TimeSpan ExitDuration = TimeSpan.FromMilliseconds(440);
    private static readonly Brush Ink = ColorBrush("#07111F");
    private static readonly Brush Navy = ColorBrush("#0C182A");
    private static readonly Brush Steel = ColorBrush("#253F5A");
    private static readonly Brush Cyan = ColorBrush("#68CEFF");
    private static readonly Brush Sky = ColorBrush("#3677BE");
    private static readonly Brush Ice = ColorBrush("#DDF2FF");
    private static readonly Brush Brass = ColorBrush("#FFC28B");
    private static readonly Brush Flame = ColorBrush("#FF8856");
    private static readonly Brush Warm = ColorBrush("#FFF1B6");
    private static readonly Brush Mist = ColorBrush("#8FACCC");
    private static readonly Pen Outline = Stroke(Ink, 5);
    private static readonly Pen BlueWire = Stroke(Sky, 1.4);
    private static readonly Pen DustWire = Stroke(Steel, 1.4);
    private static readonly Pen Meteor = Stroke(Cyan, 1);
    private static readonly Pen VaporEdge = Stroke(Ink, 2.3);
    private static readonly Pen Ring = Stroke(Brass, 3.8);
    private static readonly Pen RingShade = Stroke(ColorBrush("#995C60"), 6);
    /// <summary>
    /// Decoded once and shared by every instance; it is drawn on the hull in DrawRocket.
    /// </summary>
    private static readonly ImageSource Mark = BrandPlate.LoadMark();
    private static readonly Geometry FarRidge = Shape(
        "M0,340 C90,315 152,305 233,323 C289,286 352,289 425,329 C529,310 563,270 655,296 " +
        "C734,274 772,293 900,314 L900,480 H0 Z");
    private static readonly Geometry NearRidge = Shape(
        "M0,366 C89,342 160,345 247,365 C322,362 358,388 467,397 C538,405 611,337 695,347 " +
        "C761,327 834,350 900,362 L900,480 H0 Z");
    private static readonly Geometry Deck = Shape("M318,412 L350,393 H546 L582,412 L570,435 H330 Z");
    private static readonly Geometry DeckStripe = Shape("M346,402 H552 L570,414 H329 Z");
    private static readonly Geometry Hull = Shape(
        "M0,-75 C-29,-52 -35,-22 -27,13 L-17,39 Q0,48 17,39 L27,13 C35,-22 29,-52 0,-75 Z");
    private static readonly Geometry HullShadow = Shape(
        "M0,-70 C19,-51 27,-27 25,-8 L15,38 Q7,43 0,43 Q12,20 12,-3 C12,-35 6,-52 0,-70 Z");
    private static readonly Geometry Nose = Shape(
        "M0,-75 C-12,-66 -22,-52 -26,-38 Q0,-28 26,-38 C21,-53 12,-66 0,-75 Z");
    private static readonly Geometry Fins = Shape(
        "M-25,-4 C-37,0 -44,14 -44,31 L-38,42 L-17,27 Z " +
        "M25,-4 C37,0 44,14 44,31 L38,42 L17,27 Z");
    private static readonly Geometry Engine = Shape("M-15,37 H15 L11,49 Q0,53 -11,49 Z");
    private static readonly Geometry Shine = Shape("M-19,-25 C-25,-13 -25,4 -20,15");
    private static readonly Geometry Flare = Shape("M0,-7 L1.7,-1.7 L7,0 L1.7,1.7 L0,7 L-1.7,1.7 L-7,0 L-1.7,-1.7 Z");
    /// <summary>
    /// Positions are in canvas units; Layer is 0, 1 or 2 and sets speed, drift and brightness.
    /// </summary>
    private static readonly (double X, double Y, double Size, int Layer)[] Stars = BuildStars();
    private readonly bool _animated;
    private readonly double? _previewTime;
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Null until DepartAsync runs; afterwards it holds the stopwatch seconds at which the exit
    /// ramp starts.
    /// </summary>
    private double? _exitAt;
    /// <summary>
    /// Stopwatch seconds of the last invalidation; Frame uses it to throttle redraws.
    /// </summary>
    private double _lastFrame;

    public SpaceScene(bool animated, double? previewTime = null)
    {
        _animated = animated;
        _previewTime = previewTime;
        ClipToBounds = true;
        // A static scene never subscribes to the rendering hook, so it renders only when the
        // layout asks.
        if (!animated) return;

        Loaded += Start;
        Unloaded += Stop;
    }

    /// <summary>
    /// The returned task completes after ExitDuration, the time the exit ramp in OnRender needs to
    /// go from 0 to 1. When the scene is not animated or the result was unsuccessful, there is no
    /// fly-off and it completes at once.
    /// </summary>
    public Task DepartAsync(bool successful)
    {
        if (!_animated || !successful) return Task.CompletedTask;
        _exitAt = _clock.Elapsed.TotalSeconds;
        return Task.Delay(ExitDuration);
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (ActualWidth <= 0 || ActualHeight <= 0) return;

        // The larger ratio fills the element and centres the overflow, which ClipToBounds crops.
        // For example, at 1800×480, scale is max(2, 1) = 2, giving a drawn height of 960 shifted
        // up by (480 − 960)/2 = −240.
        double scale = Math.Max(ActualWidth / WidthUnits, ActualHeight / HeightUnits);
        dc.PushTransform(new TranslateTransform((ActualWidth - WidthUnits * scale) / 2, (ActualHeight - HeightUnits * scale) / 2));
        dc.PushTransform(new ScaleTransform(scale, scale));

        double elapsed = _previewTime ?? (_animated ? _clock.Elapsed.TotalSeconds : 1.8);
        // Fraction of the exit completed: 0 before DepartAsync, 0.5 at 220 ms after it, and held
        // at 1 from then on.
        double exit = _exitAt is null ? 0 : Math.Clamp((elapsed - _exitAt.Value) / ExitDuration.TotalSeconds, 0, 1);
        double ascent = Math.Min(1, elapsed / 1.25);
        // Ease-out of the 1.25-second climb: halfway through (ascent 0.5) the lift is already
        // 0.75.
        double lift = 1 - Math.Pow(1 - ascent, 2);
        // Sideways star drift and planet bobbing start 0.35 seconds in.
        double air = Math.Max(0, elapsed - 0.35);
        double launchEase = exit * exit;

        dc.DrawRectangle(Navy, null, new Rect(0, 0, WidthUnits, HeightUnits));
        dc.DrawEllipse(Steel, null, new Point(760, -105), 535, 268);
        dc.DrawEllipse(Navy, null, new Point(735, -123), 516, 266);
        DrawStars(dc, elapsed, air, launchEase);
        DrawPlanet(dc, new Point(685 + Math.Sin(elapsed * .34) * 25, 115 + Math.Sin(air * .51) * 26 + launchEase * 100), 75, elapsed, true);
        DrawPlanet(dc, new Point(188 - Math.Sin(elapsed * .49) * 17, 228 + Math.Sin(air * .41) * 33 + launchEase * 130), 30, elapsed, false);
        DrawPlanet(dc, new Point(771 + Math.Sin(air * .44) * 14, 345 + Math.Sin(air * .35) * 28), 13, elapsed * .7, false);
        DrawLaunchField(dc, lift, elapsed);

        double x = 448 + Math.Sin(elapsed * 3.15) * 17 * lift + lift * 17 - launchEase * 36;
        // At lift 0 the rocket rests at y 350 on the deck. At lift 1 it hovers near 217, and a
        // full exit moves it another 330 units up, off the top.
        double y = 350 - 133 * lift + Math.Sin(elapsed * 4.1) * 5 * lift - launchEase * 330;
        double lean = -6 + Math.Sin(elapsed * 3.15) * 6 * lift + 9 * ascent - launchEase * 11;
        DrawExhaust(dc, x, y, elapsed, lean, lift, launchEase);
        DrawRocket(dc, x, y, elapsed, lean, launchEase);

        // One Pop for each of the two transforms pushed above; the counts must stay matched.
        dc.Pop();
        dc.Pop();
    }

    private static void DrawStars(DrawingContext dc, double elapsed, double air, double exit)
    {
        foreach (var star in Stars)
        {
            double fallSpeed = star.Layer switch { 0 => 10, 1 => 33, _ => 67 };
            // Modulo wraps stars around the canvas. Layer 0 gets no sideways drift because its
            // term is multiplied by zero.
            double x = (star.X + air * star.Layer * 1.7) % WidthUnits;
            double y = (star.Y + elapsed * fallSpeed + exit * (36 + star.Layer * 32)) % HeightUnits;
            // A twinkle of 0.59 ± 0.22, scaled by 0.56, 0.74 or 0.92 for layers 0–2, so nearer
            // layers look brighter.
            double opacity = (.59 + Math.Sin(elapsed * .93 + star.X) * .22) * (.56 + .18 * star.Layer);

            dc.PushOpacity(opacity);
            // Only the largest stars of the front layer are drawn as four-point flares; every
            // other star is a dot.
            if (star.Size > 2.2 && star.Layer == 2)
            {
                double pulse = .6 + .19 * Math.Sin(elapsed * 2.0 + star.Y);
                // The translate pushed last applies first, moving the origin-centred flare to (x,
                // y). The scale then pulses it about that same point, so it does not slide.
                dc.PushTransform(new ScaleTransform(pulse, pulse, x, y));
                dc.PushTransform(new TranslateTransform(x, y));
                dc.DrawGeometry(Ice, null, Flare);
                dc.Pop();
                dc.Pop();
            }
            else dc.DrawEllipse(star.Layer == 2 ? Ice : Cyan, null, new Point(x, y), star.Size, star.Size);
            // During the exit, front-layer stars trail streaks that lengthen with exit, suggesting
            // speed.
            if (star.Layer == 2 && exit > .03)
                dc.DrawLine(Meteor, new Point(x, y), new Point(x - exit * 6, y + exit * 32));
            dc.Pop();
        }
    }

    private static void DrawPlanet(DrawingContext dc, Point center, double radius, double elapsed, bool ringed)
    {
        dc.PushTransform(new RotateTransform(ringed ? -20 + Math.Sin(elapsed * .69) * 4 : 12, center.X, center.Y));
        Brush body = ringed ? Sky : Steel;
        if (ringed)
        {
            // The full ring is drawn before the body, so the body hides its upper half; the front
            // half is redrawn afterwards.
            dc.DrawEllipse(null, RingShade, center, radius * 1.61, radius * .34);
            dc.DrawEllipse(null, Ring, center, radius * 1.6, radius * .34);
        }
        dc.DrawEllipse(body, Outline, center, radius, radius);
        // The clip is slightly inside the outline, keeping the shifting bands within the planet's
        // stroked edge.
        var clip = new EllipseGeometry(center, radius - 2, radius - 2);
        dc.PushClip(clip);
        // A horizontal offset shared by all band ellipses, swinging up to 16% of the radius to
        // fake rotation.
        double bands = Math.Sin(elapsed * .65) * radius * .16;
        dc.DrawEllipse(ringed ? Cyan : Sky, null, new Point(center.X - radius * .36 + bands, center.Y - radius * .18), radius * .83, radius * .56);
        dc.DrawEllipse(ringed ? Sky : Steel, null, new Point(center.X + radius * .07 + bands, center.Y + radius * .27), radius * .87, radius * .36);
        dc.DrawEllipse(ringed ? Ice : Mist, null, new Point(center.X - radius * .37 + bands, center.Y - radius * .34), radius * .12, radius * .07);
        dc.DrawEllipse(ringed ? Brass : Navy, null, new Point(center.X + radius * .46 + bands, center.Y + radius * .43), radius * .07, radius * .05);
        dc.DrawEllipse(body, null, new Point(center.X - radius * .17 + bands, center.Y - radius * .09), radius * .13, radius * .06);
        dc.Pop();
        if (ringed)
        {
            var front = new StreamGeometry();
            using (StreamGeometryContext ctx = front.Open())
            {
                ctx.BeginFigure(new Point(center.X - radius * 1.6, center.Y), false, false);
                // A counterclockwise sweep from left to right runs through the lower half of the
                // ellipse on screen, so this arc is the part of the ring passing in front of the
                // body.
                ctx.ArcTo(new Point(center.X + radius * 1.6, center.Y), new Size(radius * 1.6, radius * .34), 0, false, SweepDirection.Counterclockwise, true, false);
            }
            dc.DrawGeometry(null, RingShade, front);
            dc.DrawGeometry(null, Ring, front);
        }
        dc.Pop();
    }

    private static void DrawLaunchField(DrawingContext dc, double lift, double elapsed)
    {
        // Once the climb is essentially done, the pad is fully transparent, so drawing is skipped.
        if (lift >= .999) return;
        // The pad fades out and sinks 78 units as the rocket rises.
        dc.PushOpacity(1 - lift);
        dc.PushTransform(new TranslateTransform(0, lift * 78));
        dc.DrawGeometry(Steel, DustWire, FarRidge);
        dc.DrawGeometry(Ink, BlueWire, NearRidge);
        dc.DrawGeometry(Steel, Outline, Deck);
        dc.DrawGeometry(null, BlueWire, DeckStripe);
        for (int i = 0; i < 9; i++)
        {
            // Nine deck lights at x 349 to 541, blinking out of phase.
            int x = 349 + i * 24;
            dc.PushOpacity(.62 + .33 * Math.Sin(elapsed * 8 + i * .85));
            dc.DrawEllipse(Cyan, null, new Point(x, 420), 3.6, 2.1);
            dc.Pop();
        }
        dc.Pop();
        dc.Pop();
    }

    private static void DrawExhaust(DrawingContext dc, double x, double y, double elapsed, double lean, double lift, double exit)
    {
        // Fades the plume in: 0.25 at start and full after about 0.54 seconds.
        double arrival = Math.Clamp(elapsed * 1.4 + .25, 0, 1);
        for (int i = 0; i < 32; i++)
        {
            // Golden-ratio offsets spread the 32 particles evenly through their 0–1 life cycle.
            // Four slightly different speeds, chosen by i % 4, keep them from moving in lockstep.
            double phase = i * .61803398875;
            double life = (elapsed * (1.35 + (i % 4) * .07) + phase) % 1.0;
            double lateral = Math.Sin(i * 3.43 + elapsed * 1.6);
            // Particles fall 55 to 153 units below the rocket origin over their life, and up to 85
            // further during the exit.
            double drop = 55 + life * (98 + 85 * exit);
            double streamLean = lean * .16 * life;
            var center = new Point(x + (drop * streamLean / 10) + lateral * life * (25 + 8 * (1 - lift)), y + drop);
            double size = 2.4 + life * (5.6 + (1 - lift) * 6);
            // Opacity falls as a particle ages and is capped at 0.8.
            dc.PushOpacity(Math.Min(.8, (1 - life) * arrival));
            Brush color = i % 5 == 0 ? Flame : i % 3 == 0 ? Cyan : Mist;
            // Every fourth particle is a larger outlined puff with a highlight; it widens by up to
            // 60% while still near the pad.
            if (i % 4 == 0)
            {
                double width = size * (1 + .6 * (1 - lift));
                dc.DrawEllipse(color, VaporEdge, center, width, width * .73);
                dc.DrawEllipse(color, null, new Point(center.X - width * .42, center.Y - width * .31), width * .63, width * .54);
            }
            else dc.DrawEllipse(color, null, center, size, size * (.52 + life * .32));
            dc.Pop();
        }
    }

    private static void DrawRocket(DrawingContext dc, double x, double y, double elapsed, double lean, double exit)
    {
        dc.PushTransform(new TranslateTransform(x, y));
        dc.PushTransform(new RotateTransform(lean));
        // The scale pushed last applies first in the rocket's local space: during the exit the
        // rocket narrows and stretches, then is rotated by lean and moved to (x, y).
        dc.PushTransform(new ScaleTransform(1.09 - exit * .2, 1.09 + exit * .16));

        double flame = 83 + Math.Sin(elapsed * 27) * 9 + exit * 44;
        // The flame path is rebuilt each frame because its tip length flickers. Invariant culture
        // keeps a '.' decimal separator, which path syntax needs under any locale.
        var flameShape = Shape(string.Create(CultureInfo.InvariantCulture,
            $"M-10,46 C-18,62 -9,{flame - 4:F1} 0,{flame + 11:F1} C9,{flame - 4:F1} 18,62 10,46 Z"));
        dc.DrawGeometry(Flame, Outline, flameShape);
        dc.DrawEllipse(Warm, null, new Point(0, 58), 5, 15 + exit * 11);
        dc.DrawGeometry(Sky, Outline, Fins);
        dc.DrawGeometry(Ice, Outline, Hull);
        dc.DrawGeometry(Mist, null, HullShadow);
        dc.DrawGeometry(Cyan, Outline, Nose);
        dc.DrawGeometry(null, Stroke(Brushes.White, 2), Shine);
        dc.DrawGeometry(Sky, Outline, Engine);
        dc.DrawEllipse(Ink, null, new Point(0, -14), 14, 14);
        dc.DrawEllipse(Cyan, null, new Point(0, -14), 10, 10);
        dc.DrawEllipse(Ice, null, new Point(-4, -17), 3, 2);
        dc.DrawImage(Mark, new Rect(-10, 7, 20, 20));

        dc.Pop();
        dc.Pop();
        dc.Pop();
    }

    private void Start(object sender, RoutedEventArgs e)
    {
        // Stopwatch.Start resumes from the time already elapsed, so reloading continues the
        // animation rather than restarting it.
        _clock.Start();
        CompositionTarget.Rendering += Frame;
    }

    private void Stop(object sender, RoutedEventArgs e)
    {
        CompositionTarget.Rendering -= Frame;
        _clock.Stop();
    }

    private void Frame(object? sender, EventArgs e)
    {
        double elapsed = _clock.Elapsed.TotalSeconds;
        // Invalidates at most about 65 times per second (at least 1/65 s ≈ 15.4 ms apart) even if
        // the rendering hook fires more often.
        if (elapsed - _lastFrame < 1.0 / 65) return;
        _lastFrame = elapsed;
        InvalidateVisual();
    }

    private static (double X, double Y, double Size, int Layer)[] BuildStars()
    {
        // The fixed seed yields the same star field each time it is built.
        var random = new Random(71524);
        return Enumerable.Range(0, 147).Select(index => (
            random.NextDouble() * WidthUnits,
            random.NextDouble() * HeightUnits,
            .46 + Math.Pow(random.NextDouble(), 2.3) * 2,
            index % 3)).ToArray();
    }

    private static Geometry Shape(string figures)
    {
        Geometry geometry = Geometry.Parse(figures);
        // Frozen geometry, brushes and pens are immutable, so these static instances can be shared
        // by all scenes and rendered without change tracking.
        geometry.Freeze();
        return geometry;
    }

    private static Brush ColorBrush(string value)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
        brush.Freeze();
        return brush;
    }

    private static Pen Stroke(Brush color, double width)
    {
        var pen = new Pen(color, width);
        pen.Freeze();
        return pen;
    }
}
