/*
 * Builds a modal card that MainWindow places over its own content through Present and removes
 * through Dismiss. The card is a grid with an optional icon-and-title header, the content, an
 * optional footer, and a close button layered in the top-right corner. ShowDialog returns a task
 * that completes when Close runs, and that task completes only once, so a dialog cannot be shown
 * again after closing. The host calls Fit to clamp the card to the window size and TakeFocus to
 * move focus into it. The automation peer exposes the card as a Window named by its current title.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Input;
using Avalonia.VisualTree;
using System;
using System.Threading.Tasks;
using System.Linq;


namespace Dalsavik.Windows.App;

/// <summary>
/// A modal dialog overlaid inside its host window.
/// </summary>
public sealed class OverlayDialog : Border
{
    /// <summary>
    /// Null when the dialog was built without a header. Title changes then only update the
    /// automation name.
    /// </summary>
    private readonly TextBlock? heading;
    private readonly AtlasButton closeMark;
    /// <summary>
    /// One-shot completion signal: Close completes it, and ShowDialog refuses to present again once
    /// it has completed.
    /// </summary>
    private readonly TaskCompletionSource shown = new();
    /// <summary>
    /// Upper bound that Fit applies to MaxHeight. The card itself gets no fixed Height.
    /// </summary>
    private readonly double wantedHeight;
    public const string CloseMarkId = "dialog_close";
    /// <summary>
    /// Non-null only while the dialog is presented, which is what IsOpen reports.
    /// </summary>
    private MainWindow? host;
    private string title;
    private bool closable;


    public OverlayDialog(string title, Control content, double width, double height, string icon,
        IBrush? tint, Control? footer, PopupTheme theme, bool showHeader, double margin, bool closable)
    {
        this.title = title;
        this.closable = closable;
        wantedHeight = height;
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(margin)
        };
        if (showHeader)
        {
            var titleRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14,
                Margin = new Thickness(0, 0, closable ? 26 : 0, 0)
            };
            titleRow.Children.Add(Atlas.IconTile(icon, tint ?? theme.Accent, 40));
            heading = Atlas.Text(title, 22, theme.Ink, FontWeight.SemiBold);
            heading.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(heading, 1); titleRow.Children.Add(heading);
            layout.Children.Add(titleRow);
        }
        Grid.SetRow(content, 1);
        content.Margin = new Thickness(0, showHeader ? 20 : 0, 0, 0);
        layout.Children.Add(content);
        if (footer is not null)
        {
            Grid.SetRow(footer, 2);
            footer.Margin = new Thickness(0, 16, 0, 0);
            layout.Children.Add(footer);
        }
        closeMark = Atlas.IconButton("close", LocalText.T("common.close"), Close, 32, theme.Muted, false);
        closeMark.HorizontalAlignment = HorizontalAlignment.Right;
        closeMark.VerticalAlignment = VerticalAlignment.Top;
        closeMark.Margin = new Thickness(10);
        // When the dialog is not closable, the button is hidden rather than removed, so Closable
        // can show it later.
        closeMark.IsVisible = closable;
        AutomationProperties.SetAutomationId(closeMark, CloseMarkId);
        var surface = new Grid();
        surface.Children.Add(layout);
        // Added after the layout in the same cell, so it draws over the header's top-right corner.
        surface.Children.Add(closeMark);
        Child = surface;
        Width = width; HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        Background = theme.Surface; BorderBrush = theme.Edge; BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(20); BoxShadow = BoxShadows.Parse("0 18 48 0 #A6000000");
        TextElement.SetForeground(this, theme.Ink); Focusable = true;
        // The card can receive focus as TakeFocus's fallback but is skipped when tabbing.
        IsTabStop = false;
        FocusAdorner = null;
        AutomationProperties.SetName(this, title);
    }

    /// <summary>
    /// A dialog with the default look that opens on its owner at once.
    /// </summary>
    public OverlayDialog(MainWindow owner, string title, Control content, bool closable)
        : this(title, content, 480, 620, "account", null, null, PopupTheme.Default, true, 28, closable)
        => ShowDialog(owner);

    public string Title
    {
        get => title;
        set
        {
            title = value;
            if (heading is not null) heading.Text = value;
            AutomationProperties.SetName(this, value);
        }
    }

    public bool Closable
    {
        get => closable;
        set { closable = value; closeMark.IsVisible = value; }
    }

    public bool IsOpen => host is not null;

    public event EventHandler? Closed;

    public Task ShowDialog(MainWindow owner)
    {
        // Calling this again while open returns the pending task instead of presenting a second
        // time.
        if (host is not null) return shown.Task;
        // If the owner declines to present the dialog, host stays null and callers get a task that
        // is already complete.
        if (shown.Task.IsCompleted || !owner.Present(this)) return Task.CompletedTask;
        host = owner;
        return shown.Task;
    }

    public void Close()
    {
        var owner = host; if (owner is null) return;
        // host is cleared before Dismiss and the Closed event, so a Close called again from inside
        // them returns early. The task completes last.
        host = null; owner.Dismiss(this); Closed?.Invoke(this, EventArgs.Empty); shown.TrySetResult();
    }

    /// <summary>
    /// Fits the dialog to its host again after its content changed.
    /// </summary>
    public void RefreshWidth() { if (host is not null) { Fit(host.Bounds.Size); InvalidateMeasure(); } }
    /// <summary>
    /// A 1000×700 window gives MaxWidth 952 and MaxHeight min(620, 652) = 620 when wantedHeight is
    /// 620. A 200×150 window gives 240 and 200, because the floors override the window size.
    /// </summary>
    internal void Fit(Size window) { MaxWidth = Math.Max(240, window.Width - 48); MaxHeight = Math.Max(200, Math.Min(wantedHeight, window.Height - 48)); }
    /// <summary>
    /// Focuses the first focusable, enabled and visible TextBox in visual-tree order, or the card
    /// itself if there is none.
    /// </summary>
    internal void TakeFocus() => (this.GetVisualDescendants().OfType<TextBox>()
        .FirstOrDefault(box => box.Focusable && box.IsEffectivelyEnabled && box.IsEffectivelyVisible) ?? (InputElement)this)
        .Focus();

    protected override AutomationPeer? OnCreateAutomationPeer() => new Peer(this);

    /// <summary>
    /// Reports the dialog to accessibility clients as a Window whose name always reads the current
    /// Title.
    /// </summary>
    private sealed class Peer(OverlayDialog dialog) : ControlAutomationPeer(dialog)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Window;
        protected override string? GetNameCore() => dialog.Title;
        protected override string GetClassNameCore() => "Dialog";
        protected override bool IsContentElementCore() => true;
        protected override bool IsControlElementCore() => true;
    }
}
