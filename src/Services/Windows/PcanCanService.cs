/*
 * Runs a CANopen link to an encoder over PCAN-Basic, with the position COB-ID base, scale, access
 * code and baud-index table taken from the EDS parser set up in the constructor. InitAsync opens
 * the configured channel, and Start launches a polling task that raises FrameReceived for each
 * frame, follows the node ID from heartbeats, tracks the NMT state through UpdateState and turns
 * TPDO frames into clamped PositionPdo events. Stop sends NMT Stop to the node before ending the
 * loop, and a boot-up seen while no stop is pending triggers an automatic NMT Start.
 * ApplyBitrateAsync and ApplyNodeIdAsync write configuration by SDO without reading replies; the
 * bitrate change also closes the channel, so InitAsync and Start must run again.
 */
using Microsoft.Extensions.Options;
using Peak.Can.Basic.BackwardCompatibility;
using ZenreRen.Models;
using ZenreRen.Options;
using ZenreRen.Services;
using System.Linq;
using System.Threading;

namespace ZenreRen.Services.Windows
{
    /// <summary>
    /// CANopen + PDO + Heartbeat handler cho PCAN
    /// </summary>
    public sealed class PcanCanService : ICanBusService
    {
        private readonly CanBusOptions _options;
        /// <summary>
        /// The parser is kept because GetAccessCode queries it each time a configuration change is
        /// sent.
        /// </summary>
        private readonly EdsParser _edsParser;

        /// <summary>
        /// Non-null while a receive loop is running; Start and Stop use it as the running flag.
        /// </summary>
        private CancellationTokenSource? _cts;
        private bool _initialized;

        /// <summary>
        /// Bitrate in bit/s, the unit MapBaudrate expects; ChangeBitrate sets it, and InitAsync
        /// opens the channel at it.
        /// </summary>
        private int _currentBitrate = 500_000;
        /// <summary>
        /// Starts at 0; it is set from boot-up and heartbeat COB-IDs in the receive loop and by
        /// ApplyNodeIdAsync, and the last writer wins.
        /// </summary>
        private byte _currentNodeId;

        public event EventHandler<PositionPdo>? PositionReceived;
        public event EventHandler<CanNodeState>? NodeStateChanged;
        public event EventHandler<CanFrame>? FrameReceived;

        /// <summary>
        /// The reported rate, set from _currentBitrate in the constructor and in InitAsync, and
        /// directly by ApplyBitrateAsync.
        /// </summary>
        public int CurrentBitrate { get; private set; }
        public byte CurrentNodeId => _currentNodeId;
        public byte GetCurrentNodeId() => _currentNodeId;   // optional
        public event EventHandler<byte>? NodeIdChanged;

        // ===============================
        // HEARTBEAT + FAULT TIMEOUT
        // ===============================

        private DateTime _lastHeartbeat = DateTime.MinValue;
        /// <summary>
        /// A node in any state other than pre-operational or stopped that sends no heartbeat for
        /// more than 2 s is marked Timeout by CheckHeartbeatTimeout.
        /// </summary>
        private readonly TimeSpan _heartbeatTimeout = TimeSpan.FromSeconds(2);
        private DateTime _lastSeen = DateTime.MinValue;

        /// <summary>
        /// The last state reported through NodeStateChanged; UpdateState compares against it so
        /// that each change is raised once.
        /// </summary>
        private CanNodeState _currentState = CanNodeState.Unknown;

        // ===============================================

