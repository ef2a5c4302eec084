/*
 * Holds one row of two byte sequences side by side, with a status per column, plus totals for a
 * whole diff; an offset of -1 means that side has no byte.
 */
namespace TheHexDiff.Models;

public sealed class AlignedRow
{
    public long OffsetA { get; set; } = -1;
    public long OffsetB { get; set; } = -1;
    public int ColumnCount { get; set; }
    public List<byte> BytesA { get; } = new();
    public List<byte> BytesB { get; } = new();
    public List<DiffStatus> Status { get; } = new();
}

public sealed class DiffStats
{
    public long TotalMatches { get; set; }
    public long TotalModified { get; set; }
    public long TotalInserted { get; set; }  // bytes added in B
    public long TotalDeleted { get; set; }   // bytes removed from A
    public bool AlignmentCompleted { get; set; } = true;
}
