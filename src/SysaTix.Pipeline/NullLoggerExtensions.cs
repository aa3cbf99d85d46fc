/*
 * Extension that ignores the given logger and always returns a no-op logger typed for T.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SysaTix.Pipeline;

internal static class NullLoggerExtensions
{
    public static ILogger<T> For<T>(this ILogger logger) => NullLogger<T>.Instance;
}
