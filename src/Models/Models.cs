using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jank.Client.Models;

/// <summary>
/// Represents a campaign goal in the client UI.
/// </summary>
public sealed record ClientCampaignGoal(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("details")] string Details,
    [property: JsonPropertyName("isSecret")] bool IsSecret,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("sortOrder")] int SortOrder);

/// <summary>
/// Represents a campaign achievement in the client UI.
/// </summary>
public sealed record ClientCampaignAchievement(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("isSecret")] bool IsSecret,
    [property: JsonPropertyName("isUnlocked")] bool IsUnlocked,
    [property: JsonPropertyName("presetImageUrl")] string PresetImageUrl,
    [property: JsonPropertyName("unlockedImageUrl")] string UnlockedImageUrl,
    [property: JsonPropertyName("sortOrder")] int SortOrder);

/// <summary>
/// Represents a campaign variable in the client UI.
/// </summary>
public sealed record ClientCampaignVariable(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("variableType")] string VariableType,
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("maxValue")] int? MaxValue,
    [property: JsonPropertyName("sortOrder")] int SortOrder);

/// <summary>
/// Represents the current UI state for a chat.
/// </summary>
public sealed record ClientChat(
    [property: JsonPropertyName("characterId")] Guid CharacterId,
    [property: JsonPropertyName("conversationId")] Guid ConversationId,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("isCampaignConversation")] bool IsCampaignConversation,
    [property: JsonPropertyName("campaignRunId")] Guid? CampaignRunId,
    [property: JsonPropertyName("leadCharacter")] ClientCharacterRef LeadCharacter,
    [property: JsonPropertyName("participants")] IReadOnlyList<ClientCharacterRef> Participants,
    [property: JsonPropertyName("environment")] ClientEnvironment Environment,
    [property: JsonPropertyName("messages")] IReadOnlyList<ClientChatMessage> Messages);

/// <summary>
/// Represents one message in a chat.
/// </summary>
public sealed record ClientChatMessage(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("content")] string Content,
    [property: JsonPropertyName("speakerName")] string SpeakerName,
    [property: JsonPropertyName("createdUtc")] DateTime CreatedUtc);

/// <summary>
/// Represents the scene of a campaign chat.
/// </summary>
public sealed record ClientEnvironment(
    [property: JsonPropertyName("currentRoom")] ClientEnvironmentRoom CurrentRoom);

/// <summary>
/// Represents the room a campaign chat is in, with its props and the rooms it links to.
/// </summary>
public sealed record ClientEnvironmentRoom(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("backgroundImageUrl")] string BackgroundImageUrl,
    [property: JsonPropertyName("props")] IReadOnlyList<ClientEnvironmentProp> Props,
    [property: JsonPropertyName("accessibleRooms")] IReadOnlyList<ClientLinkedRoom> AccessibleRooms);

/// <summary>
/// Represents a prop placed in a room, positioned in percent of the scene.
/// </summary>
public sealed record ClientEnvironmentProp(
    [property: JsonPropertyName("imageUrl")] string ImageUrl,
    [property: JsonPropertyName("campaignImageUrl")] string CampaignImageUrl,
    [property: JsonPropertyName("scale")] double Scale,
    [property: JsonPropertyName("positionXPercent")] double PositionXPercent,
    [property: JsonPropertyName("positionYPercent")] double PositionYPercent);

/// <summary>
/// Represents a room that can be reached from the current room.
/// </summary>
public sealed record ClientLinkedRoom(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("name")] string Name);

/// <summary>
/// Represents the tokens the client keeps between starts.
/// </summary>
public sealed record ClientStateSnapshot(
    [property: JsonPropertyName("trialToken")] string? TrialToken,
    [property: JsonPropertyName("apiToken")] string? ApiToken);
