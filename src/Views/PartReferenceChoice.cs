/*
 * Pairs a part's path, used as the selection key, with its display name.
 */
namespace Plugin.Platform.Equipment.Views;

internal sealed record PartReferenceChoice(string Path, string Name);
