/*
 * Draws a side-by-side hex and ASCII comparison of two byte sequences onto a Win2D canvas hosted
 * in a scroll viewer. SetModel stores the aligned rows, resizes the canvas and requests a redraw.
 * The Draw handler measures the monospace font once, then paints only the rows that overlap the
 * visible viewport, each as an A panel and a B panel. Each byte's status is remapped per panel, so
 * bytes that exist only on the other side show as gaps, and that status picks the text and
 * highlight colours. The canvas size depends on the measured character width, so it is not set
 * until the first draw has run.
 */
using System;
using System.Globalization;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using TheHexDiff.Models;
using TheHexDiff.Services;
using Windows.Foundation;
using Windows.UI;

namespace TheHexDiff.Views;

public sealed partial class HexDiffView : UserControl
{
    private const float PaddingLeft = 8;
    private const float PaddingTop = 4;
    private const float SeparatorWidth = 24;
    /// <summary>
    /// These layout widths are counted in character cells and become pixels only when multiplied by
    /// the measured _charWidth.
    /// </summary>
    private const int OffsetChars = 8;
    private const int OffsetSepChars = 3;
    private const int HexAsciiSepChars = 2;
    private const float HexFontSize = 13;
    private const string HexFontFamily = "Consolas";

    // Colors
    private static readonly Color BgColor = Color.FromArgb(255, 38, 38, 46);
    private static readonly Color MatchColor = Color.FromArgb(255, 217, 217, 217);
    private static readonly Color ModifiedColor = Color.FromArgb(255, 255, 214, 0);
    private static readonly Color InsertedColor = Color.FromArgb(255, 102, 222, 102);
    private static readonly Color DeletedColor = Color.FromArgb(255, 255, 102, 102);
    private static readonly Color GapColor = Color.FromArgb(128, 128, 128, 128);
    private static readonly Color ModifiedBg = Color.FromArgb(38, 255, 214, 0);
    private static readonly Color InsertedBg = Color.FromArgb(38, 51, 204, 51);
    private static readonly Color DeletedBg = Color.FromArgb(38, 230, 51, 51);
    private static readonly Color GapBg = Color.FromArgb(20, 128, 128, 128);
    private static readonly Color DividerColor = Color.FromArgb(255, 80, 80, 90);

    /// <summary>
    /// A null model, or one with no rows, makes the draw handler show a placeholder prompt instead
    /// of rows.
    /// </summary>
    private DiffModel? _model;
    private float _charWidth;
    private float _charHeight;
    /// <summary>
    /// This stays zero until the first draw measures the font, so ScrollRow and ScrollToRow check
    /// it before dividing or multiplying by it.
    /// </summary>
    private float _rowHeight;
    private bool _fontMeasured;

    public HexDiffView()
    {
        InitializeComponent();
        // Canvas_Draw paints only the rows inside the viewport, so every scroll needs a redraw.
        ScrollViewer.ViewChanged += (s, e) => Canvas.Invalidate();
    }

    public void SetModel(DiffModel? model)
    {
        _model = model;
        // This is a no-op if no draw has measured the font yet; Canvas_Draw calls it again once
        // the size can be computed.
        UpdateContentSize();
        Canvas.Invalidate();
    }

    /// <summary>
    /// The vertical offset is divided by the row height and truncated, so an offset of 170 with
    /// 17-px rows gives row 10.
    /// </summary>
    public int ScrollRow => _rowHeight > 0 ? (int)(ScrollViewer.VerticalOffset / _rowHeight) : 0;

    public void ScrollToRow(int row)
    {
        if (_rowHeight > 0)
            ScrollViewer.ChangeView(null, row * _rowHeight, null, disableAnimation: true);
    }

    private void MeasureFont(CanvasDrawingSession ds)
    {
        if (_fontMeasured) return;
        using var fmt = new CanvasTextFormat { FontFamily = HexFontFamily, FontSize = HexFontSize };
        // Measuring a single "M" is enough because the font is monospaced, so every hex digit and
        // ASCII cell shares this width; the 1000x100 box only needs to be large enough not to wrap
        // it.
        using var layout = new CanvasTextLayout(ds, "M", fmt, 1000, 100);
        _charWidth = (float)layout.LayoutBoundsIncludingTrailingWhitespace.Width;
        _charHeight = (float)layout.LayoutBoundsIncludingTrailingWhitespace.Height;
        _rowHeight = _charHeight + 4; // 4px line padding
        _fontMeasured = true;
    }

