/*
 * Renders a receipt document into a PNG image with SkiaSharp. It loads a font file and reads the
 * document's elements and their settings by reflection over several candidate property names. It
 * then measures the total height and draws onto a white bitmap sized from that height. Measuring
 * and drawing are two passes over the same element list, and each draw method returns the height
 * it used so DrawDocument stacks elements the same way MeasureDocumentHeight summed them.
 * Right-to-left script is reshaped before it is both measured and drawn, and render problems are
 * reported as PrinterException carrying a FontMissing, InvalidReceiptDocument or RenderFailed
 * code.
 */
using Microsoft.Extensions.Logging;
using Valtetec.Kiosk.Common.Contracts.Print.Enums;
using Valtetec.Kiosk.Common.Contracts.Print.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Print.Models.Document;
using Valtetec.Kiosk.Print.Errors;
using SkiaSharp;

namespace Valtetec.Kiosk.Print.DocumentBuilder;

/// <summary>
/// Holds no state apart from the logger: every helper is static, and each call to
/// RenderToImageAsync creates and disposes its own typeface, bitmap, canvas and paints.
/// </summary>
public sealed class SkiaReceiptRenderer : IReceiptRenderer
{
    /// <summary>
    /// All layout values are pixels of the output bitmap; 384 is the image width used when the
    /// document supplies none or a non-positive one.
    /// </summary>
    private const int DefaultPaperWidth = 384;
    private const int DefaultHorizontalPadding = 16;
    private const int DefaultVerticalPadding = 16;
    private const int DefaultFontSize = 24;
    /// <summary>
    /// Added after every element in both passes, used as the minimum extra on a text element's
    /// height, and used as the offset of a line element's stroke.
    /// </summary>
    private const int DefaultLineGap = 6;
    /// <summary>
    /// Floor on the final image height, applied after the vertical padding is added.
    /// </summary>
    private const int MinimumReceiptHeight = 80;
    /// <summary>
    /// Also serves as the gap below images and the inset of table cell text from the column edge.
    /// </summary>
    private const int TableCellPadding = 8;
    private readonly ILogger<SkiaReceiptRenderer> _logger;

