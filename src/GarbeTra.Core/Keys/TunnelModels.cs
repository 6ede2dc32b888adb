namespace GarbeTra.Core;

public enum TunnelState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Error
}
