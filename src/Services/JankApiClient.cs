/*
 * Wraps the server's HTTP API for the client app, using one of two routes per call: cookie-session
 * endpoints under /api/client/, or bearer-token endpoints under /api/v1/ once a token is set.
 * Calls that have both forms check HasApiToken on each call, so SetApiToken switches later calls
 * between the two. Token-mode responses are converted into the same client models the cookie
 * routes return. JSON calls pass through GetAsync or PostAsync and then ReadResponseAsync, which
 * turns any non-success status or null body into an InvalidOperationException. The one HttpClient,
 * its handler and its cookie jar live until Dispose.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jank.Client.Models;

namespace Jank.Client.Services;

public sealed class JankApiClient : IDisposable
{
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively, and WhenWritingNull drops
    /// null members from request bodies. So a null trialToken is sent as {} rather than
    /// {"trialToken":null}.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Kept as a field only so Dispose can release it after the client.
    /// </summary>
    private readonly HttpClientHandler handler;
    private readonly HttpClient httpClient;
    /// <summary>
    /// Shared with the handler, so cookies the server sets come back on later /api/client/ calls
    /// for the life of this instance.
    /// </summary>
    private readonly CookieContainer cookieContainer = new();
    /// <summary>
    /// Either null or a trimmed non-blank string, because it is only assigned in SetApiToken.
    /// </summary>
    private string? apiToken;

    /// <summary>
    /// Every relative path such as "/api/v1/me" resolves against BaseAddress. The leading slash
    /// replaces any path in baseUri, so a base ending in /app/ still sends requests to the host
    /// root. The seven-minute timeout covers every request sent through this client, image
    /// downloads included.
    /// </summary>
    public JankApiClient(Uri baseUri)
    {
        BaseUri = baseUri;
        handler = new HttpClientHandler
        {
            CookieContainer = cookieContainer,
            UseCookies = true
        };
        httpClient = new HttpClient(handler)
        {
            BaseAddress = BaseUri,
            Timeout = TimeSpan.FromMinutes(7)
        };
    }

    public Uri BaseUri { get; }
    /// <summary>
    /// The same root-relative rule applies here: a base with path /app/ yields /Account/Login at
    /// the host root.
    /// </summary>
    public Uri LoginUri => new(BaseUri, "/Account/Login");
    public Uri RegisterUri => new(BaseUri, "/Account/Register");
    public Uri DevelopersUri => new(BaseUri, "/developers");
    public bool HasApiToken => !string.IsNullOrWhiteSpace(apiToken);

    /// <summary>
    /// Blank or whitespace input clears the token and sends later calls back to the cookie routes;
    /// "  abc " is stored as "abc".
    /// </summary>
    public void SetApiToken(string? token)
    {
        apiToken = string.IsNullOrWhiteSpace(token) ? null : token.Trim();
    }

    /// <summary>
    /// Blank input maps to the server root. A string with a scheme is returned as is. Anything else
    /// is joined to BaseUri, so "media/a.png" resolves against the base's own directory and
    /// "/media/a.png" against the host root.
    /// </summary>
    public Uri ResolveMediaUri(string? pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl))
            return new Uri(BaseUri, "/");

        // On Unix a rooted path such as "/media/a.png" parses as an absolute file URI, so it is
        // kept relative.
        return !pathOrUrl.StartsWith('/') && Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var absoluteUri)
            ? absoluteUri
            : new Uri(BaseUri, pathOrUrl);
    }

    /// <summary>
    /// Token mode reads /api/v1/me and builds the session itself, always passing true as its first
    /// value.
    /// </summary>
    public async Task<ClientSession> GetSessionAsync(CancellationToken cancellationToken)
    {
        if (!HasApiToken)
            return await GetAsync<ClientSession>("/api/client/session", cancellationToken);

        var me = await GetAsync<ApiV1MeResponse>("/api/v1/me", cancellationToken);
        return new ClientSession(true, me.UserId, me.UserName);
    }

    /// <summary>
    /// Token mode fills the last two values with an empty string and the text "API token", because
    /// /api/v1/me returns only an id and a name.
    /// </summary>
    public async Task<ClientUser> GetMeAsync(CancellationToken cancellationToken)
    {
        if (!HasApiToken)
            return await GetAsync<ClientUser>("/api/client/me", cancellationToken);

        var me = await GetAsync<ApiV1MeResponse>("/api/v1/me", cancellationToken);
        return new ClientUser(me.UserId, me.UserName, "", "API token");
    }

    public async Task<IReadOnlyList<ClientCharacter>> GetCharactersAsync(CancellationToken cancellationToken)
    {
        if (!HasApiToken)
            return await GetAsync<IReadOnlyList<ClientCharacter>>("/api/client/characters", cancellationToken);

        var characters = await GetAsync<IReadOnlyList<ApiV1CharacterResponse>>("/api/v1/characters", cancellationToken);
        return characters.Select(ToClientCharacter).ToList();
    }

    /// <summary>
    /// Token mode makes no request and returns an empty list.
    /// </summary>
    public Task<IReadOnlyList<ClientCampaign>> GetCampaignsAsync(CancellationToken cancellationToken)
    {
        if (!HasApiToken)
            return GetAsync<IReadOnlyList<ClientCampaign>>("/api/client/campaigns", cancellationToken);

        return Task.FromResult<IReadOnlyList<ClientCampaign>>(Array.Empty<ClientCampaign>());
    }

    /// <summary>
    /// This and the campaign-run, campaign-chat, room-move and trial methods always use
    /// /api/client/ routes. AddApiTokenIfNeeded never attaches the token to those paths, so they
    /// depend on the cookie session even when a token is set.
    /// </summary>
    public Task<IReadOnlyList<ClientCampaign>> GetSpotlightedCampaignsAsync(CancellationToken cancellationToken)
        => GetAsync<IReadOnlyList<ClientCampaign>>("/api/client/spotlighted-campaigns", cancellationToken);

    /// <summary>
    /// The cookie route carries the character id in the path with an empty body; the token route
    /// sends it in the body as {"characterId": ...}.
    /// </summary>
    public async Task<ClientChat> OpenCharacterChatAsync(Guid characterId, CancellationToken cancellationToken)
    {
        if (!HasApiToken)
            return await PostAsync<ClientChat>($"/api/client/characters/{characterId}/chats", new { }, cancellationToken);

        var chat = await PostAsync<ApiV1ChatResponse>("/api/v1/chats", new { characterId }, cancellationToken);
        return ToClientChat(chat);
    }

    public Task<ClientCampaignRunSummary> StartCampaignRunAsync(Guid campaignId, CancellationToken cancellationToken)
        => PostAsync<ClientCampaignRunSummary>($"/api/client/campaigns/{campaignId}/runs", new { }, cancellationToken);

    public Task<ClientCampaignRun> GetCampaignRunAsync(Guid runId, CancellationToken cancellationToken)
        => GetAsync<ClientCampaignRun>($"/api/client/campaign-runs/{runId}", cancellationToken);

    public Task<ClientChat> OpenCampaignChatAsync(Guid runId, CancellationToken cancellationToken)
        => PostAsync<ClientChat>($"/api/client/campaign-runs/{runId}/chat", new { }, cancellationToken);

    /// <summary>
    /// Token mode ignores characterId; only conversationId selects the chat.
    /// </summary>
    public async Task<ClientChat> SendMessageAsync(Guid characterId, Guid conversationId, string message, CancellationToken cancellationToken)
    {
        if (!HasApiToken)
            return await PostAsync<ClientChat>($"/api/client/chats/{characterId}/{conversationId}/messages", new { message }, cancellationToken);

        var chat = await PostAsync<ApiV1ChatResponse>($"/api/v1/chats/{conversationId}/messages", new { message }, cancellationToken);
        return ToClientChat(chat);
    }

    public Task<ClientChat> MoveCampaignRoomAsync(Guid characterId, Guid conversationId, Guid roomId, CancellationToken cancellationToken)
        => PostAsync<ClientChat>($"/api/client/chats/{characterId}/{conversationId}/move-room", new { roomId }, cancellationToken);

    /// <summary>
    /// The trial token travels in the JSON body, not in a header; when trialToken is null it is
    /// left out of the body.
    /// </summary>
    public Task<ClientTrial> StartCampaignTrialAsync(Guid campaignId, string? trialToken, CancellationToken cancellationToken)
        => PostAsync<ClientTrial>($"/api/client/trials/campaigns/{campaignId}/start", new { trialToken }, cancellationToken);

    public Task<ClientTrial> ResumeTrialAsync(string trialToken, CancellationToken cancellationToken)
        => PostAsync<ClientTrial>("/api/client/trials/resume", new { trialToken }, cancellationToken);

    public Task<ClientTrial> SendTrialMessageAsync(string trialToken, string message, CancellationToken cancellationToken)
        => PostAsync<ClientTrial>("/api/client/trials/messages", new { trialToken, message }, cancellationToken);

    public Task<ClientTrial> MoveTrialRoomAsync(string trialToken, Guid roomId, CancellationToken cancellationToken)
        => PostAsync<ClientTrial>("/api/client/trials/move-room", new { trialToken, roomId }, cancellationToken);

    /// <summary>
    /// This skips ReadResponseAsync: a failure status throws HttpRequestException, and no bearer
    /// header is added. The response and stream are disposed as soon as the task from readAsync
    /// completes, so the callback must finish reading before then.
    /// </summary>
    public async Task StreamImageAsync(string pathOrUrl, Func<Stream, Task> readAsync, CancellationToken cancellationToken)
    {
        using var response = await httpClient.GetAsync(ResolveMediaUri(pathOrUrl), cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        await readAsync(stream);
    }

    /// <summary>
    /// Request and response are disposed on return, after the body has been deserialized.
    /// </summary>
    private async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        AddApiTokenIfNeeded(request, path);
        using var response = await httpClient.SendAsync(request, cancellationToken);
        return await ReadResponseAsync<T>(response, cancellationToken);
    }

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body, options: JsonOptions)
        };
        AddApiTokenIfNeeded(request, path);
        using var response = await httpClient.SendAsync(request, cancellationToken);
        return await ReadResponseAsync<T>(response, cancellationToken);
    }

    /// <summary>
    /// The header is set on each request, not on the shared client, so a token change affects only
    /// the next call. The prefix test ignores case, so "/API/V1/..." also gets the header.
    /// </summary>
    private void AddApiTokenIfNeeded(HttpRequestMessage request, string path)
    {
        if (HasApiToken && path.StartsWith("/api/v1/", StringComparison.OrdinalIgnoreCase))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiToken);
        }
    }

    /// <summary>
    /// The arguments follow ClientCharacter's positions, not the order of the v1 record, where
    /// tagline comes before the avatar URL. The empty string and "API token" fill positions that v1
    /// has no field for.
    /// </summary>
    private static ClientCharacter ToClientCharacter(ApiV1CharacterResponse character)
        => new(
            character.Id,
            character.Name,
            character.CharacterKind,
            character.Presentation,
            character.ContentRating,
            character.AvatarImageUrl,
            "",
            character.Tagline,
            "API token",
            character.UpdatedUtc);

    /// <summary>
    /// The lead is picked in three steps: the entry whose id equals LeadCharacterId, else the first
    /// entry. If the list is empty, a placeholder named "Character" is built with that id. The v1
    /// send-permission and round-robin fields are not carried over; false and null fill those
    /// positions.
    /// </summary>
    private static ClientChat ToClientChat(ApiV1ChatResponse chat)
    {
        var characters = chat.Characters.Select(ToClientCharacterRef).ToList();
        var leadCharacter = characters.FirstOrDefault(character => character.Id == chat.LeadCharacterId)
                            ?? characters.FirstOrDefault()
                            ?? new ClientCharacterRef(chat.LeadCharacterId, "Character", "Companion", "", "", "", "");

        return new ClientChat(
            chat.LeadCharacterId,
            chat.Id,
            chat.Title,
            false,
            null,
            leadCharacter,
            characters,
            null,
            chat.Messages.Select(ToClientChatMessage).ToList());
    }

    private static ClientCharacterRef ToClientCharacterRef(ApiV1ChatCharacterResponse character)
        => new(character.Id, character.Name, character.CharacterKind, "", "", "", "");

    private static ClientChatMessage ToClientChatMessage(ApiV1ChatMessageResponse message)
        => new(message.Id, message.Role, message.Content, message.SpeakerName, message.CreatedUtc);

    /// <summary>
    /// A success body that is the JSON literal null throws. On failure the message starts as the
    /// status code, e.g. "Request failed: 404". It is replaced only by a non-blank "error" field
    /// from the body. Any exception while reading that body is swallowed, so the status message is
    /// kept.
    /// </summary>
    private static async Task<T> ReadResponseAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken);
            return result ?? throw new InvalidOperationException("The server returned an empty response.");
        }

        var message = $"Request failed: {(int)response.StatusCode}";
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ClientApiError>(JsonOptions, cancellationToken);
            if (!string.IsNullOrWhiteSpace(error?.Error))
                message = error.Error;
        }
        catch
        {
        }

        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// The client is disposed before the handler it was built on.
    /// </summary>
    public void Dispose()
    {
        httpClient.Dispose();
        handler.Dispose();
    }

    /// <summary>
    /// Read case-insensitively, so a body like {"error":"..."} fills Error.
    /// </summary>
    private sealed record ClientApiError(string Error);

    /// <summary>
    /// The explicit names equal what the camelCase policy would produce; they pin the wire names
    /// even if JsonOptions changes.
    /// </summary>
    private sealed record ApiV1MeResponse(
        [property: JsonPropertyName("userId")] string UserId,
        [property: JsonPropertyName("userName")] string UserName);

    private sealed record ApiV1CharacterResponse(
        [property: JsonPropertyName("id")] Guid Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("characterKind")] string CharacterKind,
        [property: JsonPropertyName("presentation")] string Presentation,
        [property: JsonPropertyName("contentRating")] string ContentRating,
        [property: JsonPropertyName("tagline")] string Tagline,
        [property: JsonPropertyName("avatarImageUrl")] string AvatarImageUrl,
        [property: JsonPropertyName("updatedUtc")] DateTime UpdatedUtc);

    /// <summary>
    /// Deserialized whole, but ToClientChat reads only the id, title, lead id, characters and
    /// messages.
    /// </summary>
    private sealed record ApiV1ChatResponse(
        [property: JsonPropertyName("id")] Guid Id,
        [property: JsonPropertyName("title")] string Title,
        [property: JsonPropertyName("leadCharacterId")] Guid LeadCharacterId,
        [property: JsonPropertyName("groupReplyMode")] string GroupReplyMode,
        [property: JsonPropertyName("characters")] IReadOnlyList<ApiV1ChatCharacterResponse> Characters,
        [property: JsonPropertyName("canSendMessage")] bool CanSendMessage,
        [property: JsonPropertyName("sendMessageNotice")] string SendMessageNotice,
        [property: JsonPropertyName("hasPendingRoundRobinAssistantTurn")] bool HasPendingRoundRobinAssistantTurn,
        [property: JsonPropertyName("nextRoundRobinSpeakerName")] string NextRoundRobinSpeakerName,
        [property: JsonPropertyName("messages")] IReadOnlyList<ApiV1ChatMessageResponse> Messages);

    private sealed record ApiV1ChatCharacterResponse(
        [property: JsonPropertyName("id")] Guid Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("characterKind")] string CharacterKind);

    /// <summary>
    /// SenderUserId is read but not passed on by ToClientChatMessage.
    /// </summary>
    private sealed record ApiV1ChatMessageResponse(
        [property: JsonPropertyName("id")] Guid Id,
        [property: JsonPropertyName("role")] string Role,
        [property: JsonPropertyName("content")] string Content,
        [property: JsonPropertyName("speakerName")] string SpeakerName,
        [property: JsonPropertyName("senderUserId")] string SenderUserId,
        [property: JsonPropertyName("createdUtc")] DateTime CreatedUtc);
}
