/*
 * Turns an edit script for two byte arrays into display rows of paired bytes and counts matched,
 * modified, inserted and deleted bytes. Compute first coalesces the script into ops that carry a
 * position in each array, pairing runs of deletes and inserts as modified bytes. It then fills
 * rows of up to bytesPerRow columns and starts a new row whenever the op switches between
 * inserted, deleted and paired. Each Compute call clears earlier rows and stats. FindNextDiff and
 * FindPrevDiff then scan the finished rows.
 */
using TheHexDiff.Models;

namespace TheHexDiff.Services;

public sealed class DiffModel
{
    private readonly List<AlignedRow> _rows = new();
    private int _bytesPerRow = 16;

    public IReadOnlyList<AlignedRow> Rows => _rows;
    public DiffStats Stats { get; private set; } = new();
    public int RowCount => _rows.Count;
    public int BytesPerRow => _bytesPerRow;

    public void Clear()
    {
        _rows.Clear();
        Stats = new DiffStats();
    }

    /// <summary>
    /// The script may hold at most dataA.Length Equal-plus-Delete ops and at most dataB.Length
    /// Equal-plus-Insert ops, or indexing into the arrays throws.
    /// </summary>
    public void Compute(byte[] dataA, byte[] dataB, EditOp[] ops, int bytesPerRow = 16,
                        CancellationToken ct = default)
    {
        Clear();
        _bytesPerRow = bytesPerRow;

        // Phase 1: coalesce adjacent delete/insert into modify
        var coalesced = Coalesce(ops, dataA.Length, dataB.Length);

        // Phase 2: emit aligned rows
        var currentRow = new AlignedRow();
        bool rowStarted = false;

        for (int i = 0; i < coalesced.Count; i++)
        {
            if ((i & 0x3FF) == 0) ct.ThrowIfCancellationRequested();

            var op = coalesced[i];

            // Check if we need to start a new row (direction changed)
            if (rowStarted && currentRow.ColumnCount > 0)
            {
                var cur = currentRow.Status[currentRow.Status.Count - 1];
                bool wasIns = cur == DiffStatus.Inserted;
                bool wasDel = cur == DiffStatus.Deleted;
                bool isIns = op.Status == DiffStatus.Inserted;
                bool isDel = op.Status == DiffStatus.Deleted;

                // Match and Modified count as one kind and share rows; for example, Match, Match,
                // Deleted closes a two-column row and the Deleted byte opens a new one.
                if (wasIns != isIns || wasDel != isDel)
                {
                    EmitRow(currentRow);
                    currentRow = new AlignedRow();
                    rowStarted = false;
                }
            }

            if (currentRow.ColumnCount >= _bytesPerRow)
            {
                EmitRow(currentRow);
                currentRow = new AlignedRow();
                rowStarted = false;
            }

            if (!rowStarted)
            {
                // Offsets come from the row's first op, and a side with no byte gets -1; rows
                // never mix inserted or deleted columns with other kinds, so the -1 holds for the
                // whole row.
                currentRow.OffsetA = op.Status == DiffStatus.Inserted ? -1 : op.IndexA;
                currentRow.OffsetB = op.Status == DiffStatus.Deleted ? -1 : op.IndexB;
                rowStarted = true;
            }

            switch (op.Status)
            {
                case DiffStatus.Match:
                case DiffStatus.Modified:
                    currentRow.BytesA.Add(dataA[op.IndexA]);
                    currentRow.BytesB.Add(dataB[op.IndexB]);
                    break;
                case DiffStatus.Deleted:
                    currentRow.BytesA.Add(dataA[op.IndexA]);
                    // The missing side gets a 0 placeholder so both byte lists stay as long as
                    // Status; the status, not the 0, marks the column as empty.
                    currentRow.BytesB.Add(0);
                    break;
                case DiffStatus.Inserted:
                    currentRow.BytesA.Add(0);
                    currentRow.BytesB.Add(dataB[op.IndexB]);
                    break;
            }

            currentRow.Status.Add(op.Status);
            currentRow.ColumnCount++;

            switch (op.Status)
            {
                case DiffStatus.Match:
                    Stats.TotalMatches++;
                    break;
                case DiffStatus.Modified:
                    Stats.TotalModified++;
                    break;
                case DiffStatus.Deleted:
                    Stats.TotalDeleted++;
                    break;
                case DiffStatus.Inserted:
                    Stats.TotalInserted++;
                    break;
            }
        }

        // Flushes the last partial row; an empty script produces no rows.
        if (currentRow.ColumnCount > 0)
            EmitRow(currentRow);
    }

    /// <summary>
    /// Searches strictly after fromRow and returns -1 if no later row has a non-Match column; pass
    /// -1 to start at row 0.
    /// </summary>
    public int FindNextDiff(int fromRow)
    {
        for (int i = fromRow + 1; i < _rows.Count; i++)
        {
            if (RowHasDiff(_rows[i])) return i;
        }
        return -1;
    }

    /// <summary>
    /// Searches strictly before fromRow and returns -1 if none is found; pass RowCount to include
    /// the last row.
    /// </summary>
    public int FindPrevDiff(int fromRow)
    {
        for (int i = fromRow - 1; i >= 0; i--)
        {
            if (RowHasDiff(_rows[i])) return i;
        }
        return -1;
    }

    private void EmitRow(AlignedRow row) => _rows.Add(row);

    private static bool RowHasDiff(AlignedRow row) =>
        row.Status.Any(s => s != DiffStatus.Match);

    /// <summary>
    /// Walks the script while tracking the next index into each array; for example, Equal, Delete,
    /// Delete, Insert, Equal gives Match(0,0), Modified(1,1), Deleted(2,2), Match(3,2).
    /// </summary>
    private static List<CoalescedOp> Coalesce(EditOp[] ops, int sizeA, int sizeB)
    {
        var result = new List<CoalescedOp>(ops.Length);
        int ai = 0, bi = 0;
        int i = 0;

        while (i < ops.Length)
        {
            if (ops[i] == EditOp.Equal)
            {
                result.Add(new CoalescedOp(DiffStatus.Match, ai, bi));
                ai++; bi++;
                i++;
                continue;
            }

            // Collect consecutive non-equal ops and pair them for Modified
            int pendingDelete = 0, pendingInsert = 0;

            int j = i;
            while (j < ops.Length && ops[j] != EditOp.Equal)
            {
                if (ops[j] == EditOp.Delete)
                    pendingDelete++;
                else
                    pendingInsert++;
                j++;
            }

            // Pair min(del,ins) as Modified, rest as Deleted/Inserted
            int modified = Math.Min(pendingDelete, pendingInsert);

            for (int k = 0; k < modified; k++)
            {
                result.Add(new CoalescedOp(DiffStatus.Modified, ai, bi));
                ai++; bi++;
            }
            for (int k = modified; k < pendingDelete; k++)
            {
                result.Add(new CoalescedOp(DiffStatus.Deleted, ai, bi));
                ai++;
            }
            for (int k = modified; k < pendingInsert; k++)
            {
                // Inserted ops still carry ai, the current position in A, but Compute never reads
                // it for them.
                result.Add(new CoalescedOp(DiffStatus.Inserted, ai, bi));
                bi++;
            }

            i = j;
        }

        return result;
    }

    private readonly record struct CoalescedOp(DiffStatus Status, int IndexA, int IndexB);
}
