// Stand-in for the BRAVANIA platform SDK: holds only the members Plugin.Platform.Equipment calls.
using System.Collections.Concurrent;

namespace BRAVANIA.UI.Foundation.Localization;

/// <summary>Text lookup by key; the host fills <see cref="Texts"/> for the current language.</summary>
public static class Loc
{
    public static ConcurrentDictionary<string, string> Texts { get; } = new(StringComparer.Ordinal);

    /// <summary>The text for <paramref name="key"/>, or <paramref name="fallback"/> when none is set.</summary>
    public static string T(string key, string fallback) =>
        Texts.TryGetValue(key, out string? text) ? text : fallback;
}
