namespace ZenreRen.Options;

/// <summary>
/// This is bound from the "CanBus" configuration section.
/// </summary>
public sealed class CanBusOptions
{
    public string Backend { get; set; } = "Windows";
    public string Channel { get; set; } = "COM3";
    public uint PositionBaseCobId { get; set; } = 0x181;
    public double PositionScale { get; set; } = 0.001;
}