        //thêm yvar instance mới để NMT_STop trả về Stop rồi mới Start encoder lạii
        private bool _waitingStopAck = false;
        /// <summary>
        /// Enables sending NMT Start automatically after a boot-up heartbeat.
        /// </summary>
        private bool _autoResumeEnabled = true;
        /// <summary>
        /// Time of the last boot-up that triggered an automatic start; boot-ups within 1 s of it
        /// are ignored.
        /// </summary>
        private DateTime _lastBootup = DateTime.MinValue;
        public PcanCanService(IOptions<CanBusOptions> options)
        {
            _options = options.Value;

            // The EDS values overwrite the bound options, so the position base and the scale used
            // at runtime come from the EDS, not from configuration.
            _edsParser = new EdsParser("ZenreRen.eds.AHM36_I_CO.eds");
            _options.PositionBaseCobId = _edsParser.GetTpdo1BaseCobId();
            _options.PositionScale = _edsParser.GetPositionScale();

            // Check position phải map vào TPDO1
            if (!_edsParser.IsPositionMappedToTpdo1())
                throw new InvalidOperationException("Position mapping sai");

            // The EDS table maps each device bitrate index to a bitrate; GetBitrateIndex searches
            // it in reverse.
            _baudMap = _edsParser.GetBaudrateMap();

            // khởi tạo bitrate hiện t
            CurrentBitrate = _currentBitrate;
        }





        // ===============================================
        // INIT
        // ===============================================

        public Task InitAsync()
        {
            // The channel is parsed before the initialised check, so an unsupported Channel string
            // throws on every call, e.g. the options default COM3.
            var channel = ParseChannel(_options.Channel);

            // A call after a successful open does nothing.
            if (_initialized)
                return Task.CompletedTask;

            // _currentBitrate starts at 500 kbit/s, and MapBaudrate throws for any value not in its
            // table, so ChangeBitrate must be given a supported rate.
            var bitrate = MapBaudrate(_currentBitrate);

            // On failure _initialized stays false, and the status name goes into the exception
            // message.
            var status = PCANBasic.Initialize(channel, bitrate);
            if (status != TPCANStatus.PCAN_ERROR_OK)
                throw new InvalidOperationException($"PCAN init failed: {status}");

            _initialized = true;

            CurrentBitrate = _currentBitrate;

            return Task.CompletedTask;
        }

        // ===============================================
        // START RX LOOP
        // ===============================================

