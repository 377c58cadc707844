/*
 * Builds the app's Avalonia controls from one shared dark palette. The brushes are parsed once
 * into static fields, and each factory method returns a new, styled control. Many factories build
 * on others: Primary and Secondary call Button, Quiet calls Secondary, Action calls Button,
 * PlanButton calls RowButton, and Row calls IconTile. Group restyles, in place, the AtlasButtons
 * passed to it. The sign-in mark and brand mark bitmaps are loaded lazily from avares assets on
 * first use and then shared. AtlasWorld is a control that draws, in order, a gradient backdrop,
 * map polygons scaled from a JSON asset to cover its bounds, and a radial vignette.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Linq;

namespace Dalsavik.Windows.App {
  public static class Atlas {
    /// <summary>
    /// Eight-digit values are read as #AARRGGBB, so Edge, HoverOnDark, PressedOnDark, Fill,
    /// MintTint and FailureSurface are translucent colours laid over whatever is beneath them.
    /// </summary>
    public static readonly IBrush Base = Brush.Parse("#07111B");
    public static readonly IBrush Panel = Brush.Parse("#131E2A");
    public static readonly IBrush Mint = Brush.Parse("#2EE6D6");
    public static readonly IBrush Ink = Brush.Parse("#E8F2F7");
    public static readonly IBrush Muted = Brush.Parse("#A3BACA");
    public static readonly IBrush Gold = Brush.Parse("#E8C782");
    public static readonly IBrush Edge = Brush.Parse("#28FFFFFF");
    public static readonly IBrush HoverOnDark = Brush.Parse("#14FFFFFF");
    public static readonly IBrush PressedOnDark = Brush.Parse("#0AFFFFFF");
    public static readonly IBrush HoverOnBright = Brush.Parse("#38FFFFFF");
    public static readonly IBrush PressedOnBright = Brush.Parse("#29000000");
    public static readonly IBrush GlassFill = Brush.Parse("#DD172B36");
    /// <summary>
    /// Lazy decodes the PNG on the first GoogleSignIn call and shares that Bitmap afterwards. If
    /// the asset fails to open, Lazy caches the exception, so every later call throws it again.
    /// </summary>
    private static readonly Lazy<Bitmap> GoogleMark = new(() => new Bitmap(AssetLoader.Open(new Uri("avares://Dalsavik.Windows/Assets/GoogleSignInMark.png"))));
    public static readonly IBrush Info = Brush.Parse("#6CB6FF");
    public static readonly IBrush MintTint = Brush.Parse("#262EE6D6");
    public static readonly IBrush Fill = Brush.Parse("#0FFFFFFF");
    public static readonly IBrush Rose = Brush.Parse("#F59C9C");
    public static readonly IBrush SoftText = Brush.Parse("#D3E0E8");
    public static readonly IBrush Danger = Brush.Parse("#FF857A");
    public static readonly IBrush FailureSurface = Brush.Parse("#18FF453A");

    /// <summary>
    /// A null padding becomes 18 on all sides. The glass look comes only from the translucent
    /// GlassFill and the faint Edge border.
    /// </summary>
    public static Border Glass(Control content, double radius = 14, Thickness? padding = null) {
      return new Border {
        Child = content,
        CornerRadius = new CornerRadius(radius),
        Padding = padding ?? new Thickness(18),
        Background = GlassFill,
        BorderBrush = Edge,
        BorderThickness = new Thickness(1),
      };
    }

    /// <summary>
    /// A null colour falls back to Ink and a null weight to Normal. Wrapping is on by default,
    /// which is why Link switches it off.
    /// </summary>
    public static TextBlock Text(string text, double size = 13, IBrush? color = null, FontWeight? weight = null) {
      return new TextBlock {
        Text = text,
        FontSize = size,
        Foreground = color ?? Ink,
        FontWeight = weight ?? FontWeight.Normal,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
      };
    }

    /// <summary>
    /// The watermark is LocalText.T(key). PasswordChar '\0' shows the typed characters as they are,
    /// while password mode shows each one as ●. The background is the Base colour with an alpha
    /// byte added.
    /// </summary>
    public static TextBox Field(string key, bool password = false) {
      return new TextBox {
        Watermark = LocalText.T(key),
        PasswordChar = password ? '●' : '\0',
        CornerRadius = new CornerRadius(12),
        Background = Brush.Parse("#A607111B"),
        BorderBrush = Edge,
        BorderThickness = new Thickness(1),
        Padding = new Thickness(14, 12),
        FontSize = 13,
      };
    }

    /// <summary>
    /// Prominent buttons get a Mint fill, SemiBold text in Base and a transparent border. Other
    /// buttons get GlassFill with Medium text in Ink. The label is always a TextBlock built by
    /// Text, which Quiet relies on.
    /// </summary>
    public static AtlasButton Button(string label, Action action, bool prominent = false) {
      var button = new AtlasButton {
        Content = Text(label, 13, prominent ? Base : Ink, prominent ? FontWeight.SemiBold : FontWeight.Medium),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(16, 11),
        Background = prominent ? Mint : GlassFill,
        BorderBrush = prominent ? Brushes.Transparent : Edge,
        BorderThickness = new Thickness(1),
      };
      // Only prominent buttons get the bright-surface overlays, because their Mint fill is light.
      // Non-prominent buttons leave both overlay properties untouched.
      if (prominent) {
        button.HoverOverlay = HoverOnBright;
        button.PressedOverlay = PressedOnBright;
      }
      // The handler ignores its sender and arguments and just runs the given action on every
      // click.
      button.Click += (_, _) => action();
      return button;
    }

    /// <summary>
    /// Passes LocalText.T(key) as the label, so the result is styled exactly as Button would style
    /// it.
    /// </summary>
    public static AtlasButton Action(string key, Action action, bool prominent = false) => Button(LocalText.T(key), action, prominent);

    private const string AppleLogo = "M17.05 12.54c.02 2.4 2.11 3.2 2.13 3.21-.02.06-.33 1.12-1.08 2.22-.65.95-1.33 1.9-2.39 1.92-1.04.02-1.38-.62-2.58-.62-1.19 0-1.57.6-2.56.64-1.02.04-1.8-1.03-2.46-1.98-1.34-1.94-2.37-5.49-.99-7.88a3.82 3.82 0 0 1 3.25-1.97c1.02-.02 1.970.68 2.59.68.61 0 1.77-.84 2.98-.72.51.02 1.94.2 2.85 1.55-.07.04-1.71 1-1.69 2.95ZM15.15 6.76c.54-.65.9-1.55.8-2.44-.78.03-1.72.52-2.28 1.17-.5.58-.94 1.5-.82 2.37.87.07 1.76-.44 2.3-1.1Z";

    /// <summary>
    /// No Click handler is attached here, so the caller must subscribe to Click itself. The same
    /// holds for GoogleSignIn.
    /// </summary>
    public static AtlasButton AppleSignIn(string label) {
      // Geometry.Parse reads AppleLogo as path markup, and Stretch.Uniform scales that shape to
      // fit the 18×18 box without distortion.
      var mark = new Avalonia.Controls.Shapes.Path {
        Data = Geometry.Parse(AppleLogo),
        Fill = Brushes.White,
        Width = 18,
        Height = 18,
        Stretch = Stretch.Uniform,
        VerticalAlignment = VerticalAlignment.Center,
      };
      var text = Text(label, 14, Brushes.White, FontWeight.Medium);
      text.VerticalAlignment = VerticalAlignment.Center;
      var content = new StackPanel {
        Orientation = Orientation.Horizontal,
        Spacing = 10,
        HorizontalAlignment = HorizontalAlignment.Center,
      };
      content.Children.Add(mark);
      content.Children.Add(text);
      var button = new AtlasButton {
        Content = content,
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(16, 11),
        Background = Brushes.Black,
        BorderBrush = Brush.Parse("#3A3A3C"),
        BorderThickness = new Thickness(1),
      };
      // The automation name repeats the visible label, and the fixed automation id lets UI
      // automation find this button whatever the label says.
      AutomationProperties.SetName(button, label);
      AutomationProperties.SetAutomationId(button, "apple_sign_in");
      return button;
    }

    /// <summary>
    /// Builds the same layout as AppleSignIn, a mark then a label, centred horizontally. Its white
    /// background is why it uses the bright-surface hover and pressed overlays.
    /// </summary>
    public static AtlasButton GoogleSignIn(string label) {
      var mark = new Image { Source = GoogleMark.Value, Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
      // High-quality interpolation is applied when the shared bitmap is drawn at 18 px.
      RenderOptions.SetBitmapInterpolationMode(mark, BitmapInterpolationMode.HighQuality);
      var text = Text(label, 14, Brush.Parse("#1F1F1F"), FontWeight.Medium);
      text.VerticalAlignment = VerticalAlignment.Center;
      var content = new StackPanel {
        Orientation = Orientation.Horizontal,
        Spacing = 10,
        HorizontalAlignment = HorizontalAlignment.Center,
      };
      content.Children.Add(mark);
      content.Children.Add(text);
      var button = new AtlasButton {
        Content = content,
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(16, 11),
        Background = Brushes.White,
        BorderBrush = Brush.Parse("#DADCE0"),
        BorderThickness = new Thickness(1),
        HoverOverlay = HoverOnBright,
        PressedOverlay = PressedOnBright,
      };
      AutomationProperties.SetName(button, label);
      AutomationProperties.SetAutomationId(button, "google_sign_in");
      return button;
    }

    /// <summary>
    /// A plan row of the paywall: mint edge and tint when selected, dimmed when disabled.
    /// </summary>
    public static AtlasButton PlanButton(Control content, Action action, bool enabled, bool selected, double height, Thickness padding) {
      // Starts from RowButton's stretched layout and padding, then replaces its fill, border and
      // border thickness according to the selected state.
      var button = RowButton(content, padding);
      button.MinHeight = height;
      button.IsEnabled = enabled;
      button.Background = selected ? MintTint : Fill;
      button.BorderBrush = selected ? Mint : Edge;
      // A selected plan gets a 1.5 px Mint border against the usual 1 px, making the chosen row
      // stand out.
      button.BorderThickness = new Thickness(selected ? 1.5 : 1);
      button.Click += (_, _) => action();
      return button;
    }

    /// <summary>
    /// The button stretches to the full available width with a 44 px minimum height, and Secondary
    /// does the same on the non-prominent style.
    /// </summary>
    public static AtlasButton Primary(string label, Action action) {
      var button = Button(label, action, true);
      button.HorizontalAlignment = HorizontalAlignment.Stretch;
      button.MinHeight = 44;
      return button;
    }

    public static AtlasButton Secondary(string label, Action action) {
      var button = Button(label, action);
      button.HorizontalAlignment = HorizontalAlignment.Stretch;
      button.MinHeight = 44;
      return button;
    }

    /// <summary>
    /// Strips the fill and border from a Secondary button and mutes its text. The cast works only
    /// because Button always sets Content to a TextBlock.
    /// </summary>
    public static AtlasButton Quiet(string label, Action action) {
      var button = Secondary(label, action);
      button.Background = Brushes.Transparent;
      button.BorderBrush = Brushes.Transparent;
      ((TextBlock)button.Content!).Foreground = Muted;
      return button;
    }

    /// <summary>
    /// Link is borderless and left-aligned. NoWrap keeps a link on one line rather than splitting
    /// it.
    /// </summary>
    public static AtlasButton Link(string label, Action action, IBrush? color = null, double size = 12) {
      var text = Text(label, size, color ?? Muted);
      text.TextWrapping = TextWrapping.NoWrap;
      var button = new AtlasButton {
        Content = text,
        IsLink = true,
        Padding = new Thickness(2, 3),
        CornerRadius = new CornerRadius(4),
        BorderThickness = new Thickness(0),
        HorizontalAlignment = HorizontalAlignment.Left,
      };
      button.Click += (_, _) => action();
      return button;
    }

    /// <summary>
    /// The icon is 44% of the button and the corner radius 30%. For example, with size 36 the icon
    /// is 15.84 px square and the radius is 10.8.
    /// </summary>
    public static AtlasButton IconButton(string icon, string name, Action action, double size = 36, IBrush? tint = null, bool glass = false) {
      var button = new AtlasButton {
        Content = new AtlasIcon(icon, tint ?? Muted) { Width = size * 0.44, Height = size * 0.44 },
        Width = size,
        Height = size,
        Padding = new Thickness(0),
        Background = glass ? GlassFill : Brushes.Transparent,
        BorderBrush = glass ? Edge : Brushes.Transparent,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(size * 0.3),
        VerticalAlignment = VerticalAlignment.Center,
      };
      // The same name serves as the accessible name and the tooltip, since an icon-only button has
      // no visible text.
      AutomationProperties.SetName(button, name);
      ToolTip.SetTip(button, name);
      button.Click += (_, _) => action();
      return button;
    }

    /// <summary>
    /// Each item gets a right and bottom margin equal to spacing, and the panel's negative margin
    /// cancels the last one at the outer edges. With spacing 8, items sit 8 px apart and the panel
    /// adds no extra 8 px on its right or bottom.
    /// </summary>
    public static WrapPanel Flow(double spacing, params Control[] items) {
      var panel = new WrapPanel {
        Orientation = Orientation.Horizontal,
        Margin = new Thickness(0, 0, -spacing, -spacing),
      };
      foreach (var item in items) {
        // Overwrites any margin the item already had.
        item.Margin = new Thickness(0, 0, spacing, spacing);
        panel.Children.Add(item);
      }
      return panel;
    }

    /// <summary>
    /// Casting color to ISolidColorBrush throws for any other brush type. The fill is that same
    /// colour at opacity 0.16 behind text in the full colour.
    /// </summary>
    public static Border Badge(string text, IBrush color) {
      return new Border {
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(8, 3),
        Background = new SolidColorBrush(((ISolidColorBrush)color).Color, 0.16),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 10.5, FontWeight = FontWeight.SemiBold, Foreground = color },
      };
    }

    /// <summary>
    /// Stretching both the button and its content lets trailing elements in a Row grid reach the
    /// right edge of the row.
    /// </summary>
    public static AtlasButton RowButton(Control content, Thickness? padding = null) {
      return new AtlasButton {
        Content = content,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Padding = padding ?? new Thickness(14, 12),
        CornerRadius = new CornerRadius(12),
        Background = Brush.Parse("#0AFFFFFF"),
        BorderBrush = Edge,
        BorderThickness = new Thickness(1),
      };
    }

    public static TextBlock SectionTitle(string text) {
      var title = Text(text, 12, Muted, FontWeight.SemiBold);
      // The negative bottom margin draws the next sibling 10 px closer, tying the title to the
      // group beneath it.
      title.Margin = new Thickness(6, 0, 6, -10);
      title.LetterSpacing = 0.3;
      return title;
    }

    public static Border Divider(double inset = 0) {
      return new Border {
        Height = 1,
        Background = Brush.Parse("#14FFFFFF"),
        Margin = new Thickness(inset, 0, 0, 0),
      };
    }

    /// <summary>
    /// The columns are: an icon tile (Auto), then the text stack taking the remaining width (*),
    /// then an optional trailing control (Auto). A null or whitespace subtitle adds no second line.
    /// </summary>
    public static Grid Row(string icon, string title, string? subtitle = null, Control? trailing = null, IBrush? tint = null) {
      var grid = new Grid {
        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        ColumnSpacing = 14,
      };
      var tile = IconTile(icon, tint ?? Mint, 36);
      tile.VerticalAlignment = VerticalAlignment.Center;
      grid.Children.Add(tile);
      var stack = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
      stack.Children.Add(Text(title, 14, weight: FontWeight.Medium));
      if (!string.IsNullOrWhiteSpace(subtitle)) {
        stack.Children.Add(Text(subtitle, 12, Muted));
      }
      Grid.SetColumn(stack, 1);
      grid.Children.Add(stack);
      if (trailing is not null) {
        // Overwrites the trailing control's vertical alignment so it lines up with the tile.
        trailing.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(trailing);
      }
      return grid;
    }

    /// <summary>
    /// Dividers go only between rows, and with no rows the result is an empty bordered panel. The
    /// 66 px inset equals 16 padding + 36 tile + 14 column spacing, so a divider starts under a
    /// Row's text column.
    /// </summary>
    public static Border Group(params Control[] rows) {
      var stack = new StackPanel();
      for (var i = 0; i < rows.Length; i++) {
        if (i > 0) {
          stack.Children.Add(Divider(66));
        }
        var row = rows[i];
        // AtlasButtons are flattened in place so the group border frames them. Their padding,
        // corner radius, fill and border are overwritten, so the same button instance should not
        // be reused elsewhere.
        if (row is AtlasButton button) {
          button.Padding = new Thickness(16, 13);
          button.CornerRadius = new CornerRadius(0);
          button.Background = Brushes.Transparent;
          button.BorderThickness = new Thickness(0);
          stack.Children.Add(button);
        } else {
          // Other controls are wrapped in a Border with the same 16,13 padding, so button and
          // non-button rows line up.
          stack.Children.Add(new Border { Padding = new Thickness(16, 13), Child = row });
        }
      }
      // ClipToBounds keeps square child corners and hover fills inside the 14 px rounded border.
      return new Border {
        Child = stack,
        CornerRadius = new CornerRadius(14),
        ClipToBounds = true,
        Background = GlassFill,
        BorderBrush = Edge,
        BorderThickness = new Thickness(1),
      };
    }

    private static readonly Lazy<Bitmap> BrandBitmap = new(() =>
      new Bitmap(AssetLoader.Open(new Uri("avares://Dalsavik.Windows/Assets/DalsavikBrandMark-192.png"))));

    public static Image BrandMark(double size) {
      var image = new Image {
        Source = BrandBitmap.Value,
        Width = size,
        Height = size,
        Stretch = Stretch.Uniform,
      };
      RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
      return image;
    }

    /// <summary>
    /// Unlike the bitmaps, a new WindowIcon and asset stream are created on every call.
    /// </summary>
    public static WindowIcon AppIcon() {
      return new WindowIcon(AssetLoader.Open(new Uri("avares://Dalsavik.Windows/Assets/dalsavik.ico")));
    }

    /// <summary>
    /// The icon is half the tile. For example, a 40 px tile holds a 20 px icon with a 12 px corner
    /// radius.
    /// </summary>
    public static Border IconTile(string icon, IBrush? tint = null, double size = 40) {
      return new Border {
        Width = size,
        Height = size,
        CornerRadius = new CornerRadius(size * 0.3),
        Background = Brush.Parse("#14FFFFFF"),
        VerticalAlignment = VerticalAlignment.Top,
        Child = new AtlasIcon(icon, tint ?? Mint) {
          Width = size * 0.5,
          Height = size * 0.5,
          HorizontalAlignment = HorizontalAlignment.Center,
          VerticalAlignment = VerticalAlignment.Center,
        },
      };
    }
  }

  public sealed class AtlasWorld : Control {
    /// <summary>
    /// Returning true keeps the map drawing from being mirrored in right-to-left layouts.
    /// </summary>
    protected override bool BypassFlowDirectionPolicies => true;

    /// <summary>
    /// Deserialized once, during static initialization. Each polygon is a list of points, and each
    /// point supplies x at index 0 and y at index 1, in a 360×180 space going by Render's scaling.
    /// </summary>
    private static readonly double[][][] Polygons = System.Text.Json.JsonSerializer.Deserialize<double[][][]>(
      AssetLoader.Open(new Uri("avares://Dalsavik.Windows/Assets/AtlasWorld.json")))!;

    public override void Render(DrawingContext context) {
      var size = Bounds.Size;
      context.FillRectangle(new LinearGradientBrush {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        GradientStops = new GradientStops {
          new GradientStop(Color.Parse("#0B111C"), 0),
          new GradientStop(Color.Parse("#07111B"), 0.5),
          new GradientStop(Color.Parse("#10202B"), 1),
        },
      }, new Rect(size));
      // Taking the larger ratio makes the map cover the control, and the factor of 1.08 overfills
      // it by 8%. For example, at 1200×600 the scale is 3.6, the map is 1296×648, and x0 = -48, y0
      // = -24, so the map is centred and cropped evenly.
      var scale = Math.Max(size.Width / 360, size.Height / 180) * 1.08;
      var x0 = (size.Width - 360 * scale) / 2;
      var y0 = (size.Height - 180 * scale) / 2;
      // The 0.65 opacity covers all the polygons and is popped before the vignette, which is drawn
      // at full strength.
      using (context.PushOpacity(0.65)) {
        foreach (var polygon in Polygons) {
          // Empty polygons are skipped, since polygon[0] would throw. A point with fewer than two
          // values would still throw.
          if (polygon.Length == 0) {
            continue;
          }
          var geometry = new StreamGeometry();
          using (var builder = geometry.Open()) {
            // The figure is filled and EndFigure(true) closes it back to the first point, so the
            // last point need not repeat the first.
            builder.BeginFigure(new Point(polygon[0][0] * scale + x0, polygon[0][1] * scale + y0), true);
            foreach (var point in polygon.Skip(1)) {
              builder.LineTo(new Point(point[0] * scale + x0, point[1] * scale + y0));
            }
            builder.EndFigure(true);
          }
          // A new brush and pen are parsed for each polygon on every render.
          context.DrawGeometry(Brush.Parse("#173647"), new Pen(Brush.Parse("#3D63919C"), 0.7), geometry);
        }
      }
      // The vignette runs from Base-coloured, nearly opaque at the centre to fully transparent at
      // 75% of the size. Drawn last, it darkens the middle of the map where content is placed.
      context.FillRectangle(new RadialGradientBrush {
        Center = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
        GradientOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
        RadiusX = new RelativeScalar(0.75, RelativeUnit.Relative),
        RadiusY = new RelativeScalar(0.75, RelativeUnit.Relative),
        GradientStops = new GradientStops {
          new GradientStop(Color.Parse("#D907111B"), 0),
          new GradientStop(Color.Parse("#0007111B"), 1),
        },
      }, new Rect(size));
    }
  }
}
