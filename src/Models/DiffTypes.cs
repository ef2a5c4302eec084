namespace TheHexDiff.Models;

/// <summary>
/// One edit operation in the diff transcript.
/// </summary>
public enum EditOp : byte
{
    /// <summary>
    /// Equal consumes one byte from each file, Insert one from B only, Delete one from A only.
    /// </summary>
    Equal,
    Insert,
    Delete
}

/// <summary>
/// Status of a single byte within a row.
/// </summary>
public enum DiffStatus : byte
{
    Match,
    Modified,
    Inserted,
    Deleted,
    /// <summary>
    /// DiffModel never assigns Gap.
    /// </summary>
    Gap
}

/// <summary>
/// Raw diff result from Myers algorithm.
/// </summary>
public sealed class DiffResult
{
    public EditOp[] Ops { get; set; } = Array.Empty<EditOp>();
    /// <summary>
    /// False when the result came from the positional fallback instead of a minimal alignment.
    /// </summary>
    public bool Completed { get; set; }
}
