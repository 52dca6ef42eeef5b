using ZenreRen.Models;

namespace ZenreRen.Services
{
    /// <summary>
    /// InitAsync opens the channel and must come before Start. ChangeBitrate closes the channel, so
    /// InitAsync is needed again after it. Dispose stops the receive loop.
    /// </summary>
    public interface ICanBusService : IDisposable
    {
        event EventHandler<PositionPdo>? PositionReceived;
        event EventHandler<CanNodeState>? NodeStateChanged;
        event EventHandler<CanFrame>? FrameReceived;
        event EventHandler<byte>? NodeIdChanged;


        Task InitAsync();
        void Start();
        void Stop();

        void SendNmtStart(byte nodeId);
        void SendNmtReset(byte nodeId);
        void SendNmtStop(byte nodeId);

        // thêm cập cchange bitrate và NodeID
        void ChangeBitrate(int bitrate);

        /// <summary>
        /// The node must be reachable at the current rate; the local adapter switches rate only
        /// after the node has been reset.
        /// </summary>
        Task ApplyBitrateAsync(byte nodeId, int bitrate);

        int CurrentBitrate { get; }

        /// <summary>
        /// The change goes to the old ID, and CurrentNodeId then reports the new one.
        /// </summary>
        Task ApplyNodeIdAsync(byte oldNodeId, byte newNodeId);

        byte CurrentNodeId { get; }


    }
}
