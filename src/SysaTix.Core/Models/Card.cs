namespace SysaTix.Core.Models;

/// <summary>
/// Represents a Now Playing card.
///
/// IMPORTANT: Fields display simplified string categories that must be converted
/// to type-safe enums for business logic.
/// </summary>
public sealed record Card
{
	// Original fields (strings)
	public string Title { get; init; } = string.Empty;
	public string Artist { get; init; } = string.Empty;
	public string Album { get; init; } = string.Empty;
	public string Publisher { get; init; } = string.Empty;

	/// <summary>
	/// Raw category string.
	/// Example: "COM1" (commercial), "SONG" (music), "STOP" (ignore)
	/// </summary>
	public string Category { get; init; } = string.Empty;

	/// <summary>
	/// Original unprocessed category.
	/// </summary>
	public string OriginalCategory { get; init; } = string.Empty;

	/// <summary>
	/// Cart identifier.
	/// </summary>
	public string Cart { get; init; } = string.Empty;

	/// <summary>
	/// Unique identifier from original media source.
	/// </summary>
	public string Identifier { get; init; } = string.Empty;

	/// <summary>
	/// ISRC (International Standard Recording Code) from the origin.
	/// May be empty if not available.
	/// </summary>
	public string Isrc { get; init; } = string.Empty;

	/// <summary>
	/// Duration in milliseconds.
	/// </summary>
	public double DurationMs { get; init; }

	/// <summary>
	/// Any relation between StartsAt, EndsAt and DurationMs is left to whoever builds the card.
	/// </summary>
	public DateTimeOffset StartsAt { get; init; }

	public DateTimeOffset EndsAt { get; init; }

	/// <summary>
	/// URL pointing to the album art.
	/// </summary>
	public string AlbumArtUrl { get; init; } = string.Empty;

	public string BuyLink { get; init; } = string.Empty;

	// ========================================================================
	// NORMALIZED PROPERTIES (Enhanced for business logic)
	// ========================================================================

	/// <summary>
	/// Normalized category (derived from Category string).
	/// </summary>
	public CardCategory NormalizedCategory
	{
		// Recomputed on every read, so changing the category sets changes every card's
		// classification at once.
		get
		{
			// Convert string category to enum
			var upperCategory = Category.ToUpperInvariant();

			// The sets compare ignoring case, so the upper-casing above does not change the
			// result; the order of checks decides a code listed in more than one set, with Music
			// winning over Advert and Hidden.
			return MusicCategories.Contains(upperCategory) ? CardCategory.Music
				: AdvertCategories.Contains(upperCategory) ? CardCategory.Advert
				: HiddenCategories.Contains(upperCategory) ? CardCategory.Hidden
				: CardCategory.Unknown;
		}
	}

	/// <summary>
	/// Type-safe advert detection.
	/// </summary>
	public bool IsAdvert => NormalizedCategory == CardCategory.Advert;

	/// <summary>
	/// Type-safe music detection.
	/// </summary>
	public bool IsMusic => NormalizedCategory == CardCategory.Music;

	/// <summary>
	/// Type-safe hidden/skip detection.
	/// </summary>
	public bool IsHidden => NormalizedCategory == CardCategory.Hidden;

	// ========================================================================
	// ENRICHED PROPERTIES (Populated by post-processors)
	// ========================================================================

	/// <summary>
	/// Enriched album art URL.
	/// </summary>
	public string AlbumArtEnriched { get; init; } = string.Empty;

	/// <summary>
	/// Null when no next song is known, unlike the string fields which default to empty.
	/// </summary>
	public string? NextSong { get; init; }

	// ========================================================================
	// CATEGORY MAPPINGS
	// ========================================================================

	private static readonly HashSet<string> MusicCategories = new(StringComparer.OrdinalIgnoreCase)
	{
		"SONG", "MUSIC", "MUS", "M"
	};

	/// <summary>
	/// Only COM1 to COM6 are listed, so a code such as COM7 falls through to Unknown rather than
	/// Advert.
	/// </summary>
	private static readonly HashSet<string> AdvertCategories = new(StringComparer.OrdinalIgnoreCase)
	{
		"COM", "COMM", "COM1", "COM2", "COM3", "COM4", "COM5", "COM6",
		"SPOT", "AD", "ADVERT"
	};

	/// <summary>
	/// Cards in these categories report IsHidden, while a code found in no set reports Unknown, not
	/// Hidden.
	/// </summary>
	private static readonly HashSet<string> HiddenCategories = new(StringComparer.OrdinalIgnoreCase)
	{
		"STOP", "HIDDEN", "LIVE", "COPY", "PSA", "PROMO"
	};
}
