/*
 * Defines the element kinds a receipt is built from. Each subclass carries its own layout
 * defaults, and a ReceiptDocument mixes them in one ordered list.
 */
using Valtetec.Kiosk.Common.Contracts.Print.Enums;

namespace Valtetec.Kiosk.Common.Contracts.Print.Models.Document;

public abstract class ReceiptElement;

public class TextElement : ReceiptElement
{
    public string Text { get; set; } = string.Empty;
    public int FontSize { get; set; } = 24;
    public bool IsBold { get; set; } = false;
    public ReceiptAlignment Alignment { get; set; } = ReceiptAlignment.Center;
}

public class LineElement : ReceiptElement
{
    public bool IsDashed { get; set; } = false;
    public int Thickness { get; set; } = 2;
}

public class SpacerElement : ReceiptElement
{
    public int Height { get; set; } = 10;
}

public class TableElement : ReceiptElement
{
    public List<string> Headers { get; set; } = [];
    public List<List<string>> Rows { get; set; } = [];
    /// <summary>
    /// Each ratio is a float per column, and nothing in this class requires their count to match
    /// Headers or each row.
    /// </summary>
    public List<float> ColumnRatios { get; set; } = [];
    public int FontSize { get; set; } = 20;
    public bool HasBorder { get; set; } = true;
}

public class ImageElement : ReceiptElement
{
    public byte[] ImageData { get; set; } = [];
    public int TargetWidth { get; set; } = 200;

    public ReceiptAlignment Alignment { get; set; } = ReceiptAlignment.Center;

    /// <summary>
    /// Data, ImageBytes and Bytes all read and write the same ImageData array, so a change through
    /// one is seen through the others.
    /// </summary>
    public byte[] Data
    {
        get => ImageData;
        // Assigning null through any alias stores an empty array instead, so reads never return
        // null after such a set.
        set => ImageData = value ?? [];
    }

    public byte[] ImageBytes
    {
        get => ImageData;
        set => ImageData = value ?? [];
    }

    public byte[] Bytes
    {
        get => ImageData;
        set => ImageData = value ?? [];
    }
}
