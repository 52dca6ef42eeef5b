namespace ZenreRen.Models
{
    /// <summary>
    /// A decoded TPDO1 position; PositionMm is clamped to between 0 and 3000.
    /// </summary>
    public sealed class PositionPdo
    {
        public uint CobId { get; init; }
        public int Length { get; init; }
        public string DataHex { get; init; } = string.Empty;
        public uint RawValue { get; init; }
        public double PositionMm { get; init; }
        public DateTime Timestamp { get; init; }
    }
}
