/*
 * Draws small vector glyphs and country flags as custom Avalonia controls that paint everything in
 * Render, with no template or child elements. AtlasIcon picks a path-markup string by its kind,
 * scales a 24-unit grid to its bounds and strokes that path. AtlasFlag fills rectangles, ellipses
 * and lines directly in its own pixel bounds. Both store their input in the constructor and
 * rebuild pens, brushes and geometry on every render, so nothing is cached between frames. Knows
 * lets a caller test a country code against the same fourteen codes the flag switch handles.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Dalsavik.Windows.App;

/// <summary>
/// The Atlas icon set: stroked path glyphs on a 24x24 grid, drawn at 1.6
/// with round caps and joins and scaled to the control's bounds. An unknown
/// kind draws a sparkle.
/// </summary>
public sealed class AtlasIcon : Control
{
    /// <summary>
    /// Optional stroke brush; when null, Render falls back to Atlas.Muted each time it draws.
    /// </summary>
    private readonly IBrush? _color;

    /// <summary>Only the directional glyphs (chevron, back, send, external)
    /// follow flow direction mirroring; every other icon bypasses it.</summary>
    protected override bool BypassFlowDirectionPolicies => Kind is not ("chevron"
        or "back" or "send" or "external");

    /// <summary>
    /// The kind is matched against the switch in Render by exact, case-sensitive string comparison,
    /// so "Chevron" draws the fallback glyph and also skips flow-direction mirroring.
    /// </summary>
    public AtlasIcon(string kind, IBrush? color = null)
    {
        Kind = kind;
        _color = color;
    }

    /// <summary>
    /// Read by both BypassFlowDirectionPolicies and Render; it has no setter, so a control keeps
    /// the same glyph for its whole life.
    /// </summary>
    public string Kind { get; }

    /// <summary>
    /// Rendering depends only on Bounds, Kind and the brush, so a resize redraws the same glyph at
    /// the new scale.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        // Maps the 24-unit path grid onto the bounds, one axis at a time; 48x36 bounds give scales
        // of 2 and 1.5, so non-square bounds stretch the glyph. Disposing the result pops the
        // transform when Render returns.
        using var _ = context.PushTransform(Matrix.CreateScale(
            Bounds.Width / 24, Bounds.Height / 24));
        // The 1.6 width is in grid units and passes through the transform, so it becomes 3.2
        // pixels at 48-pixel bounds. Round caps turn very short segments such as "M12 17 V17.5"
        // into dots.
        var pen = new Pen(_color ?? Atlas.Muted, 1.6, lineCap: PenLineCap.Round,
            lineJoin: PenLineJoin.Round);
        // Full circles are drawn as arcs ending 0.01 short of their start point, for example "A10
        // 10 0 1 1 11.99 2". Path syntax drops an arc whose end point equals its start, so an
        // exact end point would draw nothing.
        var path = Kind switch
        {
            "connection" => "M12 2 L21 6 V12 C21 17 17 21 12 23 C7 21 3 17 3 12 V6 Z" +
                " M13 6 L8 13 H12 L11 19 L17 11 H13 Z",
            "subscription" => "M9 2 C9 8 7 10 2 11 C7 12 9 14 9 20 C10 14 12 12 17 11" +
                " C12 10 10 8 9 2 M19 1 V7 M16 4 H22 M19 17 V23 M16 20 H22",
            "support" => "M4 16 V11 C4 1 20 1 20 11 V16 M4 12 H2 V19 H6 V12 Z M20 12 H22" +
                " V19 H18 V12 Z",
            "settings" => "M2 5 H8 M12 5 H22 M2 12 H14 M18 12 H22 M2 19 H5 M9 19 H22" +
                " M8 3 H12 V7 H8 Z M14 10 H18 V14 H14 Z M5 17 H9 V21 H5 Z",
            "account" => "M12 2 A10 10 0 1 1 11.99 2 M12 6 A3 3 0 1 1 11.99 6" +
                " M5 19 C5 12 19 12 19 19",
            "notifications" => "M8 20 C8 24 16 24 16 20 M4 18 H20" +
                " C17 15 18 12 17 8 C16 3 8 3 7 8 C6 12 7 15 4 18 Z M12 2 V4",
            "promo" => "M3 6 H21 V10 C17 10 17 14 21 14 V18 H3 V14 C7 14 7 10 3 10 Z" +
                " M8 7 V17 M16 7 V17",
            "lock" => "M7 10 V7 C7 0 17 0 17 7 V10 M5 10 H19 V22 H5 Z M12 14 V18",
            "infinity" => "M12 12 C7 3 1 5 1 12 C1 19 7 21 12 12 C17 3 23 5 23 12" +
                " C23 19 17 21 12 12",
            "globe" => "M12 2 A10 10 0 1 1 11.99 2 M2 12 H22 M12 2 C5 6 5 18 12 22" +
                " C19 18 19 6 12 2",
            "bolt" => "M14 2 L4 14 H11 L10 22 L20 9 H13 Z",
            "calendar" => "M4 5 H20 V21 H4 Z M4 10 H20 M8 2 V7 M16 2 V7",
            "traffic" => "M8 20 V4 M4 8 L8 4 L12 8 M16 4 V20 M12 16 L16 20 L20 16",
            "chart" => "M3 21 H21 M6 21 V13 M12 21 V5 M18 21 V10",
            "share" => "M18 2.5 A2.5 2.5 0 1 1 17.99 2.5 M6 9.5 A2.5 2.5 0 1 1 5.99 9.5" +
                " M18 16.5 A2.5 2.5 0 1 1 17.99 16.5 M8.2 10.8 L15.8 6.2" +
                " M8.2 13.2 L15.8 17.8",
            "check" => "M4 12 L9 18 L21 5",
            "update" => "M12 2 A10 10 0 1 1 11.99 2 M12 7 V16 M8 12 L12 16 L16 12",
            "gift" => "M3 9 H21 V13 H3 Z M5 13 V22 H19 V13 M12 9 V22 M12 9" +
                " C9 3 4 5 7 9 M12 9 C15 3 20 5 17 9",
            "crown" => "M3 18 L2 7 L8 12 L12 5 L16 12 L22 7 L21 18 Z M3 21 H21",
            "chat" => "M3 4 H17 V14 H9 L5 18 V14 H3 Z M20 9 H22 V19 H20 V22 L16 19 H11",
            "warning" => "M12 3 L22 20 H2 Z M12 9 V14 M12 17 V17.5",
            "news" => "M3 10 V14 H6 L14 19 V5 L6 10 Z M17 9 C19 11 19 13 17 15" +
                " M6 14 L7 20 H10 L9 15",
            "close" => "M6 6 L18 18 M18 6 L6 18",
            "chevron" => "M9 5 L16 12 L9 19",
            "chevron_down" => "M5 9 L12 16 L19 9",
            "back" => "M15 5 L8 12 L15 19",
            "search" => "M10.5 3 A7.5 7.5 0 1 1 10.49 3 M16 16 L21 21",
            "plus" => "M12 5 V19 M5 12 H19",
            "send" => "M3 11 L21 3 L14 21 L11 13 Z",
            "attach" => "M20 11 L12 19 C9 22 4 17 7 14 L15 6 C17 4 20 7 18 9 L10 17" +
                " C9 18 8 17 9 16 L16 9",
            "external" => "M10 5 H5 V19 H19 V14 M13 4 H20 V11 M20 4 L11 13",
            "info" => "M12 2 A10 10 0 1 1 11.99 2 M12 11 V17 M12 7 V7.5",
            "split" => "M3 12 H8 M8 12 C12 12 11 6 15 6 H21 M8 12 C12 12 11 18 15 18 H21" +
                " M18 3 L21 6 L18 9 M18 15 L21 18 L18 21",
            "doc" => "M6 2 H14 L19 7 V22 H6 Z M14 2 V7 H19 M9 12 H16 M9 16 H16",
            "partners" => "M9 4 A3.5 3.5 0 1 1 8.99 4 M2 20 C2 13 16 13 16 20" +
                " M16 4.5 A3 3 0 1 1 15.99 10.5 M18 14 C21 15 22 17 22 20",
            "refresh" => "M20 12 A8 8 0 1 1 17 5.6 M20 3 V8 H15",
            "pulse" => "M2 12 H7 L10 5 L14 19 L17 12 H22",
            "home" => "M3 11 L12 3 L21 11 M5 10 V21 H19 V10 M10 21 V15 H14 V21",
            "question" => "M12 2 A10 10 0 1 1 11.99 2 M9 9.5 C9 5.5 15 5.5 15 9.5" +
                " C15 12 12 12 12 14.5 M12 17.5 V18",
            _ => "M12 2 L14 9 L21 12 L14 14 L12 21 L10 14 L3 12 L10 9 Z",
        };
        // A null fill brush means only outlines are drawn, so closed subpaths (those ending in Z)
        // are stroked but not filled.
        context.DrawGeometry(null, pen, Geometry.Parse(path));
    }
}

/// <summary>
/// A country flag drawn from simple vector shapes. Fourteen countries are
/// known; any other code draws nothing.
/// </summary>
public sealed class AtlasFlag : Control
{
    /// <summary>
    /// Stored as given; case is ignored only because Render upper-cases the code before matching.
    /// </summary>
    private readonly string _country;

    /// <summary>
    /// The code is not checked here; an unknown code still creates a control, and that control
    /// paints nothing.
    /// </summary>
    public AtlasFlag(string country)
    {
        _country = country;
    }

    /// <summary>Flags are never mirrored.</summary>
    protected override bool BypassFlowDirectionPolicies => true;

    /// <summary>
    /// A null code makes the conditional call yield null, which fails the pattern and returns
    /// false. The fourteen codes listed here must stay the same as the switch cases in Render, or
    /// Knows will accept a code that draws nothing.
    /// </summary>
    public static bool Knows(string? code) => code?.ToUpperInvariant() is
        "DE" or "PL" or "BG" or "CH" or "CA" or "US" or "GB" or "JP" or "RO"
        or "SG" or "TH" or "HK" or "NL" or "FR";

    /// <summary>
    /// Unlike AtlasIcon, no transform is pushed: all coordinates are fractions of the current pixel
    /// width and height.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        var (w, h) = (Bounds.Width, Bounds.Height);
        // Horizontal band spanning the full width, from y down by height.
        void Fill(string color, double y, double height) =>
            context.FillRectangle(Brush.Parse(color), new Rect(0, y, w, height));
        // Vertical stripe spanning the full height. The extra 0.1 makes each bar overlap the next,
        // so adjacent stripes do not meet at an exact shared edge.
        void Bar(string color, double x, double width) =>
            context.FillRectangle(Brush.Parse(color), new Rect(x, 0, width + 0.1, h));
        // A code outside the cases draws nothing, and whatever lies behind the control shows
        // through.
        switch (_country.ToUpperInvariant())
        {
            // Three equal bands; with h = 30 they cover 0–10, 10–20 and 20–30.
            case "DE":
                Fill("#171717", 0, h / 3);
                Fill("#D9282E", h / 3, h / 3);
                Fill("#F6CF3E", h * 2 / 3, h / 3);
                break;
            case "PL":
                Fill("#F7F7F7", 0, h / 2);
                Fill("#D93B4B", h / 2, h / 2);
                break;
            // Disc centred on the flag with radius 0.3h, so 9 pixels when h = 30, regardless of
            // width.
            case "JP":
                Fill("#F7F7F7", 0, h);
                context.DrawEllipse(Brush.Parse("#C8334A"), null,
                    new Point(w / 2, h / 2), h * 0.3, h * 0.3);
                break;
            case "RO":
                Bar("#27408B", 0, w / 3);
                Bar("#F6CF3E", w / 3, w / 3);
                Bar("#D0323F", w * 2 / 3, w / 3);
                break;
            case "FR":
                Bar("#2B4C9B", 0, w / 3);
                Bar("#F7F7F7", w / 3, w / 3);
                Bar("#D93B4B", w * 2 / 3, w / 3);
                break;
            case "NL":
                Fill("#B9303F", 0, h / 3);
                Fill("#F7F7F7", h / 3, h / 3);
                Fill("#2B4C9B", h * 2 / 3, h / 3);
                break;
            // Band heights of 1/6, 1/6, 1/3, 1/6 and 1/6 add up to h. The last band gets 0.1 extra
            // so it reaches the bottom edge.
            case "TH":
                Fill("#C8334A", 0, h / 6);
                Fill("#F7F7F7", h / 6, h / 6);
                Fill("#2D3A7C", h / 3, h / 3);
                Fill("#F7F7F7", h * 2 / 3, h / 6);
                Fill("#C8334A", h * 5 / 6, h / 6 + 0.1);
                break;
            // The second disc is slightly smaller and centred 0.05w to the right, so it covers
            // most of the white disc and leaves a white crescent on the left.
            case "SG":
                Fill("#D93B4B", 0, h / 2);
                Fill("#F7F7F7", h / 2, h / 2);
                context.DrawEllipse(Brushes.White, null,
                    new Point(w * 0.22, h * 0.25), h * 0.14, h * 0.14);
                context.DrawEllipse(Brush.Parse("#D93B4B"), null,
                    new Point(w * 0.27, h * 0.25), h * 0.13, h * 0.13);
                break;
            case "HK":
                Fill("#D93B4B", 0, h);
                context.DrawEllipse(Brushes.White, null,
                    new Point(w / 2, h / 2), h * 0.22, h * 0.22);
                break;
            // Bars of 1/4, 1/2 and 1/4 of the width. The centre rectangle spans 0.42w–0.58w and
            // 0.28h–0.72h, which puts its centre at exactly half the width and half the height.
            case "CA":
                Bar("#D93B4B", 0, w / 4);
                Bar("#F7F7F7", w / 4, w / 2);
                Bar("#D93B4B", w * 3 / 4, w / 4);
                context.FillRectangle(Brush.Parse("#D93B4B"),
                    new Rect(w * 0.42, h * 0.28, w * 0.16, h * 0.44));
                break;
            case "GB":
                Fill("#27408B", 0, h);
                // Both pen widths scale with height, so the diagonals keep the same proportion at
                // any size.
                var white = new Pen(Brushes.White, h * 0.2);
                var red = new Pen(Brush.Parse("#C8334A"), h * 0.08);
                // Diagonals drawn corner to corner with wide pens extend past the rectangle's
                // edges; the clip trims them to the bounds. The white strokes go first so the
                // narrower red strokes sit on top of them.
                using (context.PushClip(new Rect(0, 0, w, h)))
                {
                    context.DrawLine(white, new Point(0, 0), new Point(w, h));
                    context.DrawLine(white, new Point(0, h), new Point(w, 0));
                    context.DrawLine(red, new Point(0, 0), new Point(w, h));
                    context.DrawLine(red, new Point(0, h), new Point(w, 0));
                    // The centred crosses are layered the same way: white at 0.2w and 0.32h, then
                    // red at 0.12w and 0.2h. Each is centred on the midlines (0.44w + 0.06w =
                    // 0.5w).
                    context.FillRectangle(Brushes.White,
                        new Rect(w * 0.4, 0, w * 0.2, h));
                    context.FillRectangle(Brushes.White,
                        new Rect(0, h * 0.34, w, h * 0.32));
                    context.FillRectangle(Brush.Parse("#C8334A"),
                        new Rect(w * 0.44, 0, w * 0.12, h));
                    context.FillRectangle(Brush.Parse("#C8334A"),
                        new Rect(0, h * 0.4, w, h * 0.2));
                }
                break;
            case "BG":
                Fill("#F7F7F7", 0, h / 3);
                Fill("#27866C", h / 3, h / 3);
                Fill("#D94542", h * 2 / 3, h / 3);
                break;
            case "CH":
                Fill("#E74343", 0, h);
                context.FillRectangle(Brushes.White,
                    new Rect(w * 0.4, h * 0.18, w * 0.2, h * 0.64));
                context.FillRectangle(Brushes.White,
                    new Rect(w * 0.18, h * 0.4, w * 0.64, h * 0.2));
                break;
            // The stripes alternate from red at i = 0, so both the first and the thirteenth stripe
            // (i = 12) are red. Each stripe overlaps the next by 0.1.
            case "US":
                for (var i = 0; i < 13; i++)
                    Fill(i % 2 == 0 ? "#C93D50" : "#F7F7F7",
                        i * h / 13, h / 13 + 0.1);
                // The canton is 0.45w wide and 7/13 of h tall, so it covers exactly the top seven
                // stripes.
                context.FillRectangle(Brush.Parse("#355E92"),
                    new Rect(0, 0, w * 0.45, h * 7 / 13));
                // A 4x4 grid of dots with centres from 0.06w to 0.36w and from 0.07h to 0.43h, all
                // inside the canton. The 0.6 radius is in fixed pixels, so the dots do not grow
                // with the flag.
                for (var r = 0; r < 4; r++)
                    for (var c = 0; c < 4; c++)
                        context.DrawEllipse(Brushes.White, null,
                            new Point(w * (0.06 + c * 0.1), h * (0.07 + r * 0.12)),
                            0.6, 0.6);
                break;
        }
    }
}
