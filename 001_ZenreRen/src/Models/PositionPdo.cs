namespace ZenreRen.Models;

/// <summary>
/// Raw value, hex payload and scaled millimetres are kept together so a displayed position can be
/// traced to its frame.
/// </summary>
public sealed class PositionPdo
{
    public uint CobId { get; init; }
    public int Length { get; init; }
    public string DataHex { get; init; } = null!;

    public uint RawValue { get; init; }
    public double PositionMm { get; init; }
    public DateTime Timestamp { get; init; }
}
