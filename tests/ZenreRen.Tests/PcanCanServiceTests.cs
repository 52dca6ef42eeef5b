/*
 * Checks the rules the EDS-driven PcanCanService keeps on the UDP bus: position decoding,
 * heartbeat states and timeout, NMT start after bootup, and argument checks that stop node-id and
 * bitrate writes. Events raised by the service are collected into BlockingCollections, so the test
 * thread can wait on them with timeouts. Receiving initializes and starts the service. Tests that
 * only write call InitAsync alone.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Options;
using ZenreRen.Models;
using ZenreRen.Options;
using ZenreRen.Services.Windows;

namespace ZenreRen.Tests;

/// <summary>The rules the monitor page rests on, through the EDS-driven service on the stand-in's bus.</summary>
[Collection("Bus")]
public sealed class PcanCanServiceTests : IDisposable
{
    private readonly Bus _bus = new();
    private readonly PcanCanService _service = new(Microsoft.Extensions.Options.Options.Create(new CanBusOptions { Channel = "PCAN_USBBUS1" }));
    /// <summary>
    /// Subscribed in the constructor, so every state change from the first receive on is kept.
    /// </summary>
    private readonly BlockingCollection<CanNodeState> _states = new();

    public PcanCanServiceTests() => _service.NodeStateChanged += (_, state) => _states.Add(state);

    public void Dispose()
    {
        _service.Dispose();
        _bus.Dispose();
    }

    private async Task Receiving()
    {
        await _service.InitAsync();
        _service.Start();
    }

    /// <summary>
    /// Null means no state change arrived within waitMs.
    /// </summary>
    private CanNodeState? NextState(int waitMs) => _states.TryTake(out var state, waitMs) ? state : null;

    [Fact]
    public async Task Position_is_the_little_endian_count_times_the_eds_scale_clamped_to_3000_mm_from_six_bytes_on()
    {
        var positions = new BlockingCollection<PositionPdo>();
        var frames = new BlockingCollection<CanFrame>();
        _service.PositionReceived += (_, p) => positions.Add(p);
        _service.FrameReceived += (_, f) => frames.Add(f);
        await Receiving();

        // Five data bytes give no position. 0x2710 = 10000 counts gives about 140.38 mm. 00 00 04
        // 00 gives 0x40000 = 262144 counts, which is 3680 mm and is clamped to 3000; the trailing
        // AA BB are ignored.
        _bus.Send("185#1027000000");
        _bus.Send("185#102700000000");
        _bus.Send("185#00000400AABB");

        Assert.True(positions.TryTake(out var first, 5000));
        Assert.Equal(10000u, first.RawValue);
        Assert.Equal(10000 * 230.0 / 16384, first.PositionMm, 9);
        Assert.True(positions.TryTake(out var clamped, 5000));
        Assert.Equal(0x40000u, clamped.RawValue);
        Assert.Equal(3000.0, clamped.PositionMm);
        // Only two positions arrive, so the five-byte frame produced none.
        Assert.False(positions.TryTake(out _, 200));
        // The short frame is still reported as a frame, with no position.
        Assert.Null(frames.First(f => f.Length == 5).PositionMm);
    }

    [Fact]
    public async Task Bootup_heartbeat_takes_its_node_id_and_nmt_start_follows_half_a_second_later()
    {
        var nodeIds = new BlockingCollection<byte>();
        _service.NodeIdChanged += (_, id) => nodeIds.Add(id);
        await Receiving();

        var clock = Stopwatch.StartNew();
        // A heartbeat from 0x709 with state 00 is a bootup from node 9.
        _bus.Send("709#00");

        Assert.True(nodeIds.TryTake(out var nodeId, 5000));
        Assert.Equal(9, nodeId);
        Assert.Equal(9, _service.CurrentNodeId);
        Assert.Equal(CanNodeState.Bootup, NextState(5000));
        // NMT command 0x01 (start) for node 9, written three times.
        Assert.Equal(["000#0109", "000#0109", "000#0109"], _bus.Written(3));
        // The lower bound proves the half-second delay; the upper bound leaves room for a slow
        // machine.
        Assert.InRange(clock.ElapsedMilliseconds, 450, 5500);
    }

    [Fact]
    public async Task Heartbeat_silence_over_two_seconds_is_a_timeout_but_not_while_preoperational_or_stopped()
    {
        await Receiving();

        _bus.Send("705#7F");
        Assert.Equal(CanNodeState.PreOperational, NextState(5000));
        _bus.Send("705#04");
        Assert.Equal(CanNodeState.Stopped, NextState(5000));
        // While stopped, 2.5 s of silence must bring no Timeout state.
        Assert.Null(NextState(2500));

        _bus.Send("705#05");
        Assert.Equal(CanNodeState.Operational, NextState(5000));
        var clock = Stopwatch.StartNew();
        Assert.Equal(CanNodeState.Timeout, NextState(3000));
        // Once Operational, silence brings Timeout after about two seconds.
        Assert.InRange(clock.ElapsedMilliseconds, 1900, 2500);
    }

    [Fact]
    public async Task Bitrate_the_eds_does_not_enable_throws_before_any_bitrate_write()
    {
        await _service.InitAsync();

        // 10000 is not a bitrate the EDS enables, so the call throws.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _service.ApplyBitrateAsync(5, 10000));

        // Up to three frames are awaited, but only the NMT and one SDO write to index 0x2009 sub 1
        // arrive; no bitrate write follows.
        Assert.Equal(["000#8005", "605#2309200134761298"], _bus.Written(3, 300));
        Assert.Equal(500000, _service.CurrentBitrate);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(128)]
    public async Task Node_id_outside_1_to_127_throws_and_sends_nothing(byte newNodeId)
    {
        await _service.InitAsync();

        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _service.ApplyNodeIdAsync(5, newNodeId));

        // The range check comes before any frame, even the NMT command.
        Assert.Empty(_bus.Written(1, 300));
    }
}