    public SkiaReceiptRenderer(
        ILogger<SkiaReceiptRenderer> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Checks its inputs before doing any Skia work, then runs fully synchronously and wraps the
    /// bytes in a completed task. The font path is checked before elements are read, so a missing
    /// font is reported even when the document is empty.
    /// </summary>
    public Task<byte[]> RenderToImageAsync(
        ReceiptDocument document,
        string fontFilePath)
    {
        ArgumentNullException.ThrowIfNull(document);

        if (string.IsNullOrWhiteSpace(fontFilePath))
        {
            throw new PrinterException(
                PrinterErrorCode.FontMissing,
                "Receipt font file path is required.");
        }

        // A blank path and a nonexistent file both map to FontMissing, the same code used below
        // when Skia cannot load a file that does exist.
        if (!File.Exists(fontFilePath))
        {
            throw new PrinterException(
                PrinterErrorCode.FontMissing,
                $"Receipt font file was not found. Path: {fontFilePath}");
        }

        // Elements come from the first of Elements, Items, Lines or Content that exists on the
        // document, and null entries are dropped, so a list holding only nulls also counts as
        // empty.
        var elements = GetElements(document);

        if (elements.Count == 0)
        {
            throw new PrinterException(
                PrinterErrorCode.InvalidReceiptDocument,
                "Receipt document does not contain any printable elements.");
        }

        // Width is also read by reflection. A missing property or an unparseable value yields 384,
        // and an explicit zero or negative value is replaced just below.
        var paperWidth = GetIntProperty(
            document,
            ["PaperWidth", "Width", "PageWidth"],
            defaultValue: DefaultPaperWidth);

        if (paperWidth <= 0)
        {
            paperWidth = DefaultPaperWidth;
        }

        _logger.LogInformation(
            "Receipt rendering requested. Elements={ElementCount}, PaperWidth={PaperWidth}, FontPath={FontPath}",
            elements.Count,
            paperWidth,
            fontFilePath);

        try
        {
            // Every paint created during measuring and drawing uses this typeface, so it must
            // outlive both passes; its using scope ends only when the method returns.
            using var typeface = SKTypeface.FromFile(fontFilePath);

            if (typeface is null)
            {
                throw new PrinterException(
                    PrinterErrorCode.FontMissing,
                    $"Receipt font could not be loaded. Path: {fontFilePath}");
            }

            // Padding is taken from both sides: the default 384 leaves 352 pixels for wrapping
            // text, splitting tables into columns and capping image width. A paper width of 32 or
            // less leaves no room and is rejected.
            var contentWidth = paperWidth - (DefaultHorizontalPadding * 2);

            if (contentWidth <= 0)
            {
                throw new PrinterException(
                    PrinterErrorCode.InvalidReceiptDocument,
                    $"Receipt paper width '{paperWidth}' is too small.");
            }

            // The measuring pass must match the drawing pass because the bitmap cannot grow once
            // it is created. Anything drawn below its bottom edge is clipped.
            var measuredHeight = MeasureDocumentHeight(
                elements,
                typeface,
                contentWidth);

            // Sixteen pixels are added above and below the content, with an 80 pixel floor: a
            // measured height of 40 gives 40 + 32 = 72, which is raised to 80.
            var outputHeight = Math.Max(
                MinimumReceiptHeight,
                measuredHeight + (DefaultVerticalPadding * 2));

            _logger.LogInformation(
                "Receipt measured. PaperWidth={PaperWidth}, MeasuredHeight={MeasuredHeight}, FinalHeight={FinalHeight}",
                paperWidth,
                measuredHeight,
                outputHeight);

            using var bitmap = new SKBitmap(
                new SKImageInfo(
                    paperWidth,
                    outputHeight,
                    SKColorType.Bgra8888,
                    SKAlphaType.Premul));

            using var canvas = new SKCanvas(bitmap);
            // Painting the whole bitmap white gives every pixel an opaque background first, since
            // elements only draw black strokes, text and images on top of it.
            canvas.Clear(SKColors.White);

            DrawDocument(
                canvas,
                elements,
                typeface,
                paperWidth,
                contentWidth);

            // The finished bitmap is wrapped as an image and encoded to PNG. ToArray copies the
            // encoded data into a managed array before the using scopes dispose the Skia objects.
            using var image = SKImage.FromBitmap(bitmap);
            using var encodedData = image.Encode(
                SKEncodedImageFormat.Png,
                quality: 100);

            var bytes = encodedData.ToArray();

            if (bytes.Length == 0)
            {
                throw new PrinterException(
                    PrinterErrorCode.RenderFailed,
                    "Receipt renderer produced empty image data.");
            }

            _logger.LogInformation(
                "Receipt rendering completed. Elements={ElementCount}, Width={Width}, Height={Height}, ImageBytes={ImageBytes}",
                elements.Count,
                paperWidth,
                outputHeight,
                bytes.Length);

            return Task.FromResult(bytes);
        }
        catch (PrinterException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Receipt rendering failed. Elements={ElementCount}, PaperWidth={PaperWidth}",
                elements.Count,
                paperWidth);

            throw new PrinterException(
                PrinterErrorCode.RenderFailed,
                "Failed to render receipt document.",
                exception);
        }
    }

    /// <summary>
    /// Adds each element's height plus a 6 pixel gap after every element, the last one included,
    /// which is the same advance DrawDocument applies per element.
    /// </summary>
    private static int MeasureDocumentHeight(
        IReadOnlyList<object> elements,
        SKTypeface typeface,
        int contentWidth)
    {
        var height = 0;

        foreach (var element in elements)
        {
            height += MeasureElementHeight(
                element,
                typeface,
                contentWidth);

            height += DefaultLineGap;
        }

        return height;
    }

    private static int MeasureElementHeight(
        object element,
        SKTypeface typeface,
        int contentWidth)
    {
        // Dispatches on the element's runtime type. Lines take a fixed 12 pixels, matching what
        // DrawLineElement returns, and any element type not listed gets a fixed 30.
        return element switch
        {
            TextElement textElement =>
                MeasureTextElement(
                    textElement,
                    typeface,
                    contentWidth),

            LineElement _ =>
                12,

            SpacerElement spacerElement =>
                MeasureSpacerElement(spacerElement),

            TableElement tableElement =>
                MeasureTableElement(
                    tableElement,
                    typeface,
                    contentWidth),

            ImageElement imageElement =>
                MeasureImageElement(
                    imageElement,
                    contentWidth),

            _ =>
                30
        };
    }

    /// <summary>
    /// Reads text, size and boldness the same way DrawTextElement does and wraps with an identical
    /// paint, so both passes see the same line count. The result is the larger of font size plus
    /// gap and line count times line height. For example, size 24 with a 33 pixel line height and
    /// three lines gives max(30, 99) = 99. Blank text still counts as one line.
    /// </summary>
    private static int MeasureTextElement(
        TextElement element,
        SKTypeface typeface,
        int contentWidth)
    {
        var text = GetStringProperty(
            element,
            ["Text", "Value", "Content"],
            defaultValue: string.Empty);

        var fontSize = GetIntProperty(
            element,
            ["FontSize", "Size"],
            defaultValue: DefaultFontSize);

        var isBold = GetBoolProperty(
            element,
            ["Bold", "IsBold"],
            defaultValue: false);

        using var paint = CreateTextPaint(
            typeface,
            fontSize,
            isBold);

        var lines = WrapReceiptText(
            text,
            paint,
            contentWidth);

        return Math.Max(
            fontSize + DefaultLineGap,
            lines.Count * GetLineHeight(paint));
    }

