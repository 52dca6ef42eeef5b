namespace ZenreRen.Models;

/// <summary>
/// Encoder position data extracted from PDO
/// </summary>
public sealed class EncoderPosition
{
    /// <summary>
    /// Raw position value from CAN data
    /// </summary>
    public uint Raw { get; set; }

    /// <summary>
    /// Position in millimeters
    /// </summary>
    public double PositionMm { get; set; }

    /// <summary>
    /// Timestamp when this value was received
    /// </summary>
    public DateTime Time { get; set; }
}
