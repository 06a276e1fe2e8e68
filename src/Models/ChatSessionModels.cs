namespace Jank.Client.Models;

/// <summary>
/// Wire names come from the JsonPropertyName attributes, so renaming a parameter keeps the JSON
/// contract, but editing an attribute string stops that field from binding. On .NET 8 a missing or
/// null JSON value leaves these strings and lists null despite their non-nullable types. Record
/// equality compares the lists by reference, so two separately parsed runs with the same content
/// usually compare unequal.
/// </summary>
public sealed record ClientCampaignRun(
    [property: System.Text.Json.Serialization.JsonPropertyName("id")] Guid Id,
    [property: System.Text.Json.Serialization.JsonPropertyName("campaignProfileId")] Guid CampaignProfileId,
    [property: System.Text.Json.Serialization.JsonPropertyName("campaignName")] string CampaignName,
    [property: System.Text.Json.Serialization.JsonPropertyName("campaignPremise")] string CampaignPremise,
    [property: System.Text.Json.Serialization.JsonPropertyName("status")] string Status,
    [property: System.Text.Json.Serialization.JsonPropertyName("chatMode")] string ChatMode,
    [property: System.Text.Json.Serialization.JsonPropertyName("themeKey")] string ThemeKey,
    [property: System.Text.Json.Serialization.JsonPropertyName("themeAccentColor")] string ThemeAccentColor,
    [property: System.Text.Json.Serialization.JsonPropertyName("themeBackgroundColor")] string ThemeBackgroundColor,
    [property: System.Text.Json.Serialization.JsonPropertyName("environmentName")] string EnvironmentName,
    [property: System.Text.Json.Serialization.JsonPropertyName("currentRoomId")] Guid? CurrentRoomId,
    [property: System.Text.Json.Serialization.JsonPropertyName("currentRoomName")] string CurrentRoomName,
    [property: System.Text.Json.Serialization.JsonPropertyName("currentRoomSummary")] string CurrentRoomSummary,
    [property: System.Text.Json.Serialization.JsonPropertyName("currentRoomBackgroundImageUrl")] string CurrentRoomBackgroundImageUrl,
    [property: System.Text.Json.Serialization.JsonPropertyName("rooms")] IReadOnlyList<ClientCampaignRoom> Rooms,
    [property: System.Text.Json.Serialization.JsonPropertyName("currentRoomCharacters")] IReadOnlyList<ClientCharacterRef> CurrentRoomCharacters,
    [property: System.Text.Json.Serialization.JsonPropertyName("goals")] IReadOnlyList<ClientCampaignGoal> Goals,
    [property: System.Text.Json.Serialization.JsonPropertyName("achievements")] IReadOnlyList<ClientCampaignAchievement> Achievements,
    [property: System.Text.Json.Serialization.JsonPropertyName("variables")] IReadOnlyList<ClientCampaignVariable> Variables,
    [property: System.Text.Json.Serialization.JsonPropertyName("startedUtc")] DateTime StartedUtc,
    [property: System.Text.Json.Serialization.JsonPropertyName("updatedUtc")] DateTime UpdatedUtc);

/// <summary>
/// IsCurrent arrives per room, apart from the run's CurrentRoomId, and nothing here keeps the two
/// in agreement.
/// </summary>
public sealed record ClientCampaignRoom(
    [property: System.Text.Json.Serialization.JsonPropertyName("id")] Guid Id,
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("summary")] string Summary,
    [property: System.Text.Json.Serialization.JsonPropertyName("backgroundImageUrl")] string BackgroundImageUrl,
    [property: System.Text.Json.Serialization.JsonPropertyName("isCurrent")] bool IsCurrent,
    [property: System.Text.Json.Serialization.JsonPropertyName("isAccessible")] bool IsAccessible);

/// <summary>
/// A guest trial carries its own run and chat; RemainingMessages counts down from MessageLimit.
/// </summary>
public sealed record ClientTrial(
    [property: System.Text.Json.Serialization.JsonPropertyName("trialToken")] string TrialToken,
    [property: System.Text.Json.Serialization.JsonPropertyName("run")] ClientCampaignRun Run,
    [property: System.Text.Json.Serialization.JsonPropertyName("chat")] ClientChat Chat,
    [property: System.Text.Json.Serialization.JsonPropertyName("remainingMessages")] int RemainingMessages,
    [property: System.Text.Json.Serialization.JsonPropertyName("messageLimit")] int MessageLimit,
    [property: System.Text.Json.Serialization.JsonPropertyName("requiresRegistration")] bool RequiresRegistration);
