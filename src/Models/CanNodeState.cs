
namespace ZenreRen.Models;

/// <summary>
/// Unknown is the default value, so a fresh or unset state reads as Unknown, not Bootup.
/// Heartbeat state bytes map to these values: 0x00 Bootup, 0x04 Stopped, 0x05 Operational, 0x7F
/// PreOperational. Timeout is set locally only.
/// PcanBasicCanService's HandleMessage never produces Timeout.
/// </summary>
public enum CanNodeState
{
    Unknown,
    Bootup,
    PreOperational,
    Operational,
    Stopped,
    Timeout
}
