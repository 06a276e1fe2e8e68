// A stand-in for the Jank AI web server, which these machines lack. It serves only the routes and
// fields that the desktop client's JankApiClient calls, in memory, from seed.json beside it or the
// file that `--seed PATH` names. Two parts of the real server are not rebuilt: the AI model (a reply
// is made from the message's own text, see ServerState.Talk) and the website's sign-in
// (`--signed-in-user NAME` makes GET /api/client/session sign that seeded user in with a cookie).
using System.Net;
using System.Text.Json;
using JankServer;

var builder = WebApplication.CreateBuilder(args);
string seedPath = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
Seed seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), JsonSerializerOptions.Web)!;
var server = new ServerState(seed, builder.Configuration["signed-in-user"]);
string mediaFolder = Path.Combine(AppContext.BaseDirectory, "media");
var app = builder.Build();

// One request at a time over the shared state; a failure answers its status with {"error": "..."}.
var gate = new SemaphoreSlim(1);
app.Use(async (context, next) =>
{
    await gate.WaitAsync();
    try
    {
        await next(context);
    }
    catch (ApiException ex)
    {
        context.Response.StatusCode = ex.Status;
        await context.Response.WriteAsJsonAsync(new { error = ex.Message });
    }
    finally
    {
        gate.Release();
    }
});

// Signed-in session (cookie) routes.
app.MapGet("/api/client/session", (HttpContext http) => server.Session(http));
app.MapGet("/api/client/me", (HttpContext http) => ServerState.UserView(server.CookieUser(http)));
app.MapGet("/api/client/characters", (HttpContext http) => server.CharactersOf(server.CookieUser(http)).Select(ServerState.CharacterView));
app.MapGet("/api/client/campaigns", (HttpContext http) => server.CampaignsOf(server.CookieUser(http)));
app.MapGet("/api/client/spotlighted-campaigns", () => server.SpotlightedCampaigns());
app.MapPost("/api/client/characters/{id:guid}/chats", (HttpContext http, Guid id) => server.ChatView(server.OpenChat(server.CookieUser(http), id)));
app.MapPost("/api/client/chats/{characterId:guid}/{conversationId:guid}/messages", (HttpContext http, Guid characterId, Guid conversationId, Body body) =>
{
    var user = server.CookieUser(http);
    var conversation = server.Conversation(user, conversationId, characterId);
    server.Talk(conversation, body.Message, user);
    return server.ChatView(conversation);
});
app.MapPost("/api/client/chats/{characterId:guid}/{conversationId:guid}/move-room", (HttpContext http, Guid characterId, Guid conversationId, Body body) =>
{
    var conversation = server.Conversation(server.CookieUser(http), conversationId, characterId);
    server.Move(conversation.Run ?? throw new ApiException(400, "This chat is not part of a campaign."), body.RoomId);
    return server.ChatView(conversation);
});
app.MapPost("/api/client/campaigns/{id:guid}/runs", (HttpContext http, Guid id) =>
{
    var user = server.CookieUser(http);
    return ServerState.RunSummary(server.StartRun(server.CampaignFor(user, id), user));
});
app.MapGet("/api/client/campaign-runs/{runId:guid}", (HttpContext http, Guid runId) => server.RunView(server.RunOf(server.CookieUser(http), runId)));
app.MapPost("/api/client/campaign-runs/{runId:guid}/chat", (HttpContext http, Guid runId) => server.ChatView(server.RunOf(server.CookieUser(http), runId).Chat));

// Guest trial routes, addressed by the trial token.
app.MapPost("/api/client/trials/campaigns/{id:guid}/start", (Guid id, Body body) => server.TrialView(server.StartTrial(id, body.TrialToken)));
app.MapPost("/api/client/trials/resume", (Body body) => server.TrialView(server.Trial(body.TrialToken)));
app.MapPost("/api/client/trials/messages", (Body body) =>
{
    var trial = server.Trial(body.TrialToken);
    if (trial.Remaining <= 0)
    {
        throw new ApiException(403, "The trial has no messages left. Register to keep playing.");
    }

    server.Talk(trial.Run.Chat, body.Message, null);
    trial.Remaining--;
    return server.TrialView(trial);
});
app.MapPost("/api/client/trials/move-room", (Body body) =>
{
    var trial = server.Trial(body.TrialToken);
    server.Move(trial.Run, body.RoomId);
    return server.TrialView(trial);
});

// API token (bearer) routes.
app.MapGet("/api/v1/me", (HttpContext http) =>
{
    var user = server.TokenUser(http);
    return new { user.UserId, user.UserName };
});
app.MapGet("/api/v1/characters", (HttpContext http) => server.CharactersOf(server.TokenUser(http))
    .Select(c => new { c.Id, c.Name, c.CharacterKind, c.Presentation, c.ContentRating, c.Tagline, c.AvatarImageUrl, c.UpdatedUtc }));
app.MapPost("/api/v1/chats", (HttpContext http, Body body) => server.V1ChatView(server.OpenChat(server.TokenUser(http), body.CharacterId)));
app.MapPost("/api/v1/chats/{id:guid}/messages", (HttpContext http, Guid id, Body body) =>
{
    var user = server.TokenUser(http);
    var conversation = server.Conversation(user, id, null);
    server.Talk(conversation, body.Message, user);
    return server.V1ChatView(conversation);
});

// Pictures and the two website pages that the client opens in the browser.
app.MapGet("/media/{name}", (string name) =>
{
    string path = Path.Combine(mediaFolder, Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "image/png") : throw new ApiException(404, "No such image.");
});
app.MapGet("/Account/Login", () => Results.Content(
    "<!DOCTYPE html><html><body><h1>Sign in</h1><p>Sign-in is a stand-in on this server. Start it signed in with "
    + "<code>dotnet run --project stubs/JankServer -- --urls http://127.0.0.1:5080 --signed-in-user ada</code>, "
    + "or use an API token from the <a href=\"/developers\">developers page</a>.</p></body></html>", "text/html"));
app.MapGet("/developers", () => Results.Content(
    "<!DOCTYPE html><html><body><h1>API tokens</h1><p>Paste a token into the client's API token field.</p><ul>"
    + string.Concat(seed.Users.Select(u => $"<li>{WebUtility.HtmlEncode(u.UserName)}: <code>{WebUtility.HtmlEncode(u.ApiToken)}</code></li>"))
    + "</ul></body></html>", "text/html"));

app.Run();
