/*
 * Renders small receipt documents through the IReceiptRenderer that the print registration puts in
 * a fresh service container, then decodes the returned image into a bitmap so its pixels can be
 * measured. Render builds each document from a paper width and a list of elements and blocks on
 * the async call. Ink finds the horizontal extent of dark pixels. The tests compare that extent
 * with the paper width, the padding, the alignment anchors and the table column bounds, and check
 * right-to-left shaping and the two inputs that are rejected.
 */
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using Valtetec.Kiosk.Common.Contracts.Print.Enums;
using Valtetec.Kiosk.Common.Contracts.Print.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Print.Models.Document;
using Valtetec.Kiosk.Print.Errors;
using Valtetec.Kiosk.Print.Extensions;

namespace Valtetec.Kiosk.Tests.Print;

public class ReceiptRendererTests
{
    /// <summary>
    /// Every render uses this font file, so these tests need it at this path on the machine that
    /// runs them; the rejection test sets it against a path that does not exist.
    /// </summary>
    private const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    /// <summary>
    /// Resolved once and shared by every test in the class, so all tests measure the same
    /// registered renderer.
    /// </summary>
    private static readonly IReceiptRenderer Renderer =
        new ServiceCollection().AddLogging().AddValtetecPrint().BuildServiceProvider().GetRequiredService<IReceiptRenderer>();

    /// <summary>
    /// RenderToImageAsync yields encoded image bytes that SKBitmap.Decode turns back into pixels;
    /// passing 0 sets PaperWidth to zero, which the width test shows falls back to 384.
    /// </summary>
    private static SKBitmap Render(int paperWidth, params ReceiptElement[] elements) =>
        SKBitmap.Decode(Renderer.RenderToImageAsync(new ReceiptDocument { PaperWidth = paperWidth, Elements = [.. elements] }, Font).Result);

    /// <summary>Leftmost and rightmost columns holding a dark pixel.</summary>
    private static (int Left, int Right) Ink(SKBitmap bitmap)
    {
        // Starts from an inverted range, so a bitmap with no ink returns (int.MaxValue, -1) and
        // fails every range assertion that reads it.
        var (left, right) = (int.MaxValue, -1);
        for (var y = 0; y < bitmap.Height; y++)
        for (var x = 0; x < bitmap.Width; x++)
        {
            // A pixel counts as ink only when its red channel is below 128, which treats the
            // output as dark drawing on a light background.
            if (bitmap.GetPixel(x, y).Red >= 128) continue;
            left = Math.Min(left, x);
            right = Math.Max(right, x);
        }

        return (left, right);
    }

    /// <summary>
    /// One line of text shows that a set width of 300 is kept exactly, that a width of 0 becomes
    /// 384, and that a single line gives a height of 80.
    /// </summary>
    [Fact]
    public void Receipt_is_drawn_at_the_paper_width_and_a_missing_width_takes_the_default()
    {
        using var narrow = Render(300, new TextElement { Text = "A" });
        using var unset = Render(0, new TextElement { Text = "A" });

        Assert.Equal(300, narrow.Width);
        Assert.Equal(384, unset.Width);
        Assert.Equal(80, narrow.Height);
    }

    [Fact]
    public void Long_text_wraps_inside_the_padding_and_grows_the_receipt()
    {
        // Thirty copies of one Persian word, joined by spaces, are far wider than a 384-dot line,
        // so the renderer has to break them.
        var words = string.Join(' ', Enumerable.Repeat("پرداخت", 30));
        using var oneLine = Render(384, new TextElement { Text = "پرداخت" });
        using var wrapped = Render(384, new TextElement { Text = words, Alignment = ReceiptAlignment.Right });

        // A height above three single-line heights shows the text really wrapped onto several
        // lines.
        Assert.True(wrapped.Height > oneLine.Height * 3);
        var (left, right) = Ink(wrapped);
        // With padding of 16 on a 384 line, right-aligned ink should end at or before 384 - 16 =
        // 368, and no wrapped line may start left of 16.
        Assert.InRange(left, 16, 100);
        Assert.InRange(right, 360, 368);
    }

