/*
 * Tunnel lifecycle states, plus a snapshot of progress, error and connect time.
 */
namespace GarbeTra.Core;

public enum TunnelState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Error
}

public sealed record TunnelStatus(TunnelState State, string? Progress, string? LastError, long ConnectedSinceUtcSeconds);
