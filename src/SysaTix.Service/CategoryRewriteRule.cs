using System.Text.Json.Serialization;

namespace SysaTix.Service;

/// <summary>
/// Category rewrite rule: a detected category is rewritten to
/// <see cref="Output"/>, optionally with <see cref="Prefix"/>.
/// </summary>
public sealed class CategoryRewriteRule
{
    /// <summary>
    /// Defaults to empty rather than null so callers can concatenate without a null check.
    /// </summary>
    public string Output { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
}