        public void Start()
        {
            // Start does nothing while a loop is already running.
            if (_cts != null) return;

            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // A new loop has no stop to wait for, so a boot-up triggers NMT Start again.
            _waitingStopAck = false;

            var channel = ParseChannel(_options.Channel);

            var position = GetPositionCobId();
            var heartbeat = 0x700 + _currentNodeId;            //địa chỉ heartbeat bắt đầu 0x700
            var scale = _options.PositionScale;

            // The loop runs on a pool thread and blocks it with Thread.Sleep between empty reads;
            // all the events below are raised from that thread.
            _ = Task.Run(() =>
            {
                while (!token.IsCancellationRequested)
                {
                    //NODEID
                    var status = PCANBasic.Read(
                     channel,
                     out TPCANMsg msg,
                     out _);

                    // A boot-up message (first byte 0x00 from COB-ID 0x701 to 0x77F) gives the
                    // node ID as the COB-ID minus 0x700, e.g. 0x705 gives node 5.
                    if (msg.ID >= 0x701 && msg.ID <= 0x77F && msg.LEN >= 1 && msg.DATA[0] == 0x00)
                    {
                        //quét nếu phát hiện bootup thì cập nhật node
                        byte detectedNodeId = (byte)(msg.ID - 0x700);

                        //thêm verify node có node hợp lệ mới cập nhật node
                        if (_currentNodeId != detectedNodeId)
                        {
                            _currentNodeId = detectedNodeId; //CẬP NHẬT NODE ID HIỆN TẠI
                            NodeIdChanged?.Invoke(this, detectedNodeId);
                        }
                    }

                    // A failed read, which includes an empty queue, is the only point where the
                    // heartbeat timeout is checked; the loop then waits 5 ms.
                    if (status != TPCANStatus.PCAN_ERROR_OK)
                    {
                        CheckHeartbeatTimeout();
                        Thread.Sleep(5);
                        continue;
                    }

                    // Only the first LEN bytes are shown, as uppercase pairs separated by spaces,
                    // e.g. "01 A0 0F".
                    var dataHex = string.Join(" ",
                                    msg.DATA.Take(msg.LEN)
                                                .Select(b => b.ToString("X2")));

                    // Each received frame is raised here with local time; position frames are
                    // raised a second time further down with PositionMm and a description.
                    FrameReceived?.Invoke(this, new CanFrame
                    {
                        CobId = msg.ID,
                        Length = msg.LEN,
                        DataHex = dataHex,
                        Timestamp = DateTime.Now
                    });

                    // ===== TPDO1 Position =====
                    if ((msg.MSGTYPE & TPCANMessageType.PCAN_MESSAGE_STANDARD)
                        == TPCANMessageType.PCAN_MESSAGE_STANDARD)
                    {
                        // ===== HEARTBEAT DETECTION =====
                        if (msg.ID >= 0x701 && msg.ID <= 0x77F && msg.LEN >= 1)
                        {
                            _lastHeartbeat = DateTime.Now;
                            _lastSeen = DateTime.Now;

                            // A heartbeat from any node ID in range moves _currentNodeId to that
                            // node, so the service follows whichever node sent the last one.
                            byte nodeId = (byte)(msg.ID - 0x700);
                            byte stateByte = msg.DATA[0];

                            // NODEID heartbeat
                            if (_currentNodeId != nodeId)
                            {
                                _currentNodeId = nodeId; //CẬP NHẬT NODE ID HIỆN TẠI
                                NodeIdChanged?.Invoke(this, nodeId);
                            }

                            // The first heartbeat byte is the NMT state; unknown codes map to
                            // Unknown.
                            var newState = stateByte switch
                            {
                                0x00 => CanNodeState.Bootup,
                                0x04 => CanNodeState.Stopped,
                                0x05 => CanNodeState.Operational,
                                0x7F => CanNodeState.PreOperational,
                                _ => CanNodeState.Unknown
                            };

                            // UpdateState raises NodeStateChanged only when the state differs from
                            // the last one.
                            UpdateState(newState);

                            // After a boot-up, NMT Start is sent to bring the node back to
                            // operational, unless a stop is pending.
                            if (_autoResumeEnabled &&
                                !_waitingStopAck &&
                                newState == CanNodeState.Bootup)
                            {
                                // Boot-ups less than 1 s after the last handled one are ignored,
                                // e.g. boot-ups at 0 s and 0.4 s lead to a single start.
                                if (DateTime.Now - _lastBootup > TimeSpan.FromSeconds(1))
                                {
                                    _lastBootup = DateTime.Now;

                                    // The start runs on its own task after 500 ms, so the receive
                                    // loop is blocked neither by the delay nor by the three writes
                                    // spaced 50 ms apart; it uses _currentNodeId as it is when the
                                    // task runs.
                                    _ = Task.Run(async () =>
                                    {
                                        await Task.Delay(500);
                                        SendNmtStart(_currentNodeId);
                                    });
                                }
                            }
                            //thêm ackNMT để xác nhận đã STOP rồi mới resend CO
                            if (_waitingStopAck && newState == CanNodeState.Stopped)
                            {
                                // A Stopped heartbeat confirms the NMT Stop and lets boot-ups
                                // trigger the automatic start again.
                                _waitingStopAck = false;
                            }

                            // Heartbeat frames end here and never reach the position check.
                            continue;
                        }

                        // CobId >= 0x180 + 1 <= 0x1FF + NodeId
                        if (msg.ID >= 0x180 && msg.ID <= 0x1FF)
                        {
                            // COB-IDs 0x180 to 0x1FF cover TPDO1 of any node, so position is not
                            // filtered by node ID; frames under 6 bytes are dropped although only
                            // 4 bytes are decoded.
                            if (msg.LEN < 6) continue;

                            _lastSeen = DateTime.Now;

                            // The first four bytes are assembled little-endian, e.g. 40 42 0F 00
                            // gives 1,000,000.
                            uint raw =
                                msg.DATA[0] |
                                ((uint)msg.DATA[1] << 8) |
                                ((uint)msg.DATA[2] << 16) |
                                ((uint)msg.DATA[3] << 24);

                            double posMm = raw * scale;
                            // The position is clamped to 0–3000 mm; with a scale of 0.001, raw
                            // 1,000,000 gives 1000 mm, while raw 5,000,000 is cut to 3000 mm.
                            posMm = Math.Min(posMm, 3000.0);
                            posMm = Math.Max(posMm, 0.0);
                            PositionReceived?.Invoke(this, new PositionPdo
                            {
                                CobId = msg.ID,
                                Length = msg.LEN,
                                DataHex = dataHex,
                                RawValue = raw,
                                PositionMm = posMm,
                                Timestamp = DateTime.Now
                            });
                            FrameReceived?.Invoke(this, new CanFrame
                            {
                                CobId = msg.ID,
                                Length = msg.LEN,
                                DataHex = dataHex,
                                Timestamp = DateTime.Now,
                                PositionMm = posMm,
                                Description = "TPDO1 Position"
                            });
                        }
                        else
                        {
                            // Other standard frames were already raised through FrameReceived and
                            // need no more handling.
                            continue;
                        }
                    }

                }
            });
        }

