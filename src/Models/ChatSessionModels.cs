/*
 * Immutable positional records that System.Text.Json can fill through their constructors, with
 * each JsonPropertyName attribute tying a camelCase JSON key to a property. ClientCampaignRun
 * holds a campaign run's state and nests lists of rooms, characters in the current room, goals,
 * achievements and variables. ClientTrial wraps one such run together with a chat and message
 * counters.
 */
using System.Text.Json.Serialization;

namespace Jank.Client.Models;

/// <summary>
/// Status, ChatMode and ThemeKey are plain strings rather than enums, so any value in the JSON is
/// accepted as is. CurrentRoomId is the only nullable field; the current room's name, summary and
/// background image URL are non-nullable strings stored directly on the run, beside the Rooms list.
/// </summary>
public sealed record ClientCampaignRun(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("campaignProfileId")] Guid CampaignProfileId,
    [property: JsonPropertyName("campaignName")] string CampaignName,
    [property: JsonPropertyName("campaignPremise")] string CampaignPremise,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("chatMode")] string ChatMode,
    [property: JsonPropertyName("themeKey")] string ThemeKey,
    [property: JsonPropertyName("themeAccentColor")] string ThemeAccentColor,
    [property: JsonPropertyName("themeBackgroundColor")] string ThemeBackgroundColor,
    [property: JsonPropertyName("environmentName")] string EnvironmentName,
    [property: JsonPropertyName("currentRoomId")] Guid? CurrentRoomId,
    [property: JsonPropertyName("currentRoomName")] string CurrentRoomName,
    [property: JsonPropertyName("currentRoomSummary")] string CurrentRoomSummary,
    [property: JsonPropertyName("currentRoomBackgroundImageUrl")] string CurrentRoomBackgroundImageUrl,
    [property: JsonPropertyName("rooms")] IReadOnlyList<ClientCampaignRoom> Rooms,
    [property: JsonPropertyName("currentRoomCharacters")] IReadOnlyList<ClientCharacterRef> CurrentRoomCharacters,
    [property: JsonPropertyName("goals")] IReadOnlyList<ClientCampaignGoal> Goals,
    [property: JsonPropertyName("achievements")] IReadOnlyList<ClientCampaignAchievement> Achievements,
    [property: JsonPropertyName("variables")] IReadOnlyList<ClientCampaignVariable> Variables,
    [property: JsonPropertyName("startedUtc")] DateTime StartedUtc,
    [property: JsonPropertyName("updatedUtc")] DateTime UpdatedUtc);

/// <summary>
/// Each room carries its own IsCurrent and IsAccessible flags, so the current room and the rooms
/// the client may use can be read from the list alone.
/// </summary>
public sealed record ClientCampaignRoom(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("backgroundImageUrl")] string BackgroundImageUrl,
    [property: JsonPropertyName("isCurrent")] bool IsCurrent,
    [property: JsonPropertyName("isAccessible")] bool IsAccessible);

/// <summary>
/// A guest trial carries its own run and chat; RemainingMessages counts down from MessageLimit.
/// </summary>
public sealed record ClientTrial(
    [property: JsonPropertyName("trialToken")] string TrialToken,
    [property: JsonPropertyName("run")] ClientCampaignRun Run,
    [property: JsonPropertyName("chat")] ClientChat Chat,
    [property: JsonPropertyName("remainingMessages")] int RemainingMessages,
    [property: JsonPropertyName("messageLimit")] int MessageLimit,
    [property: JsonPropertyName("requiresRegistration")] bool RequiresRegistration);
