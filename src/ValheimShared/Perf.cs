using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace ValheimShared;

/// <summary>
/// Measurement helpers for the plugins, in two parts.
///
/// 1) Frame-spike diagnostics: each plugin calls Perf.BeginFrame() first thing in its Update().
///    On a slow frame it logs what this plugin measured and marked on the previous frame,
///    so the log shows which plugin (if any) was slow on that frame.
///
/// 2) Timing of code: `using (Perf.Measure("name")) { ... }` or `Perf.Add("name", ms)`.
///    Results appear in the log next to each slow-frame line. Nothing is recorded while
///    Enabled is false.
/// </summary>
internal static class Perf
{
    /// <summary>Sums measured by Measure/Add during the current frame.</summary>
    private static readonly Dictionary<string, (double ms, int count)> _current = new Dictionary<string, (double, int)>();
    private static readonly List<string> _marks = new List<string>();
    private static int _frame = -1;
    private static Dictionary<string, (double ms, int count)> _previous = new Dictionary<string, (double, int)>();
    private static List<string> _previousMarks = new List<string>();
    private static int _gcCount;

    /// <summary>Master toggle for recording (default on).</summary>
    internal static bool Enabled = true;

    /// <summary>Call at the top of each plugin's Update().</summary>
    internal static void BeginFrame(Action<string> log, float thresholdMs)
    {
        // Rotate runs before the Enabled check, so turning recording off and on again never
        // reports sums left over from an older frame.
        Rotate();
        // Count gen-0 garbage collections since the last call and report them on a slow frame:
        // a GC run explains a hang that shows no plugin-side cost.
        int total = GC.CollectionCount(0);
        // The first call counts every gen-0 collection since process start, because _gcCount
        // starts at 0.
        int delta = total - _gcCount;
        _gcCount = total;

        // The GC counter is updated even while disabled, so re-enabling doesn't report collections
        // from the disabled period.
        if (!Enabled) return;

        float ms = Time.unscaledDeltaTime * 1000f;
        // Unscaled time keeps pauses or slow motion from hiding a spike. Frames 0 and 1 are
        // skipped as startup.
        if (ms < thresholdMs || Time.frameCount < 2) return;

        // At the top of Update, unscaledDeltaTime covers the frame that just ended, so _previous
        // holds that slow frame's data. Hence "frameCount - 1" in the log.
        double totalMs = _previous.Values.Sum(v => v.ms);
        string breakdown = _previous.Count == 0
            ? "none"
            : string.Join(", ", _previous.OrderByDescending(kv => kv.Value.ms)
                .Select(kv => $"{kv.Key} {kv.Value.ms:F1}ms" + (kv.Value.count > 1 ? $" x{kv.Value.count}" : "")));
        string marks = _previousMarks.Count == 0 ? "" : " | events: " + string.Join(", ", _previousMarks);
        // Integer division gives whole megabytes, e.g. 157,286,400 bytes -> 150 MB.
        string gc = delta > 0 ? $" | GC ran {delta}x (heap {GC.GetTotalMemory(false) / (1024 * 1024)} MB)" : "";
        log($"[perf] slow frame {ms:F0}ms (frame {Time.frameCount - 1}), this plugin {totalMs:F1}ms: {breakdown}{marks}{gc}");
    }

    /// <summary>
    /// Record a discrete event (an RPC arriving, a rebuild, a network spawn) in the current
    /// frame. If that frame is slow, the slow-frame log line lists what happened on that frame,
    /// which tells an external cost apart from one of ours.
    /// </summary>
    internal static void Mark(string evt)
    {
        Rotate();
        if (!Enabled) return;
        _marks.Add(evt);
    }

    /// <summary>Measure a block: `using (Perf.Measure("LocationPush.Build")) { ... }`. Records nothing when Enabled is false.</summary>
    internal static Scope Measure(string name) => new Scope(name);

    /// <summary>Add elapsed time directly - for spots where a using block would not fit the code shape.</summary>
    internal static void Add(string name, double ms)
    {
        Rotate();
        if (!Enabled) return;
        _current.TryGetValue(name, out var v);
        _current[name] = (v.ms + ms, v.count + 1);
    }

    private static void Rotate()
    {
        // Only the first of BeginFrame/Mark/Add in a frame swaps the buffers; later calls in that
        // frame return here.
        if (_frame == Time.frameCount) return;
        _frame = Time.frameCount;
        // A copy is needed because _current is cleared and reused next.
        _previous = new Dictionary<string, (double, int)>(_current);
        _previousMarks = new List<string>(_marks);
        _current.Clear();
        _marks.Clear();
    }

    /// <summary>
    /// Used in a using block, a struct Scope is disposed without boxing, so measuring allocates
    /// nothing.
    /// </summary>
    internal readonly struct Scope : IDisposable
    {
        private readonly string _name;
        private readonly long _start;
        internal Scope(string name) { _name = name; _start = Stopwatch.GetTimestamp(); }
        /// <summary>
        /// Stopwatch ticks converted to ms, e.g. 30,000 ticks at a Frequency of 10,000,000 -&gt;
        /// 3.0 ms.
        /// </summary>
        public void Dispose() => Add(_name, (Stopwatch.GetTimestamp() - _start) * 1000.0 / Stopwatch.Frequency);
    }

}
