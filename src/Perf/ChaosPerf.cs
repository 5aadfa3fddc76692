/*
 * Measures elapsed time at instrumented call sites and logs the ones that run at or above a
 * millisecond threshold. It also keeps a small ring of recent text marks. Everything is gated by
 * Enabled: Start returns 0 when off, and LogIfSlow treats a 0 start as nothing to measure. So a
 * timing begun while disabled stays silent even if Enabled is switched on before it ends. Both
 * LogIfSlow overloads draw on one shared budget of 200 log lines.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using MegaCrit.Sts2.Core.Logging;

namespace ChaosMod.Mechanics.Perf;

/// <summary>
/// 轻量级耗时分析工具。
///
/// 关闭时几乎零开销，不影响游戏性能。
///
/// 提供内部计时 API（LogIfSlow / Start / Mark），
/// 代码位点可以按需注入精确计时。
/// </summary>
public static class ChaosPerf
{
    // ── 核心开关 ──
    private static int _enabled;
    public static bool Enabled
    {
        get => Volatile.Read(ref _enabled) != 0;
        set => Volatile.Write(ref _enabled, value ? 1 : 0);
    }

    // ── 人工标记（内部计时用） ──

    private readonly struct MarkEntry
    {
        public readonly long Timestamp;
        public readonly string Message;
        public MarkEntry(long timestamp, string message)
        {
            Timestamp = timestamp;
            Message = message;
        }
    }

    private const int MarkCapacity = 32;
    private static readonly MarkEntry[] _marks = new MarkEntry[MarkCapacity];
    /// <summary>
    /// Incremented before each write, so the first mark lands in slot 1, and slot 0 is filled only
    /// once the index reaches 32.
    /// </summary>
    private static int _markIndex = 0;
    /// <summary>
    /// Log budget shared by both LogIfSlow overloads; once it is decremented below zero, every
    /// later slow call is dropped.
    /// </summary>
    private static int _remaining = 200;

    /// <summary>
    /// 返回起始时间戳。劫持代码在方法入口调用。
    /// </summary>
    public static long Start()
    {
        if (!Enabled) return 0L;
        return Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// 在代码关键节点记录一个人工标记。
    /// 最近的标记可通过 DumpMarks 读取。
    /// </summary>
    public static void Mark(string message)
    {
        if (!Enabled) return;
        var idx = Interlocked.Increment(ref _markIndex);
        _marks[idx % MarkCapacity] = new MarkEntry(Stopwatch.GetTimestamp(), message);
    }

    /// <summary>
    /// 读取最近的标记（最多 32 条），格式 "msg1 | msg2 | msg3"。
    /// </summary>
    public static string DumpMarks()
    {
        if (!Enabled) return string.Empty;
        var current = Volatile.Read(ref _markIndex);
        var sb = new StringBuilder(512);
        // Walks the last 32 indices up to the current one, oldest first. Slots never written still
        // hold a null message and are skipped; after three marks, indices 0–3 are visited and slot
        // 0 is skipped.
        for (int i = Math.Max(0, current - MarkCapacity + 1); i <= current; i++)
        {
            var entry = _marks[i % MarkCapacity];
            if (entry.Message == null) continue;
            if (sb.Length > 0) sb.Append(" | ");
            sb.Append(entry.Message);
        }
        return sb.ToString();
    }

    /// <summary>
    /// 在方法出口调用，检查总耗时是否超过 4ms。
    /// </summary>
    public static void LogIfSlow(long startTimestamp, string message)
    {
        LogIfSlow(startTimestamp, message, 4);
    }

    /// <summary>
    /// 带自定义阈值的耗时检查。
    /// </summary>
    public static void LogIfSlow(long startTimestamp, string message, int thresholdMs)
    {
        if (!Enabled || startTimestamp == 0L) return;
        var elapsed = ElapsedMs(startTimestamp);
        // Whole milliseconds are compared, so a run of exactly 4 ms with the default threshold is
        // logged.
        if (elapsed < thresholdMs) return;
        if (Interlocked.Decrement(ref _remaining) < 0) return;
        Log.Info($"[ChaosMod][Perf] {message} ms={elapsed}");
    }

    /// <summary>
    /// 延迟求值版本 — 仅在超时的时候执行 messageFactory，避免快路径上的字符串分配。
    /// </summary>
    public static void LogIfSlow(long startTimestamp, Func<string> messageFactory, int thresholdMs = 4)
    {
        if (!Enabled || startTimestamp == 0L) return;
        var elapsed = ElapsedMs(startTimestamp);
        if (elapsed < thresholdMs) return;
        if (Interlocked.Decrement(ref _remaining) < 0) return;
        Log.Info($"[ChaosMod][Perf] {messageFactory()} ms={elapsed}");
    }

    private static long ElapsedMs(long startTimestamp)
    {
        // Converts Stopwatch ticks to milliseconds and truncates; at a frequency of 10,000,000
        // ticks per second, 45,000 ticks give 4.5 and so 4.
        return (long)((Stopwatch.GetTimestamp() - startTimestamp) * 1000.0 / Stopwatch.Frequency);
    }
}
