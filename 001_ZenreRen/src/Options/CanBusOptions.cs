namespace ZenreRen.Options;

/// <summary>
/// SICK AFS60 CAN bus configuration
/// </summary>
public sealed class CanBusOptions
{
    /// <summary>PEAK PCAN channel handle</summary>
    public string Channel { get; set; } = null!;

    /// <summary>Position PDO base COB-ID</summary>
    public uint PositionBaseCobId { get; set; }
    
    /// <summary>Position scale factor</summary>
    public double PositionScale { get; set; }
}
