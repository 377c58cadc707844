/*
 * Shows up to three borderless, topmost notices stacked upward from the bottom-right corner of the
 * owner's primary screen, or its first screen when there is no primary. Every open notice is kept
 * in one shared list, and its order sets the stacking: the newest sits lowest. Each notice closes
 * itself after Lifetime through a timer. Hovering pauses the timer and moving away restarts it.
 * Clicking the body dismisses the notice and then runs the caller's callback. Whenever a notice is
 * added or dismissed, Arrange recomputes the pixel positions of all of them.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Platform;
using Avalonia.Threading;
using Dalsavik.Windows.Core;


namespace Dalsavik.Windows.App;

public static class DesktopNotifier
{
    /// <summary>
    /// Sizes and spacing are in device-independent units. Arrange multiplies them by the screen
    /// scaling to get pixel positions.
    /// </summary>
    private const double Width = 372;
    private const double Height = 105;
    private const double Gap = 10;
    private const double Edge = 16;
    /// <summary>
    /// Holds open notices, oldest first. The Closed handler in Show removes a window from this list
    /// however it closes.
    /// </summary>
    private static readonly List<Avalonia.Controls.Window> open = new();


    /// <summary>
    /// Show reads this when it creates each notice, so a change here applies only to notices shown
    /// afterwards.
    /// </summary>
    public static TimeSpan Lifetime { get; set; } = TimeSpan.FromSeconds(8);

    public static bool Show(Avalonia.Controls.Window owner, string title, string text, Action onClick)
    {
        try
        {
            var screen = owner.Screens.Primary ?? owner.Screens.All.FirstOrDefault();
            if (screen is null)
                return false;
            // A short queue keeps near-simultaneous public notices visible without letting desktop alerts pile up.
            while (open.Count >= 3)
                open[0].Close();
            var titleText = new TextBlock
            {
                Text = title, FontSize = 13.5, FontWeight = FontWeight.SemiBold, Foreground = Atlas.Ink,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1
            };
            var bodyText = new TextBlock
            {
                Text = text, FontSize = 12.5, Foreground = Atlas.Muted, TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 3, LineHeight = 17
            };
            var copy = new StackPanel
            {
                Spacing = 3, VerticalAlignment = VerticalAlignment.Center, Children = { titleText, bodyText }
            };
            var mark = Atlas.BrandMark(44);
            mark.VerticalAlignment = VerticalAlignment.Center;
            // The button's own action is empty. Dismissal is wired through its Click handler
            // further down.
            var close = Atlas.IconButton("close", LocalText.T("common.close"), () => {}, 28, Atlas.Ink, false);
            close.VerticalAlignment = VerticalAlignment.Top;
            AutomationProperties.SetAutomationId(close, "corner_notification_close");
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
            row.Children.Add(mark); Grid.SetColumn(copy, 1); row.Children.Add(copy); Grid.SetColumn(close, 2); row.Children.Add(close);
            var panel = new Border
            {
                Background = Brush.Parse("#F2101B27"), BorderBrush = Brush.Parse("#3D2EE6D6"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 12, 8, 12), Child = row, Cursor = new Cursor(StandardCursorType.Hand)
            };
            // The window stays farthest along its local X axis: do not mirror the bottom toast for RTL locales.
            var window = new Avalonia.Controls.Window
            {
                Width = Width, Height = Height, CanResize = false, ShowInTaskbar = false, ShowActivated = false,
                Topmost = true, SystemDecorations = SystemDecorations.None,  Background = Brushes.Transparent,
                TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
                FlowDirection = owner.FlowDirection, FontFamily = owner.FontFamily, Content = panel, Title = title,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            var timer = new DispatcherTimer { Interval = Lifetime };
            void Dismiss()
            {
                // The Remove check makes a second call a no-op, for example a timer tick that
                // arrives after the close button was used. The remaining notices then close the
                // gap.
                timer.Stop(); if (!open.Remove(window)) return; window.Close(); Arrange(screen);
            }
            timer.Tick += (_, _) => Dismiss();
            panel.PointerEntered += (_, _) => timer.Stop();
            // Start after Stop begins a fresh full interval, so a notice stays up for the whole
            // Lifetime after the pointer leaves.
            panel.PointerExited += (_, _) => timer.Start();
            close.Click += (_, e) => { e.Handled = true; Dismiss(); };
            panel.PointerPressed += (_, e) =>
            {
                // A press already handled by a child, such as the close button, neither dismisses
                // the notice again nor runs onClick. Dismiss runs first, so the notice is gone
                // even if the callback throws.
                if (e.Handled) return; Dismiss();
                try { onClick(); } catch (Exception) {}
            };
            // Windows closed from outside Dismiss, by the limit loop or CloseAll, leave the list
            // here but are not re-arranged until the next Show.
            window.Closed += (_, _) => { timer.Stop(); open.Remove(window); };
            open.Add(window);
            Arrange(screen); window.Show(); timer.Start();
            return true;
        }
        catch (Exception error) when (error is InvalidOperationException or NotSupportedException or ArgumentException)
        {
            // Only these three exception types report failure. Any other exception propagates to
            // the caller.
            return false;
        }
    }

    /// <summary>
    /// Returns the live list rather than a snapshot, so it reflects later additions and removals.
    /// </summary>
    public static IReadOnlyList<Avalonia.Controls.Window> Open => open;

    public static void CloseAll()
    {
        // Iterates over a copy, because each Close triggers the Closed handler, which removes the
        // window from the list.
        foreach (var window in open.ToArray())
            window.Close();
        open.Clear();
    }

    private static void Arrange(Avalonia.Platform.Screen screen)
    {
        var area = screen.WorkingArea; var scale = screen.Scaling; // Keep visible gaps identical on a 4K display instead of at 96 DPI.
        for (var index = 0; index < open.Count; index++)
        {
            // Depth 0 is the last-added notice. For example, at scale 1.5 the depth-1 notice sits
            // (105 + 16 + 105 + 10) × 1.5 = 354 px above the working-area bottom.
            var depth = open.Count - 1 - index;
            // At scale 1 the newest notice is placed at (Right − 388, Bottom − 121). The int casts
            // truncate fractional pixels.
            open[index].Position = new PixelPoint((int)(area.Right - (Width + Edge) * scale), (int)(area.Bottom - (Height + Edge + depth * (Height + Gap)) * scale));
        }
    }
}
