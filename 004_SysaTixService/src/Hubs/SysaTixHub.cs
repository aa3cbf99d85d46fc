using Microsoft.AspNetCore.SignalR;

namespace SysaTix.Service.Hubs;

/// <summary>
/// SignalR hub for the Blazor Server dashboard.
/// Server-side push methods are <see cref="ISysaTixClient"/>.
/// </summary>
public sealed class SysaTixHub : Hub
{
    /// <summary>
    /// Parameterless and empty; pushes to clients go through the ISysaTixClient contract.
    /// </summary>
    public SysaTixHub()
    {
    }
}
