using Microsoft.AspNetCore.SignalR;

namespace SysaTix.Service.Hubs;

/// <summary>
/// SignalR hub for the desktop control panel.
/// Server-side push methods are <see cref="ISysaTixClient"/>.
/// </summary>
public sealed class SysaTixHub : Hub<ISysaTixClient>
{
    /// <summary>
    /// Parameterless and empty; pushes to clients go through the ISysaTixClient contract.
    /// </summary>
    public SysaTixHub()
    {
    }
}