    /// <summary>
    /// Spacers are sized from Height, Size or Space, defaulting to 16. DrawElement returns this
    /// same value without painting anything, so a spacer only moves the position down.
    /// </summary>
    private static int MeasureSpacerElement(
        SpacerElement element)
    {
        return GetIntProperty(
            element,
            ["Height", "Size", "Space"],
            defaultValue: 16);
    }

    /// <summary>
    /// Reserves one line height plus cell padding per row, with the header counted as one row when
    /// present, plus one trailing padding. For a header and two data rows with a line height of 30
    /// this is 3 × (30 + 8) + 8 = 122, the same advance DrawTableElement produces for that layout
    /// at that line height.
    /// </summary>
    private static int MeasureTableElement(
        TableElement element,
        SKTypeface typeface,
        int contentWidth)
    {
        var rows = GetTableRows(element);
        var headers = GetStringListProperty(
            element,
            ["Headers", "Header"]);

        var totalRows = rows.Count + (headers.Count > 0 ? 1 : 0);

        if (totalRows == 0)
        {
            return 0;
        }

        var fontSize = 22;

        using var paint = CreateTextPaint(
            typeface,
            fontSize,
            isBold: false);

        var lineHeight = GetLineHeight(paint);

        return totalRows * (lineHeight + TableCellPadding) + TableCellPadding;
    }

    /// <summary>
    /// Decodes the image only to learn its proportions, caps the width to the content width, scales
    /// the height to match and adds 8 pixels below. A 200 × 100 image with no width set scales to
    /// 352: 352 / 200 = 1.76, ceil(100 × 1.76) = 176, so the result is 184. Missing, non-byte-array
    /// or undecodable data takes no space.
    /// </summary>
    private static int MeasureImageElement(
        ImageElement element,
        int contentWidth)
    {
        var bytes = GetByteArrayProperty(
            element,
            ["ImageBytes", "Bytes", "Data"]);

        if (bytes is null || bytes.Length == 0)
        {
            return 0;
        }

        using var bitmap = SKBitmap.Decode(bytes);

        if (bitmap is null)
        {
            return 0;
        }

        var requestedWidth = GetIntProperty(
            element,
            ["Width", "TargetWidth", "ImageWidth"],
            defaultValue: contentWidth);

        if (requestedWidth <= 0 || requestedWidth > contentWidth)
        {
            requestedWidth = contentWidth;
        }

        var scale = requestedWidth / (double)bitmap.Width;
        var height = (int)Math.Ceiling(bitmap.Height * scale);

        return height + TableCellPadding;
    }

    /// <summary>
    /// Draws elements from top to bottom, starting below the top padding. Each element advances the
    /// position by its returned height plus the 6 pixel gap, mirroring MeasureDocumentHeight.
    /// </summary>
    private static void DrawDocument(
        SKCanvas canvas,
        IReadOnlyList<object> elements,
        SKTypeface typeface,
        int paperWidth,
        int contentWidth)
    {
        var currentY = DefaultVerticalPadding;

        foreach (var element in elements)
        {
            var drawnHeight = DrawElement(
                canvas,
                element,
                typeface,
                paperWidth,
                contentWidth,
                currentY);

            currentY += drawnHeight + DefaultLineGap;
        }
    }

    private static int DrawElement(
        SKCanvas canvas,
        object element,
        SKTypeface typeface,
        int paperWidth,
        int contentWidth,
        int y)
    {
        // Spacers draw nothing and only report their height. Element types not listed draw nothing
        // and return 0, so only the line gap moves past them.
        return element switch
        {
            TextElement textElement =>
                DrawTextElement(
                    canvas,
                    textElement,
                    typeface,
                    paperWidth,
                    contentWidth,
                    y),

            LineElement lineElement =>
                DrawLineElement(
                    canvas,
                    lineElement,
                    paperWidth,
                    y),

            SpacerElement spacerElement =>
                MeasureSpacerElement(
                    spacerElement),

            TableElement tableElement =>
                DrawTableElement(
                    canvas,
                    tableElement,
                    typeface,
                    paperWidth,
                    contentWidth,
                    y),

            ImageElement imageElement =>
                DrawImageElement(
                    canvas,
                    imageElement,
                    paperWidth,
                    contentWidth,
                    y),

            _ => 0
        };
    }

