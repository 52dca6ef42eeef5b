/*
 * Drives the monitor page through bUnit against the real app's CAN bus service and options, and
 * checks both the frames the page makes the service write to the bus and what the page shows in
 * reply to frames sent back. Each test renders the page, clicks its buttons and reads back written
 * frames with `_bus.Written`. It feeds heartbeats and data frames with `_bus.Send`, then waits for
 * the status line and table to catch up. `StartedWithNode5` drains the start frames first, so
 * later `Written` calls in a test see only the frames its own actions caused.
 */
using Bunit;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ZenreRen.Components.Pages;
using ZenreRen.Options;
using ZenreRen.Services;

namespace ZenreRen.Tests;

/// <summary>The monitor page with the service and options as the app builds them, on the stand-in's bus.</summary>
[Collection("Bus")]
public class SickPageTests : BunitContext, IAsyncLifetime
{
    private const string AccessCode = "605#2309200134761298";
    private const string Save = "605#2310100173617665";

    /// <summary>
    /// Hosts the full app, so the page gets the service exactly as the app registers it.
    /// </summary>
    private readonly WebApplicationFactory<Program> _app = new();
    private readonly Bus _bus = new();

    public SickPageTests()
    {
        // The service's events come from its receive loop, which can start late on a busy machine.
        DefaultWaitTimeout = TimeSpan.FromSeconds(5);
        // The page resolves the app's own singleton, so the page and the app share one service and
        // one receive loop.
        Services.AddSingleton(_app.Services.GetRequiredService<ICanBusService>());
        Services.AddSingleton(_app.Services.GetRequiredService<IOptions<CanBusOptions>>());
    }

    public Task InitializeAsync() => Task.CompletedTask;

    // The page stops the service when it is disposed; that must be over before the app disposes it too.
    Task IAsyncLifetime.DisposeAsync() => DisposeComponentsAsync();

    /// <summary>
    /// The app and the bus are released here, after the async lifetime has already disposed the
    /// rendered components.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        _app.Dispose();
        _bus.Dispose();
        base.Dispose(disposing);
    }

    private static string Status(IRenderedComponent<Sick> page) => page.Find(".encoder-status").TextContent.Trim();

    /// <summary>
    /// Maps the first cell to the fourth. `ToDictionary` throws on a duplicate key, so two rows for
    /// one COB-ID fail the test.
    /// </summary>
    private static Dictionary<string, string> Rows(IRenderedComponent<Sick> page) =>
        page.FindAll(".encoder-table tbody tr").ToDictionary(r => r.Children[0].TextContent, r => r.Children[3].TextContent);

    /// <summary>
    /// `Single` throws when no button, or more than one, has this exact text.
    /// </summary>
    private static Task Click(IRenderedComponent<Sick> page, string text) =>
        page.FindAll("button").Single(b => b.TextContent == text).ClickAsync(new());

    /// <summary>Start, then a heartbeat from node 5 in the given state.</summary>
    private async Task<IRenderedComponent<Sick>> StartedWithNode5()
    {
        var page = Render<Sick>();
        await Click(page, "Start");
        // Discards the four frames written on Start, so callers start from an empty write log.
        _bus.Written(4);
        _bus.Send("705#05");
        page.WaitForAssertion(() => Assert.Equal("Node State: Operational | Bitrate: 500 kbit/s | Node ID: 5", Status(page)));
        return page;
    }

    [Fact]
    public async Task Start_resets_and_starts_the_node_then_shows_its_state_and_newest_frame_per_cob_id()
    {
        var page = Render<Sick>();
        await Click(page, "Start");
        Assert.Equal(["000#8100", "000#0100", "000#0100", "000#0100"], _bus.Written(4));

        _bus.Send("705#05");
        page.WaitForAssertion(() => Assert.Equal("Node State: Operational | Bitrate: 500 kbit/s | Node ID: 5", Status(page)));
        // Two different COB-IDs give two rows.
        _bus.Send("185#004000000000");
        _bus.Send("385#0102");
        page.WaitForAssertion(() => Assert.Equal(new Dictionary<string, string> { ["0x185"] = "230.00", ["0x385"] = "-" }, Rows(page)));

        // A second frame on 0x185 replaces that row rather than adding one. Doubling the raw bytes
        // doubles the shown value, from 230.00 to 460.00.
        _bus.Send("185#008000000000");
        page.WaitForAssertion(() => Assert.Equal(new Dictionary<string, string> { ["0x185"] = "460.00", ["0x385"] = "-" }, Rows(page)));
    }

    [Fact]
    public async Task Stop_sends_nmt_stop_to_the_node_and_a_stopped_heartbeat_shows()
    {
        var page = await StartedWithNode5();

        await Click(page, "Stop");
        Assert.Equal(["000#0205"], _bus.Written(1));
        _bus.Send("705#04");
        page.WaitForAssertion(() => Assert.StartsWith("Node State: Stopped", Status(page)));
    }

    [Fact]
    public async Task Apply_bitrate_writes_the_eds_code_to_the_node_then_start_reopens_at_the_new_rate()
    {
        var page = await StartedWithNode5();

        page.Find(".bitrate-select").Change(250000);
        await Click(page, "Apply Bitrate");
        Assert.Equal(["000#8005", AccessCode, "605#2F09200303000000", Save, "000#8105"], _bus.Written(5));
        Assert.Contains("Bitrate: 250 kbit/s", Status(page));

        _bus.Written(1); // the NMT stop of the closing channel
        await Click(page, "Start");
        Assert.Equal(["000#8105", "000#0105", "000#0105", "000#0105"], _bus.Written(4));
        _bus.Send("705#05");
        page.WaitForAssertion(() => Assert.Equal("Node State: Operational | Bitrate: 250 kbit/s | Node ID: 5", Status(page)));
        // The three frames written after this heartbeat match the last three of the Start
        // sequence.
        _bus.Send("705#00");
        Assert.Equal(["000#0105", "000#0105", "000#0105"], _bus.Written(3));
    }

    [Fact]
    public async Task Apply_node_id_writes_the_new_id_to_the_old_node_and_empties_the_table()
    {
        var page = await StartedWithNode5();
        _bus.Send("185#004000000000");
        page.WaitForAssertion(() => Assert.Contains("0x185", Rows(page).Keys));
        // The apply button is disabled before any new ID has been entered.
        Assert.True(page.FindAll("button").Single(b => b.TextContent == "Apply Node ID").HasAttribute("disabled"));

        page.Find(".nodeid-input").Change(300);
        await Click(page, "Apply Node ID");
        // An ID of 300 leads to no write at all.
        Assert.Empty(_bus.Written(1, 300));

        page.Find(".nodeid-input").Change(7);
        await Click(page, "Apply Node ID");

        Assert.Equal(["000#8005", AccessCode, "605#2F09200207000000", Save, "000#8105"], _bus.Written(5));
        page.WaitForAssertion(() => Assert.EndsWith("Node ID: 7", Status(page)));
        // The table starts empty again after the node ID changes.
        Assert.Empty(Rows(page));
    }

    [Fact]
    public async Task Leaving_the_page_stops_reception_with_nmt_stop()
    {
        await StartedWithNode5();

        // Disposing the rendered page is what triggers the stop frame; no button is clicked.
        await DisposeComponentsAsync();

        Assert.Equal(["000#0205"], _bus.Written(1));
    }
}
