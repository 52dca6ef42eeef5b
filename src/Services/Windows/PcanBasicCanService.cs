/*
 * Drives a PEAK PCAN-Basic adapter on a fixed USB channel. InitAsync opens the channel at the
 * stored bitrate, and Start runs a background polling task that passes each frame to
 * HandleMessage. HandleMessage turns position and heartbeat frames into events and then raises
 * FrameReceived for every frame. The NMT and SDO helpers write on the same channel handle.
 * ApplyBitrateAsync and ApplyNodeIdAsync stop polling, send an SDO write, read the reply
 * themselves through WaitForState and restart polling afterwards, so only one reader drains the
 * receive queue at a time. Dispose stops the loop before it closes the channel.
 */
using System.Text;
using Microsoft.Extensions.Options;
using Peak.Can.Basic.BackwardCompatibility;
using ZenreRen.Models;
using ZenreRen.Options;
using TPCANHandle = System.UInt16;

namespace ZenreRen.Services.Windows;

/// <summary>
/// PCAN-Basic CAN backend für Windows.
/// Benutzt UInt16-Handles statt Enum-Typen für bessere Kompatibilität.
/// </summary>
public sealed class PcanBasicCanService : ICanBusService
{
    public event EventHandler<PositionPdo>? PositionReceived;
    public event EventHandler<CanNodeState>? NodeStateChanged;
    public event EventHandler<CanFrame>? FrameReceived;
    public event EventHandler<byte>? NodeIdChanged;

    private readonly ILogger<PcanBasicCanService> _logger;
    private readonly CanBusOptions _options;

    /// <summary>
    /// Handle used by every PCAN call here; Dispose sets it to PCAN_NONEBUS after closing the
    /// channel.
    /// </summary>
    private TPCANHandle _channelHandle;
    /// <summary>
    /// True from a successful Initialize until Dispose, or until a failed re-open in
    /// ApplyBitrateAsync; Start refuses to run while it is false.
    /// </summary>
    private bool _channelInitialised;
    private bool _disposed;
    /// <summary>
    /// Bitrate in kbit/s, the unit ToBaudrate expects; it starts at 500 and changes only after
    /// ApplyBitrateAsync has reopened the channel.
    /// </summary>
    private int _bitrate = 500;
    /// <summary>
    /// Heartbeats are matched at 0x700 plus this value; only the constructor and ApplyNodeIdAsync
    /// set it.
    /// </summary>
    private byte _nodeId;

    /// <summary>
    /// These belong to the current polling loop; Stop clears _receiveTask, and a null task is how
    /// ApplyBitrateAsync, ApplyNodeIdAsync and Dispose tell that polling is off.
    /// </summary>
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveTask;

    public PcanBasicCanService(ILogger<PcanBasicCanService> logger, IOptions<CanBusOptions> options)
    {
        _logger = logger;
        _options = options.Value;

        // The handle is always PCAN_USBBUS1 here; the configured Channel string appears only in
        // log messages.
        _channelHandle = PCANBasic.PCAN_USBBUS1;
        // The node ID is the low seven bits of the position COB-ID, e.g. 0x181 & 0x7F = 0x01.
        _nodeId = (byte)(_options.PositionBaseCobId & 0x7F);
    }

    public int CurrentBitrate => _bitrate;

    public byte CurrentNodeId => _nodeId;

    public byte GetCurrentNodeId() => _nodeId;

    // =====================  Lifetime  =====================

