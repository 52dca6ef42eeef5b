
namespace ZenreRen.Models;

/// <summary>
/// Raw value, hex payload and scaled millimetres are kept together so a displayed position can be
/// traced to its frame.
/// A decoded TPDO1 position; PositionMm is clamped to between 0 and 3000.
/// PcanBasicCanService raises it only for frames whose COB-ID equals the position COB-ID and
/// that carry at least 4 bytes.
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