    /// <summary>
    /// Wraps the logical text with the same rules as the measuring pass, then reshapes each wrapped
    /// line separately just before drawing it. The returned height follows the same max formula as
    /// MeasureTextElement.
    /// </summary>
    private static int DrawTextElement(
        SKCanvas canvas,
        TextElement element,
        SKTypeface typeface,
        int paperWidth,
        int contentWidth,
        int y)
    {
        var text = GetStringProperty(
            element,
            ["Text", "Value", "Content"],
            defaultValue: string.Empty);

        var fontSize = GetIntProperty(
            element,
            ["FontSize", "Size"],
            defaultValue: DefaultFontSize);

        var isBold = GetBoolProperty(
            element,
            ["Bold", "IsBold"],
            defaultValue: false);

        var alignment = GetAlignmentProperty(
            element,
            ["Alignment", "TextAlignment", "Align"],
            defaultValue: ReceiptAlignment.Left);

        using var paint = CreateTextPaint(
            typeface,
            fontSize,
            isBold);

        var lines = WrapReceiptText(
            text,
            paint,
            contentWidth);

        var lineHeight = GetLineHeight(paint);
        // The anchor is the left padding, the paper centre or the right padding edge.
        // ToSkTextAlign makes Skia put the text's left edge, centre or right edge on that point,
        // which on 384 wide paper is 16, 192 or 368.
        var anchorX = GetTextAnchorX(
            paperWidth,
            alignment,
            DefaultHorizontalPadding);

        var textAlign = ToSkTextAlign(alignment);
        var currentY = y;

        foreach (var line in lines)
        {
            // The y passed to Skia is the baseline, so adding one line height keeps the glyph
            // ascent below the top of the current line.
            DrawSimpleText(
                canvas,
                PrepareTextForSimpleDrawing(line),
                anchorX,
                currentY + lineHeight,
                textAlign,
                paint);

            currentY += lineHeight;
        }

        return Math.Max(
            fontSize + DefaultLineGap,
            currentY - y);
    }

    /// <summary>
    /// Draws the stroke 6 pixels below the element's top across the padded width, raising any
    /// thickness below 1 to 1. The fixed return value of 12 matches the measuring pass whatever the
    /// thickness is.
    /// </summary>
    private static int DrawLineElement(
        SKCanvas canvas,
        LineElement element,
        int paperWidth,
        int y)
    {
        var thickness = GetIntProperty(
            element,
            ["Thickness"],
            defaultValue: 1);

        using var paint = new SKPaint
        {
            Color = SKColors.Black,
            IsAntialias = false,
            StrokeWidth = Math.Max(1, thickness)
        };

        var lineY = y + DefaultLineGap;

        canvas.DrawLine(
            DefaultHorizontalPadding,
            lineY,
            paperWidth - DefaultHorizontalPadding,
            lineY,
            paint);

        return 12;
    }

    /// <summary>
    /// Columns get equal shares of the content width. A header row, when present, is drawn bold and
    /// followed by a 1 pixel rule with cell padding on both sides of it. Every row, including the
    /// header, advances by the row paint's line height.
    /// </summary>
    private static int DrawTableElement(
        SKCanvas canvas,
        TableElement element,
        SKTypeface typeface,
        int paperWidth,
        int contentWidth,
        int y)
    {
        var headers = GetStringListProperty(
            element,
            ["Headers", "Header"]);

        var rows = GetTableRows(element);

        if (headers.Count == 0 && rows.Count == 0)
        {
            return 0;
        }

        var fontSize = 21;

        using var rowPaint = CreateTextPaint(
            typeface,
            fontSize,
            isBold: false);

        using var headerPaint = CreateTextPaint(
            typeface,
            22,
            isBold: true);
        using var rowFont = CreateTextFont(
            typeface,
            fontSize);
        using var headerFont = CreateTextFont(
            typeface,
            22);

        // The longest of the header and the rows sets the column count, and NormalizeCells pads
        // shorter rows with empty strings to that length.
        var columnCount = DetermineColumnCount(headers, rows);

        if (columnCount <= 0)
        {
            return 0;
        }

        // This is integer division: 352 split across 3 columns gives 117 each, and DrawTableRow
        // gives the leftover pixel to the rightmost column.
        var columnWidth = contentWidth / columnCount;
        var lineHeight = GetLineHeight(rowPaint);

        var currentY = y;

        if (headers.Count > 0)
        {
            DrawTableRow(
                canvas,
                NormalizeCells(headers, columnCount),
                headerPaint,
                paperWidth,
                columnWidth,
                currentY + lineHeight,
                isHeader: true);

            currentY += lineHeight + TableCellPadding;

            DrawHorizontalRule(
                canvas,
                paperWidth,
                currentY);

            currentY += TableCellPadding;
        }

        foreach (var row in rows)
        {
            DrawTableRow(
                canvas,
                NormalizeCells(row, columnCount),
                rowPaint,
                paperWidth,
                columnWidth,
                currentY + lineHeight,
                isHeader: false);

            currentY += lineHeight + TableCellPadding;
        }

        return currentY - y;
    }