    private void UpdateContentSize()
    {
        if (!_fontMeasured || _model == null) return;
        var bpr = _model.BytesPerRow;
        // Per panel: offset(8) + separator(3) + hex(bpr*3-1) + hexAsciiSep(2) + ascii(bpr)
        var panelWidth = (OffsetChars + OffsetSepChars + (bpr * 3 - 1) + HexAsciiSepChars + bpr) * _charWidth;
        // Left padding is counted twice and both panels are added, plus the gap between them; with
        // 16 bytes per row each panel is 8+3+47+2+16 = 76 characters wide.
        var totalWidth = PaddingLeft * 2 + panelWidth * 2 + SeparatorWidth;
        var totalHeight = _model.RowCount * _rowHeight + PaddingTop * 2;
        // The 100-px floor keeps the canvas tall enough for the placeholder text when the model
        // has no rows.
        totalHeight = Math.Max(totalHeight, 100);

        Canvas.Width = totalWidth;
        Canvas.Height = totalHeight;
    }

    private void Canvas_Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var ds = args.DrawingSession;
        MeasureFont(ds);
        UpdateContentSize();

        using var fmt = new CanvasTextFormat { FontFamily = HexFontFamily, FontSize = HexFontSize };

        if (_model == null || _model.RowCount == 0)
        {
            ds.DrawText("Drop or open two files to compare", PaddingLeft, PaddingTop, MatchColor, fmt);
            return;
        }

        var bpr = _model.BytesPerRow;
        var panelWidth = (OffsetChars + OffsetSepChars + (bpr * 3 - 1) + HexAsciiSepChars + bpr) * _charWidth;
        var panelAStartX = PaddingLeft;
        var panelBStartX = PaddingLeft + panelWidth + SeparatorWidth;
        // The divider sits 12 px into the 24-px SeparatorWidth gap, which is the middle of the
        // space between the panels.
        var separatorX = PaddingLeft + panelWidth + 12;

        var scrollY = (float)ScrollViewer.VerticalOffset;
        // Despite its name, this holds the viewport's bottom edge in canvas coordinates, not the
        // viewport's height.
        var viewHeight = scrollY + (float)ScrollViewer.ViewportHeight;

        for (int i = 0; i < _model.RowCount; i++)
        {
            var y = PaddingTop + i * _rowHeight;
            // Rows lie at increasing y, so rows wholly above the viewport are skipped, and the
            // loop can stop at the first row starting below it.
            if (y + _rowHeight < scrollY) continue;
            if (y > viewHeight) break;

            DrawRow(ds, fmt, _model.Rows[i], bpr, panelAStartX, panelBStartX, y);
        }

