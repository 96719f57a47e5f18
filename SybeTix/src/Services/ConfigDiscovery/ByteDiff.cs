using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SybeTix.Services.ConfigDiscovery
{
    /// <summary>
    /// Byte-range differences between two copies of a file. Ranges are computed as a shortest edit
    /// script, not fixed-offset memcmp, because a change that alters the LENGTH shifts every later
    /// byte; a positional comparison would report all of them as changed.
    /// </summary>
    public static class ByteDiff
    {
        /// <summary>
        /// The maximum number of Myers rounds (edits) tried before giving up on the alignment.
        /// </summary>
        public const int DefaultMaxEditDistance = 1024;

        /// <summary>
        /// The number of edit-graph steps walked (snake steps included) before the alignment is
        /// abandoned. Unlike the distance ceiling, this one also bounds the cost of long runs of
        /// identical bytes, each of which is still enumerated byte by byte.
        /// </summary>
        public const int DefaultMaxWork = 8000000;

        /// <summary>
        /// The ranges in which the two buffers differ. The middle left after trimming the shared
        /// prefix and suffix is aligned with Myers' O((n+m)·D) algorithm; if the alignment gives up,
        /// the whole middle is reported as one range.
        /// </summary>
        public static List<ByteRangeDiff> Compute(byte[] previous, byte[] current, int fromStep, int toStep,
            int maxEditDistance = DefaultMaxEditDistance, int maxWork = DefaultMaxWork)
        {
            var ranges = new List<ByteRangeDiff>();

            // A shared prefix and suffix are trimmed first, leaving only the middle to align.
            int prefix = CommonPrefix(previous, current);
            // Equal buffers give no ranges; an empty result therefore always means identical
            // content.
            if (prefix == previous.Length && prefix == current.Length)
            {
                return ranges;
            }
            // The suffix is limited to what the prefix left over, so the two never overlap when
            // one buffer is a prefix of the other.
            int suffix = CommonSuffix(previous, current, prefix);

            int aStart = prefix;
            // Example: "abcXdef" against "abcYYdef" gives prefix 3 and suffix 3, so aLen = 1 and
            // bLen = 2, and only "X" against "YY" is aligned.
            int aLen = previous.Length - suffix - prefix;
            int bStart = prefix;
            int bLen = current.Length - suffix - prefix;

            // a pure insertion or deletion; nothing to align in the middle
            if (aLen == 0 || bLen == 0)
            {
                ranges.Add(Make(previous, current, aStart, aLen, bStart, bLen, fromStep, toStep));
                return ranges;
            }

            List<Match> matches = Align(previous, aStart, aLen, current, bStart, bLen, maxEditDistance, maxWork);
            if (matches == null)
            {
                // gave up; the whole middle is one mismatch block, which at least says SOMETHING changed
                ranges.Add(Make(previous, current, aStart, aLen, bStart, bLen, fromStep, toStep));
                return ranges;
            }

            int pos = 0;
            int q = 0;
            foreach (Match m in matches)
            {
                // A gap before a match in either buffer is one changed range; when only one side
                // has a gap it is reported with zero length on the other side.
                if (m.AStart > pos || m.BStart > q)
                {
                    ranges.Add(Make(previous, current, aStart + pos, m.AStart - pos, bStart + q, m.BStart - q, fromStep, toStep));
                }
                pos = m.AStart + m.Length;
                q = m.BStart + m.Length;
            }
            if (pos < aLen || q < bLen)
            {
                ranges.Add(Make(previous, current, aStart + pos, aLen - pos, bStart + q, bLen - q, fromStep, toStep));
            }
            return ranges;
        }

        private static ByteRangeDiff Make(byte[] previous, byte[] current,
            int aOffset, int aLength, int bOffset, int bLength, int fromStep, int toStep)
        {
            return new ByteRangeDiff
            {
                FromStep = fromStep,
                ToStep = toStep,
                Offset = aOffset,
                Length = aLength,
                ToOffset = bOffset,
                ToLength = bLength,
                FromHex = ToHex(previous, aOffset, aLength),
                ToHex = ToHex(current, bOffset, bLength)
            };
        }

        private static int CommonPrefix(byte[] a, byte[] b)
        {
            int limit = Math.Min(a.Length, b.Length);
            int i = 0;
            while (i < limit && a[i] == b[i])
            {
                i++;
            }
            return i;
        }

        private static int CommonSuffix(byte[] a, byte[] b, int prefix)
        {
            int limit = Math.Min(a.Length, b.Length) - prefix;
            int k = 0;
            while (k < limit && a[a.Length - 1 - k] == b[b.Length - 1 - k])
            {
                k++;
            }
            return k;
        }

        /// <summary>
        /// Myers' greedy LCS. Returns null if the edit distance exceeds the ceiling or the work limit
        /// is spent; the caller then reports the whole middle as one range.
        /// </summary>
        private static List<Match> Align(byte[] a, int aOff, int n, byte[] b, int bOff, int m, int maxEditDistance, int maxWork)
        {
            // The furthest the path can reach is N + M; the rounds are capped by the distance ceiling,
            // and the diagonals of every round are kept for the backtrack.
            int maxDist = n + m;
            int effective = Math.Min(maxDist, maxEditDistance);
            // The index offset lets diagonals k from -(n+m) to n+m be stored in a non-negative
            // array; slot offset+1 is seeded with 0 so round 0 starts at x = 0.
            int offset = maxDist + 1;
            var v = new int[(2 * maxDist) + 3];
            v[offset + 1] = 0;

            var trace = new List<int[]>();
            long work = 0;
            for (int d = 0; d <= effective; d++)
            {
                // The array is saved before round d writes to it, so trace[d] holds the end points
                // of round d-1; Backtrack reads it with index k + d to pick the diagonal that led
                // to round d.
                int[] snapshot = new int[(2 * d) + 1];
                Array.Copy(v, offset - d, snapshot, 0, (2 * d) + 1);
                trace.Add(snapshot);

                for (int k = -d; k <= d; k += 2)
                {
                    int x;
                    // Moving down (insertion from b) is chosen when it reaches further along x;
                    // this must match the same test in Backtrack or the recovered path will
                    // differ.
                    bool down = k == -d || (k != d && v[offset + k - 1] < v[offset + k + 1]);
                    if (down)
                    {
                        x = v[offset + k + 1];
                    }
                    else
                    {
                        x = v[offset + k - 1] + 1;
                    }
                    int y = x - k;
                    while (x < n && y < m && a[aOff + x] == b[bOff + y])
                    {
                        x++;
                        y++;
                        work++;
                    }
                    v[offset + k] = x;

                    // every diagonal and every snake step is counted, so a long identical stretch is
                    // bounded as well
                    if (++work > maxWork)
                    {
                        return null;
                    }

                    if (x >= n && y >= m)
                    {
                        return Backtrack(trace, n, m);
                    }
                }
            }
            return null;
        }

        private static List<Match> Backtrack(List<int[]> trace, int n, int m)
        {
            var matches = new List<Match>();
            int x = n;
            int y = m;
            for (int d = trace.Count - 1; d >= 0; d--)
            {
                if (d == 0)
                {
                    // the rest of the path is nothing but snake at the origin
                    if (x > 0)
                    {
                        matches.Add(new Match(0, 0, x));
                    }
                    break;
                }
                int[] v = trace[d];
                int k = x - y;
                // Repeats the forward choice of diagonal from the saved array, so the path found
                // is the one the forward search took.
                int prevK = k == -d || (k != d && v[k - 1 + d] < v[k + 1 + d]) ? k + 1 : k - 1;
                int prevX = v[prevK + d];
                int prevY = prevX - prevK;

                int end = x;
                // Walks back along the diagonal to where the previous round ended; the steps
                // walked are the matching run of this round.
                while (x > prevX && y > prevY)
                {
                    x--;
                    y--;
                }
                if (end > x)
                {
                    matches.Add(new Match(x, y, end - x));
                }
                x = prevX;
                y = prevY;
            }
            // Matches are collected from the end backwards, and Compute needs them in increasing
            // order.
            matches.Reverse();
            return matches;
        }

        private readonly struct Match
        {
            public readonly int AStart;
            public readonly int BStart;
            public readonly int Length;

            public Match(int aStart, int bStart, int length)
            {
                AStart = aStart;
                BStart = bStart;
                Length = length;
            }
        }

        private static string ToHex(byte[] buffer, int offset, int length)
        {
            if (length <= 0)
            {
                return string.Empty;
            }
            var sb = new StringBuilder(length * 2);
            // The bound on buffer.Length keeps a range reaching past the end of the buffer from
            // throwing.
            for (int i = offset; i < offset + length && i < buffer.Length; i++)
            {
                sb.Append(buffer[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
    }
}
