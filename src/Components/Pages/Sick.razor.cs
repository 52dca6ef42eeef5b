/*
 * Shows a live monitor for a CANopen encoder and lets the user start and stop the node, change the
 * bus bitrate and change the node ID. The injected CAN service holds the bus state. This component
 * keeps only what it renders: the latest frame per COB-ID, the last reported node state, and the
 * busy flags of the three buttons. Service events update these fields through InvokeAsync. Button
 * handlers set a busy flag, render, await the service call, then clear the flag in a finally
 * block. Event subscriptions made at initialization are removed in Dispose, which also stops the
 * service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Options;
using ZenreRen.Models;
using ZenreRen.Options;
using ZenreRen.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace ZenreRen.Components.Pages
{
    /// <summary>
    /// SICK-Encoder Diagnoseseite (<c>/sick</c>).
    /// Page component that drives the encoder over CANopen. Service events arrive on other threads,
    /// so every handler marshals its state change through InvokeAsync before touching fields or
    /// rendering.
    /// </summary>
    [Route("/sick")]
    public class Sick : ComponentBase, IDisposable
    {
        [Inject] private IJSRuntime JS { get; set; } = null!;
        [Inject] private ICanBusService CanService { get; set; } = null!;
        [Inject] private IOptions<CanBusOptions> CanOptions { get; set; } = null!;
        

        private PositionPdo? _current;
        private CanNodeState _nodeState = CanNodeState.Unknown;
        /// <summary>
        /// Keyed by COB-ID, so each new frame replaces the previous one with the same ID and the
        /// table holds one row per ID rather than a growing history.
        /// </summary>
        private readonly Dictionary<uint, CanFrame> _frames = new();

        private int _selectedBitrate;
        /// <summary>
        /// Set only after a successful bitrate apply; until then, Start resets the dropdown
        /// selection to the bitrate the service reports.
        /// </summary>
        private bool _bitrateApplied = false;
        private bool _starting = false; 
        private bool _stopping = false; 
        private bool _applying = false;
        /// <summary>
        /// Null means the node ID box is empty; the Apply Node ID button stays disabled while it is
        /// null.
        /// </summary>
        private int? _inputNodeId;
        /// <summary>
        /// Read from the service on every render rather than cached, so the status line shows the
        /// values the service holds now.
        /// </summary>
        private int CurrentBitrate => CanService.CurrentBitrate;
        private byte CurrentNodeId => CanService.CurrentNodeId;

        // Bitrates offered in the dropdown, in bit/s
        private static readonly int[] BitrateChoices =
        {
            1000000, 800000, 500000, 250000, 125000, 100000, 50000, 20000
        };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "encoder-container");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "encoder-card");

            // Header with title and start/stop buttons
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "encoder-header");
            builder.AddMarkupContent(6, "<div class=\"encoder-title\">Sick Encoder Monitor</div>\n");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "encoder-actions");

            // Start is also disabled while a bitrate apply runs, so the two operations cannot
            // overlap on the bus.
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "btn btn-start " + (_starting ? "loading" : ""));
            builder.AddAttribute(11, "disabled", _starting || _applying);
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnStartClicked));
            builder.AddContent(13, _starting ? "Starting..." : "Start");
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n");

            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "class", "btn btn-stop " + (_stopping ? "loading" : ""));
            builder.AddAttribute(17, "disabled", _stopping || _applying);
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnStopClicked));
            builder.AddContent(19, _stopping ? "Stopping..." : "Stop");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n");

            // Latest frame per COB-ID
            builder.OpenElement(21, "table");
            builder.AddAttribute(22, "class", "encoder-table");
            builder.AddMarkupContent(23,
                "<thead><tr><th>CAN-ID</th>\n<th>Length</th>\n<th>Data</th>\n<th>Position (mm)</th>\n<th>Time</th></tr></thead>\n");
            builder.OpenElement(24, "tbody");
            // Rows are sorted by COB-ID because dictionary order is not meant to be relied on;
            // without @key the diff matches rows by position, since every iteration reuses the
            // same sequence numbers.
            foreach (var frame in _frames.Values.OrderBy(f => f.CobId))
            {
                builder.OpenElement(25, "tr");

                builder.OpenElement(26, "td");
                builder.AddAttribute(27, "class", "encoder-id");
                // X3 pads to three hex digits, for example COB-ID 0x181 shows as "0x181" and 5
                // shows as "0x005".
                builder.AddContent(28, $"0x{frame.CobId:X3}");
                builder.CloseElement();
                builder.AddMarkupContent(29, "\n");

                builder.OpenElement(30, "td");
                builder.AddContent(31, frame.Length);
                builder.CloseElement();
                builder.AddMarkupContent(32, "\n");

                builder.OpenElement(33, "td");
                builder.AddAttribute(34, "class", "encoder-data");
                builder.AddContent(35, frame.DataHex);
                builder.CloseElement();
                builder.AddMarkupContent(36, "\n");

                builder.OpenElement(37, "td");
                builder.AddAttribute(38, "class", "encoder-pos");
                // Frames without a decoded position show "-" instead of a number, with two
                // decimals otherwise, for example 12.3456 shows as "12.35".
                builder.AddContent(39, frame.PositionMm.HasValue ? frame.PositionMm.Value.ToString("F2") : "-");
                builder.CloseElement();
                builder.AddMarkupContent(40, "\n");

                builder.OpenElement(41, "td");
                builder.AddAttribute(42, "class", "encoder-time");
                builder.AddContent(43, frame.Timestamp.ToString("HH:mm:ss.fff"));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n");

            // Status line
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "encoder-status " + StateClass);
            builder.AddContent(47, "  Node State: ");
            builder.AddContent(48, _nodeState);
            builder.AddContent(49, " | Bitrate: ");
            // Integer division turns bit/s into whole kbit/s, for example 500000 shows as 500.
            builder.AddContent(50, CurrentBitrate / 1000);
            builder.AddContent(51, " kbit/s | Node ID: ");
            builder.AddContent(52, CurrentNodeId);
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n");

            // Bitrate and node ID settings
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "bitrate-group");
            builder.AddMarkupContent(56, "<label class=\"bitrate-label\">Bitrate</label>\n");

            builder.OpenElement(57, "select");
            builder.AddAttribute(58, "class", "bitrate-select");
            builder.AddAttribute(59, "value", BindConverter.FormatValue(_selectedBitrate));
            builder.AddAttribute(60, "onchange",
                EventCallback.Factory.CreateBinder(this, (int value) => _selectedBitrate = value, _selectedBitrate));
            builder.SetUpdatesAttributeName("value");
            foreach (var rate in BitrateChoices)
            {
                builder.OpenElement(61, "option");
                builder.AddAttribute(62, "value", rate.ToString(CultureInfo.InvariantCulture));
                builder.AddContent(63, $"{rate / 1000} kbit/s");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(92, "\n");

            builder.OpenElement(93, "button");
            builder.AddAttribute(94, "class", "btn btn-apply " + (_applying ? "loading" : ""));
            builder.AddAttribute(95, "disabled", _starting || _applying);
            builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnApplyClicked));
            builder.AddContent(97, _applying ? "Applying..." : "Apply Bitrate");
            builder.CloseElement();
            builder.AddMarkupContent(98, "\n");
            builder.AddMarkupContent(99, "<label class=\"nodeid-label\">Node ID (1–127)</label>\n");

            builder.OpenElement(100, "input");
            builder.AddAttribute(101, "type", "number");
            builder.AddAttribute(102, "min", "1");
            builder.AddAttribute(103, "max", "127");
            // The current node ID is shown as a placeholder, so an empty box still tells the user
            // which ID is active.
            builder.AddAttribute(104, "placeholder", CurrentNodeId);
            builder.AddAttribute(105, "class", "nodeid-input");
            builder.AddAttribute(106, "value", BindConverter.FormatValue(_inputNodeId, CultureInfo.InvariantCulture));
            builder.AddAttribute(107, "onchange",
                EventCallback.Factory.CreateBinder(this, (int? value) => _inputNodeId = value, _inputNodeId, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(108, "\n");

            builder.OpenElement(109, "button");
            builder.AddAttribute(110, "class", "btn btn-apply");
            builder.AddAttribute(111, "disabled", !_inputNodeId.HasValue);
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnApplyNodeIdClicked));
            builder.AddContent(113, "Apply Node ID");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            // Every handler subscribed here must be removed in Dispose, or the service keeps
            // calling into a component that no longer exists.
            CanService.PositionReceived += OnPositionReceived;
            CanService.NodeStateChanged += OnNodeStateChanged;
            CanService.FrameReceived += OnFrameReceived;
            CanService.NodeIdChanged += OnNodeIdChanged;
            // The dropdown starts at the bitrate the service is running, not at the first choice
            // in the list.
            _selectedBitrate = CanService.CurrentBitrate;
        }
        private async Task Start()
        {
            // The order of steps matters: the service is initialized first, then the node is
            // reset, then started. The 800 ms delay gives the reset node time before the start
            // command reaches it.
            await CanService.InitAsync();

            // NMT Reset → Load parameters
            CanService.SendNmtReset(CurrentNodeId);
            await Task.Delay(800);

            // NMT Start → PDO active
            CanService.SendNmtStart(CurrentNodeId);

            CanService.Start();
        }

        private Task Stop()
        {
            // Sends only the NMT stop command to the node; the service itself keeps running until
            // the page is disposed.
            CanService.SendNmtStop(CurrentNodeId);
            return Task.CompletedTask;
        }

        private void OnPositionReceived(object? sender, PositionPdo e)
        {
            // Events fire off the renderer's thread, so the field write and render are queued
            // through InvokeAsync.
            InvokeAsync(() => { _current = e; StateHasChanged(); });
        }

        public void Dispose()
        {
            CanService.PositionReceived -= OnPositionReceived;
            CanService.NodeStateChanged -= OnNodeStateChanged;
            CanService.FrameReceived -= OnFrameReceived;
            CanService.NodeIdChanged -= OnNodeIdChanged;
            // Leaving the page stops the service as well as unsubscribing from it.
            CanService.Stop();
        }

        private void OnNodeStateChanged(object? sender, CanNodeState state)
        {
            InvokeAsync(() => { _nodeState = state; StateHasChanged(); });
        }

        // Color for the status badge
        private string StateClass => _nodeState switch
        {
            CanNodeState.Operational => "state-op",
            CanNodeState.PreOperational => "state-preop",
            CanNodeState.Stopped => "state-stop",
            CanNodeState.Timeout => "state-timeout",
            _ => "state-unknown"
        };

        private void OnFrameReceived(object? sender, CanFrame frame)
        {
            InvokeAsync(() =>
            {
                // The indexer adds new IDs and overwrites existing ones, so duplicates never
                // produce extra rows.
                _frames[frame.CobId] = frame;
                StateHasChanged();
            });
        }

        private async Task ApplyBitrate()
        {
            await CanService.ApplyBitrateAsync(CurrentNodeId, _selectedBitrate);
            // The state is set locally after the apply completes; OnApplyClicked's finally block
            // renders it.
            _nodeState = CanNodeState.PreOperational;
        }

        private async Task OnApplyNodeIdClicked()
        {
          // A value typed past the input's min/max is not applied, so the cast below never wraps.
          if (_inputNodeId is not (>= 1 and <= 127)) return;

          // The cast cannot overflow, because only values 1 to 127 get past the check above.
          byte newNodeId = (byte)_inputNodeId.Value;
          // The old ID is read from the service at click time, so the service can address the node
          // under the ID it currently answers to.
          byte oldNodeId = CanService.CurrentNodeId;

           await CanService.ApplyNodeIdAsync(oldNodeId, newNodeId);

           // Clearing the input disables the button again; the event callback renders this change
           // once the handler completes.
           _inputNodeId = null;
        }

        private async Task OnStartClicked()
        {
            // The guard and the disabled button together keep double clicks from starting the
            // sequence twice.
            if (_starting) return;
            _starting = true;
            // Rendering before the await shows "Starting..." and disables the buttons while the
            // start sequence runs.
            StateHasChanged();
            try
            {
                if (!_bitrateApplied)
                {
                    // use the bitrate already on the bus, not the dropdown default
                    _selectedBitrate = CanService.CurrentBitrate;
                }
                await Start();
            }
            finally
            {
                // Runs even if Start throws, so the button never stays locked in its loading
                // state.
                _starting = false;
                StateHasChanged();
            }
        }

        private async Task OnStopClicked()
        {
            if (_stopping) return;
            _stopping = true;
            StateHasChanged();
            try
            {
                await Stop();
            }
            finally
            {
                _stopping = false;
                StateHasChanged();
            }
        }

        private async Task OnApplyClicked()
        {
            // Same busy-flag pattern as Start: guard, render loading state, await, reset in
            // finally.
            if (_applying) return;
            _applying = true;
            StateHasChanged();
            try
            {
                await ApplyBitrate();
                // Only reached if the apply did not throw, so a failed apply leaves Start using
                // the service's bitrate.
                _bitrateApplied = true;
            }
            finally
            {
                _applying = false;
                StateHasChanged();
            }
        }

        private void OnNodeIdChanged(object? sender, byte newNodeId)
        {
          InvokeAsync(() =>
          {
           // CANopen default COB-IDs include the node ID, so rows received under the old ID are
           // dropped instead of staying as stale entries; the pending input is cleared too.
           _frames.Clear();
           _inputNodeId = null;
           StateHasChanged();
        });
    }
    }
}
