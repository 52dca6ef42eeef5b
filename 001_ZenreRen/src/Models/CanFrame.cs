namespace ZenreRen.Models;

/// <summary>
/// 通用CAN帧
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
    public double? PositionMm { get; init; }
    public string Description { get; init; } = null!;
}
