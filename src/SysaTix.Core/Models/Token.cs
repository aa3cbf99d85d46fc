using System.Globalization;

namespace SysaTix.Core.Models;

/// <summary>
/// Tracks the lifecycle of a Mill cycle.
/// Each new buffer gets a token, which is validated once that buffer is played.
/// </summary>
public sealed class Token(string name, string source = "", bool isWatchdog = false)
{
	/// <summary>
	/// Token name/identifier.
	/// </summary>
	public string Name { get; } = name;

	/// <summary>
	/// Current validation status.
	/// </summary>
	public TokenStatus Status { get; private set; }

	/// <summary>
	/// True if this is a watchdog token.
	/// </summary>
	public bool IsWatchdog { get; } = isWatchdog;

	private readonly double _createdAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;

	/// <summary>
	/// Time since token creation: since the Unix seconds its name carries, read the same on every
	/// culture, or since it was made when the name is not a number.
	/// </summary>
	public double Age => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d
		- (double.TryParse(Name, NumberStyles.Float, CultureInfo.InvariantCulture, out var created) ? created : _createdAt);

	/// <summary>
	/// Source identifier.
	/// </summary>
	public string Source { get; } = source;

	/// <summary>
	/// The card this cycle's buffer carries; may be null.
	/// </summary>
	public Card? Card { get; init; }

	/// <summary>
	/// Mark token as valid.
	/// </summary>
	public void Validate()
		=> Status = TokenStatus.Valid;

	/// <summary>
	/// Mark token as invalid.
	/// </summary>
	public void Invalidate()
		=> Status = TokenStatus.Invalid;

	/// <summary>
	/// A new token starts Pending because that is the default enum value; Validate and Invalidate
	/// may be called in any order and the last call wins.
	/// </summary>
	public bool IsPending => Status == TokenStatus.Pending;
	public bool IsValid => Status == TokenStatus.Valid;
	public bool IsInvalid => Status == TokenStatus.Invalid;

	public override string ToString() => $"<Token {Name}:{Status}>";
}

/// <summary>
/// Pending must stay the first member, since a token's initial status is the zero value.
/// </summary>
public enum TokenStatus
{
	Pending,
	Valid,
	Invalid
}