    /// <summary>
    /// Places cells in reverse order: cell 0 goes into the rightmost column and the last cell into
    /// the leftmost. With 3 columns of 117 on 384 paper, cell 0 has visualIndex 2, so cellLeft is
    /// 16 + 234 = 250. Because it is the rightmost column, its width stretches to 368 − 250 = 118.
    /// Every cell is right-aligned within its column.
    /// </summary>
    private static void DrawTableRow(
        SKCanvas canvas,
        IReadOnlyList<string> cells,
        SKPaint paint,
        int paperWidth,
        int columnWidth,
        int baselineY,
        bool isHeader)
    {
        var left = DefaultHorizontalPadding;
        var right = paperWidth - DefaultHorizontalPadding;

        for (var index = 0; index < cells.Count; index++)
        {
            var cellText = cells[index] ?? string.Empty;
            var visualIndex = cells.Count - 1 - index;
            var cellLeft = left + (visualIndex * columnWidth);
            var cellWidth = visualIndex == cells.Count - 1
                ? right - cellLeft
                : columnWidth;

            if (cellWidth <= 0)
            {
                continue;
            }
            var cellAlignment = ReceiptAlignment.Right;
            var textAlign = ToSkTextAlign(cellAlignment);
            // The right-aligned anchor is inset by the cell padding; for the cell above it is 250
            // + 118 − 8 = 360.
            var anchorX = GetCellTextAnchorX(cellLeft, cellWidth, cellAlignment);

            DrawSimpleText(
                canvas,
                PrepareTextForSimpleDrawing(cellText),
                anchorX,
                baselineY,
                textAlign,
                paint);
        }
    }

    /// <summary>
    /// Applies the same width rule as MeasureImageElement and returns the scaled height plus 8, so
    /// both passes agree. Alignment defaults to centre. At the full 352 content width on 384 paper,
    /// left, centre and right all place the image at x = 16.
    /// </summary>
    private static int DrawImageElement(
        SKCanvas canvas,
        ImageElement element,
        int paperWidth,
        int contentWidth,
        int y)
    {
        var bytes = GetByteArrayProperty(
            element,
            ["ImageBytes", "Bytes", "Data"]);

        if (bytes is null || bytes.Length == 0)
        {
            return 0;
        }

        using var bitmap = SKBitmap.Decode(bytes);

        if (bitmap is null)
        {
            return 0;
        }

        var requestedWidth = GetIntProperty(
            element,
            ["Width", "TargetWidth", "ImageWidth"],
            defaultValue: contentWidth);

        if (requestedWidth <= 0 || requestedWidth > contentWidth)
        {
            requestedWidth = contentWidth;
        }

        var ratio = bitmap.Height / (double)bitmap.Width;
        var drawHeight = (int)Math.Ceiling(requestedWidth * ratio);

        var drawX = GetAlignmentProperty(
            element,
            ["Alignment", "ImageAlignment", "Align"],
            defaultValue: ReceiptAlignment.Center) switch
        {
            ReceiptAlignment.Center =>
                (paperWidth - requestedWidth) / 2,

            ReceiptAlignment.Right =>
                paperWidth - DefaultHorizontalPadding - requestedWidth,

            _ =>
                DefaultHorizontalPadding
        };

        var destination = new SKRect(
            drawX,
            y,
            drawX + requestedWidth,
            y + drawHeight);

        using var image = SKImage.FromBitmap(bitmap);

        // The decoded image is stretched into the destination rectangle with linear sampling
        // options.
        canvas.DrawImage(
            image,
            destination,
            new SKSamplingOptions(
                SKFilterMode.Linear,
                SKMipmapMode.Linear));

        return drawHeight + TableCellPadding;
    }

    /// <summary>
    /// Draws a 1 pixel rule without antialiasing across the padded width at the given y; the table
    /// header uses it as a separator.
    /// </summary>
    private static void DrawHorizontalRule(
        SKCanvas canvas,
        int paperWidth,
        int y)
    {
        using var paint = new SKPaint
        {
            Color = SKColors.Black,
            IsAntialias = false,
            StrokeWidth = 1
        };

        canvas.DrawLine(
            DefaultHorizontalPadding,
            y,
            paperWidth - DefaultHorizontalPadding,
            y,
            paint);
    }

