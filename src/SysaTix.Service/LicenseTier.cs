namespace SysaTix.Service;

/// <summary>
/// Ordered license tier.
/// </summary>
public enum LicenseTier
{
    /// <summary>
    /// Expired sits above Trial numerically, so a plain greater-than check on tier would rank it
    /// higher.
    /// </summary>
    Trial = 0,
    Expired = 1,
    Basic = 2,
    Standard = 3,
    Pro = 4,
    Premium = 5,
}
