using ZenreRen.Models;

namespace ZenreRen.Services;

/// <summary>
/// CAN总线服务接口
/// InitAsync opens the channel and must come before Start. ChangeBitrate closes the channel, so
/// InitAsync is needed again after it. Dispose stops the receive loop.
/// Events are raised on the receive task's thread, not on a UI thread.
/// </summary>
public interface ICanBusService : IDisposable
{
    /// <summary>
    /// Raised for position messages only; every received frame, position or not, also raises
    /// FrameReceived.
    /// </summary>
    event EventHandler<PositionPdo>? PositionReceived;

    /// <summary>
    /// 节点状态变更事件。
    /// </summary>
    event EventHandler<CanNodeState>? NodeStateChanged;

    /// <summary>
    /// 收到任意CAN帧时触发。
    /// 参数包含：COB-ID、数据长度、原始数据（hex字符串）、时间戳
    /// </summary>
    event EventHandler<CanFrame>? FrameReceived;

    /// <summary>
    /// 设备节点地址变更时触发。
    /// </summary>
    event EventHandler<byte>? NodeIdChanged;

    /// <summary>
    /// 初始化CAN总线连接
    /// In PcanBasicCanService, InitAsync must complete before Start, otherwise Start throws.
    /// </summary>
    Task InitAsync();

    /// <summary>
    /// 开始接收数据
    /// </summary>
    void Start();

    /// <summary>
    /// 停止接收数据
    /// </summary>
    void Stop();

    /// <summary>
    /// 发送 NMT Start
    /// </summary>
    void SendNmtStart(byte nodeId);

    /// <summary>
    /// 发送 NMT Reset
    /// </summary>
    void SendNmtReset(byte nodeId);

    /// <summary>
    /// 发送 NMT Stop
    /// </summary>
    void SendNmtStop(byte nodeId);

    /// <summary>
    /// 修改CAN总线波特率
    /// ChangeBitrate only logs a warning in PcanBasicCanService; ApplyBitrateAsync is what performs
    /// the change.
    /// </summary>
    // thêm cập cchange bitrate và NodeID
    void ChangeBitrate(int bitrate);

    /// <summary>
    /// 修改设备波特率并将 CAN 总线切换到新波特率。
    /// The node must be reachable at the current rate; the local adapter switches rate only
    /// after the node has been reset.
    /// </summary>
    /// <param name="nodeId">设备节点地址</param>
    /// <param name="bitrate">目标波特率</param>
    Task ApplyBitrateAsync(byte nodeId, int bitrate);

    /// <summary>
    /// 当前 CAN 总线波特率
    /// </summary>
    int CurrentBitrate { get; }

    /// <summary>
    /// 修改设备节点地址并将 CAN 总线切换到设备新地址。
    /// The change goes to the old ID, and CurrentNodeId then reports the new one.
    /// </summary>
    Task ApplyNodeIdAsync(byte oldNodeId, byte newNodeId);

    /// <summary>
    /// 当前设备节点地址。
    /// </summary>
    byte CurrentNodeId { get; }
}
