/*
 * Turns raw HID input reports from one device into button events, then decides whether each event
 * counts as a new press. The parsers check fixed bytes at fixed offsets, and the debounce object
 * keeps per-button state under a lock. Callers parse a report first, then pass the result and
 * their own millisecond clock to Accept.
 */
using System;

namespace SybeTix.Devices;

internal static class AcerAtlasButtonParser
{
    internal const int VendorId = 0x0502;
    internal const int ProductId = 0xF901;

    internal const ushort TopRightUsagePage = 0x0088;
    internal const ushort TopRightUsage = 0x0001;

    internal const ushort TopLeftUsagePage = 0xFFF1;
    internal const ushort TopLeftUsage = 0x00F5;

    internal static AtlasReport ParseTopRight(ReadOnlySpan<byte> report)
    {
        if (report.Length < 2 || report[0] != 0x37) return AtlasReport.Ignored;
        if (report[1] == 0x81) return AtlasReport.TopRightPress;
        // A release needs both bytes zero, so a two-byte report is ignored.
        if (report.Length >= 3 && report[1] == 0 && report[2] == 0) return AtlasReport.TopRightRelease;
        return AtlasReport.Ignored;
    }

    internal static AtlasReport ParseTopLeft(ReadOnlySpan<byte> report)
    {
        if (report.Length < 4 || report[0] != 0x9E || report[3] != 0x05) return AtlasReport.Ignored;
        return AtlasReport.TopLeftPress;
    }
}

internal sealed class AcerAtlasButtonDebounce
{
    internal const long WindowMs = 300;

    private readonly object _lock = new();
    private bool _topRightDown;
    private long _topRightFiredMs;
    private bool _topLeftSeen;
    private long _topLeftLastMs;

    internal AtlasPressDecision Accept(AtlasReport report, long nowMs)
    {
        lock (_lock)
        {
            switch (report)
            {
                case AtlasReport.TopRightRelease:
                    _topRightDown = false;
                    return AtlasPressDecision.NotAPress;

                // A repeat does not move the fire time, so with a fire at 1000 a press at 1200
                // repeats and one at 1300 fires again.
                case AtlasReport.TopRightPress when _topRightDown && nowMs - _topRightFiredMs < WindowMs:
                    return AtlasPressDecision.Repeat;

                case AtlasReport.TopRightPress:
                    _topRightDown = true;
                    _topRightFiredMs = nowMs;
                    return AtlasPressDecision.Fire;

                case AtlasReport.TopLeftPress:
                    // This button sends no release, so only elapsed time counts, and every press
                    // moves the timestamp, so presses 200 ms apart keep repeating.
                    var repeat = _topLeftSeen && nowMs - _topLeftLastMs < WindowMs;
                    _topLeftSeen = true;
                    _topLeftLastMs = nowMs;
                    return repeat ? AtlasPressDecision.Repeat : AtlasPressDecision.Fire;

                default:
                    return AtlasPressDecision.NotAPress;
            }
        }
    }
}