    public Task InitAsync()
    {
        try
        {
            // Initialize runs synchronously, so the returned task is already complete; the channel
            // opens at the rate ToBaudrate picks for _bitrate.
            var result = PCANBasic.Initialize(_channelHandle, ToBaudrate(_bitrate));

            if (result == TPCANStatus.PCAN_ERROR_OK)
            {
                _channelInitialised = true;
                _logger.LogInformation("PCAN-Basic initialisiert: COM-Port {Port}, Baudrate {Baud} kbps",
                    _options.Channel, _bitrate);
            }
            else
            {
                var error = RetrieveError(result);
                _logger.LogError("PCAN-Basic Init fehlgeschlagen: {Error}", error);
                // A failed status throws InvalidOperationException, which the second catch lets
                // pass unchanged.
                throw new InvalidOperationException($"PCAN-Basic Initialisierungsfehler: {error}");
            }

            _logger.LogInformation("PCAN-Basic init erfolgreich: COM-Port {Port}, Baudrate {Baud} kbps",
                _options.Channel, _bitrate);
        }
        catch (DllNotFoundException)
        {
            // A missing native library surfaces as DllNotFoundException at the first call and is
            // rethrown as InvalidOperationException, so callers need to catch only that one type.
            _logger.LogError("PCANBasic.dll nicht gefunden. Bitte PCAN-Treiber installieren.");
            throw new InvalidOperationException("PCAN-Basic Treiber nicht gefunden. Installieren Sie den PEAK-Treiber.");
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            _logger.LogError(ex, "Unerwarteter Fehler beim PCAN-Basic Init");
            throw new InvalidOperationException("Ungültiger Initialisierungsfehler.", ex);
        }

        return Task.CompletedTask;
    }

    public void Start()
    {
        if (!_channelInitialised)
            throw new InvalidOperationException("InitAsync() nicht aufgerufen.");

        // Channel and scale are copied before the task starts, so the loop keeps the values that
        // were current at Start.
        var channel = _channelHandle;
        var scale = _options.PositionScale;

        _receiveCts = new CancellationTokenSource();
        _receiveTask = Task.Run(async () =>
        {
            // The loop ends once Stop cancels _receiveCts; the check runs once per pass, so a pass
            // in progress finishes first.
            while (!_receiveCts!.IsCancellationRequested)
            {
                try
                {
                    var result = PCANBasic.Read(channel, out TPCANMsg message, out TPCANTimestamp _);

                    // An empty queue is the normal idle case and waits 5 ms, which limits idle
                    // polling to roughly 200 reads per second.
                    if (result == TPCANStatus.PCAN_ERROR_QRCVEMPTY)
                    {
                        await Task.Delay(5);
                        continue;
                    }

                    if (result != TPCANStatus.PCAN_ERROR_OK)
                    {
                        // Other read errors are logged and back off 100 ms so that a lasting fault
                        // does not flood the log.
                        _logger.LogWarning("PCAN-Basic Lesefehler: {Error}", RetrieveError(result));
                        await Task.Delay(100);
                        continue;
                    }

                    HandleMessage(message, scale);
                }
                catch (Exception ex)
                {
                    // Exceptions from HandleMessage or from event handlers are logged, and the
                    // loop carries on after 100 ms instead of ending the task.
                    _logger.LogError(ex, "Empfangsfehler");
                    await Task.Delay(100);
                }
            }
        });
        _logger.LogInformation("PCAN-Basic Polling gestartet");
    }

    public void Stop()
    {
        // CancelAsync is not awaited; the Wait below gives the loop up to 3 s to see the
        // cancellation and returns false after that without throwing.
        _receiveCts?.CancelAsync();

        _receiveTask?.Wait(TimeSpan.FromSeconds(3));
        // Clearing the task marks polling as off even if the wait timed out.
        _receiveTask = null;

        _logger.LogInformation("PCAN-Basic Polling gestoppt");
    }

    public void Dispose()
    {
        // The _disposed flag makes repeated Dispose calls do nothing.
        if (_disposed) return;
        _disposed = true;

        // Polling stops before Uninitialize so that no Read runs on a channel that is being
        // closed.
        if (_receiveTask != null) Stop();

        if (_channelInitialised)
        {
            PCANBasic.Uninitialize(_channelHandle);
            _channelInitialised = false;
            _channelHandle = PCANBasic.PCAN_NONEBUS;
        }

        GC.SuppressFinalize(this);
    }

