
namespace ZenreRen.Models;

/// <summary>
/// 通用CAN帧
/// One received CAN frame, with data bytes shown as space-separated hex.
/// Describes one received frame for display. DataHex holds only the first Length bytes.
/// </summary>
public sealed class CanFrame
{
    /// <summary>
    /// PositionMm stays null for frames that carry no position, so the raw frame log can hold any
    /// CAN frame.
    /// </summary>
    public uint CobId { get; init; }
    public int Length { get; init; }
    public string DataHex { get; init; } = null!;
    public DateTime Timestamp { get; init; }

    // Optional – only for TPDO1
    public double? PositionMm { get; init; }
    public string? Description { get; init; }
}
