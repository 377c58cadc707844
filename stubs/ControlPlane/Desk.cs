// Stand-in for the Dalsavik backend control plane (not the real service): notifications, support
// tickets with attachments and an acknowledging agent, connection logs and received metrics.
using System.Text.Json.Nodes;

namespace Dalsavik.ControlPlaneStub;

public sealed partial class Stub
{
    sealed class Message { public string Direction = "user", Body = ""; public string? ClientId; public DateTimeOffset At = DateTimeOffset.UtcNow; public List<long> Files = []; }
    sealed class Ticket
    {
        public long Id, Owner; public string Subject = "", Topic = "", Status = "open"; public DateTimeOffset Created = DateTimeOffset.UtcNow; public DateTimeOffset? ClosedAt;
        public List<Message> Messages = [];
        public bool CanReopen => Status == "closed" && ClosedAt > DateTimeOffset.UtcNow.AddDays(-7);
    }

    readonly Dictionary<long, Ticket> tickets = [];
    readonly Dictionary<long, (long Owner, string Mime, byte[] Bytes)> files = [];
    readonly Dictionary<string, List<JsonObject>> received = [];

    static readonly (string Id, string Q, string A, string QRu, string ARu)[] Faq =
    [
        ("connect", "The app does not connect", "Try another region or transport, then send us the connection log.", "Не подключается", "Смените регион или протокол и отправьте нам журнал."),
        ("limit", "What is the free limit?", "A monthly traffic limit, shown on the main screen.", "Какой бесплатный лимит?", "Месячный лимит трафика, он на главном экране."),
        ("account", "How do I delete my account?", "Settings, Account, Delete account.", "Как удалить аккаунт?", "Настройки, Аккаунт, Удалить аккаунт.")
    ];

    static string? Mime(byte[] b) =>
        b is [0xFF, 0xD8, 0xFF, ..] ? "image/jpeg" :
        b is [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, ..] ? "image/png" :
        b is [(byte)'R', (byte)'I', (byte)'F', (byte)'F', _, _, _, _, (byte)'W', (byte)'E', (byte)'B', (byte)'P', ..] ? "image/webp" : null;

    JsonObject TicketJson(Ticket t) => new()
    {
        ["id"] = t.Id, ["subject"] = t.Subject, ["topic"] = t.Topic, ["status"] = t.Status, ["can_reopen"] = t.CanReopen,
        ["created_at"] = Iso(t.Created), ["updated_at"] = Iso(t.Messages[^1].At), ["last_message_at"] = Iso(t.Messages[^1].At)
    };

    Ticket? Owned(HttpContext c, Account a) => long.TryParse((string?)c.Request.RouteValues["id"], out var id) && tickets.TryGetValue(id, out var t) && t.Owner == a.Id ? t : null;

    // Stores a user message (once per client id) and the agent's acknowledgement of it.
    IResult Say(HttpContext c, Account a, Ticket t, string? body, string? clientId)
    {
        body = body?.Trim() ?? "";
        var uploads = c.Items["files"] as List<byte[]> ?? [];
        if (clientId is not null && t.Messages.Any(m => m.ClientId == clientId)) return Ok(new { ok = true, ticket = TicketJson(t), duplicate = true });
        if (body.Length == 0 && uploads.Count == 0) return Fail(422, "empty_message");
        if (uploads.Any(u => u.Length > 8 * 1024 * 1024)) return Fail(413, "support_image_too_large");
        if (uploads.Any(u => Mime(u) is null)) return Fail(415, "support_image_unsupported");
        if (t.Status == "closed" && !t.CanReopen) return Fail(409, "ticket_closed");
        var message = new Message { Body = body, ClientId = clientId };
        foreach (var upload in uploads) { var id = NextId(); files[id] = (a.Id, Mime(upload)!, upload); message.Files.Add(id); }
        t.Messages.Add(message);
        var reply = $"Got your message #{t.Messages.Count(m => m.Direction == "user")} on ticket #{t.Id}: {body.Length} characters, {uploads.Count} image(s). An agent answers here.";
        t.Messages.Add(new Message { Direction = "support", Body = reply });
        t.Status = "assigned"; t.ClosedAt = null;
        a.Notes.Add(new() { Id = NextId(), Type = "support", Title = "New reply in your ticket", Body = reply, ActionLabel = "Open", TicketId = t.Id });
        return Ok(new { ok = true, ticket = TicketJson(t) });
    }