    /// <summary>
    /// Every text paint is black and antialiased, with a size floor of 10, so a zero or tiny
    /// requested size still draws visibly. Bold is simulated on the supplied typeface rather than
    /// by loading a separate bold face.
    /// </summary>
    private static SKPaint CreateTextPaint(
        SKTypeface typeface,
        int fontSize,
        bool isBold)
    {
        return new SKPaint
        {
            Color = SKColors.Black,
            IsAntialias = true,
            TextSize = Math.Max(10, fontSize),
            Typeface = typeface,
            FakeBoldText = isBold
        };
    }

    /// <summary>
    /// Builds a font with the same size floor of 10 that CreateTextPaint uses.
    /// </summary>
    private static SKFont CreateTextFont(
        SKTypeface typeface,
        int fontSize)
    {
        return new SKFont(
            typeface,
            Math.Max(10, fontSize));
    }

    /// <summary>
    /// Line height is the ascent (negative in Skia, hence Abs) plus descent and leading, plus 4
    /// extra pixels, rounded up. For ascent −22.3, descent 5.9 and leading 0 this gives ceil(32.2)
    /// = 33.
    /// </summary>
    private static int GetLineHeight(
        SKPaint paint)
    {
        var metrics = paint.FontMetrics;

        return (int)Math.Ceiling(
            Math.Abs(metrics.Ascent) +
            metrics.Descent +
            metrics.Leading +
            4);
    }

