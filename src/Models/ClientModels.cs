/*
 * Declares immutable records that System.Text.Json reads and writes as JSON objects with camelCase
 * keys; the property: target places each JsonPropertyName attribute on the generated property,
 * where the serializer looks for it.
 */
using System.Text.Json.Serialization;

namespace Jank.Client.Models;

/// <summary>
/// Records compare by value, so two sessions with the same flag, id and name count as equal.
/// </summary>
public sealed record ClientSession(
    [property: JsonPropertyName("isAuthenticated")] bool IsAuthenticated,
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("userName")] string UserName);

public sealed record ClientUser(
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("userName")] string UserName,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("accountTier")] string AccountTier);

/// <summary>
/// The id must be GUID text and updatedUtc date-time text the serializer can parse, or
/// deserialization throws.
/// </summary>
public sealed record ClientCharacter(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("characterKind")] string CharacterKind,
    [property: JsonPropertyName("presentation")] string Presentation,
    [property: JsonPropertyName("contentRating")] string ContentRating,
    [property: JsonPropertyName("avatarImageUrl")] string AvatarImageUrl,
    [property: JsonPropertyName("campaignImageUrl")] string CampaignImageUrl,
    [property: JsonPropertyName("tagline")] string Tagline,
    [property: JsonPropertyName("modelDisplayName")] string ModelDisplayName,
    [property: JsonPropertyName("updatedUtc")] DateTime UpdatedUtc);
