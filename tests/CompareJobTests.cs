/*
 * Runs the compare pipeline end to end on small temporary files. CompareFiles writes two byte
 * arrays into a fresh temp directory, loads them back, aligns them with DiffEngine, lays out rows
 * with DiffModel and then deletes the directory. The tests check row offsets, per-byte statuses
 * and totals, the positional pairing used when alignment stops at its edit limit, stepping between
 * differing rows, and the loader's refusals.
 */
using TheHexDiff.Models;
using TheHexDiff.Services;
using Xunit;

namespace TheHexDiff.Tests;

/// <summary>
/// One test a job, joined as MainWindow.RunDiffAsync joins the services: both files are loaded
/// from disk, aligned with the same edit limit and laid out 16 bytes a row.
/// </summary>
public class CompareJobTests
{
    /// <summary>
    /// Returns the raw result beside the model so a test can check whether alignment finished as
    /// well as how rows were laid out.
    /// </summary>
    internal static (DiffModel Model, DiffResult Result) CompareFiles(byte[] a, byte[] b,
        int maxD = DiffEngine.DefaultMaxEditDistance)
    {
        var dir = Directory.CreateTempSubdirectory("thehexdiff-");
        try
        {
            var pathA = Path.Combine(dir.FullName, "a.bin");
            var pathB = Path.Combine(dir.FullName, "b.bin");
            File.WriteAllBytes(pathA, a);
            File.WriteAllBytes(pathB, b);

            var dataA = FileLoader.LoadFile(pathA)!;
            var dataB = FileLoader.LoadFile(pathB)!;
            var result = DiffEngine.Compute(dataA, dataB, maxD, CancellationToken.None);
            var model = new DiffModel();
            model.Compute(dataA, dataB, result.Ops, 16, CancellationToken.None);
            // Compute is given only the ops, so the completion flag is copied onto the stats here.
            model.Stats.AlignmentCompleted = result.Completed;
            return (model, result);
        }
        finally
        {
            // Runs even when loading or diffing throws, so no temp directory is left behind.
            dir.Delete(recursive: true);
        }
    }

    /// <summary>
    /// Bytes 0, 1, 2 and so on; every test uses at most 80, so each byte in a sequence is distinct
    /// and cannot match by accident elsewhere.
    /// </summary>
    private static byte[] Sequence(int count) => Enumerable.Range(0, count).Select(i => (byte)i).ToArray();

    [Fact]
    public void Compare_AlignsModifiedInsertedAndDeletedRuns()
    {
        // B changes A[4..5], inserts three bytes after A[20] and drops A[36..39].
        var a = Sequence(48);
        var b = a[..4].Concat(new byte[] { 0xF0, 0xF1 }).Concat(a[6..21])
            .Concat(new byte[] { 0xE0, 0xE1, 0xE2 }).Concat(a[21..36]).Concat(a[40..]).ToArray();

        var (model, result) = CompareFiles(a, b);

        Assert.True(result.Completed);
        // Rows break at each run boundary as well as every 16 bytes: A16..20 ends before the
        // insertion, B21..23 stand alone with OffsetA -1, then A21..35 pairs with B24..38, A36..39
        // are deleted with OffsetB -1, and A40..47 pair with B39..46.
        Assert.Equal(
            new (long, long)[] { (0, 0), (16, 16), (-1, 21), (21, 24), (36, -1), (40, 39) },
            model.Rows.Select(r => (r.OffsetA, r.OffsetB)));
        Assert.Equal(new[] { 16, 5, 3, 15, 4, 8 }, model.Rows.Select(r => r.ColumnCount));
        Assert.Equal(new[] { 4, 5 },
            Enumerable.Range(0, 16).Where(i => model.Rows[0].Status[i] == DiffStatus.Modified));
        Assert.Equal(new byte[] { 0xF0, 0xF1 }, model.Rows[0].BytesB.Skip(4).Take(2));
        Assert.All(model.Rows[2].Status, s => Assert.Equal(DiffStatus.Inserted, s));
        Assert.Equal(new byte[] { 0xE0, 0xE1, 0xE2 }, model.Rows[2].BytesB);
        Assert.All(model.Rows[4].Status, s => Assert.Equal(DiffStatus.Deleted, s));
        Assert.Equal(a[36..40], model.Rows[4].BytesA);
        Assert.All(new[] { 1, 3, 5 }.SelectMany(i => model.Rows[i].Status),
            s => Assert.Equal(DiffStatus.Match, s));
        // 42 matches are the 48 bytes of A less the 2 modified and the 4 deleted.
        Assert.Equal((42, 2, 3, 4), (model.Stats.TotalMatches, model.Stats.TotalModified,
            model.Stats.TotalInserted, model.Stats.TotalDeleted));
    }

