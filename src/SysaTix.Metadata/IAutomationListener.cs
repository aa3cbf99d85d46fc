namespace SysaTix.Metadata;

using SysaTix.Core.Models;

/// <summary>
/// Common contract for all automation system listeners (WideOrbit, StationPlaylist Creator, etc.).
/// Each listener connects to its automation system and raises <see cref="CardsReady"/> whenever
/// one or more cards are ready to be sent to SysaTix.PC.
///
/// <para><b>Implementing a new listener</b></para>
/// Prefer extending the appropriate abstract base class over implementing this interface
/// directly, since the base classes handle all transport and lifecycle boilerplate:
/// <list type="table">
///   <listheader>
///     <term>Transport</term>
///     <description>Abstract base class</description>
///   </listheader>
///   <item>
///     <term>TCP + XML packets</term>
///     <description><see cref="Listeners.XmlTcpListenerBase"/> -- implement <c>ExtractCard</c>.</description>
///   </item>
///   <item>
///     <term>TCP + custom framing</term>
///     <description><see cref="Listeners.TcpServerListenerBase"/> -- implement
///     <c>TryExtractPacket</c> and <c>HandlePacket</c>.</description>
///   </item>
///   <item>
///     <term>UDP</term>
///     <description><see cref="Listeners.UdpListenerBase"/> -- implement
///     <c>HandleDatagram</c>.</description>
///   </item>
/// </list>
/// </summary>
public interface IAutomationListener
{
    /// <summary>Raised when one or more cards are ready to be sent to SysaTix.PC.</summary>
    event Action<IReadOnlyList<Card>> CardsReady;

    /// <summary>Starts listening until <paramref name="ct"/> is cancelled.</summary>
    Task RunAsync(CancellationToken ct);
}
