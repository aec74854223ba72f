/*
 * Defines an immutable pair of boolean flags, compared by value.
 */
namespace Jellyfin.Plugin.Multilang.Data
{
    public readonly record struct AssetPresence(bool Any, bool AnyRemote);
}
