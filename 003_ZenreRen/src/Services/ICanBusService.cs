using ZenreRen.Models;

namespace ZenreRen.Services;

/// <summary>
/// Events are raised on the receive task's thread, not on a UI thread.
/// </summary>
public interface ICanBusService : IDisposable
{
    event EventHandler<PositionPdo>? PositionReceived;
    event EventHandler<CanNodeState>? NodeStateChanged;
    event EventHandler<CanFrame>? FrameReceived;
    event EventHandler<byte>? NodeIdChanged;

    /// <summary>
    /// InitAsync must complete before Start, otherwise Start throws.
    /// </summary>
    Task InitAsync();
    void Start();
    void Stop();

    void SendNmtStart(byte nodeId);
    void SendNmtReset(byte nodeId);
    void SendNmtStop(byte nodeId);
    /// <summary>
    /// ChangeBitrate only logs a warning in the PCAN backend; ApplyBitrateAsync is what performs
    /// the change.
    /// </summary>
    void ChangeBitrate(int bitrate);
    Task ApplyBitrateAsync(byte nodeId, int bitrate);
    int CurrentBitrate { get; }

    Task ApplyNodeIdAsync(byte oldNodeId, byte newNodeId);
    byte CurrentNodeId { get; }
}
