/*
 * Tests pin down the comparison: DiffEngine.Compute turns two byte arrays into an edit script of
 * Equal, Delete and Insert ops, and DiffModel.Compute turns such a script and the two arrays into
 * rows with per-byte statuses and running totals. The first test replays scripts from random
 * inputs and checks their length against a quadratic LCS reference. The others cover empty and
 * identical inputs, the maxD bound, row breaking and a pre-cancelled token. The empty end-to-end
 * case borrows CompareJobTests.CompareFiles.
 */
using TheHexDiff.Models;
using TheHexDiff.Services;
using Xunit;

namespace TheHexDiff.Tests;

/// <summary>
/// The rules the comparison rests on: a minimal script, the shortcuts for trivial inputs, the
/// edit limit, row breaking and cancellation.
/// </summary>
public class DiffRuleTests
{
    [Fact]
    public void Myers_ScriptIsMinimalAndRebuildsB()
    {
        // A fixed seed makes a failing round reproducible.
        var random = new Random(1234);
        for (int round = 0; round < 50; round++)
        {
            // A small alphabet gives many partial matches, so the search has real choices to make.
            var a = new byte[random.Next(1, 40)];
            var b = new byte[random.Next(1, 40)];
            for (int i = 0; i < a.Length; i++) a[i] = (byte)random.Next(4);
            for (int i = 0; i < b.Length; i++) b[i] = (byte)random.Next(4);

            var result = DiffEngine.Compute(a, b);

            Assert.True(result.Completed);
            var rebuilt = new List<byte>();
            int ai = 0, bi = 0;
            // Replaying the script: Equal consumes one byte from each side and both must match,
            // Delete consumes only from A, and Insert copies the next byte of B. The rebuilt list
            // must equal B, and A must be fully consumed.
            foreach (var op in result.Ops)
            {
                switch (op)
                {
                    case EditOp.Equal:
                        Assert.Equal(a[ai], b[bi]);
                        rebuilt.Add(a[ai++]);
                        bi++;
                        break;
                    case EditOp.Delete:
                        ai++;
                        break;
                    case EditOp.Insert:
                        rebuilt.Add(b[bi++]);
                        break;
                }
            }
            Assert.Equal(a.Length, ai);
            Assert.Equal(b, rebuilt);
            // Minimality: the fewest deletes plus inserts is |a|+|b| minus twice the LCS length.
            // For example, a={1,2} and b={2,3} share an LCS of 1, so exactly two non-Equal ops are
            // allowed.
            Assert.Equal(a.Length + b.Length - 2 * LongestCommonSubsequence(a, b),
                result.Ops.Count(op => op != EditOp.Equal));
        }
    }

    /// <summary>
    /// Dynamic-programming LCS: table[i,j] is the LCS length of the first i bytes of a and the
    /// first j bytes of b. Row and column zero stay 0 as base cases.
    /// </summary>
    private static int LongestCommonSubsequence(byte[] a, byte[] b)
    {
        var table = new int[a.Length + 1, b.Length + 1];
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                table[i, j] = a[i - 1] == b[j - 1]
                    ? table[i - 1, j - 1] + 1
                    : Math.Max(table[i - 1, j], table[i, j - 1]);
        return table[a.Length, b.Length];
    }

    [Fact]
    public void Compute_EmptyOneSidedAndIdenticalInputs()
    {
        var bytes = new byte[] { 1, 2, 3 };

        var none = DiffEngine.Compute(Array.Empty<byte>(), Array.Empty<byte>());
        Assert.True(none.Completed);
        Assert.Empty(none.Ops);

        var onlyB = DiffEngine.Compute(Array.Empty<byte>(), bytes);
        Assert.True(onlyB.Completed);
        Assert.Equal(new[] { EditOp.Insert, EditOp.Insert, EditOp.Insert }, onlyB.Ops);

        var onlyA = DiffEngine.Compute(bytes, Array.Empty<byte>());
        Assert.True(onlyA.Completed);
        Assert.Equal(new[] { EditOp.Delete, EditOp.Delete, EditOp.Delete }, onlyA.Ops);

        // Even maxD 0 completes, because identical inputs need zero edits.
        var same = DiffEngine.Compute(bytes, bytes, maxD: 0);
        Assert.True(same.Completed);
        Assert.Equal(new[] { EditOp.Equal, EditOp.Equal, EditOp.Equal }, same.Ops);

        // An empty pair yields no rows and leaves every total at zero.
        var (model, _) = CompareJobTests.CompareFiles(Array.Empty<byte>(), Array.Empty<byte>());
        Assert.Equal(0, model.RowCount);
        Assert.Equal(0, model.Stats.TotalMatches + model.Stats.TotalModified +
                         model.Stats.TotalInserted + model.Stats.TotalDeleted);
    }

