/*
 * Immutable records that mirror campaign and character JSON payloads handled by System.Text.Json.
 * Each positional parameter carries a property-targeted JsonPropertyName, so the generated
 * properties bind to these exact camelCase keys whatever naming policy the serializer options set.
 */
using System.Text.Json.Serialization;

namespace Jank.Client.Models;

/// <summary>
/// Campaign summary whose goal, achievement and run counts arrive as plain integers;
/// LatestActiveRunId is nullable, so a JSON null or missing key leaves it null rather than an empty
/// Guid.
/// </summary>
public sealed record ClientCampaign(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("premise")] string Premise,
    [property: JsonPropertyName("environmentName")] string EnvironmentName,
    [property: JsonPropertyName("chatMode")] string ChatMode,
    [property: JsonPropertyName("themeKey")] string ThemeKey,
    [property: JsonPropertyName("isPublic")] bool IsPublic,
    [property: JsonPropertyName("isSpotlighted")] bool IsSpotlighted,
    [property: JsonPropertyName("allowGuestTrial")] bool AllowGuestTrial,
    [property: JsonPropertyName("spotlightSortOrder")] int SpotlightSortOrder,
    [property: JsonPropertyName("updatedUtc")] DateTime UpdatedUtc,
    [property: JsonPropertyName("goalCount")] int GoalCount,
    [property: JsonPropertyName("achievementCount")] int AchievementCount,
    [property: JsonPropertyName("runCount")] int RunCount,
    [property: JsonPropertyName("activeRunCount")] int ActiveRunCount,
    [property: JsonPropertyName("completedRunCount")] int CompletedRunCount,
    [property: JsonPropertyName("latestActiveRunId")] Guid? LatestActiveRunId);

/// <summary>
/// Character reference whose image fields are plain strings, so nothing here checks that they hold
/// valid URLs.
/// </summary>
public sealed record ClientCharacterRef(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("characterKind")] string CharacterKind,
    [property: JsonPropertyName("presentation")] string Presentation,
    [property: JsonPropertyName("avatarImageUrl")] string AvatarImageUrl,
    [property: JsonPropertyName("campaignImageUrl")] string CampaignImageUrl,
    [property: JsonPropertyName("tagline")] string Tagline);
