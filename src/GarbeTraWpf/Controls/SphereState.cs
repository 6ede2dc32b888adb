/*
 * Three visual connection states, from disconnected through connecting to connected.
 */
namespace GarbeTraWpf.Controls;

public enum SphereState
{
    Disconnected,
    Connecting,
    Connected
}
