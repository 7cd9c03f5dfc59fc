namespace ValdaLix.Models;

public enum VpnConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    /// <summary>
    /// The tunnel is down while paused; resuming or the countdown's end reconnects it.
    /// </summary>
    Paused,
    Disconnecting
}
