/*
 * Stages a connection passes: Connecting, Connected, Disconnecting, back to Disconnected.
 */
namespace IMOview {
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }
}
