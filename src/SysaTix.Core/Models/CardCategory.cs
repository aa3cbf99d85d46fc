/*
 * Four kinds that a card's raw category string is sorted into.
 */
namespace SysaTix.Core.Models;

public enum CardCategory
{
	Music,
	Advert,
	Hidden,
	/// <summary>
	/// Chosen when no category set matches, including an empty string.
	/// </summary>
	Unknown
}
