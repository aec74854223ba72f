namespace Jellyfin.Plugin.Multilang.Data;

/// <summary>Whether cached facts exist for an item, and when they were last checked.</summary>
public readonly record struct FactsStatus(bool Exists, long MissingCheckedAt, long FullCheckedAt);
