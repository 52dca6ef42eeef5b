
namespace ZenreRen.Options;

/// <summary>
/// SICK AFS60 CAN bus configuration
/// This is bound from the "CanBus" configuration section.
/// Channel must be PCAN_USBBUS1 or PCAN_USBBUS2. The other two values are overwritten from the
/// EDS when the service is built.
/// </summary>
public sealed class CanBusOptions
{
    public string Backend { get; set; } = "Windows";

    /// <summary>PEAK PCAN channel handle</summary>
    public string Channel { get; set; } = "COM3";

    /// <summary>Position PDO base COB-ID</summary>
    public uint PositionBaseCobId { get; set; } = 0x181;      // TPDO1 base
    
    /// <summary>Position scale factor</summary>
    public double PositionScale { get; set; } = 0.001;        // INT32 → mm
}