        // ===============================================
        // STOP
        // ===============================================

        public void Stop()
        {
            // With no loop running, Stop returns here and sends no NMT Stop either.
            if (_cts == null)
                return;

            // Đánh dấu đang chờ STOP xác nhận

            _waitingStopAck = true;

            // Gửi NMT Stop Remote node
            SendNmtStop(_currentNodeId);

            // The loop is cancelled right after NMT Stop, so it may never see the Stopped
            // heartbeat that would clear _waitingStopAck; the next Start clears it instead.
            _cts.Cancel();
            // Clearing _cts lets a later Start create a new loop; the old loop ends at its next
            // token check.
            _cts = null;

            // The state is set to Stopped locally without waiting for the node's heartbeat, which
            // raises NodeStateChanged if the state changed.
            UpdateState(CanNodeState.Stopped);
        }

        public void Dispose()
        {
            // If a loop is running, disposing sends NMT Stop to the node before the channel is
            // closed; a second call finds nothing left to do.
            Stop();

            if (_initialized)
            {
                PCANBasic.Uninitialize(ParseChannel(_options.Channel));
                _initialized = false;
            }
        }

        // ===============================================
        // NMT SEND COMMAND
        // ===============================================
        public void SendNmtStart(byte nodeId)
        {
            var ch = ParseChannel(_options.Channel);

            var msg = new TPCANMsg
            {
                ID = 0x000,
                LEN = 2,
                MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD,
                DATA = new byte[8]
            };

            msg.DATA[0] = 0x01;  // Enter Operational
            msg.DATA[1] = nodeId;

            // gửi 3 lần giống CAN HANDLER
            for (int i = 0; i < 3; i++)
            {
                // The frame is written three times 50 ms apart, which blocks the caller for about
                // 150 ms; Write results are not checked.
                PCANBasic.Write(ch, ref msg);
                Thread.Sleep(50);  // tránh flood bus
            }
        }

        public void SendNmtStop(byte nodeId)
        {
            var ch = ParseChannel(_options.Channel);

            var msg = new TPCANMsg
            {
                ID = 0x000,
                LEN = 2,
                MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD,
                DATA = new byte[8]
            };

            msg.DATA[0] = 0x02; // Enter Stopped
            msg.DATA[1] = nodeId;

            // NMT Stop is written once with no status check; the Stopped heartbeat is what clears
            // the pending stop in the receive loop.
            PCANBasic.Write(ch, ref msg);
        }

        // ===============================================
        // RESET COMMUNICATION (81h)
        // ===============================================
        public void SendNmtReset(byte nodeId)
        {
            var ch = ParseChannel(_options.Channel);

            var msg = new TPCANMsg
            {
                ID = 0x000,
                LEN = 2,
                MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD,
                DATA = new byte[8]
            };

            // 0x81 is the NMT reset-node command; the node's boot-up afterwards can trigger the
            // automatic NMT Start in the receive loop.
            msg.DATA[0] = 0x81;
            msg.DATA[1] = nodeId;

            PCANBasic.Write(ch, ref msg);
        }

        // ===============================================
        // HELPERS
        // ===============================================