    [Fact]
    public void Compare_FilesTooDifferent_FallsBackToPositionalPairing()
    {
        // Every odd byte differs and B has a 16-byte tail, far beyond an edit limit of 4.
        var a = Sequence(64);
        var b = Sequence(80);
        for (int i = 1; i < 64; i += 2) b[i] = 0xFF;

        var (model, result) = CompareFiles(a, b, maxD: 4);

        Assert.False(result.Completed);
        Assert.False(model.Stats.AlignmentCompleted);
        // With the limit exceeded, bytes pair by position, 16 a row, and B's tail from 64 forms an
        // inserted row.
        Assert.Equal(
            new (long, long)[] { (0, 0), (16, 16), (32, 32), (48, 48), (-1, 64) },
            model.Rows.Select(r => (r.OffsetA, r.OffsetB)));
        Assert.All(model.Rows.Take(4), r => Assert.Equal(
            Enumerable.Range(0, 16).Select(i => i % 2 == 0 ? DiffStatus.Match : DiffStatus.Modified),
            r.Status));
        Assert.All(model.Rows[4].Status, s => Assert.Equal(DiffStatus.Inserted, s));
        // 32 even positions match, 32 odd ones differ and B's 16 extra bytes count as inserted.
        Assert.Equal((32, 32, 16, 0), (model.Stats.TotalMatches, model.Stats.TotalModified,
            model.Stats.TotalInserted, model.Stats.TotalDeleted));
    }

    [Fact]
    public void NextAndPrevDiff_StepThroughDifferingRows()
    {
        // Five rows with a changed byte in rows 1 and 3; rows 0, 2 and 4 match.
        var a = Sequence(80);
        var b = (byte[])a.Clone();
        b[20] = 0xAA;
        b[50] = 0xBB;

        var (model, _) = CompareFiles(a, b);

        Assert.Equal(5, model.RowCount);
        // Both searches skip the row they start from and give -1 when none is left; byte 20 lies
        // in row 1, byte 50 in row 3.
        Assert.Equal(1, model.FindNextDiff(0));
        Assert.Equal(3, model.FindNextDiff(1));
        Assert.Equal(-1, model.FindNextDiff(3));
        // Starting at RowCount, one past the last row, lets the backward search consider the final
        // row.
        Assert.Equal(3, model.FindPrevDiff(model.RowCount));
        Assert.Equal(1, model.FindPrevDiff(3));
        Assert.Equal(-1, model.FindPrevDiff(1));
    }

    [Fact]
    public void LoadFile_MissingEmptyOrOversizedPath_GivesNoData()
    {
        var dir = Directory.CreateTempSubdirectory("thehexdiff-");
        try
        {
            var missing = Path.Combine(dir.FullName, "missing.bin");
            Assert.Null(FileLoader.LoadFile(missing));
            Assert.Equal(-1, FileLoader.GetFileSize(missing));
            Assert.Null(FileLoader.LoadFile(string.Empty));
            Assert.Equal(-1, FileLoader.GetFileSize(string.Empty));

            // A sparse file one byte over the limit is refused without being read.
            var large = Path.Combine(dir.FullName, "large.bin");
            using (var fs = File.Create(large)) fs.SetLength(FileLoader.FileSizeMax + 1);
            Assert.Null(FileLoader.LoadFile(large));
            // The size is still reported for a refused file, so an oversized file can be told
            // apart from a missing one, which gives -1.
            Assert.Equal(FileLoader.FileSizeMax + 1, FileLoader.GetFileSize(large));
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }
}
