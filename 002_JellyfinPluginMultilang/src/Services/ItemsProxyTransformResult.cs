/*
 * Pairs a body string with an array of item IDs as one immutable value.
 */
namespace Jellyfin.Plugin.Multilang.Services;

/// <summary>
/// Record equality compares ItemIds by array reference, not by contents.
/// </summary>
public readonly record struct ItemsProxyTransformResult(string Body, string[] ItemIds);
