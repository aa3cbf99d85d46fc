namespace SysaTix.Metadata.WideOrbit;

/// <summary>
/// Small internal string extension helpers.
/// </summary>
internal static class StringExtensions
{
    /// <summary>
    /// Returns <paramref name="s"/> if it is not null or empty,
    /// otherwise returns <paramref name="fallback"/>.
    /// </summary>
    public static string DefaultIfEmpty(this string s, string fallback)
        => string.IsNullOrEmpty(s) ? fallback : s;
}
