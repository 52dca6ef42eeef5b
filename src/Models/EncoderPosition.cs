
namespace ZenreRen.Models;

/// <summary>
/// Encoder position data extracted from PDO
/// A raw encoder count paired with its value in millimetres.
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
    /// Time defaults to the UTC time when the object is created.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.UtcNow;
}