    public void MapDesk()
    {
        On("POST", "desktop/inbox", 0, (c, b, _) =>
            Identify(b, out var device) ?? Ok(new { ok = true, items = device.Notes.OrderByDescending(n => n.Id).Select(n => NoteJson(n)) }));
        On("GET", "notifications", 2, (c, b, a) => Ok(new { ok = true, items = a!.Notes.OrderByDescending(n => n.Id).Select(n => NoteJson(n)) }));
        On("POST", "notifications/{id}/read", 2, (c, b, a) =>
        {
            if (a!.Notes.FirstOrDefault(n => n.Id.ToString() == (string?)c.Request.RouteValues["id"]) is not { } note) return Fail(404, "not_found");
            note.Read ??= DateTimeOffset.UtcNow;
            return Ok(new { ok = true });
        });
        On("POST", "notifications/read-all", 2, (c, b, a) =>
        {
            foreach (var note in a!.Notes) note.Read ??= DateTimeOffset.UtcNow;
            return Ok(new { ok = true });
        });

        On("GET", "support/faq", 1, (c, b, a) =>
        {
            var ru = Q(c, "locale")?.StartsWith("ru", StringComparison.OrdinalIgnoreCase) == true;
            return Ok(new { ok = true, items = Faq.Select(f => new { id = f.Id, q = ru ? f.QRu : f.Q, a = ru ? f.ARu : f.A }) });
        });
        On("GET", "support/tickets", 2, (c, b, a) =>
            Ok(new { ok = true, tickets = tickets.Values.Where(t => t.Owner == a!.Id).OrderByDescending(t => t.Messages[^1].At).Select(TicketJson) }));
        On("POST", "support/tickets", 2, (c, b, a) =>
        {
            var subject = (Str(b, "subject") ?? Str(b, "topic") ?? "").Trim();
            if (subject.Length == 0) return Fail(422, "subject_required");
            var ticket = new Ticket { Id = NextId(), Owner = a!.Id, Subject = subject, Topic = Str(b, "topic") ?? "other" };
            var said = Say(c, a, ticket, Str(b, "body") ?? Str(b, "message") ?? Str(b, "text"), null);
            if (ticket.Messages.Count == 0) return said;
            tickets[ticket.Id] = ticket;
            return Ok(new { ok = true, id = ticket.Id, ticket = TicketJson(ticket) });
        });
        On("GET", "support/tickets/{id}", 2, (c, b, a) => Owned(c, a!) is { } t
            ? Ok(new
            {
                ok = true, ticket = TicketJson(t),
                messages = t.Messages.Select(m => new { direction = m.Direction, body = m.Body, created_at = Iso(m.At), attachments = m.Files.Select(f => new { url = new Uri(Base, $"support/attachments/{f}").AbsoluteUri, mime = files[f].Mime }) })
            })
            : Fail(404, "ticket_not_found"));
        foreach (var path in new[] { "support/tickets/{id}/message", "support/tickets/{id}/messages" })
            On("POST", path, 2, (c, b, a) => Owned(c, a!) is { } t ? Say(c, a!, t, Str(b, "body"), Str(b, "client_id") ?? Str(b, "client_request_id")) : Fail(404, "ticket_not_found"));
        On("POST", "support/tickets/{id}/reopen", 2, (c, b, a) =>
        {
            if (Owned(c, a!) is not { } t) return Fail(404, "ticket_not_found");
            if (t.Status == "closed" && !t.CanReopen) return Fail(409, "ticket_closed");
            if (t.Status == "closed") { t.Status = "open"; t.ClosedAt = null; t.Messages.Add(new Message { Direction = "system", Body = "Ticket reopened." }); }
            return Ok(new { ok = true, ticket = TicketJson(t) });
        });
        On("POST", "support/tickets/{id}/close", 2, (c, b, a) =>
        {
            if (Owned(c, a!) is not { } t) return Fail(404, "ticket_not_found");
            if (t.Status != "closed") { t.Status = "closed"; t.ClosedAt = DateTimeOffset.UtcNow; t.Messages.Add(new Message { Direction = "system", Body = "Ticket closed." }); }
            return Ok(new { ok = true, ticket = TicketJson(t) });
        });
        On("GET", "support/attachments/{id}", 2, (c, b, a) =>
            long.TryParse((string?)c.Request.RouteValues["id"], out var id) && files.TryGetValue(id, out var f) && f.Owner == a!.Id
                ? Results.Bytes(f.Bytes, f.Mime) : Fail(404, "not_found"));
        On("POST", "support/connection-logs", 1, (c, b, a) =>
        {
            if (b["events"] is not JsonArray { Count: > 0 } events) return Fail(422, "connection_log_empty");
            var id = "CL-" + NextId();
            Keep("connection-logs", b);
            if (a is not null && tickets.TryGetValue(Num(b, "ticket_id"), out var t) && t.Owner == a.Id)
                t.Messages.Add(new Message { Direction = "system", Body = $"Connection log {id} attached ({events.Count} events, source {Str(b, "source") ?? "unknown"})." });
            return Ok(new { ok = true, log_id = id });
        });

        foreach (var kind in new[] { "client-diagnostic", "connect-event", "crash-report" })
            On("POST", "metrics/" + kind, 1, (c, b, a) => b.Count == 0 ? Fail(422, "invalid_payload") : Keep(kind, b));
        if (Hooks)
            On("GET", "stub/received/{kind}", 0, (c, b, _) => Ok(new { ok = true, items = received.GetValueOrDefault((string)c.Request.RouteValues["kind"]!) ?? [] }));
    }

    IResult Keep(string kind, JsonObject body)
    {
        var list = received.TryGetValue(kind, out var l) ? l : received[kind] = [];
        body["received_at"] = Iso(DateTimeOffset.UtcNow);
        list.Add(body);
        if (list.Count > 1000) list.RemoveAt(0);
        return Ok(new { ok = true });
    }
}
