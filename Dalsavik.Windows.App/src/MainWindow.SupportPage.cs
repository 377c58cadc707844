/*
 * Builds the support section of the main window. It renders a header card that offers login and
 * signup to anonymous users or a new-request button to signed-in ones, the user's ticket list, a
 * searchable FAQ, a back-button header for detail views, and the new-request form. These builders
 * read shared window state such as tickets, ticketsLoading, ticketsFailed, faq, faqQuery,
 * ticketId, ticket and messages. Each view change here sets fields like composing or ticketId,
 * clears lastSection and then calls Render. OpenTicket fetches a ticket's detail and drops the
 * response if the API token or selected id changed while it was awaiting.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.App;

public sealed partial class MainWindow : Window
{
    // MARK: Support header

    Control SupportHeader()
    {
        // A missing user picks both the login hint subtitle and the login/signup footer; a
        // signed-in user gets the response-time subtitle and the new-request button.
        var anonymous = model.User is null;
        var badge = Atlas.IconTile("support", Atlas.Mint);
        badge.VerticalAlignment = VerticalAlignment.Center;

        var titles = new StackPanel { Spacing = 4 };
        titles.VerticalAlignment = VerticalAlignment.Center;
        titles.Children.Add(Atlas.Text(LocalText.T("support.center_title"), 18, null, FontWeight.SemiBold));
        titles.Children.Add(Atlas.Text(LocalText.T(anonymous ? "support.login_required_hint" : "support.response_time"), 12.5, Atlas.Muted));

        // The badge takes its natural width in the Auto column and the titles fill the rest of the
        // row.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14 };
        row.Children.Add(badge);
        Grid.SetColumn(titles, 1);
        row.Children.Add(titles);

        Control footer;
        if (anonymous)
        {
            footer = Atlas.Flow(10,
                Atlas.Action("common.login", () => ShowAuth("login"), true),
                Atlas.Action("common.signup", () => ShowAuth("register", null), false));
        }
        else
        {
            var fresh = Atlas.Button(LocalText.T("support.new_ticket.title"), () =>
            {
                // Opening the composer only sets state and re-renders; the form itself is built by
                // NewRequest.
                composing = true; lastSection = ""; Render();
            });
            // The cast relies on Atlas.Button putting a TextBlock in Content. That label is reused
            // next to a plus icon instead of creating a new one.
            var original = (TextBlock)fresh.Content!;
            // The TextBlock must be detached from the button before it is added to the StackPanel,
            // because an Avalonia control can have only one parent.
            fresh.Content = null;
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            content.Children.Add(new AtlasIcon("plus", Atlas.Base) { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center });
            content.Children.Add(original);
            fresh.Content = content;
            // The content is now a panel rather than plain text, so the accessible name is set
            // explicitly.
            AutomationProperties.SetName(fresh, LocalText.T("support.new_ticket.title"));
            AutomationProperties.SetAutomationId(fresh, "support_new");
            fresh.HorizontalAlignment = HorizontalAlignment.Left;
            footer = fresh;
        }

        var inner = new StackPanel { Spacing = 16 };
        inner.Children.Add(row);
        inner.Children.Add(footer);
        var card = Atlas.Glass(inner, 14, new Thickness(20));
        AutomationProperties.SetAutomationId(card, "support_header");
        return card;
    }

    /// <summary>
    /// "closed" maps to muted and "assigned" to info. Any other value, including no status, falls
    /// through to the open label in mint.
    /// </summary>
    static (string Text, IBrush Brush) Status(System.Text.Json.Nodes.JsonNode? item) =>
        JsonFields.String(item, "status") switch
        {
            "closed" => (LocalText.T("support.status.closed"), Atlas.Muted),
            "assigned" => (LocalText.T("support.status.assigned"), Atlas.Info),
            _ => (LocalText.T("support.status.open"), Atlas.Mint)
        };

    /// <summary>
    /// Builds the centered placeholder card used for the loading, failed and empty ticket list
    /// states. The subtitle is capped at 420 wide so long text wraps.
    /// </summary>
    static Border StateCard(string icon, string title, string? subtitle = null, Control? action = null)
    {
        var well = Atlas.IconTile(icon, Atlas.Muted, 44);
        well.HorizontalAlignment = HorizontalAlignment.Center;
        var label = Atlas.Text(title, 14, null, FontWeight.Medium);
        label.TextAlignment = TextAlignment.Center;
        label.HorizontalAlignment = HorizontalAlignment.Center;

        var column = new StackPanel { Spacing = 8 };
        column.HorizontalAlignment = HorizontalAlignment.Center;
        column.Children.Add(well);
        column.Children.Add(label);
        if (subtitle is not null)
        {
            var detail = Atlas.Text(subtitle, 12, Atlas.Muted);
            detail.TextAlignment = TextAlignment.Center;
            detail.HorizontalAlignment = HorizontalAlignment.Center;
            detail.MaxWidth = 420;
            column.Children.Add(detail);
        }
        if (action is not null)
        {
            // The caller's control is changed in place: it is centered and gets a 6 top margin to
            // separate it from the text above.
            action.HorizontalAlignment = HorizontalAlignment.Center;
            action.Margin = new Thickness(0, 6, 0, 0);
            column.Children.Add(action);
        }
        return Atlas.Glass(column, 14, new Thickness(20, 22));
    }

    // MARK: Ticket list

    List<Control> TicketList()
    {
        var content = new List<Control> { Atlas.SectionTitle(LocalText.T("support.my_requests")) };
        // Only JsonObject entries are kept, so nulls or other node kinds in tickets are never
        // rendered.
        var entries = tickets.OfType<System.Text.Json.Nodes.JsonObject>().ToArray();
        if (entries.Length == 0)
        {
            // Loading wins over failed, and failed wins over empty. If both ticketsLoading and
            // ticketsFailed are true, the loading card shows. Only the failed card offers a retry
            // that calls LoadTickets.
            var empty = ticketsLoading ? StateCard("refresh", LocalText.T("support.loading"))
                : ticketsFailed ? StateCard("warning", LocalText.T("support.error.unavailable"), null,
                    Atlas.Action("common.retry", LoadTickets, false))
                : StateCard("chat", LocalText.T("support.empty.title"), LocalText.T("support.response_time"));
            // The automation id follows the same precedence as the card chosen above.
            AutomationProperties.SetAutomationId(empty, ticketsLoading ? "tickets_loading" : ticketsFailed ? "tickets_failed" : "tickets_empty");
            content.Add(empty);
            return content;
        }

        // Ticket ids come from unread inbox notifications. OfType<long> keeps only values that are
        // longs. Ids from model.UnreadTickets are then merged in, and the HashSet removes
        // duplicates.
        var unread = model.Inbox.OfType<System.Text.Json.Nodes.JsonObject>().Where(NotificationStyle.Unread).Select(NotificationFields.TicketId).OfType<long>().ToHashSet();
        unread.UnionWith(model.UnreadTickets);

        var rows = new List<Control>();
        foreach (var item in entries)
        {
            var id = JsonFields.Long(item, "id");
            var (statusText, statusBrush) = Status(item);
            // A closed ticket dims both its subject and its icon tile.
            var closed = SupportChat.IsClosed(item);

            var subject = Atlas.Text(JsonFields.String(item, "subject") ?? LocalText.T("support.ticket_fallback"),
                14, closed ? Atlas.Muted : Atlas.Ink, FontWeight.Medium);
            subject.MaxLines = 2; subject.TextTrimming = TextTrimming.CharacterEllipsis;
            var copy = new StackPanel { Spacing = 3 };
            copy.VerticalAlignment = VerticalAlignment.Center;
            copy.Children.Add(subject);
            // The newest known timestamp is used: last_message_at, then updated_at, then
            // created_at. If RelativeTime returns null, the row shows no time line.
            var time = NotificationStyle.RelativeTime(
                JsonFields.String(item, "last_message_at") ?? JsonFields.String(item, "updated_at") ?? JsonFields.String(item, "created_at"),
                DateTimeOffset.Now, Culture());
            if (time is not null) copy.Children.Add(Atlas.Text(time, 11.5, Atlas.Muted));

            // There are four columns: icon, text that fills the width, status badge and chevron.
            var cells = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), ColumnSpacing = 12 };
            var tile = Atlas.IconTile("chat", closed ? Atlas.Muted : Atlas.Info, 36);
            tile.VerticalAlignment = VerticalAlignment.Center;

            // The tile and the dot share one Grid cell. The dot is pinned to the top-right, and
            // its -3 margins push it past the tile's corner. The Panel-colored stroke outlines it
            // against the tile.
            if (unread.Contains(id))
            {
                var dot = new Ellipse { Width = 10, Height = 10, Fill = Atlas.Mint, Stroke = Atlas.Panel, StrokeThickness = 2,
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, -3, -3, 0) };
                AutomationProperties.SetAutomationId(dot, "ticket_unread");
                var mark = new Grid { VerticalAlignment = VerticalAlignment.Center };
                mark.Children.Add(tile); mark.Children.Add(dot);
                cells.Children.Add(mark);
            }
            else
            {
                cells.Children.Add(tile);
            }
            Grid.SetColumn(copy, 1);
            cells.Children.Add(copy);
            var badge = Atlas.Badge(statusText, statusBrush);
            Grid.SetColumn(badge, 2);
            cells.Children.Add(badge);
            var chev = new AtlasIcon("chevron", Atlas.Muted) { Width = 13, Height = 13, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(chev, 3);
            cells.Children.Add(chev);

            var row = Atlas.RowButton(cells);
            // Gives ids like "ticket_42" for ticket 42.
            AutomationProperties.SetAutomationId(row, "ticket_" + id);
            AutomationProperties.SetName(row, (JsonFields.String(item, "subject") ?? LocalText.T("support.ticket_fallback")) + ", " + statusText);
            // Each iteration has its own id, so each row opens its own ticket. The task is passed
            // to Run rather than awaited here.
            row.Click += (_, _) => Run(() => OpenTicket(id));
            rows.Add(row);
        }
        content.Add(Atlas.Group([.. rows]));
        return content;
    }

    // MARK: FAQ

    List<Control> FaqSection()
    {
        // With no FAQ entries the whole section is omitted and faqList and faqFind keep their
        // previous values.
        if (faq.Count == 0) return [];
        var list = faqList = new StackPanel();
        // ClipToBounds keeps the rows inside the 14 rounded corners.
        var box = new Border
        {
            Child = list,
            CornerRadius = new CornerRadius(14),
            ClipToBounds = true,
            Background = Atlas.GlassFill,
            BorderBrush = Atlas.Edge,
            BorderThickness = new Thickness(1)
        };
        AutomationProperties.SetAutomationId(box, "faq_list");

        var find = faqFind = Atlas.Field("support.faq.search");
        // The saved query is restored before TextChanged is subscribed, so this assignment does
        // not trigger a rebuild. The explicit RenderFaq below fills the list instead.
        find.Text = faqQuery;
        find.CornerRadius = new CornerRadius(10);
        find.Padding = new Thickness(8, 9, 12, 9);
        find.InnerLeftContent = new AtlasIcon("search", Atlas.Muted)
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetAutomationId(find, "faq_search");
        find.TextChanged += FaqFindChanged;
        // Fills the list once for the restored faqQuery. Later edits go through FaqFindChanged.
        RenderFaq();

        var subtitle = Atlas.Text(LocalText.T("support.faq.subtitle"), 12, Atlas.Muted);
        // The -10 bottom margin pulls the search box closer to the subtitle than the parent's
        // spacing would.
        subtitle.Margin = new Thickness(6, 0, 6, -10);

        return
        [
            Atlas.SectionTitle(LocalText.T("support.faq.title")),
            subtitle,
            new StackPanel { Spacing = 10, Children = { find, box } }
        ];
    }

    // MARK: Thread detail

    Grid ViewHeader(string title, Control? under = null, Control? action = null)
    {
        // The back button always sits in column 0 and calls LeaveTicket. The title stack fills
        // column 1, and the optional action sits in the last Auto column.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        grid.Children.Add(Atlas.IconButton("back", LocalText.T("common.back"), LeaveTicket));
        var heading = Atlas.Text(title, 18, null, FontWeight.SemiBold);
        heading.MaxLines = 2; heading.TextTrimming = TextTrimming.CharacterEllipsis;
        var titles = new StackPanel { Spacing = 5 };
        titles.VerticalAlignment = VerticalAlignment.Center;
        titles.Children.Add(heading);
        // The passed control is realigned in place so it lines up under the heading's left edge.
        if (under is not null) { under.HorizontalAlignment = HorizontalAlignment.Left; titles.Children.Add(under); }
        Grid.SetColumn(titles, 1);
        grid.Children.Add(titles);
        if (action is not null) { action.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(action, 2); grid.Children.Add(action); }
        return grid;
    }

    // MARK: New ticket

    Control NewRequest()
    {
        // Topic buttons are also kept in newTicketTopics so other members can reach them after
        // this method returns.
        var topics = newTicketTopics = new List<AtlasButton>();
        foreach (var item in SupportTopics.All)
        {
            // The no-op callback is replaced in effect by the Click handler below. Tag records
            // which topic the button stands for.
            var button = Atlas.Button(LocalText.T(SupportTopics.TitleKey(item)), () => { }, false);
            button.Tag = item;
            button.Padding = new Thickness(14, 8);
            button.CornerRadius = new CornerRadius(18);
            button.Click += (_, _) => PickNewTicketTopic(item);
            topics.Add(button);
        }

        var composer = Composer("support.new_ticket.message_placeholder", "support.new_ticket.create", wide: true,
            send: async (text, attachment) =>
            {
                // OpenNewTicket creates the ticket, posts the attachment as a separate message to
                // the new id, opens it and offers the connection log for a technical topic.
                await OpenNewTicket(text, attachment);
                // If no ticket is open after OpenNewTicket, no success activity is recorded.
                if (ticketId is not { } newId) return;
                // The activity entry targets the support section and focuses the new ticket id.
                model.Activity(LocalText.T("support.ticket_sent"), kind: "success", section: "support", focus: newId);
            });

        var hint = newTicketHint = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
        hint.Children.Add(new AtlasIcon("doc", Atlas.Muted)
        { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0) });
        var hintText = Atlas.Text(LocalText.T("support.new_ticket.log_hint"), 11.5, Atlas.Muted);
        Grid.SetColumn(hintText, 1);
        hint.Children.Add(hintText);
        // Raising Click on the first button selects the first topic, highlights it and shows the
        // hint for it before anything is typed. This throws if SupportTopics.All is empty.
        topics[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var form = new StackPanel { Spacing = 12 };
        form.Children.Add(Atlas.Text(LocalText.T("support.new_ticket.topic"), 12, Atlas.Muted, FontWeight.SemiBold));
        form.Children.Add(Atlas.Flow(8, [.. topics]));
        // The 2-high spacer plus the 12 spacing on each side separates the topic chips from the
        // message label a little more than other rows.
        form.Children.Add(new Border { Height = 2 });
        form.Children.Add(Atlas.Text(LocalText.T("support.new_ticket.what_happened"), 12, Atlas.Muted, FontWeight.SemiBold));
        form.Children.Add(composer);
        form.Children.Add(hint);

        var content = new StackPanel { Spacing = 20, Margin = new Thickness(28), MaxWidth = 684 };
        content.Children.Add(ViewHeader(LocalText.T("support.new_ticket.title"),
            under: Atlas.Text(LocalText.T("support.response_time"), 12, Atlas.Muted)));
        content.Children.Add(Atlas.Glass(form, 14, new Thickness(20)));
        // Horizontal scrolling is off, so the form is sized to the viewport width, up to MaxWidth
        // 684, and text wraps instead of scrolling sideways.
        return new ScrollViewer { Content = content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    async Task OpenTicket(long id)
    {
        // The token is captured before any await so that a sign-out or account change during the
        // request can be detected.
        var token = model.Api.Token;
        // Reopening the same ticket keeps its unsent draft. Switching to another id clears it.
        if (ticketId != id) chatDraft = "";
        ticketId = id; composing = false;
        // Never show the previous thread's messages while this one loads —
        // leaving and re-entering otherwise flashes the wrong conversation.
        if (model.Section == "support" && JsonFields.Long(ticket, "id") != id)
        {
            ticket = null; messages = [];
            lastSection = ""; Render();
        }
        System.Text.Json.Nodes.JsonNode? detail;
        try { detail = await model.Api.Get($"support/tickets/{id}"); }
        catch
        {
            // The view is reset only if the failure still concerns the current session and ticket
            // and nothing is displayed. The exception is then rethrown to the caller.
            if (model.Api.Token == token && ticketId == id && ticket is null)
            {
                ticketId = null; lastSection = ""; Render();
            }
            throw;
        }
        // This drops stale responses. For example, if ticket 5 is opened and then ticket 7, by the
        // time 5's response arrives ticketId is 7, so it is ignored.
        if (model.Api.Token != token || ticketId != id) return;
        // Cloning gives a node with no parent in detail. A value that is not an object becomes
        // null.
        ticket = detail["ticket"]?.DeepClone() as System.Text.Json.Nodes.JsonObject;
        messages = JsonFields.Array(detail, "messages");
        // ticket and messages are assigned before these calls and before Render, so both already
        // hold the new thread.
        model.TicketOpened(id);
        WatchChat();
        SyncChatPresence();
        lastSection = ""; Render();
    }
}
