using System;
using System.Text.Json.Serialization;

namespace Jellyfin.Plugin.WatchOrders.Models;

/// <summary>
/// A per-user progress reset for a specific entry or whole order.
/// </summary>
/// <param name="OrderId">Owning order.</param>
/// <param name="UserId">The user whose progress was reset.</param>
/// <param name="EntryId">The reset scope entry id.</param>
/// <param name="ScopeKey">Key identifying the reset scope.</param>
/// <param name="ItemId">The reset item id, if any.</param>
/// <param name="MediaKey">Media key when available.</param>
/// <param name="ResetUtc">When the reset was recorded.</param>
public sealed record WatchOrderProgressResetRecord(
    [property: JsonPropertyName("orderId")] Guid OrderId,
    [property: JsonPropertyName("userId")] Guid UserId,
    [property: JsonPropertyName("entryId")] Guid EntryId,
    [property: JsonPropertyName("scopeKey")] string ScopeKey,
    [property: JsonPropertyName("itemId")] Guid? ItemId,
    [property: JsonPropertyName("mediaKey")] string MediaKey,
    [property: JsonPropertyName("resetUtc")] DateTime ResetUtc);

/// <summary>
/// Resolved progress for one entry or folder.
/// </summary>
/// <param name="ItemId">The entry item id.</param>
/// <param name="Name">Display name of the entry.</param>
/// <param name="IsFolder">True for a folder entry.</param>
/// <param name="CanReset">Whether the current user can reset this scope.</param>
/// <param name="TotalCount">Number of watchable items.</param>
/// <param name="WatchedCount">Number that count toward progress.</param>
/// <param name="LastResetUtc">Most recent reset affecting this scope, or null.</param>
public sealed record WatchOrderItemProgress(
    string ItemId,
    string Name,
    bool IsFolder,
    bool CanReset,
    int TotalCount,
    int WatchedCount,
    System.DateTime? LastResetUtc);

/// <summary>
/// Progress view for the current user.
/// </summary>
/// <param name="CanReset">Whether the current user can modify resets for this view.</param>
/// <param name="Name">Order name.</param>
/// <param name="LastResetUtc">Most recent reset affecting this order, or null.</param>
/// <param name="Items">Resolved per-entry results.</param>
public sealed record WatchOrderProgressView(
    bool CanReset,
    string Name,
    System.DateTime? LastResetUtc,
    System.Collections.Generic.IReadOnlyList<WatchOrderItemProgress> Items);
