using System;
using Microsoft.AspNetCore.SignalR.Client;

namespace SysaTix.Desktop.Services;

/// <summary>
/// Hub reconnect policy that never returns null, so the client keeps retrying until the engine
/// is back: at once, then after 2 s, 5 s, and every 10 s from then on.
/// </summary>
public sealed class NeverGiveUpRetryPolicy : IRetryPolicy
{
    public TimeSpan? NextRetryDelay(RetryContext retryContext) => retryContext.PreviousRetryCount switch
    {
        0 => TimeSpan.Zero,
        1 => TimeSpan.FromSeconds(2),
        2 => TimeSpan.FromSeconds(5),
        _ => TimeSpan.FromSeconds(10),
    };
}
