/*
 * Immutable now-playing card pushed to clients; any field may be null.
 */
namespace SysaTix.Service.Hubs;

public sealed record NowPlayingDto(
    string? Title,
    string? Artist,
    string? Album,
    string? Publisher,
    string? Category,
    string? AlbumArtUrl,
    string? BuyLink);
