// Stand-in for the Belvinex server, for local runs and tests. It keeps everything in memory:
// link codes, tokens, and the photos uploaded to the events read from events.json.
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace BelvinexServer;

public static class StubServer
{
    private sealed record Link(string DeviceCode, string UserCode, DateTimeOffset ExpiresAt)
    {
        public string? Token { get; set; }
    }

    private sealed record Photo(string Id, string FileName, long FileSize, string Sha256, long MasterBytes, long ThumbBytes);
    private sealed record EventInfo(string Id, string Name, DateTimeOffset? CreatedAt, int Sides);

    /// <summary>Builds the app from command-line style arguments, e.g. --urls, --LinkExpiresIn=0.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var config = app.Configuration;
        var interval = config.GetValue("LinkInterval", 5);
        var expiresIn = config.GetValue("LinkExpiresIn", 600);
        var email = config.GetValue("AccountEmail", "photographer@example.com")!;
        var events = JsonFile<List<EventInfo>>(Path.Combine(AppContext.BaseDirectory, "events.json"));

        var gate = new Lock();
        var links = new Dictionary<string, Link>();
        var tokens = new HashSet<string>();
        var photos = events.ToDictionary(e => e.Id, _ => new List<Photo>());

        string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";
        bool Authorized(HttpRequest r)
        {
            var header = r.Headers.Authorization.ToString();
            lock (gate) return header.StartsWith("Bearer ") && tokens.Contains(header["Bearer ".Length..]);
        }

        app.MapGet("/", () => "Belvinex stand-in server");

        app.MapPost("/api/helper/link", (HttpRequest r, LinkRequest body) =>
        {
            var link = new Link(RandomNumberGenerator.GetHexString(32, true),
                RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8),
                DateTimeOffset.UtcNow.AddSeconds(expiresIn));
            lock (gate) links[link.DeviceCode] = link;
            return Results.Ok(new
            {
                link.DeviceCode, link.UserCode, verificationUrl = $"{Base(r)}/link?code={link.UserCode}",
                interval, expiresIn,
            });
        });

        app.MapPost("/api/helper/link/poll", (PollRequest body) =>
        {
            lock (gate)
            {
                if (!links.TryGetValue(body.DeviceCode ?? "", out var link)) return Results.NotFound("Unknown device code.");
                if (link.Token is not null) return Results.Ok(new { status = "approved", token = link.Token, email });
                return Results.Ok(new { status = DateTimeOffset.UtcNow > link.ExpiresAt ? "expired" : "pending" });
            }
        });

        app.MapGet("/link", (string? code) => Html($"""
            <h1>Link BrariVel</h1><p>Code {WebUtility.HtmlEncode(code)}</p>
            <form method="post" action="/link/approve"><input type="hidden" name="code" value="{WebUtility.HtmlEncode(code)}">
            <button type="submit">Approve</button></form>
            """));

        app.MapPost("/link/approve", async (HttpRequest r) =>
        {
            var code = (await r.ReadFormAsync()).TryGetValue("code", out var v) ? v.ToString() : "";
            lock (gate)
            {
                var link = links.Values.FirstOrDefault(l => l.UserCode == code && DateTimeOffset.UtcNow <= l.ExpiresAt);
                if (link is null) return Results.NotFound("Unknown or expired code.");
                if (link.Token is null)
                {
                    link.Token = RandomNumberGenerator.GetHexString(40, true);
                    tokens.Add(link.Token);
                }
            }
            return Html("<h1>Approved</h1><p>You can close this page.</p>");
        }).DisableAntiforgery();

        app.MapGet("/api/helper/events", (HttpRequest r) => Authorized(r)
            ? Results.Ok(events.Select(e => new { e.Id, e.Name, e.CreatedAt, e.Sides, runUrl = $"{Base(r)}/events/{e.Id}/run" }))
            : Results.Unauthorized());

        app.MapPost("/api/helper/events/{eventId}/photos", async (string eventId, HttpRequest r) =>
        {
            if (!Authorized(r)) return Results.Unauthorized();
            if (!photos.ContainsKey(eventId)) return Results.NotFound("Unknown event.");
            if (!r.HasFormContentType) return Results.BadRequest("Expected multipart form data.");
            var form = await r.ReadFormAsync();
            var (master, thumb) = (form.Files["master"], form.Files["thumb"]);
            string fileName = form["fileName"].ToString(), sha = form["contentSha256"].ToString();
            if (fileName.Length == 0 || sha.Length == 0 || !long.TryParse(form["fileSize"], out var fileSize)
                || master is null || thumb is null)
                return Results.BadRequest("fileName, fileSize, contentSha256, master and thumb are required.");
            lock (gate)
            {
                var list = photos[eventId];
                var first = list.FirstOrDefault(p => p.Sha256 == sha);
                var photo = first ?? new Photo(Guid.NewGuid().ToString("N"), fileName, fileSize, sha, master.Length, thumb.Length);
                if (first is null) list.Add(photo);
                return Results.Ok(new
                {
                    photoId = photo.Id, storagePath = $"events/{eventId}/{photo.Id}.jpg",
                    thumbnailPath = $"events/{eventId}/{photo.Id}.thumb", duplicate = first is not null,
                });
            }
        }).DisableAntiforgery();

        app.MapGet("/events/{eventId}/run", (string eventId) =>
        {
            var info = events.FirstOrDefault(e => e.Id == eventId);
            if (info is null) return Results.NotFound("Unknown event.");
            var rows = new StringBuilder();
            lock (gate)
                foreach (var p in photos[eventId])
                    rows.Append($"<tr><td>{WebUtility.HtmlEncode(p.FileName)}</td><td>{p.FileSize}</td><td>{p.MasterBytes}</td><td>{p.ThumbBytes}</td></tr>");
            return Html($"""
                <h1>{WebUtility.HtmlEncode(info.Name)}</h1>
                <table><tr><th>File</th><th>Size</th><th>Master bytes</th><th>Thumbnail bytes</th></tr>{rows}</table>
                """);
        });

        return app;
    }

    private static IResult Html(string body) =>
        Results.Content($"<!doctype html><html><body>{body}</body></html>", "text/html");

    private static T JsonFile<T>(string path) =>
        System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllBytes(path),
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))!;

    private sealed record LinkRequest(string? DeviceName);
    private sealed record PollRequest(string? DeviceCode);
}