    // =====================  Unterstützte CANopen-Kommandos  =====================

    public void SendNmtStart(byte nodeId) => SendNmt(0x01, nodeId);
    /// <summary>
    /// Each NMT helper passes its command byte: 0x01 start, 0x02 stop, 0x81 reset, and 0x80
    /// pre-operational further down.
    /// </summary>
    public void SendNmtStop(byte nodeId) => SendNmt(0x02, nodeId);
    public void SendNmtReset(byte nodeId) => SendNmt(0x81, nodeId);

    public void ChangeBitrate(int bitrate)
    {
        // Only logs; the rate stays as it is, and ApplyBitrateAsync is what reopens the channel at
        // a new rate.
        _logger.LogWarning("ChangeBitrate wird im Windows-Backend nicht unterstützt (PCAN-Basic ist Lesegerät)");
    }

    public async Task ApplyBitrateAsync(byte nodeId, int bitrate)
    {
        // Polling pauses while WaitForState reads the SDO reply itself, and resumes after.
        var polling = _receiveTask != null;
        if (polling) Stop();
        try
        {
            // The node is put into pre-operational before the SDO write to its configuration
            // object.
            SendNmtPreOperational(nodeId);
            await Task.Delay(2);

            // SDO Download: Index 0x2001.00 = Baudrate
            var targetId = (uint)(0x600 + nodeId);
            // BitConverter uses host byte order, which is little-endian on the usual Windows
            // targets; e.g. 250 gives FA 00 00 00, so the frame is 23 01 20 00 FA 00 00 00.
            var baudBytes = BitConverter.GetBytes(bitrate);

            SendCanFrame(targetId, new byte[]
            {
                0x23, // SDO download expedited, 4 bytes
                0x01, 0x20, // Index 0x2001.00
                0x00, // Sub-Index
                baudBytes[0], baudBytes[1], baudBytes[2], baudBytes[3]
            });

            // Because polling is off, the reply stays queued in the adapter during this pause
            // until WaitForState reads it.
            await Task.Delay(500);

            // Response warten
            var state = WaitForState(nodeId, CanNodeState.Operational, TimeSpan.FromSeconds(3));
            // Anything but a 0x60 confirmation within 3 s throws here, before the adapter rate is
            // touched.
            if (state != CanNodeState.Operational)
                throw new InvalidOperationException($"Node {nodeId} nach Baudrate-Änderung nicht operational");

            // Neue Baudrate anwenden
            PCANBasic.Uninitialize(_channelHandle);
            // The channel is closed and reopened at the new rate.
            var result = PCANBasic.Initialize(_channelHandle, ToBaudrate(bitrate));
            if (result != TPCANStatus.PCAN_ERROR_OK)
            {
                // With the open failed, the channel counts as closed, so the finally block does
                // not restart polling and InitAsync is needed.
                _channelInitialised = false;
                throw new InvalidOperationException($"PCAN-Basic Initialisierungsfehler: {RetrieveError(result)}");
            }

            // The new bitrate is stored only once the channel is open at it.
            _bitrate = bitrate;
            _logger.LogInformation("Baudrate erfolgreich auf {Bitrate} geändert", bitrate);
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            // Errors other than InvalidOperationException are logged and wrapped, so callers see
            // one exception type.
            _logger.LogError(ex, "Fehler beim Baudrate-Ändern");
            throw new InvalidOperationException($"Ungültiger Fehler beim Baudrate-Ändern: {ex.Message}", ex);
        }
        finally
        {
            // Polling resumes only if it was running before and the channel is open: at the new
            // rate on success, at the old rate after an earlier failure.
            if (polling && _channelInitialised) Start();
        }
    }

