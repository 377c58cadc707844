/*
 * Restyles Avalonia's Fluent controls in two ways. First, it replaces theme resources by key: text
 * box, combo box, check box, scroll bar and tool tip colours, paddings and sizes. Second, it adds
 * styles that set corner radius, size and font on those controls. Apply copies every entry of
 * Overrides into the application's resource dictionary, replacing any value already stored under
 * the same key. It then appends four styles, so calling it twice adds each style a second time.
 * Most values are brushes parsed from hex strings; the rest are Thickness, CornerRadius and double
 * values for the keys that need them.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Dalsavik.Windows.App;

/// <summary>
/// Atlas look of the Fluent controls: resource overrides for text boxes,
/// combo boxes, check boxes, scroll bars and tool tips, plus class styles
/// for combo boxes, their items, tool tips and text boxes.
/// </summary>
public static class AtlasTheme
{
    /// <summary>
    /// Keys are Fluent theme resource names, and each value's type must match what the theme reads
    /// for that key (brush, Thickness, CornerRadius or double). Eight-digit colours carry an alpha
    /// byte first; six-digit colours are opaque. The dictionary is built once, during type
    /// initialization. A malformed colour string would make B throw on the first use of AtlasTheme.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, object> Overrides =
        new Dictionary<string, object>
        {
            ["TextControlBackground"] = B("#A607111B"),
            ["TextControlBackgroundPointerOver"] = B("#B80B1826"),
            ["TextControlBackgroundFocused"] = B("#D907111B"),
            ["TextControlBackgroundDisabled"] = B("#6607111B"),
            ["TextControlBorderBrush"] = Atlas.Edge,
            ["TextControlBorderBrushPointerOver"] = B("#52FFFFFF"),
            ["TextControlBorderBrushFocused"] = Atlas.Mint,
            ["TextControlBorderBrushDisabled"] = B("#14FFFFFF"),
            ["TextControlBorderThemeThicknessFocused"] = new Thickness(1),
            ["TextControlForeground"] = Atlas.Ink,
            ["TextControlForegroundPointerOver"] = Atlas.Ink,
            ["TextControlForegroundFocused"] = Atlas.Ink,
            ["TextControlForegroundDisabled"] = B("#80E8F2F7"),
            ["TextControlPlaceholderForeground"] = Atlas.Muted,
            ["TextControlPlaceholderForegroundPointerOver"] = Atlas.Muted,
            ["TextControlPlaceholderForegroundFocused"] = Atlas.Muted,
            ["TextControlPlaceholderForegroundDisabled"] = B("#80A3BACA"),
            ["TextControlSelectionHighlightColor"] = B("#732EE6D6"),

            ["ComboBoxBackground"] = B("#14FFFFFF"),
            ["ComboBoxBackgroundPointerOver"] = B("#21FFFFFF"),
            ["ComboBoxBackgroundPressed"] = B("#1AFFFFFF"),
            ["ComboBoxBackgroundDisabled"] = B("#0AFFFFFF"),
            ["ComboBoxBackgroundUnfocused"] = B("#14FFFFFF"),
            ["ComboBoxBorderBrush"] = Atlas.Edge,
            ["ComboBoxBorderBrushPointerOver"] = B("#52FFFFFF"),
            ["ComboBoxBorderBrushPressed"] = B("#52FFFFFF"),
            ["ComboBoxBorderBrushDisabled"] = B("#14FFFFFF"),
            ["ComboBoxBackgroundBorderBrushFocused"] = Atlas.Mint,
            ["ComboBoxBackgroundBorderBrushUnfocused"] = Atlas.Edge,
            ["ComboBoxForeground"] = Atlas.Ink,
            ["ComboBoxForegroundDisabled"] = B("#80E8F2F7"),
            ["ComboBoxForegroundFocused"] = Atlas.Ink,
            ["ComboBoxForegroundFocusedPressed"] = Atlas.Ink,
            ["ComboBoxDropDownGlyphForeground"] = Atlas.Muted,
            ["ComboBoxDropDownGlyphForegroundDisabled"] = B("#66A3BACA"),
            ["ComboBoxDropDownGlyphForegroundFocused"] = Atlas.Ink,
            ["ComboBoxDropDownGlyphForegroundFocusedPressed"] = Atlas.Ink,
            ["ComboBoxDropDownBackground"] = B("#142331"),
            ["ComboBoxDropDownBorderBrush"] = B("#3DFFFFFF"),
            ["ComboBoxDropdownContentMargin"] = new Thickness(4),
            ["ComboBoxItemForeground"] = Atlas.Ink,
            ["ComboBoxItemForegroundPointerOver"] = Atlas.Ink,
            ["ComboBoxItemForegroundPressed"] = Atlas.Ink,
            ["ComboBoxItemForegroundDisabled"] = B("#80E8F2F7"),
            ["ComboBoxItemForegroundSelected"] = Atlas.Ink,
            ["ComboBoxItemForegroundSelectedPointerOver"] = Atlas.Ink,
            ["ComboBoxItemForegroundSelectedPressed"] = Atlas.Ink,
            ["ComboBoxItemForegroundSelectedDisabled"] = B("#80E8F2F7"),
            ["ComboBoxItemBackgroundPointerOver"] = B("#14FFFFFF"),
            ["ComboBoxItemBackgroundPressed"] = B("#1FFFFFFF"),
            ["ComboBoxItemBackgroundSelected"] = B("#2B2EE6D6"),
            ["ComboBoxItemBackgroundSelectedPointerOver"] = B("#3D2EE6D6"),
            ["ComboBoxItemBackgroundSelectedPressed"] = B("#472EE6D6"),
            ["ComboBoxItemBackgroundSelectedDisabled"] = B("#1A2EE6D6"),
            ["ComboBoxItemThemePadding"] = new Thickness(12, 8, 12, 9),

            ["OverlayCornerRadius"] = new CornerRadius(12),
            ["CheckBoxCheckBackgroundFillChecked"] = Atlas.Mint,
            ["CheckBoxCheckBackgroundFillCheckedPointerOver"] = B("#6CF0E4"),
            ["CheckBoxCheckBackgroundFillCheckedPressed"] = B("#25C4B7"),
            ["CheckBoxCheckBackgroundStrokeCheckedPointerOver"] = B("#6CF0E4"),
            ["CheckBoxCheckBackgroundStrokeCheckedPressed"] = B("#25C4B7"),
            ["CheckBoxCheckGlyphForegroundChecked"] = Atlas.Base,
            ["CheckBoxCheckGlyphForegroundCheckedPointerOver"] = Atlas.Base,
            ["CheckBoxCheckGlyphForegroundCheckedPressed"] = Atlas.Base,
            ["CheckBoxCheckBackgroundFillUnchecked"] = B("#14FFFFFF"),
            ["CheckBoxCheckBackgroundFillUncheckedPointerOver"] = B("#26FFFFFF"),
            ["CheckBoxCheckBackgroundFillUncheckedPressed"] = B("#1FFFFFFF"),
            ["CheckBoxCheckBackgroundStrokeUnchecked"] = B("#66FFFFFF"),
            ["CheckBoxCheckBackgroundStrokeUncheckedPointerOver"] = B("#99FFFFFF"),
            ["CheckBoxCheckBackgroundStrokeUncheckedPressed"] = B("#99FFFFFF"),
            ["CheckBoxForegroundUnchecked"] = Atlas.Ink,
            ["CheckBoxForegroundUncheckedPointerOver"] = Atlas.Ink,
            ["CheckBoxForegroundUncheckedPressed"] = Atlas.Ink,
            ["CheckBoxForegroundChecked"] = Atlas.Ink,
            ["CheckBoxForegroundCheckedPointerOver"] = Atlas.Ink,
            ["CheckBoxForegroundCheckedPressed"] = Atlas.Ink,

            ["ScrollBarSize"] = 10d,
            ["ScrollBarBackground"] = Brushes.Transparent,
            ["ScrollBarBackgroundPointerOver"] = Brushes.Transparent,
            ["ScrollBarTrackFill"] = Brushes.Transparent,
            ["ScrollBarTrackFillPointerOver"] = B("#0AFFFFFF"),
            ["ScrollBarTrackStroke"] = Brushes.Transparent,
            ["ScrollBarTrackStrokePointerOver"] = Brushes.Transparent,
            ["ScrollBarButtonBackground"] = Brushes.Transparent,
            ["ScrollBarButtonBackgroundPointerOver"] = Brushes.Transparent,
            ["ScrollBarButtonBackgroundPressed"] = Brushes.Transparent,
            ["ScrollBarButtonArrowForeground"] = Brushes.Transparent,
            ["ScrollBarButtonArrowForegroundPointerOver"] = B("#66FFFFFF"),
            ["ScrollBarButtonArrowForegroundPressed"] = B("#99FFFFFF"),
            ["ScrollBarButtonArrowForegroundDisabled"] = Brushes.Transparent,
            ["ScrollBarPanningThumbBackground"] = B("#3DFFFFFF"),
            ["ScrollBarThumbFillPointerOver"] = B("#70FFFFFF"),
            ["ScrollBarThumbFillPressed"] = B("#8CFFFFFF"),
            ["ScrollBarThumbFillDisabled"] = B("#1FFFFFFF"),
            ["ScrollViewerScrollBarsSeparatorBackground"] = Brushes.Transparent,

            ["ToolTipBackground"] = B("#142331"),
            ["ToolTipForeground"] = Atlas.Ink,
            ["ToolTipBorderBrush"] = B("#3DFFFFFF"),
            ["ToolTipBorderThemePadding"] = new Thickness(10, 6, 10, 7),
        };

    /// <summary>
    /// Copies the overrides into the application resources and adds the
    /// class styles.
    /// </summary>
    public static void Apply(Application application)
    {
        // Uses the indexer rather than Add, so a key that already exists is overwritten instead of
        // causing an exception.
        foreach (var (key, value) in Overrides)
            application.Resources[key] = value;

        // OfType matches controls whose type is exactly ComboBox, not classes derived from it.
        // Padding is ordered left, top, right, bottom, which leaves only 4 on the right beside the
        // drop-down glyph.
        application.Styles.Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Layoutable.MinHeightProperty, 36d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6, 4, 7)),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
            },
        });

        // Applies to every item inside a combo box's drop-down list, alongside the ComboBoxItem
        // resource keys set in Overrides.
        application.Styles.Add(new Style(x => x.OfType<ComboBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
            },
        });

        // Adds corner radius and a 12-point font on top of the ToolTip colour and padding
        // resources in Overrides.
        application.Styles.Add(new Style(x => x.OfType<ToolTip>())
        {
            Setters =
            {
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
            },
        });

        // The selection brush uses the same colour as the TextControlSelectionHighlightColor
        // resource, and the caret shares the Mint brush with the focused border. Change these
        // together to keep text boxes consistent.
        application.Styles.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TextBox.CaretBrushProperty, Atlas.Mint),
                new Setter(TextBox.SelectionBrushProperty, B("#732EE6D6")),
            },
        });
    }

    /// <summary>
    /// Returns a new brush on each call, so entries that share a colour string still get separate
    /// brush instances.
    /// </summary>
    private static IBrush B(string color) => Brush.Parse(color);
}