    /// <summary>
    /// The anchors are the left padding (16), the paper width less the padding (384 - 16 = 368) and
    /// half the paper (192); center is judged by the ink midpoint, so ink from 170 to 214 gives
    /// 192, within the 4-dot tolerance.
    /// </summary>
    [Theory]
    [InlineData(ReceiptAlignment.Left, 16)]
    [InlineData(ReceiptAlignment.Right, 368)]
    [InlineData(ReceiptAlignment.Center, 192)]
    public void Text_is_anchored_by_its_alignment(ReceiptAlignment alignment, int anchor)
    {
        using var bitmap = Render(384, new TextElement { Text = "سلام", Alignment = alignment });

        var (left, right) = Ink(bitmap);
        var edge = alignment switch
        {
            ReceiptAlignment.Left => left,
            ReceiptAlignment.Right => right,
            _ => (left + right) / 2,
        };
        Assert.InRange(edge, anchor - 4, anchor + 4);
    }

    [Fact]
    public void Table_lays_the_first_column_out_on_the_right()
    {
        // In the first render only the first cell holds text and in the second only the last cell;
        // the first column lying rightmost shows the table is laid out right to left.
        using var first = Render(384, new TableElement { Rows = [["88", "", ""]] });
        using var last = Render(384, new TableElement { Rows = [["", "", "88"]] });

        // Three columns of 117 dots from x = 16; cells are right-aligned inside their column.
        Assert.InRange(Ink(first).Left, 250, 368);
        // The last column spans 16 to 133, so its right-aligned text must end inside it.
        Assert.InRange(Ink(last).Right, 16, 133);
    }

    [Fact]
    public void Persian_letters_join_and_the_line_reads_right_to_left()
    {
        // Zero-width non-joiners between the letters keep them apart, so the two renders differ in
        // width only if shaping joins the plain run.
        using var joined = Render(384, new TextElement { Text = "ببب", Alignment = ReceiptAlignment.Left });
        using var apart = Render(384, new TextElement { Text = "ب\u200Cب\u200Cب", Alignment = ReceiptAlignment.Left });
        // With left alignment both runs start at the same x, so a different right edge means a
        // different drawn width.
        Assert.NotEqual(Ink(joined).Right, Ink(apart).Right);

        // In a right-to-left line the Latin word written last is drawn leftmost.
        using var mixed = Render(384, new TextElement { Text = "سلام ABC", Alignment = ReceiptAlignment.Left });
        // The Latin word alone, left-aligned, marks where it should sit; the mixed line must put
        // the same pixels in that strip.
        using var latin = Render(384, new TextElement { Text = "ABC", Alignment = ReceiptAlignment.Left });
        var end = Ink(latin).Right + 1;
        // Compares every pixel up to and including the Latin word's rightmost ink column, so the
        // Persian word must be drawn entirely to its right.
        for (var y = 0; y < latin.Height; y++)
        for (var x = 0; x < end; x++)
            Assert.Equal(latin.GetPixel(x, y), mixed.GetPixel(x, y));
    }

    [Fact]
    public void Missing_font_and_empty_document_are_rejected()
    {
        // A valid one-element document, so that only the font path can cause the failure.
        var document = new ReceiptDocument { Elements = [new TextElement { Text = "A" }] };

        // Assert.ThrowsAsync returns a task; .Result gives the exception, whose ErrorCode tells
        // which check failed.
        Assert.Equal(PrinterErrorCode.FontMissing,
            Assert.ThrowsAsync<PrinterException>(() => Renderer.RenderToImageAsync(document, "/nonexistent.ttf")).Result.ErrorCode);
        // A document with no elements and a font that exists, so emptiness is the only fault.
        Assert.Equal(PrinterErrorCode.InvalidReceiptDocument,
            Assert.ThrowsAsync<PrinterException>(() => Renderer.RenderToImageAsync(new ReceiptDocument(), Font)).Result.ErrorCode);
    }
}