    public async Task ApplyNodeIdAsync(byte oldNodeId, byte newNodeId)
    {
        var polling = _receiveTask != null;
        if (polling) Stop();
        try
        {
            // The node is addressed by its old ID and answers from it, at 0x580 plus the old ID.
            SendNmtPreOperational(oldNodeId);
            await Task.Delay(2);

            // The request goes to 0x600 plus the old ID; e.g. changing node 1 to 5 sends 2F 09 20
            // 02 05 00 00 00 to 0x601.
            var targetId = (uint)(0x600 + oldNodeId);
            SendCanFrame(targetId, new byte[]
            {
                0x2F, // SDO download expedited, 1 byte
                0x09, 0x20, 0x02, // Index 0x2009.02 = Node-ID
                newNodeId, 0x00, 0x00, 0x00
            });
            await Task.Delay(500);

            // A missing or non-0x60 reply at 0x580 plus the old ID throws and leaves _nodeId
            // unchanged.
            var state = WaitForState(oldNodeId, CanNodeState.Operational, TimeSpan.FromSeconds(3));
            if (state != CanNodeState.Operational)
                throw new InvalidOperationException($"Node {newNodeId} nach Node-ID-Änderung nicht operational");

            // From here HandleMessage matches heartbeats at 0x700 plus the new ID; NodeIdChanged
            // is raised from this method, not from the receive loop.
            _nodeId = newNodeId;
            _logger.LogInformation("Node-ID erfolgreich von {Old} auf {New} geändert", oldNodeId, newNodeId);
            NodeIdChanged?.Invoke(this, newNodeId);
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            _logger.LogError(ex, "Fehler beim Node-ID-Ändern");
            throw new InvalidOperationException($"Ungültiger Fehler beim Node-ID-Ändern: {ex.Message}", ex);
        }
        finally
        {
            // Polling restarts whenever it ran before, since this method never closes the channel.
            if (polling) Start();
        }
    }

    // =====================  Hilfsmethoden  =====================

    private void SendNmt(byte command, byte nodeId)
    {
        try
        {
            // NMT frames use COB-ID 0 with two bytes, command then node ID; CANopen treats node ID
            // 0 as every node on the bus.
            SendCanFrame(0x000u, command, nodeId);
            _logger.LogInformation("NMT {Command} an Node {NodeId}", command, nodeId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "NMT-Fehler");
            // Only exceptions reach this catch; a failed Write status is logged in SendCanFrame
            // and not thrown.
            throw;
        }
    }

    private void SendNmtPreOperational(byte nodeId) => SendNmt(0x80, nodeId);

    private void SendCanFrame(uint id, params byte[] data)
    {
        // DATA is always 8 bytes and LEN says how many of them count; more than 8 input bytes make
        // Array.Copy throw.
        var message = new TPCANMsg
        {
            ID = id,
            MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD,
            LEN = (byte)data.Length,
            DATA = new byte[8]
        };
        Array.Copy(data, message.DATA, data.Length);

        var result = PCANBasic.Write(_channelHandle, ref message);
        if (result != TPCANStatus.PCAN_ERROR_OK)
            _logger.LogWarning("PCAN-Basic Sendefehler: {Error}", RetrieveError(result));
    }

