/*
 * Produces an edit script that turns byte sequence a into b, one EditOp per step, for DiffModel to
 * turn into rows. Compute answers empty, one-empty and identical inputs directly. Otherwise it
 * runs a Myers search limited to maxD edits. If no script fits within that limit, it falls back to
 * a position-by-position comparison and marks the result as not completed. The search saves a copy
 * of its V array before each edit round, so Backtrack can rebuild the path from the end.
 */
using TheHexDiff.Models;

namespace TheHexDiff.Services;

public static class DiffEngine
{
    /// <summary>
    /// Limit on edits the Myers search tries; beyond it Compute returns the positional comparison
    /// instead.
    /// </summary>
    public const int DefaultMaxEditDistance = 2000;

    public static DiffResult Compute(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b,
                                      int maxD = DefaultMaxEditDistance, CancellationToken ct = default)
    {
        if (a.IsEmpty && b.IsEmpty)
            return new DiffResult { Ops = Array.Empty<EditOp>(), Completed = true };

        if (a.IsEmpty)
        {
            var o = new EditOp[b.Length];
            Array.Fill(o, EditOp.Insert);
            return new DiffResult { Ops = o, Completed = true };
        }
        if (b.IsEmpty)
        {
            var o = new EditOp[a.Length];
            Array.Fill(o, EditOp.Delete);
            return new DiffResult { Ops = o, Completed = true };
        }
        if (a.SequenceEqual(b))
        {
            var o = new EditOp[a.Length];
            Array.Fill(o, EditOp.Equal);
            return new DiffResult { Ops = o, Completed = true };
        }

        var ops = MyersDiff(a.ToArray(), b.ToArray(), maxD, ct);
        // Null means no script was found within maxD edits, which includes a maxD of zero or less.
        if (ops is not null)
            return new DiffResult { Ops = ops, Completed = true };

        // Fallback: positional comparison when edit distance exceeds maxD
        return PositionalDiff(a, b, ct);
    }

    /// <summary>
    /// Standard Myers O(ND) diff with full trace capture for backtracking.
    /// </summary>
    private static EditOp[]? MyersDiff(byte[] a, byte[] b, int maxD, CancellationToken ct)
    {
        int n = a.Length, m = b.Length;
        // No script can need more than n + m edits, so a larger limit would only waste space.
        maxD = Math.Min(maxD, n + m);

        if (maxD <= 0) return null;

        // Diagonal k runs from -maxD to maxD and is stored at index k + maxD; for example maxD 3
        // gives 7 slots, with k = -3 at index 0.
        int size = 2 * maxD + 1;
        int[] v = new int[size];

        // We store the V array at each d level for backtracking
        var trace = new List<int[]>();

        for (int d = 0; d <= maxD; d++)
        {
            ct.ThrowIfCancellationRequested();
            // The copy is taken before round d changes v, so trace[d] holds the furthest x on each
            // diagonal after d - 1 edits, which Backtrack relies on; memory grows to d + 1 copies
            // of 2 * maxD + 1 ints.
            trace.Add((int[])v.Clone());

            for (int k = -d; k <= d; k += 2)
            {
                int idx = k + maxD;
                int x;

                // Continues from whichever neighbour diagonal got further: from k + 1 x stays and
                // y grows (an insert from b), from k - 1 x grows (a delete from a); diagonals -d
                // and d have only one neighbour.
                if (k == -d || (k != d && v[idx - 1] < v[idx + 1]))
                    x = v[idx + 1]; // move down
                else
                    x = v[idx - 1] + 1; // move right

                int y = x - k;

                // Follow diagonal (snake - matching bytes)
                while (x < n && y < m && a[x] == b[y])
                {
                    x++;
                    y++;
                }

                v[idx] = x;

                // The first diagonal to reach the end of both inputs gives a script with the
                // fewest edits, d.
                if (x >= n && y >= m)
                {
                    // Found completion - backtrack
                    return Backtrack(trace, a, b, d, maxD);
                }
            }
        }

        // Edit distance too large
        return null;
    }

    private static EditOp[] Backtrack(List<int[]> trace, byte[] a, byte[] b, int d, int maxD)
    {
        var ops = new List<EditOp>();
        int x = a.Length, y = b.Length;

        // Each depth undoes one edit plus the matching run that followed it, walking from the end
        // toward the start, so ops are gathered in reverse.
        for (int depth = d; depth > 0; depth--)
        {
            var v = trace[depth];
            int k = x - y;

            int prevK;
            // Repeats the forward choice using the V saved before this round, so it picks the same
            // predecessor diagonal the search used.
            if (k == -depth || (k != depth && v[(k - 1) + maxD] < v[(k + 1) + maxD]))
                prevK = k + 1;
            else
                prevK = k - 1;

            int prevX = v[prevK + maxD];
            int prevY = prevX - prevK;

            // Diagonal moves (equals)
            while (x > prevX && y > prevY)
            {
                ops.Add(EditOp.Equal);
                x--;
                y--;
            }

            // Arriving from diagonal k - 1 means x grew, so a byte of a was dropped.
            if (k == prevK + 1)
            {
                // Right = delete
                ops.Add(EditOp.Delete);
                x = x - 1;
            }
            else
            {
                // Down = insert
                ops.Add(EditOp.Insert);
                y = y - 1;
            }
        }

        // Remaining initial diagonal
        while (x > 0 && y > 0)
        {
            ops.Add(EditOp.Equal);
            x--;
            y--;
        }

        // The loop above adds the matches before the first edit; reversing puts every op in
        // start-to-end order.
        ops.Reverse();
        return ops.ToArray();
    }

    /// <summary>
    /// Positional byte-by-byte comparison for files too different for Myers.
    /// </summary>
    private static DiffResult PositionalDiff(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, CancellationToken ct)
    {
        // Byte i of a is compared with byte i of b. A differing pair becomes Delete then Insert,
        // which DiffModel pairs as Modified, and the longer input's tail becomes plain deletes or
        // inserts. For example, a = {1,2,3} and b = {1,9} give Equal, Delete, Insert, Delete.
        int minLen = Math.Min(a.Length, b.Length);
        var ops = new List<EditOp>(a.Length + b.Length);

        for (int i = 0; i < minLen; i++)
        {
            // Cancellation is checked once every 4096 bytes, not on every byte.
            if ((i & 0xFFF) == 0) ct.ThrowIfCancellationRequested();
            if (a[i] == b[i])
                ops.Add(EditOp.Equal);
            else
            {
                ops.Add(EditOp.Delete);
                ops.Add(EditOp.Insert);
            }
        }

        for (int i = minLen; i < a.Length; i++)
            ops.Add(EditOp.Delete);
        for (int i = minLen; i < b.Length; i++)
            ops.Add(EditOp.Insert);

        // Completed = false tells callers this script is not a minimal alignment.
        return new DiffResult { Ops = ops.ToArray(), Completed = false };
    }
}
