using System;
using System.Text.Json.Serialization;

namespace Jellyfin.Plugin.WatchOrders.Models;

/// <summary>
/// A set is the organizational container that groups one or more numbered
/// orders.
/// </summary>
/// <param name="Id">The set id.</param>
/// <param name="Name">The display name.</param>
/// <param name="Description">An optional description.</param>
/// <param name="Visibility">Whether the set is public or private to its owner.</param>
/// <param name="OwnerUserId">The owner user id, if any.</param>
/// <param name="Enabled">Whether this set is currently active.</param>
/// <param name="IsHiddenForUser">Whether the set is hidden for the user.</param>
/// <param name="SortIndex">Sort position within the user's set list.</param>
/// <param name="ArtworkSource">Where the set's artwork comes from.</param>
/// <param name="CreatedUtc">When the set was created.</param>
/// <param name="UpdatedUtc">When the set was last modified.</param>
public sealed record WatchOrderSetRecord(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("visibility")] string Visibility,
    [property: JsonPropertyName("ownerUserId")] Guid? OwnerUserId,
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("isHiddenForUser")] bool IsHiddenForUser,
    [property: JsonPropertyName("sortIndex")] int SortIndex,
    [property: JsonPropertyName("artworkSource")] string ArtworkSource,
    [property: JsonPropertyName("createdUtc")] DateTime CreatedUtc,
    [property: JsonPropertyName("updatedUtc")] DateTime UpdatedUtc);