    private void HandleMessage(TPCANMsg message, double scale)
    {
        // Capping the length at the buffer size keeps the hex conversion and the reads below
        // inside DATA.
        var length = Math.Min(message.LEN, message.DATA.Length);
        // Convert.ToHexString gives uppercase hex with no separators, e.g. bytes 01 02 0A become
        // "01020A".
        var dataHex = Convert.ToHexString(message.DATA, 0, length);
        var timestamp = DateTime.UtcNow;
        double? positionMm = null;
        string? description = null;

        // Position frames must match PositionBaseCobId exactly, with no node ID added, and must
        // carry at least 4 bytes.
        if (message.ID == _options.PositionBaseCobId && length >= 4)
        {
            // The first four bytes are read as an unsigned value in host order and scaled without
            // clamping, e.g. raw 123456 × 0.001 = 123.456 mm.
            var raw = BitConverter.ToUInt32(message.DATA, 0);
            positionMm = raw * scale;
            description = "Position";

            PositionReceived?.Invoke(this, new PositionPdo
            {
                CobId = message.ID,
                Length = length,
                DataHex = dataHex,
                RawValue = raw,
                PositionMm = positionMm.Value,
                Timestamp = timestamp
            });
        }
        else if (message.ID == 0x700u + _nodeId && length >= 1)
        {
            // The heartbeat's first byte gives the NMT state; any value outside the four known
            // codes becomes Unknown.
            var nodeState = message.DATA[0] switch
            {
                0x00 => CanNodeState.Bootup,
                0x04 => CanNodeState.Stopped,
                0x05 => CanNodeState.Operational,
                0x7F => CanNodeState.PreOperational,
                _ => CanNodeState.Unknown
            };
            description = "Heartbeat";

            NodeStateChanged?.Invoke(this, nodeState);
        }

        // Every frame is raised here after any specific event, carrying the position or the
        // heartbeat label when one applied.
        FrameReceived?.Invoke(this, new CanFrame
        {
            CobId = message.ID,
            Length = length,
            DataHex = dataHex,
            Timestamp = timestamp,
            PositionMm = positionMm,
            Description = description
        });
    }

    /// <summary>
    /// This method blocks the calling thread. Any frames it reads here are consumed and never reach
    /// HandleMessage.
    /// </summary>
    private CanNodeState WaitForState(byte nodeId, CanNodeState expected, TimeSpan timeout)
    {
        // The deadline sits in the token, so the loop stops on the first check after the timeout.
        using var cts = new CancellationTokenSource(timeout);

        while (!cts.Token.IsCancellationRequested)
        {
            var result = PCANBasic.Read(_channelHandle, out TPCANMsg message, out TPCANTimestamp _);

            // 0x60 confirms the download; an abort (0x80) means the node rejected the write.
            if (result == TPCANStatus.PCAN_ERROR_OK && message.ID == (uint)(0x580 + nodeId))
            {
                // Only the first frame from 0x580 plus nodeId decides the result; frames from
                // other IDs are read and dropped.
                return message.DATA[0] == 0x60 ? CanNodeState.Operational : CanNodeState.Unknown;
            }

            // Queued frames are read back to back; the pause comes only once the queue is empty.
            if (result != TPCANStatus.PCAN_ERROR_OK) Thread.Sleep(100);
        }

        // A timeout gives Unknown, the same value as a non-0x60 reply, so callers cannot tell the
        // two apart.
        return CanNodeState.Unknown;
    }

    /// <summary>
    /// Maps kbit/s to PCAN constants; any value not listed, e.g. 300, opens at 500 kbit/s.
    /// </summary>
    private static TPCANBaudrate ToBaudrate(int bitrate) => bitrate switch
    {
        1000 => TPCANBaudrate.PCAN_BAUD_1M,
        800 => TPCANBaudrate.PCAN_BAUD_800K,
        250 => TPCANBaudrate.PCAN_BAUD_250K,
        125 => TPCANBaudrate.PCAN_BAUD_125K,
        100 => TPCANBaudrate.PCAN_BAUD_100K,
        50 => TPCANBaudrate.PCAN_BAUD_50K,
        20 => TPCANBaudrate.PCAN_BAUD_20K,
        10 => TPCANBaudrate.PCAN_BAUD_10K,
        _ => TPCANBaudrate.PCAN_BAUD_500K
    };

    private static string RetrieveError(TPCANStatus status)
    {
        var sb = new StringBuilder(256);
        // Language code 0 asks for the default text; if the lookup fails, the status name is used
        // instead.
        var result = PCANBasic.GetErrorText(status, 0, sb);
        return result == TPCANStatus.PCAN_ERROR_OK ? sb.ToString() : $"Error {status}";
    }
}