    [Fact]
    public void Compute_EditLimitIsInclusive()
    {
        // One byte changed is a distance of two: a delete and an insert.
        var a = new byte[] { 1, 2, 3 };
        var b = new byte[] { 1, 9, 3 };

        // It completes at exactly 2 and fails at 1, so a distance equal to the limit is accepted.
        Assert.True(DiffEngine.Compute(a, b, maxD: 2).Completed);
        Assert.False(DiffEngine.Compute(a, b, maxD: 1).Completed);
    }

    [Fact]
    public void Rows_BreakBetweenPairedAndOneSidedBytesAndAtWidth()
    {
        // Four deletes against one insert: one Modified pair, then three one-sided deletes.
        var a = new byte[] { 10, 11, 12, 13, 14, 15, 16, 17, 18 };
        var b = new byte[] { 10, 99, 15, 16, 17, 18 };
        var ops = new[]
        {
            EditOp.Equal, EditOp.Delete, EditOp.Delete, EditOp.Delete, EditOp.Delete, EditOp.Insert,
            EditOp.Equal, EditOp.Equal, EditOp.Equal, EditOp.Equal
        };
        var model = new DiffModel();

        // Trace: 10 matches 10 and 11 pairs with 99 as Modified, filling row 0. Deletes 12 and 13
        // make row (2,-1), and 14 alone makes row (4,-1). The four Equals 15 to 18 against B
        // offsets 2 to 5 then give rows (5,2) and (7,4).
        model.Compute(a, b, ops, bytesPerRow: 2);

        // The one-sided run of three is split at the width and keeps counting A's offset.
        Assert.Equal(
            new (long, long)[] { (0, 0), (2, -1), (4, -1), (5, 2), (7, 4) },
            model.Rows.Select(r => (r.OffsetA, r.OffsetB)));
        Assert.Equal(new[] { DiffStatus.Match, DiffStatus.Modified }, model.Rows[0].Status);
        Assert.Equal(new byte[] { 12, 13 }, model.Rows[1].BytesA);
        // A one-sided delete row reports OffsetB as -1 and zero-fills the B bytes.
        Assert.Equal(new byte[] { 0, 0 }, model.Rows[1].BytesB);
        Assert.Equal(new[] { DiffStatus.Deleted }, model.Rows[2].Status);
        // Five Equal ops are matches, the 11/99 pair is the one modification, and 12, 13 and 14
        // are the deletes.
        Assert.Equal((5, 1, 0, 3), (model.Stats.TotalMatches, model.Stats.TotalModified,
            model.Stats.TotalInserted, model.Stats.TotalDeleted));
    }

    [Fact]
    public void CancelledToken_StopsEngineAndModel()
    {
        using var cts = new CancellationTokenSource();
        // The token is cancelled before any call, so each call must throw even on three-byte
        // inputs.
        cts.Cancel();
        var a = new byte[] { 1, 2, 3 };
        var b = new byte[] { 3, 2, 1 };

        Assert.ThrowsAny<OperationCanceledException>(() =>
            DiffEngine.Compute(a, b, DiffEngine.DefaultMaxEditDistance, cts.Token));
        // LCS of {1,2,3} and {3,2,1} is 1, so the distance is 4 and maxD 1 could not complete.
        // Cancellation still throws here instead of returning an incomplete result.
        Assert.ThrowsAny<OperationCanceledException>(() => DiffEngine.Compute(a, b, 1, cts.Token));
        // The script is built without the token, so only the model's own check can throw.
        Assert.ThrowsAny<OperationCanceledException>(() =>
            new DiffModel().Compute(a, b, DiffEngine.Compute(a, b).Ops, 16, cts.Token));
    }
}
