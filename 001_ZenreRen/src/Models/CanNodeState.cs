namespace ZenreRen.Models;

/// <summary>
/// Unknown is the default value, so a fresh or unset state reads as Unknown, not Bootup.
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
