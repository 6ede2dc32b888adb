/*
 * Holds one tunnel service and one profile-info service, created with the container.
 */
using GarbeTra.Services.Tunnel;

namespace GarbeTraWpf.WpfServices;

internal sealed class AppServices
{
    public LocalTunnelService LocalTunnelService { get; } = new();
    public ProfileInfoService ProfileInfoService { get; } = new();
}
