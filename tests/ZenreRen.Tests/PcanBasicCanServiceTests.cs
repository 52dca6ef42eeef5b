/*
 * Drives PcanBasicCanService over the UDP bus through Bus, checking CANopen SDO writes for node id
 * and bitrate and how their replies are handled. The "Bus" collection keeps these tests from
 * running alongside others that bind the same ports. Each test gets a fresh Bus and service, and
 * Dispose releases the service before the bus closes the channel.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging.Abstractions;
using ZenreRen.Models;
using ZenreRen.Options;
using ZenreRen.Services.Windows;

namespace ZenreRen.Tests;

/// <summary>The ILogger-based service's SDO writes and their replies, on the stand-in's bus; 0x185 makes it node 5.</summary>
[Collection("Bus")]
public sealed class PcanBasicCanServiceTests : IDisposable
{
    private readonly Bus _bus = new();
    private readonly PcanBasicCanService _service = new(NullLogger<PcanBasicCanService>.Instance,
        Microsoft.Extensions.Options.Options.Create(new CanBusOptions { PositionBaseCobId = 0x185 }));

    public void Dispose()
    {
        _service.Dispose();
        _bus.Dispose();
    }

    [Fact]
    public async Task Node_id_change_fails_on_an_abort_and_succeeds_on_the_old_nodes_reply_behind_a_busy_bus()
    {
        await _service.InitAsync();

        // The write begins with NMT command 0x80 to node 5, then an SDO one-byte write (0x2F) of 7
        // to index 0x2009 sub 2 on COB-ID 0x600 + 5.
        var rejected = _service.ApplyNodeIdAsync(5, 7);
        Assert.Equal(["000#8005", "605#2F09200207000000"], _bus.Written(2));
        // Command byte 0x80 on 0x585 is an SDO abort from node 5, which must reject the task and
        // keep the old id.
        _bus.Send("585#8009200200000906");
        await Assert.ThrowsAsync<InvalidOperationException>(() => rejected);
        Assert.Equal(5, _service.CurrentNodeId);

        var applied = _service.ApplyNodeIdAsync(5, 7);
        // Discards the NMT and SDO request frames already checked above.
        _bus.Written(2);
        // Forty position frames queue ahead of the confirmation (0x60), which the service must
        // still find behind them.
        for (var i = 0; i < 40; i++)
            _bus.Send("185#0100000000000000");
        _bus.Send("585#6009200200000000");
        await applied;
        Assert.Equal(7, _service.CurrentNodeId);
    }

    [Fact]
    public async Task Bitrate_change_while_polling_takes_the_reply_and_polls_on_but_a_channel_that_cannot_reopen_fails_it()
    {
        var states = new BlockingCollection<CanNodeState>();
        _service.NodeStateChanged += (_, state) => states.Add(state);
        await _service.InitAsync();
        _service.Start();

        // SDO four-byte write (0x23) of 0xFA = 250 to index 0x2001 sub 0.
        var applied = _service.ApplyBitrateAsync(5, 250);
        Assert.Equal(["000#8005", "605#23012000FA000000"], _bus.Written(2));
        _bus.Send("585#6001200000000000");
        await applied;
        Assert.Equal(250, _service.CurrentBitrate);
        // A heartbeat after the change still raises a state, so polling went on through the
        // bitrate switch.
        _bus.Send("705#05");
        Assert.True(states.TryTake(out var state, 5000));
        Assert.Equal(CanNodeState.Operational, state);

        // The bus holds the port above the channel's, so the channel cannot open there.
        Environment.SetEnvironmentVariable("PCAN_STUB_PORT", "29537");
        try
        {
            var failed = _service.ApplyBitrateAsync(5, 125);
            _bus.Written(2);
            _bus.Send("585#6001200000000000");
            // The node confirms the change, but reopening the channel fails, and the task fails
            // with it.
            await Assert.ThrowsAsync<InvalidOperationException>(() => failed);
        }
        finally
        {
            // Cleared in finally so later tests bind the default port again.
            Environment.SetEnvironmentVariable("PCAN_STUB_PORT", null);
        }
        // The failed reopen leaves the bitrate at its previous value, not the confirmed 125.
        Assert.Equal(250, _service.CurrentBitrate);
    }
}
