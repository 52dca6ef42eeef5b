using System.Net;
using System.Net.Sockets;
using System.Text;
using Peak.Can.Basic.BackwardCompatibility;

namespace ZenreRen.Tests;

/// <summary>Tests that open the PCAN-Basic stand-in share its UDP ports, so they never run at the same time.</summary>
[CollectionDefinition("Bus", DisableParallelization = true)]
public class BusCollection
{
}

/// <summary>
/// The encoder's side of the stand-in's UDP bus: sends frames into the channel and reads what the
/// app writes. Disposing it closes the channel, so the next test's service can open it again.
/// </summary>
public sealed class Bus : IDisposable
{
    private readonly UdpClient _written = new(new IPEndPoint(IPAddress.Loopback, 29537));
    private readonly UdpClient _sender = new();

    public void Send(string frame) =>
        _sender.Send(Encoding.ASCII.GetBytes(frame), new IPEndPoint(IPAddress.Loopback, 29536));

    /// <summary>
    /// The next frames the app writes, or fewer when it stops writing for waitMs. The default leaves room
    /// for a busy machine, where the app's delayed writes can come late.
    /// </summary>
    public List<string> Written(int count, int waitMs = 5000)
    {
        var frames = new List<string>();
        _written.Client.ReceiveTimeout = waitMs;
        try
        {
            while (frames.Count < count)
            {
                IPEndPoint? from = null;
                frames.Add(Encoding.ASCII.GetString(_written.Receive(ref from)));
            }
        }
        catch (SocketException)
        {
        }
        return frames;
    }

    public void Dispose()
    {
        PCANBasic.Uninitialize(PCANBasic.PCAN_USBBUS1);
        _written.Dispose();
        _sender.Dispose();
    }
}