    private static IReadOnlyList<string> WrapText(
        string text,
        SKPaint paint,
        int maxWidth)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [string.Empty];
        }

        var words = text.Split(
            ' ',
            StringSplitOptions.RemoveEmptyEntries);

        if (words.Length == 0)
        {
            return [text];
        }

        var lines = new List<string>();
        var currentLine = string.Empty;

        foreach (var word in words)
        {
            var candidate = string.IsNullOrEmpty(currentLine)
                ? word
                : $"{currentLine} {word}";

            var candidateWidth = paint.MeasureText(candidate);

            if (candidateWidth <= maxWidth)
            {
                currentLine = candidate;
                continue;
            }

            if (!string.IsNullOrEmpty(currentLine))
            {
                lines.Add(currentLine);
            }

            currentLine = word;
        }

        if (!string.IsNullOrEmpty(currentLine))
        {
            lines.Add(currentLine);
        }

        return lines.Count == 0
            ? [text]
            : lines;
    }

    /// <summary>
    /// Wraps greedily on single spaces, adding words to the current line while it fits. The width
    /// is measured on the reshaped form, because that form is drawn, while the stored line keeps
    /// the logical text. With maxWidth 352, if adding "Cash" to "Total 12.50" overflows, "Total
    /// 12.50" is emitted and "Cash" starts the next line. Runs of spaces collapse, other whitespace
    /// does not break, an overlong word stays whole on its own line, and blank input yields one
    /// empty line.
    /// </summary>
    private static IReadOnlyList<string> WrapReceiptText(
        string text,
        SKPaint paint,
        int maxWidth)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [string.Empty];
        }

        var words = text.Split(
            ' ',
            StringSplitOptions.RemoveEmptyEntries);

        if (words.Length == 0)
        {
            return [text];
        }

        var lines = new List<string>();
        var currentLine = string.Empty;

        foreach (var word in words)
        {
            var candidate = string.IsNullOrEmpty(currentLine)
                ? word
                : $"{currentLine} {word}";

            var candidateVisual = PrepareTextForSimpleDrawing(candidate);

            if (paint.MeasureText(candidateVisual) <= maxWidth)
            {
                currentLine = candidate;
                continue;
            }

            if (!string.IsNullOrEmpty(currentLine))
            {
                lines.Add(currentLine);
            }

            currentLine = word;
        }

        if (!string.IsNullOrEmpty(currentLine))
        {
            lines.Add(currentLine);
        }

        return lines.Count == 0
            ? [text]
            : lines;
    }

    /// <summary>
    /// Starts from the header count and takes the longest row, so a 2-cell header with 3-cell rows
    /// gives 3 columns.
    /// </summary>
    private static int DetermineColumnCount(
        IReadOnlyList<string> headers,
        IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var count = headers.Count;

        foreach (var row in rows)
        {
            if (row.Count > count)
            {
                count = row.Count;
            }
        }

        return count;
    }

    /// <summary>
    /// Returns exactly count cells, padding with empty strings and dropping extras.
    /// DrawTableElement passes the maximum length, so nothing is dropped there.
    /// </summary>
    private static IReadOnlyList<string> NormalizeCells(
        IReadOnlyList<string> cells,
        int count)
    {
        var normalized = new List<string>(count);

        for (var index = 0; index < count; index++)
        {
            normalized.Add(index < cells.Count
                ? cells[index]
                : string.Empty);
        }

        return normalized;
    }

    /// <summary>
    /// A missing property, or a value that is not enumerable, gives an empty list, which the caller
    /// rejects as InvalidReceiptDocument.
    /// </summary>
    private static IReadOnlyList<object> GetElements(ReceiptDocument document)
    {
        var value = GetPropertyValue(
            document,
            ["Elements", "Items", "Lines", "Content"]);

        if (value is not System.Collections.IEnumerable enumerable)
        {
            return [];
        }

        return enumerable
            .Cast<object>()
            .Where(item => item is not null)
            .ToList();
    }

    /// <summary>
    /// Accepts a string sequence as is, or any other non-string sequence converted item by item,
    /// with null items becoming empty strings. A single string value fails the not-string test and,
    /// like any value that is not a sequence, yields no entries.
    /// </summary>
    private static IReadOnlyList<string> GetStringListProperty(
        object source,
        IReadOnlyList<string> names)
    {
        var value = GetPropertyValue(source, names);

        if (value is null)
        {
            return [];
        }

        if (value is IEnumerable<string> stringEnumerable)
        {
            return stringEnumerable.ToList();
        }

        if (value is System.Collections.IEnumerable enumerable and not string)
        {
            return enumerable
                .Cast<object>()
                .Select(item => item?.ToString() ?? string.Empty)
                .ToList();
        }

        return [];
    }

    /// <summary>
    /// Each row may be a string sequence, any other sequence whose items are converted with
    /// ToString, or a single value that becomes a one-cell row. A plain string counts as a single
    /// value because strings are excluded from the sequence cases, and null rows are skipped.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<string>> GetTableRows(
        object source)
    {
        var value = GetPropertyValue(
            source,
            ["Rows", "DataRows", "Items"]);

        if (value is not System.Collections.IEnumerable enumerable)
        {
            return [];
        }

        var rows = new List<IReadOnlyList<string>>();

        foreach (var item in enumerable)
        {
            if (item is null)
            {
                continue;
            }

            if (item is IEnumerable<string> stringEnumerable)
            {
                rows.Add(stringEnumerable.ToList());
                continue;
            }

            if (item is System.Collections.IEnumerable rowEnumerable and not string)
            {
                rows.Add(
                    rowEnumerable
                        .Cast<object>()
                        .Select(value => value?.ToString() ?? string.Empty)
                        .ToList());

                continue;
            }

            rows.Add([item.ToString() ?? string.Empty]);
        }

        return rows;
    }

    /// <summary>
    /// Any non-null value is converted with ToString; only a null value or a missing property falls
    /// back to the default.
    /// </summary>
    private static string GetStringProperty(
        object source,
        IReadOnlyList<string> names,
        string defaultValue)
    {
        return GetPropertyValue(source, names)?.ToString() ?? defaultValue;
    }

    /// <summary>
    /// Accepts int, double or float, rounding the floating-point ones, and otherwise parses the
    /// ToString form. Math.Round uses banker's rounding here, so 12.5 becomes 12 and 13.5 becomes
    /// 14, while text such as "abc" gives the default.
    /// </summary>
    private static int GetIntProperty(
        object source,
        IReadOnlyList<string> names,
        int defaultValue)
    {
        var value = GetPropertyValue(source, names);

        if (value is null)
        {
            return defaultValue;
        }

        if (value is int intValue)
        {
            return intValue;
        }

        if (value is double doubleValue)
        {
            return (int)Math.Round(doubleValue);
        }

        if (value is float floatValue)
        {
            return (int)Math.Round(floatValue);
        }

        return int.TryParse(value.ToString(), out var parsedValue)
            ? parsedValue
            : defaultValue;
    }

    /// <summary>
    /// Accepts a bool, or text that bool.TryParse understands such as "true" or "False". Anything
    /// else, including the numbers 1 and 0, gives the default.
    /// </summary>
    private static bool GetBoolProperty(
        object source,
        IReadOnlyList<string> names,
        bool defaultValue)
    {
        var value = GetPropertyValue(source, names);

        if (value is null)
        {
            return defaultValue;
        }

        if (value is bool boolValue)
        {
            return boolValue;
        }

        return bool.TryParse(value.ToString(), out var parsedValue)
            ? parsedValue
            : defaultValue;
    }

    /// <summary>
    /// Accepts the enum value itself, its name in any letter case, or an int that is a defined
    /// member; any other value gives the default.
    /// </summary>
    private static ReceiptAlignment GetAlignmentProperty(
        object source,
        IReadOnlyList<string> names,
        ReceiptAlignment defaultValue)
    {
        var value = GetPropertyValue(source, names);

        if (value is null)
        {
            return defaultValue;
        }

        if (value is ReceiptAlignment alignment)
        {
            return alignment;
        }

        if (value is string text &&
            Enum.TryParse<ReceiptAlignment>(text, ignoreCase: true, out var parsedAlignment))
        {
            return parsedAlignment;
        }

        if (value is int number &&
            Enum.IsDefined(typeof(ReceiptAlignment), number))
        {
            return (ReceiptAlignment)number;
        }

        return defaultValue;
    }

    /// <summary>
    /// Only an actual byte array is returned. Any other type, such as a string, yields null, and
    /// the image then takes no space and is not drawn.
    /// </summary>
    private static byte[]? GetByteArrayProperty(
        object source,
        IReadOnlyList<string> names)
    {
        var value = GetPropertyValue(source, names);

        return value as byte[];
    }

    /// <summary>
    /// Every getter shares this reflection lookup. Names are tried in order and the first property
    /// that exists wins even when its value is null, so later names are never consulted. Matching
    /// uses the default public, case-sensitive lookup of Type.GetProperty.
    /// </summary>
    private static object? GetPropertyValue(
        object source,
        IReadOnlyList<string> names)
    {
        var type = source.GetType();

        foreach (var name in names)
        {
            var property = type.GetProperty(name);

            if (property is not null)
            {
                return property.GetValue(source);
            }
        }

        return null;
    }

    /// <summary>
    /// Empty or null input becomes an empty string, and text with no right-to-left characters is
    /// returned unchanged without calling the reshaping library.
    /// </summary>
    private static string PrepareTextForSimpleDrawing(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Keep Arabic & Hebrew receipts intact under SkiaSharp simple canvas APIs.
        // This reshapes and applies BiDi ordering when needed.
        if (!ContainsRtlText(text))
        {
            return text;
        }

        return BidiReshapeSharp.BidiReshape.ProcessString(text);
    }

    /// <summary>
    /// Sets the requested alignment on the paint for this one draw and restores it in finally,
    /// because the same paint is reused for every line and cell of an element. Empty text returns
    /// early without touching the paint.
    /// </summary>
    private static void DrawSimpleText(
        SKCanvas canvas,
        string text,
        float x,
        float y,
        SKTextAlign textAlign,
        SKPaint paint)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var original = paint.TextAlign;

        try
        {
            paint.TextAlign = textAlign;

            canvas.DrawText(
                text,
                x,
                y,
                paint);
        }
        finally
        {
            paint.TextAlign = original;
        }
    }

    /// <summary>
    /// Returns true at the first character that falls in any listed range; one such character
    /// anywhere sends the whole string through reshaping.
    /// </summary>
    private static bool ContainsRtlText(string text)
    {
        foreach (var ch in text)
        {
            // Hebrew, Arabic, Syriac, Arabic Presentation Forms
            if ((ch >= 0x0590 && ch <= 0x08FF) ||
                (ch >= 0xFB1D && ch <= 0xFDFF) ||
                (ch >= 0xFE70 && ch <= 0xFEFF))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps each of the three alignments one to one; any other enum value falls back to left.
    /// </summary>
    private static SKTextAlign ToSkTextAlign(
        ReceiptAlignment alignment)
    {
        return alignment switch
        {
            ReceiptAlignment.Left => SKTextAlign.Left,
            ReceiptAlignment.Center => SKTextAlign.Center,
            ReceiptAlignment.Right => SKTextAlign.Right,
            _ => SKTextAlign.Left
        };
    }

    /// <summary>
    /// Alignment values not listed anchor at the left padding, matching the left fallback of
    /// ToSkTextAlign.
    /// </summary>
    private static float GetTextAnchorX(
        int paperWidth,
        ReceiptAlignment alignment,
        int horizontalPadding = DefaultHorizontalPadding)
    {
        return alignment switch
        {
            ReceiptAlignment.Left =>
                horizontalPadding,

            ReceiptAlignment.Center =>
                paperWidth / 2f,

            ReceiptAlignment.Right =>
                paperWidth - horizontalPadding,

            _ =>
                horizontalPadding
        };
    }

    /// <summary>
    /// Left and right anchors are inset by the 8 pixel cell padding, while centre uses the exact
    /// middle of the cell. DrawTableRow always passes Right.
    /// </summary>
    private static float GetCellTextAnchorX(
        float cellLeft,
        float cellWidth,
        ReceiptAlignment alignment)
    {
        return alignment switch
        {
            ReceiptAlignment.Left =>
                cellLeft + TableCellPadding,

            ReceiptAlignment.Center =>
                cellLeft + (cellWidth / 2f),

            ReceiptAlignment.Right =>
                cellLeft + cellWidth - TableCellPadding,

            _ =>
                cellLeft + TableCellPadding
        };
    }
}
