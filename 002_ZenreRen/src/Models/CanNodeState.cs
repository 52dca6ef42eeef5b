namespace ZenreRen.Models
{
    /// <summary>
    /// Heartbeat state bytes map to these values: 0x00 Bootup, 0x04 Stopped, 0x05 Operational, 0x7F
    /// PreOperational. Timeout is set locally only.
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

}