        private static ushort ParseChannel(string ch) => ch switch
        {
            "PCAN_USBBUS1" => PCANBasic.PCAN_USBBUS1,
            "PCAN_USBBUS2" => PCANBasic.PCAN_USBBUS2,
            _ => throw new ArgumentOutOfRangeException(nameof(ch))
        };

        /// <summary>
        /// Bitrates are in bit/s; any value not listed, including 10,000, throws when InitAsync
        /// runs.
        /// </summary>
        private static TPCANBaudrate MapBaudrate(int b) => b switch
        {
            1_000_000 => TPCANBaudrate.PCAN_BAUD_1M,
            800_000 => TPCANBaudrate.PCAN_BAUD_800K,
            500_000 => TPCANBaudrate.PCAN_BAUD_500K,
            250_000 => TPCANBaudrate.PCAN_BAUD_250K,
            125_000 => TPCANBaudrate.PCAN_BAUD_125K,
            100_000 => TPCANBaudrate.PCAN_BAUD_100K,
            50_000 => TPCANBaudrate.PCAN_BAUD_50K,
            20_000 => TPCANBaudrate.PCAN_BAUD_20K,
            _ => throw new ArgumentOutOfRangeException(nameof(b))
        };

        //EDS PARSE
        private uint GetPositionCobId()
        {
            // Adds the node ID to the EDS base, e.g. base 0x180 with node 5 gives 0x185.
            return _options.PositionBaseCobId + _currentNodeId;
        }


        // ===============================================
        // HEARTBEAT CHECK
        // ===============================================

        private void CheckHeartbeatTimeout()
        {
            // No timeout is raised while the node is pre-operational or stopped.
            if (_currentState == CanNodeState.PreOperational ||
                _currentState == CanNodeState.Stopped)
                return;

            // Chưa từng nhận heartbeat → không check timeout
            if (_lastHeartbeat == DateTime.MinValue)
                return;

            // The state changes to Timeout once and stays there until a heartbeat reports a
            // different state.
            if (DateTime.Now - _lastHeartbeat > _heartbeatTimeout)
            {
                UpdateState(CanNodeState.Timeout);
            }
        }

        //UPDATE STATE
        private void UpdateState(CanNodeState newState)
        {
            if (_currentState == newState)
                return;

            _currentState = newState;
            NodeStateChanged?.Invoke(this, newState);
        }


        // ===============================================
        // EDS CHAGE BITRATE SERVICE
        // ===============================================
        Dictionary<byte, int> _baudMap = new();

        public void ChangeBitrate(int bitrate)
        {
            // A request for the rate already stored returns before anything is stopped.
            if (_currentBitrate == bitrate)
                return;

            var ch = ParseChannel(_options.Channel);

            // When a loop is running, Stop also sends NMT Stop to the node.
            Stop();

            if (_initialized)
            {
                PCANBasic.Uninitialize(ch);
                _initialized = false;
            }

            // Only the stored rate changes; MapBaudrate checks it on the next InitAsync, and
            // CurrentBitrate is not updated here.
            _currentBitrate = bitrate;
        }

        private void SendRaw(int cobId, byte[] data)
        {
            var ch = ParseChannel(_options.Channel);

            var msg = new TPCANMsg
            {
                ID = (uint)cobId,
                LEN = (byte)data.Length,
                MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD,
                DATA = new byte[8]
            };

            // More than 8 bytes make Array.Copy throw; the Write status is not checked.
            Array.Copy(data, msg.DATA, data.Length);
            PCANBasic.Write(ch, ref msg);
        }

        private uint GetAccessCode() => _edsParser.GetAccessCode();

        private byte GetBitrateIndex(int bitrate)
        {
            // Returns the first EDS index whose bitrate matches; a bitrate missing from the table
            // throws.
            foreach (var kv in _baudMap)
            {
                if (kv.Value == bitrate)
                    return kv.Key;
            }

            throw new ArgumentOutOfRangeException(
                nameof(bitrate),
                $"Bitrate {bitrate} not supported in EDS");
        }

