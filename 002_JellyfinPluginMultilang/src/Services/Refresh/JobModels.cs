using System;

namespace Jellyfin.Plugin.Multilang.Services.Refresh;

/// <summary>
/// Type of refresh job.
/// </summary>
public enum RefreshJobType
{
    /// <summary>Recompute outputs only.</summary>
    Aggregate = 0,

    /// <summary>Fetch/save data when it is missing.</summary>
    Missing = 1,

    /// <summary>Fetch/save data that is missing or due, for an item that already has data.</summary>
    Upgrade = 2,

    /// <summary>Fetch/save data, then aggregate.</summary>
    Full = 3,
}

/// <summary>
/// Source tier for a scheduled Jellyfin library item.
/// </summary>
public enum RefreshSourceTier
{
    /// <summary>Daily/background work.</summary>
    Background = 0,

    /// <summary>Manual or requested work.</summary>
    Manual = 1,

    /// <summary>On-the-fly interactive work.</summary>
    OnTheFly = 2,
}

/// <summary>
/// Resource/work class of a refresh job.
/// </summary>
public enum RefreshWorkClass
{
    /// <summary>Movie item work.</summary>
    Movies = 0,
    /// <summary>Collection item work.</summary>
    Collections = 1,
    /// <summary>Episode item work.</summary>
    Episodes = 2,
    /// <summary>Season item work.</summary>
    Seasons = 3,
    /// <summary>Series item work.</summary>
    Series = 4,
}
