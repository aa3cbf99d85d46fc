namespace SysaTix.Metadata.WideOrbit;

/// <summary>
/// Maps WOMS category + cart names to SysaTix category strings.
/// </summary>
public sealed class CategoryMapper
{
    /// <summary>
    /// Rules are checked in list order and the first prefix match wins, so a longer, more specific
    /// prefix must come before a shorter one it begins with.
    /// </summary>
    private readonly List<(string Category, string CartPrefix)> _rewriteRules;
    private readonly HashSet<string> _dropCategories;

    public CategoryMapper(
        IEnumerable<(string Category, string CartPrefix)>? rewriteRules = null,
        IEnumerable<string>? dropCategories = null)
    {
        _rewriteRules   = rewriteRules?.ToList() ?? [];
        // Case-insensitive, so "liner" and "LINER" are dropped alike.
        _dropCategories = new HashSet<string>(
            dropCategories ?? [],
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolve the final SysaTix category for a WOMS entry.
    /// Rewrite rules take priority; falls back to the raw category string.
    /// </summary>
    public string Map(string category, string cart, string mediaType = "")
    {
        // Prefixes match against category and cart joined with no separator, e.g. "AD" + "1234"
        // gives "AD1234", which the prefix "AD12" matches.
        var identifier = category + cart;

        // Check rewrite rules first (cart-level overrides media_type)
        foreach (var (rCategory, rPrefix) in _rewriteRules)
        {
            if (identifier.StartsWith(rPrefix, StringComparison.OrdinalIgnoreCase))
                return rCategory;
        }

        // With no media type the raw category is returned unchanged, including an empty one.
        if (string.IsNullOrEmpty(mediaType))
            return category;

        // Fall back to media_type
        return mediaType.ToUpperInvariant() switch
        {
            "SONG"      => "SONG",
            "COMMERCIAL" or "SPOT" => "COM",
            "PROMO"     => "PROMO",
            "LINER"     => "HIDDEN",
            _           => category   // use raw WOMS category as-is
        };
    }

    /// <summary>Return true if this category should be silently dropped.</summary>
    public bool ShouldDrop(string category) => _dropCategories.Contains(category);
}