        // Center divider
        ds.DrawLine(separatorX, 0, separatorX, (float)Canvas.Height, DividerColor, 1f);
    }

    private void DrawRow(CanvasDrawingSession ds, CanvasTextFormat fmt, AlignedRow row, int bpr,
        float panelAX, float panelBX, float y)
    {
        DrawPanel(ds, fmt, row, bpr, panelAX, y, isB: false);
        DrawPanel(ds, fmt, row, bpr, panelBX, y, isB: true);
    }

    private void DrawPanel(CanvasDrawingSession ds, CanvasTextFormat fmt, AlignedRow row, int bpr,
        float startX, float y, bool isB)
    {
        // A negative offset means this side has no bytes on the row, so dashes in the gap colour
        // replace the address.
        var offset = isB ? row.OffsetB : row.OffsetA;
        var x = startX;

        // Offset
        if (offset >= 0)
            ds.DrawText(offset.ToString("X8", CultureInfo.InvariantCulture), x, y, MatchColor, fmt);
        else
            ds.DrawText("--------", x, y, GapColor, fmt);
        x += OffsetChars * _charWidth;

        // Offset separator
        ds.DrawText(" │ ", x, y, Color.FromArgb(255, 100, 100, 110), fmt);
        x += OffsetSepChars * _charWidth;

        // Hex values
        var hexStartX = x;
        for (int i = 0; i < bpr; i++)
        {
            // Each byte takes three cells, two hex digits and a spacer, so byte 5 starts 15
            // character widths after hexStartX.
            var cx = hexStartX + i * 3 * _charWidth;
            // Columns at or beyond ColumnCount, as on a short final row, are left blank.
            if (i < row.ColumnCount)
            {
                var status = GetEffectiveStatus(row.Status[i], isB);
                var b = isB ? row.BytesB[i] : row.BytesA[i];
                DrawHexByte(ds, fmt, cx, y, b, status);
            }
        }
        // The jump spans all bpr slots whatever ColumnCount is, so the ASCII column starts at the
        // same x on every row; 3*bpr-1 leaves out the spacer after the last byte.
        x = hexStartX + (3 * bpr - 1) * _charWidth + HexAsciiSepChars * _charWidth;

        // ASCII
        for (int i = 0; i < bpr; i++)
        {
            if (i < row.ColumnCount)
            {
                var status = GetEffectiveStatus(row.Status[i], isB);
                var b = isB ? row.BytesB[i] : row.BytesA[i];
                DrawAsciiChar(ds, fmt, x, y, b, status);
            }
            // The advance happens even for empty columns, keeping the cells aligned.
            x += _charWidth;
        }
    }

    /// <summary>
    /// Map the row status to "what this panel shows". For the A panel, Inserted
    /// rows should appear as gaps (the bytes only exist in B). For the B panel,
    /// Deleted rows should appear as gaps.
    /// </summary>
    private static DiffStatus GetEffectiveStatus(DiffStatus status, bool isB)
    {
        if (!isB && status == DiffStatus.Inserted) return DiffStatus.Gap;
        if (isB && status == DiffStatus.Deleted) return DiffStatus.Gap;
        return status;
    }

    private void DrawHexByte(CanvasDrawingSession ds, CanvasTextFormat fmt,
        float x, float y, byte b, DiffStatus status)
    {
        // Background highlight
        if (status != DiffStatus.Match)
        {
            var bgColor = GetBgColor(status);
            // The highlight covers only the two digit cells and not the spacer, so neighbouring
            // changed bytes show separate blocks.
            ds.FillRectangle(x, y, _charWidth * 2, _rowHeight, bgColor);
        }

        var fgColor = GetFgColor(status);
        var text = status == DiffStatus.Gap ? "__" : b.ToString("X2", CultureInfo.InvariantCulture);
        ds.DrawText(text, x, y, fgColor, fmt);
    }

    private void DrawAsciiChar(CanvasDrawingSession ds, CanvasTextFormat fmt,
        float x, float y, byte b, DiffStatus status)
    {
        if (status != DiffStatus.Match)
        {
            var bgColor = GetBgColor(status);
            ds.FillRectangle(x, y, _charWidth, _rowHeight, bgColor);
        }

        var fgColor = GetFgColor(status);
        string text;
        if (status == DiffStatus.Gap)
            text = " ";
        else if (b >= 32 && b <= 126)
            text = ((char)b).ToString();
        else
            text = "·";

        ds.DrawText(text, x, y, fgColor, fmt);
    }

    private static Color GetFgColor(DiffStatus status) => status switch
    {
        DiffStatus.Match => MatchColor,
        DiffStatus.Modified => ModifiedColor,
        DiffStatus.Inserted => InsertedColor,
        DiffStatus.Deleted => DeletedColor,
        DiffStatus.Gap => GapColor,
        _ => MatchColor,
    };

    /// <summary>
    /// Match maps to a fully transparent colour, although both draw helpers skip the fill for Match
    /// entirely.
    /// </summary>
    private static Color GetBgColor(DiffStatus status) => status switch
    {
        DiffStatus.Modified => ModifiedBg,
        DiffStatus.Inserted => InsertedBg,
        DiffStatus.Deleted => DeletedBg,
        DiffStatus.Gap => GapBg,
        _ => Color.FromArgb(0, 0, 0, 0),
    };
}
