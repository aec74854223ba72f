/*
 * Immutable records, compared by value, carrying the ids and keys for progress context, progress
 * children and reset scopes.
 */
using System;
using MediaBrowser.Controller.Entities;

namespace Jellyfin.Plugin.WatchOrders.Models;

public sealed record WatchOrderProgressContext(Guid ParentId, Guid OrderId, Guid? EntryId, string Name);

public sealed record WatchOrderProgressChild(BaseItem Item, Guid EntryId, bool IsAuthored);

public sealed record WatchOrderProgressResetScope(Guid EntryId, string ScopeKey, Guid ItemId, string MediaKey);
