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
