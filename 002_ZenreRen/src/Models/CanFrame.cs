namespace ZenreRen.Models
{
    /// <summary>
    /// One received CAN frame, with data bytes shown as space-separated hex.
    /// </summary>
    public sealed class CanFrame
    {
        public uint CobId { get; init; }
        public int Length { get; init; }
        public string DataHex { get; init; } = string.Empty;
        public DateTime Timestamp { get; init; }

        // Optional – only for TPDO1
        public double? PositionMm { get; init; }
        public string? Description { get; init; }
    }
}