        public async Task ApplyBitrateAsync(byte nodeId, int bitrate)
        {
            // 1. NMT Enter Pre-Operational
            SendRaw(0x000, new byte[] { 0x80, nodeId });
            // The steps are spaced 100 ms apart and no SDO reply is read, so the sequence carries
            // on whatever the node answers.
            await Task.Delay(100);

            // 2. Write access code (0x2009:01)
            uint accessCode = GetAccessCode();
            // The access code goes to 0x2009:01 as four little-endian bytes, e.g. 0x01020304 is
            // sent as 04 03 02 01.
            SendRaw(
                0x600 + nodeId,
                new byte[]
                {
                0x23, 0x09, 0x20, 0x01,
                (byte)(accessCode & 0xFF),
                (byte)((accessCode >> 8) & 0xFF),
                (byte)((accessCode >> 16) & 0xFF),
                (byte)((accessCode >> 24) & 0xFF)
                });
            await Task.Delay(100);

            // 3. Write bitrate (0x2009:03)
            byte bitrateValue = GetBitrateIndex(bitrate);
            // An unsupported bitrate throws in GetBitrateIndex just before this write, after the
            // pre-operational command and the access code have already gone out.
            SendRaw(0x600 + nodeId,
                new byte[] { 0x2F, 0x09, 0x20, 0x03, bitrateValue, 0, 0, 0 });
            await Task.Delay(100);

            // 4. Save (0x1010:01 = "save")
            SendRaw(
                0x600 + nodeId,
                new byte[] { 0x23, 0x10, 0x10, 0x01, 0x73, 0x61, 0x76, 0x65 });
            await Task.Delay(100);

            // 5. NMT Reset
            SendRaw(0x000, new byte[] { 0x81, nodeId });

            // 6. Đổi bitrate phía PCAN
            await Task.Delay(1200);
            // The 1200 ms wait gives the node time to reset; ChangeBitrate then closes the local
            // channel, so InitAsync and Start are needed before frames flow at the new rate.
            ChangeBitrate(bitrate);
            // CurrentBitrate is set here, while ChangeBitrate stored the new rate in
            // _currentBitrate.
            CurrentBitrate = bitrate;
        }


        // ===============================================
        // CHANGE NODE ID
        // ===============================================

        public async Task ApplyNodeIdAsync(byte oldNodeId, byte newNodeId)
        {
            // Node IDs outside 1 to 127 throw before any frame is sent.
            if (newNodeId < 1 || newNodeId > 127)
                throw new ArgumentOutOfRangeException(nameof(newNodeId));

            // 1. NMT Enter Pre-Operational (old node)
            SendRaw(0x000, new byte[] { 0x80, oldNodeId });
            await Task.Delay(100);

            // 2. Write access code (0x2009:01)
            uint accessCode = GetAccessCode();
            // All SDO writes in this sequence go to 0x600 plus the old ID, e.g. 0x601 for old node
            // 1.
            SendRaw(0x600 + oldNodeId,
                new byte[]
                {
                0x23, 0x09, 0x20, 0x01,
                (byte)(accessCode & 0xFF),
                (byte)((accessCode >> 8) & 0xFF),
                (byte)((accessCode >> 16) & 0xFF),
                (byte)((accessCode >> 24) & 0xFF)
                });
            await Task.Delay(100);

            // 3. Write NodeId (0x2009:02)
            SendRaw(0x600 + oldNodeId, new byte[]
            {
                0x2F, 0x09, 0x20, 0x02,
                newNodeId, 0x00, 0x00, 0x00
            });
            await Task.Delay(100);

            // 4. Save (0x1010:01)
            SendRaw(0x600 + oldNodeId, new byte[]
            {
             0x23, 0x10, 0x10, 0x01,
             0x73, 0x61, 0x76, 0x65   // "save"
            });
            await Task.Delay(100);

            // 5. NMT Reset
            SendRaw(0x000, new byte[] { 0x81, oldNodeId });



            // The new ID is stored without waiting for a boot-up or reply; the receive loop
            // replaces it again from the next boot-up or heartbeat COB-ID it sees.
            _currentNodeId = newNodeId;
            NodeIdChanged?.Invoke(this, newNodeId);



        }

    }
}
