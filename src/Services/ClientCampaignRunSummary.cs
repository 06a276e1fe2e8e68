/*
 * Describes one campaign run as an immutable record that System.Text.Json serializes under the
 * camelCase keys given on each property.
 */
using System.Text.Json.Serialization;

namespace Jank.Client.Services;

/// <summary>
/// CurrentRoomId is the only nullable member, so a null or absent currentRoomId gives null, while
/// the Guid and DateTime values need parseable text when present.
/// </summary>
public sealed record ClientCampaignRunSummary(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("campaignProfileId")] Guid CampaignProfileId,
    [property: JsonPropertyName("campaignName")] string CampaignName,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("chatMode")] string ChatMode,
    [property: JsonPropertyName("themeKey")] string ThemeKey,
    [property: JsonPropertyName("themeAccentColor")] string ThemeAccentColor,
    [property: JsonPropertyName("themeBackgroundColor")] string ThemeBackgroundColor,
    [property: JsonPropertyName("currentRoomId")] Guid? CurrentRoomId,
    [property: JsonPropertyName("startedUtc")] DateTime StartedUtc,
    [property: JsonPropertyName("updatedUtc")] DateTime UpdatedUtc);
