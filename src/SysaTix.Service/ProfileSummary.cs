/*
 * Holds one profile's listing entry, which ProfileService.List reads from each profile file.
 */
namespace SysaTix.Service;

public sealed record ProfileSummary(string Name, string? Description, DateTime CreatedAt);
