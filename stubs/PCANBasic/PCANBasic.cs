// Stand-in for PEAK's PCAN-Basic .NET API (namespace Peak.Can.Basic.BackwardCompatibility), which no
// package registry here serves, and for the PCAN-USB adapter and the CAN bus behind it. It holds only
// the members ZenreRen calls and simulates no device: the frames a user or a test sends are the encoder.
//
// The bus is UDP on 127.0.0.1. Initialize listens on the port in PCAN_STUB_PORT (29536 when unset);
// each datagram that arrives there is one received frame, written as text "ID#DATA" in hex
// (e.g. "185#004000000000" or "705#05"). Write sends each frame in the same form to the port one above.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Peak.Can.Basic.BackwardCompatibility;

public enum TPCANStatus
{
    PCAN_ERROR_OK,
    PCAN_ERROR_QRCVEMPTY,
    PCAN_ERROR_INITIALIZE,
    PCAN_ERROR_HWINUSE
}

/// <summary>The UDP bus carries no bit timing, so the rate only names what the caller asked for.</summary>
public enum TPCANBaudrate
{
    PCAN_BAUD_1M,
    PCAN_BAUD_800K,
    PCAN_BAUD_500K,
    PCAN_BAUD_250K,
    PCAN_BAUD_125K,
    PCAN_BAUD_100K,
    PCAN_BAUD_50K,
    PCAN_BAUD_20K,
    PCAN_BAUD_10K
}

[Flags]
public enum TPCANMessageType : byte
{
    PCAN_MESSAGE_STANDARD = 0x00
}

public struct TPCANMsg
{
    public uint ID;
    public TPCANMessageType MSGTYPE;
    public byte LEN;
    public byte[] DATA;
}

public struct TPCANTimestamp
{
}

public static class PCANBasic
{
    public const ushort PCAN_NONEBUS = 0x00;
    public const ushort PCAN_USBBUS1 = 0x51;
    public const ushort PCAN_USBBUS2 = 0x52;

    private const int DefaultPort = 29536;
    private static readonly Dictionary<ushort, Socket> Channels = new();

    /// <summary>Opens the channel: binds the UDP port that received frames arrive on.</summary>
    public static TPCANStatus Initialize(ushort channel, TPCANBaudrate baudrate)
    {
        var port = int.TryParse(Environment.GetEnvironmentVariable("PCAN_STUB_PORT"), out var p) ? p : DefaultPort;
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
        }
        catch (SocketException)
        {
            socket.Dispose();
            return TPCANStatus.PCAN_ERROR_HWINUSE;
        }
        lock (Channels) Channels[channel] = socket;
        return TPCANStatus.PCAN_ERROR_OK;
    }

    public static TPCANStatus Uninitialize(ushort channel)
    {
        Socket? socket;
        lock (Channels)
        {
            if (!Channels.Remove(channel, out socket))
                return TPCANStatus.PCAN_ERROR_INITIALIZE;
        }
        socket.Dispose();
        return TPCANStatus.PCAN_ERROR_OK;
    }

    /// <summary>Hands out the received frames in the order they came; text that is no frame is skipped.</summary>
    public static TPCANStatus Read(ushort channel, out TPCANMsg message, out TPCANTimestamp timestamp)
    {
        message = new TPCANMsg { MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD, DATA = new byte[8] };
        timestamp = default;
        var socket = Find(channel);
        if (socket is null)
            return TPCANStatus.PCAN_ERROR_INITIALIZE;

        var buffer = new byte[64];
        try
        {
            while (socket.Available > 0)
            {
                var text = Encoding.ASCII.GetString(buffer, 0, socket.Receive(buffer)).Trim();
                var parts = text.Split('#');
                if (parts.Length == 2 &&
                    uint.TryParse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var id) &&
                    Convert.FromHexString(parts[1], message.DATA, out _, out var length) == System.Buffers.OperationStatus.Done)
                {
                    message.ID = id;
                    message.LEN = (byte)length;
                    return TPCANStatus.PCAN_ERROR_OK;
                }
            }
        }
        catch (ObjectDisposedException)
        {
            // Uninitialize closed the channel while this read was under way.
            return TPCANStatus.PCAN_ERROR_INITIALIZE;
        }
        return TPCANStatus.PCAN_ERROR_QRCVEMPTY;
    }

    /// <summary>Sends the frame as "ID#DATA" to the port one above the channel's; no listener there is no error.</summary>
    public static TPCANStatus Write(ushort channel, ref TPCANMsg message)
    {
        var socket = Find(channel);
        if (socket is null)
            return TPCANStatus.PCAN_ERROR_INITIALIZE;

        var text = $"{message.ID:X3}#{Convert.ToHexString(message.DATA, 0, message.LEN)}";
        var target = new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)socket.LocalEndPoint!).Port + 1);
        try
        {
            socket.SendTo(Encoding.ASCII.GetBytes(text), target);
        }
        catch (SocketException)
        {
            // A port with nobody listening may answer with an ICMP error; the frame is simply lost, as on a bus.
        }
        return TPCANStatus.PCAN_ERROR_OK;
    }

    public static TPCANStatus GetErrorText(TPCANStatus error, ushort language, StringBuilder buffer)
    {
        buffer.Clear().Append(error switch
        {
            TPCANStatus.PCAN_ERROR_OK => "No error",
            TPCANStatus.PCAN_ERROR_QRCVEMPTY => "The receive queue is empty",
            TPCANStatus.PCAN_ERROR_INITIALIZE => "The channel is not initialized",
            TPCANStatus.PCAN_ERROR_HWINUSE => "The channel's UDP port is already in use",
            _ => error.ToString()
        });
        return TPCANStatus.PCAN_ERROR_OK;
    }

    private static Socket? Find(ushort channel)
    {
        lock (Channels) return Channels.GetValueOrDefault(channel);
    }
}
