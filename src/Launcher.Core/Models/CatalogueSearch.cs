namespace Launcher.Core.Models;

/// <summary>
/// Text search and tag rules of a catalogue filter pass.
/// </summary>
public static class CatalogueSearch
{
    /// <summary>
    /// A row passes when it carries every tag the filter requires; a pinned tag only counts on a
    /// verified row.
    /// </summary>
    public static bool PassesServerTags(bool verified, DayZServerTags tags, CatalogueFilter filter)
    {
        if (!verified)
            tags &= ~DayZServerTags.Pinned;
        return (tags & filter.RequiredTags) == filter.RequiredTags;
    }

    /// <summary>
    /// The trimmed search text, matched case-insensitively anywhere in a field.
    /// </summary>
    public readonly struct Query
    {
        private readonly string _text;

        private Query(string text) => _text = text;

        public static Query Create(string? search) => new(search?.Trim() ?? "");

        public bool IsEmpty => string.IsNullOrEmpty(_text);

        public bool MatchesText(ReadOnlySpan<char> value) =>
            IsEmpty || value.Contains(_text.AsSpan(), StringComparison.OrdinalIgnoreCase);
    }
}
