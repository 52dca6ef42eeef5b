namespace ZenreRen.Models;

/// <summary>
/// A raw encoder count paired with its value in millimetres.
/// </summary>
public sealed class EncoderPosition
{
    public uint Raw { get; set; }
    public double PositionMm { get; set; }
    public DateTime Time { get; set; }
}
