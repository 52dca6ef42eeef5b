namespace ZenreRen.Models;

/// <summary>
/// This is raised only for frames whose COB-ID equals the position COB-ID and that carry at least 4
/// bytes.
/// </summary>
public sealed class PositionPdo
{
    public uint CobId { get; init; }
    public int Length { get; init; }
    public string DataHex { get; init; } = "";
    public uint RawValue { get; init; }
    public double PositionMm { get; init; }
    public DateTime Timestamp { get; init; }
}

/// <summary>
/// HandleMessage never produces Timeout.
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
