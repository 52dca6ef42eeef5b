namespace ZenreRen.Models;

/// <summary>
/// Time defaults to the UTC time when the object is created.
/// </summary>
public sealed class EncoderPosition
{
    public uint Raw { get; set; }
    public double PositionMm { get; set; }
    public DateTime Time { get; set; } = DateTime.UtcNow;
}
