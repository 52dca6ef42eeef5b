namespace ZenreRen.Options
{
    /// <summary>
    /// Channel must be PCAN_USBBUS1 or PCAN_USBBUS2. The other two values are overwritten from the
    /// EDS when the service is built.
    /// </summary>
    public sealed class CanBusOptions
    {
        public string Channel { get; set; } = string.Empty;
        public uint PositionBaseCobId { get; set; }      // TPDO1 base
        public double PositionScale { get; set; }        // INT32 → mm
    }
}
