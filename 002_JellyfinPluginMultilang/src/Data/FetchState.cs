namespace Jellyfin.Plugin.Multilang.Data;

/// <summary>
/// When an item was last checked against its providers and whether its metadata set was complete.
/// </summary>
/// <param name="Scope">The scope key of the checked item.</param>
/// <param name="CheckedAt">Time of the last check.</param>
/// <param name="Complete">True when the metadata set was complete.</param>
public sealed record FetchState(string Scope, long CheckedAt, bool Complete);
