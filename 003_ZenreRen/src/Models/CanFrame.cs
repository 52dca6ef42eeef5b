namespace ZenreRen.Models;

/// <summary>
/// Describes one received frame for display. DataHex holds only the first Length bytes.
/// </summary>
public sealed class CanFrame
{
    public uint CobId { get; init; }
    public int Length { get; init; }
    public string DataHex { get; init; } = "";
    public DateTime Timestamp { get; init; }
    public double? PositionMm { get; init; }
    public string? Description { get; init; }
}
