/*
 * Four connection states. Offline is first, so it is the enum's zero default.
 */
namespace SaveVault.Core;

public enum RelayStatus
{
    Offline,
    Connecting,
    Connected,
    Error,
}
