/*
 * Support-screen actions of the main window: a dialog that uploads the connection log after a
 * failed connect or for a ticket, a searchable FAQ list, topic picking and creation of new
 * tickets, and actions on an open ticket thread. Each view is rebuilt rather than patched: Render,
 * Thanks and RenderFaq clear their panel and add fresh controls, reading state such as faqQuery,
 * faqOpen and newTicketTopic. Ticket actions post to the support API through model.Api and then
 * call OpenTicket with the ticket's id.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Text.Json.Nodes;
using Dalsavik.Windows.Core;
using static Dalsavik.Windows.App.Atlas;
using static Dalsavik.Windows.Core.JsonFields;
using AvaloniaImage = Avalonia.Controls.Image;

namespace Dalsavik.Windows.App;

public sealed partial class MainWindow : Window
{
    // One connection-log dialog: draws its body, sends the log and thanks
    // the user once it is in.
    private sealed partial class ConnectionLogVisit
    {
        /// <summary>
        /// A non-null error switches the button label to "send again" and shows the error in gold
        /// under the button.
        /// </summary>
        internal void Render(string? error = null)
        {
            // Clearing first lets a re-render after a failed upload replace the body instead of
            // stacking a second copy.
            body.Children.Clear();
            if (failure)
            {
                body.Children.Add(Text(failureMessage, 13, Muted));
                body.Children.Add(Text(LocalText.T("connection_log.failure.body"), 13, null, FontWeight.Medium));
            }
            else body.Children.Add(Text(LocalText.T("connection_log.ticket.body"), 13, Muted));
            var count = window.model.ConnectionLog.AttemptCount();
            // With attempts recorded, the "%d" in the localized text is turned into a .NET
            // placeholder, so a count of 3 reads through string.Format as 3. With no attempts the
            // plain note is used.
            body.Children.Add(Glass(Text("🔒  " + (count > 0 ? string.Format(LocalText.T("connection_log.note.count").Replace("%d", "{0}"), count) : LocalText.T("connection_log.note")), 11.5, Muted), 10, new Thickness(12, 10)));
            // The action given to Primary does nothing; the upload runs in the async Click handler
            // attached below.
            var send = Primary(LocalText.T(error == null ? "connection_log.send" : "connection_log.send_again"), () => { });
            send.Click += async (_, _) =>
            {
                // Disabled while the upload runs so a second click cannot start another one. A
                // failure re-renders and builds a new, enabled button.
                send.IsEnabled = false;
                send.Content = Text(LocalText.T("connection_log.sending"), 13, Base, FontWeight.Medium);
                try
                {
                    // The kind string follows the dialog's mode, and the returned id is shown to
                    // the user.
                    var id = await window.model.UploadConnectionLog(failure ? "connect_failure" : "ticket", ticketId);
                    sent = true;
                    window.model.LogOffer.Sent();
                    // After a failed connect the body becomes the thanks view. For a ticket the
                    // button shows the id, and the dialog closes after 1.6 seconds.
                    if (failure) Thanks(id);
                    else
                    {
                        send.Content = Text("✓  " + LocalText.T("connection_log.sent").Replace("%@", id), 13, Base, FontWeight.Medium);
                        await Task.Delay(1600);
                        dialog?.Close();
                    }
                }
                catch (Exception) { Render(LocalText.T("connection_log.failed")); }
            };
            body.Children.Add(send);
            if (error != null) body.Children.Add(Text(error, 11.5, Gold));
            // Retry is offered only in failure mode.
            if (failure) body.Children.Add(Secondary(LocalText.T("common.retry"), Retry));
            body.Children.Add(Quiet(LocalText.T(failure ? "common.close" : "common.cancel"), CloseDialog));
        }

        /// <summary>
        /// Closes the dialog before running the model's Toggle through window.Run.
        /// </summary>
        internal void Retry()
        {
            dialog?.Close();
            window.Run(window.model.Toggle);
        }

        internal void Thanks(string id)
        {
            // Assumes the dialog exists, since it is reached only after a successful upload.
            dialog!.Title = LocalText.T("connection_log.thanks.title");
            body.Children.Clear();
            body.Children.Add(Text("✓", 28, Mint, FontWeight.SemiBold));
            body.Children.Add(Text(LocalText.T("connection_log.thanks.title"), 20, null, FontWeight.SemiBold));
            body.Children.Add(Text(LocalText.T("connection_log.thanks.body"), 13, Muted));
            body.Children.Add(Text(LocalText.T("connection_log.sent").Replace("%@", id), 11, Muted));
            body.Children.Add(Primary(LocalText.T("common.close"), () => dialog?.Close()));
        }
    }

    private StackPanel? faqList;
    private TextBox? faqFind;
    // Renders the FAQ questions matching the current query, the open one expanded.
    private void RenderFaq()
    {
        faqList!.Children.Clear();
        // When the search returns nothing, a centered no-results line replaces the list.
        var items = SupportChat.FaqSearch(faq, faqQuery);
        if (items.Count == 0)
        {
            var empty = Text(LocalText.T("support.faq.no_results"), 13, Atlas.Muted);
            empty.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            empty.Margin = new Thickness(16, 22);
            faqList.Children.Add(empty);
            return;
        }
        foreach (var (question, answer) in items)
        {
            // faqOpen holds the text of the single open question, so at most one answer is shown
            // unless two questions share the same text.
            var open = faqOpen == question;
            // Dividers go between rows only, because the panel is empty only before the first row.
            if (faqList.Children.Count > 0) faqList.Children.Add(Divider(16));
            // The chevron is turned 180 degrees and drawn in mint when the row is open.
            var arrow = new AtlasIcon("chevron_down", open ? Atlas.Mint : Atlas.Muted)
            {
                Width = 14,
                Height = 14,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                RenderTransform = new Avalonia.Media.RotateTransform(open ? 180 : 0),
            };
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 14 };
            row.Children.Add(Text(question, 14, open ? Atlas.Mint : Atlas.Ink, FontWeight.Medium));
            Grid.SetColumn(arrow, 1);
            row.Children.Add(arrow);
            var button = RowButton(row, new Thickness(16, 14));
            button.CornerRadius = new CornerRadius(0);
            button.Background = Avalonia.Media.Brushes.Transparent;
            button.BorderThickness = new Thickness(0);
            button.Tag = open;
            AutomationProperties.SetName(button, question);
            button.Click += (_, _) =>
            {
                // Clicking an open row clears faqOpen; clicking any other row makes it the open
                // one and closes the previous one. Either way the whole list is redrawn.
                faqOpen = open ? null : question;
                RenderFaq();
            };
            faqList.Children.Add(button);
            if (open)
            {
                faqList.Children.Add(new Border
                {
                    Padding = new Thickness(16, 0, 44, 16),
                    Child = new SelectableTextBlock { Text = answer, FontSize = 13, LineHeight = 20, Foreground = Avalonia.Media.Brush.Parse("#D3E0E8"), TextWrapping = TextWrapping.Wrap, MaxWidth = 560, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left },
                });
            }
        }
    }

    private void FaqFindChanged(object? sender, TextChangedEventArgs e)
    {
        // Each text change stores the query and redraws the list.
        faqQuery = faqFind!.Text;
        RenderFaq();
    }

    // A new ticket's topic chips and the hint shown for a technical topic.
    private List<AtlasButton>? newTicketTopics;
    private Grid? newTicketHint;
    // Draws the chips with whatever `newTicketTopic` holds now, and the hint
    // exactly when that topic is a technical one.
    private void UpdateNewTicketTopics()
    {
        foreach (var button in newTicketTopics!)
        {
            // Each chip's Tag holds its topic key, so comparing it with newTicketTopic marks the
            // chosen chip.
            bool selected = (string?)button.Tag == newTicketTopic;
            button.Background = selected ? Avalonia.Media.Brush.Parse("#262EE6D6") : Avalonia.Media.Brush.Parse("#0FFFFFFF");
            button.BorderBrush = selected ? Atlas.Mint : Atlas.Edge;
            ((TextBlock)button.Content!).Foreground = selected ? Atlas.Mint : Atlas.Ink;
        }
        newTicketHint!.IsVisible = SupportTopics.IsTechnical(newTicketTopic);
    }

    private void PickNewTicketTopic(string topic)
    {
        newTicketTopic = topic;
        UpdateNewTicketTopics();
    }

    internal async Task OpenNewTicket(string text, byte[]? image)
    {
        var topic = newTicketTopic;
        // Requires a picked topic and non-blank text. The exception message is a localization key.
        if (topic == null || string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("support.new_ticket.fill_error");
        // The token is captured before any await so a session change during the requests can be
        // detected.
        var token = model.Api.Token;
        var created = await model.Api.Post("support/tickets", new { subject = LocalText.T(SupportTopics.TitleKey(topic)), topic, body = text.Trim() });
        // The screenshot is sent only when the response carried a positive ticket id.
        long id = JsonFields.Long(created["ticket"], "id");
        // The screenshot follows as an ordinary message on the new thread.
        if (image != null && id > 0)
        {
            // Sent with an empty body, so the message carries only the image.
            await model.Api.PostMultipart($"support/tickets/{id}/message", SupportChat.MessageForm("", image, null));
        }
        // A session switched away while the thread was created must not be steered into it.
        if (model.Api.Token != token) return;
        // The compose state is reset only here, after confirming the session is unchanged.
        newTicketTopic = null;
        composing = false;
        await OpenTicket(id);
        // A technical topic offers the connection log, but only when there is one to send.
        if (SupportTopics.IsTechnical(topic) && model.ConnectionLog.AttemptCount() > 0) ShowConnectionLogDialog(null, id);
    }

    // One open ticket thread: reopening it, keeping it scrolled to the end and replying.
    private sealed class TicketVisit
    {
        /// <summary>
        /// window and scroll must be assigned before any method runs. reopenId is used by reopening
        /// and id by replies.
        /// </summary>
        public MainWindow window = null!;
        public long reopenId;
        public ScrollViewer scroll = null!;
        public long id;

        internal void Reopen() => window.Run(ReopenTicket);

        internal async Task ReopenTicket()
        {
            await window.model.Api.Post($"support/tickets/{reopenId}/reopen", new { });
            await window.OpenTicket(reopenId);
        }

        internal void ScrollToEndWhenAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Posted at Loaded priority so the scroll runs after layout, when the content's full
            // height is known.
            Dispatcher.UIThread.Post(scroll.ScrollToEnd, DispatcherPriority.Loaded);
        }

        internal async Task SendReply(string text, byte[]? image)
        {
            // A reply with blank text and no image does nothing.
            if (string.IsNullOrWhiteSpace(text) && image == null) return;
            // With an image the reply goes as a multipart form. Text-only replies are trimmed and
            // get a fresh client_id GUID on each send.
            if (image != null)
                await window.model.Api.PostMultipart($"support/tickets/{id}/message", SupportChat.MessageForm(text, image, null));
            else
                await window.model.Api.Post($"support/tickets/{id}/message", new { body = text.Trim(), client_id = Guid.NewGuid().ToString() });
            // Reopening the thread after sending shows the new message.
            await window.OpenTicket(id);
        }
    }

    private sealed partial class TicketCloseVisit
    {
        public long closeId;
        public TicketVisit ticket = null!;

        /// <summary>
        /// Runs CloseTicket through the window's Run, using the window held by the linked
        /// TicketVisit.
        /// </summary>
        internal void Close() => ticket.window.Run(CloseTicket);
    }
}
