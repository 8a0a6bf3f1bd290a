namespace Valtetec.Kiosk.Print.Providers.EscPos;

/// <summary>
/// Raw ESC/POS commands used by the printer layer.
/// 
/// Purpose:
/// Keeps printer protocol commands in one place so they can be reused.
/// </summary>
internal static class EscPosCommands
{
    #region RASTER COMMANDS

    /// <summary>
    /// Initialize printer.
    /// Resets printer state before a print job.
    /// </summary>
    public static readonly byte[] Initialize =
    [
        0x1B, 0x40
    ];

    /// <summary>
    /// Build GS v 0 raster image header.
    /// widthBytes is byte width, not pixel width.
    /// Example: 384 pixels = 48 bytes.
    /// </summary>
    public static byte[] RasterImageHeader(int widthBytes, int heightPixels)
    {
        // Zero or negative sizes are rejected because the header has no way to express them.
        if (widthBytes <= 0) throw new ArgumentOutOfRangeException(nameof(widthBytes));
        if (heightPixels <= 0) throw new ArgumentOutOfRangeException(nameof(heightPixels));

        // Width and height are each written as two little-endian bytes, low byte first. Example:
        // 48 bytes wide gives 0x30, 0x00; 600 pixels high gives 0x58, 0x02.
        byte widthLowByte = (byte)(widthBytes & 0xFF);
        // Values above 65535 lose their upper bits here without an error, so callers must keep
        // both sizes within 16 bits.
        byte widthHighByte = (byte)((widthBytes >> 8) & 0xFF);
        byte heightLowByte = (byte)(heightPixels & 0xFF);
        byte heightHighByte = (byte)((heightPixels >> 8) & 0xFF);

        // The header only describes the image; the widthBytes × heightPixels bytes of raster data
        // must follow it directly.
        return
        [
            0x1D, 0x76, 0x30, 0x00,
            widthLowByte,
            widthHighByte,
            heightLowByte,
            heightHighByte
        ];
    }

    #endregion

    #region TEXT COMMANDS

    /// <summary>
    /// Feed one line.
    /// </summary>
    public static readonly byte[] LineFeed =
    [
        0x0A
    ];

    #endregion

    #region FEED COMMANDS

    /// <summary>
    /// Feed three lines before cutting paper.
    /// Useful to move printed content away from cutter blade.
    /// </summary>
    public static readonly byte[] FeedLinesBeforeCut =
    [
        0x1B, 0x64, 0x03
    ];

    #endregion

    #region PAPER CUT COMMANDS

    /// <summary>
    /// Standard full cut command.
    /// Supported by many Xprinter ESC/POS printers.
    /// </summary>
    public static readonly byte[] FullCut =
    [
        0x1D, 0x56, 0x41, 0x10
    ];

    #endregion
}
