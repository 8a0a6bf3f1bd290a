/*
 * Exercises the print library's printer manager, built by AddValtetecPrint, against
 * RecordingPrinter, a loopback listener that stores every byte it receives. Each test initialises
 * the manager with a TCP configuration, connects and prints. It then inspects the raw bytes: Bands
 * walks the raster band headers to recover widths, rows and inked bytes. The remaining tests check
 * error codes from connecting, from rejected settings and from the configuration validator's
 * branches.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using Valtetec.Kiosk.Common.Contracts.Print.Enums;
using Valtetec.Kiosk.Common.Contracts.Print.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Print.Models;
using Valtetec.Kiosk.Common.Contracts.Print.Models.Document;
using Valtetec.Kiosk.Print.Errors;
using Valtetec.Kiosk.Print.Extensions;
using Valtetec.Kiosk.Print.Validation;
using Valtetec.Kiosk.Tests.Application;

namespace Valtetec.Kiosk.Tests.Print;

/// <summary>A plain loopback listener that keeps every connection open and records what it receives.</summary>
internal sealed class RecordingPrinter : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free loopback port, read back through Port.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// One stream is shared by all connections, so bytes from a dropped and a new connection follow
    /// each other in arrival order. Every write and read of it takes its lock.
    /// </summary>
    private readonly MemoryStream _received = new();
    private readonly List<TcpClient> _clients = [];

    public RecordingPrinter()
    {
        _listener.Start();
        // The accept loop runs unawaited for the listener's whole life.
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public async Task<byte[]> WaitForAsync(Func<byte[], bool> done)
    {
        // Polls 200 times with a 10 ms pause, at least about 2 s in all. Each pass tests a fresh
        // copy of everything received so far.
        for (var i = 0; i < 200; i++)
        {
            byte[] data;
            lock (_received) data = _received.ToArray();
            if (done(data)) return data;
            await Task.Delay(10);
        }

        // The visit tests rely on this exception to show that nothing was printed.
        throw new TimeoutException("The printer did not receive the expected bytes.");
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                lock (_clients) _clients.Add(client);
                _ = ReadAsync(client.GetStream());
            }
        }
        catch (Exception) { }
    }

    private async Task ReadAsync(NetworkStream stream)
    {
        var buffer = new byte[16384];
        try
        {
            int read;
            // A read of 0 means the peer closed the connection. A dispose from Drop ends the read
            // through the swallowed exception instead.
            while ((read = await stream.ReadAsync(buffer)) > 0)
                lock (_received) _received.Write(buffer, 0, read);
        }
        catch (Exception) { }
    }

    /// <summary>The printer closes the connections it holds, as a printer switched off and on does.</summary>
    public void Drop()
    {
        // Disposing the clients closes their sockets. The list is cleared so Dispose does not
        // touch them again, and a later connect from the app is accepted as a new client.
        lock (_clients) { _clients.ForEach(c => c.Dispose()); _clients.Clear(); }
    }

    public void Dispose()
    {
        _listener.Stop();
        lock (_clients) _clients.ForEach(c => c.Dispose());
    }
}

public class PrintTests
{
    private const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
    /// <summary>
    /// The tests look for this sequence at the very end of a printed document.
    /// </summary>
    private static readonly byte[] Cut = [0x0A, 0x1B, 0x64, 0x03, 0x1D, 0x56, 0x41, 0x10];

    /// <summary>
    /// A fresh service provider in each test gives each test its own printer manager.
    /// </summary>
    private static ServiceProvider Services() =>
        new ServiceCollection().AddLogging().AddValtetecPrint().BuildServiceProvider();

    private static PrinterConfigurations Config(int port, int paperWidth = 576) => new()
    {
        ConnectionType = PrinterConnectionType.TcpIp,
        IPAddress = "127.0.0.1",
        Port = port,
        PaperWidth = paperWidth,
    };

    private static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            // Paints the left half black and the right half white, which the bitmap test reads
            // back as full and empty bytes.
            canvas.DrawRect(0, 0, width / 2f, height, new SKPaint { Color = SKColors.Black });
        }

        return SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    private static ReceiptDocument Receipt(int paperWidth) => new()
    {
        PaperWidth = paperWidth,
        Elements =
        [
            new TextElement { Text = "داروخانه سلامت", IsBold = true },
            new TextElement { Text = "Terminal 1234", Alignment = ReceiptAlignment.Left },
            new LineElement(),
            new SpacerElement { Height = 12 },
            new TableElement { Headers = ["نام دارو", "تعداد", "قیمت"], Rows = [["استامینوفن", "2", "45,000"]] },
            new ImageElement { ImageData = Png(80, 40), TargetWidth = 80 },
        ],
    };

    /// <summary>Walks the GS v 0 bands: the width in bytes of each band and the rows in all.</summary>
    private static (List<int> Widths, int Rows, int BlackBytes) Bands(byte[] data)
    {
        var widths = new List<int>();
        var rows = 0;
        var black = 0;
        for (var i = 0; i + 8 <= data.Length; i++)
        {
            if (data[i] != 0x1D || data[i + 1] != 0x76 || data[i + 2] != 0x30) continue;
            // Width and height are two-byte little-endian values after the three matched bytes and
            // one more. Width counts bytes of 8 dots, so 576 dots make 72.
            var width = data[i + 4] + (data[i + 5] << 8);
            var height = data[i + 6] + (data[i + 7] << 8);
            widths.Add(width);
            rows += height;
            black += data.Skip(i + 8).Take(width * height).Count(b => b != 0);
            // Skips the rest of the 8-byte header and the width × height image bytes; the loop's
            // own i++ supplies the last step.
            i += 7 + (width * height);
        }

        return (widths, rows, black);
    }

    [Fact]
    public async Task Connect_sends_initialise_and_ping_succeeds()
    {
        using var printer = new RecordingPrinter();
        using var services = Services();
        var manager = services.GetRequiredService<IPrinterServiceManager>();

        await manager.InitializeAsync(Config(printer.Port));
        Assert.True(await manager.ConnectAsync());
        Assert.True(await manager.PingAsync());

        var data = await printer.WaitForAsync(d => d.Length >= 4);
        // Connect and ping together leave exactly this two-byte pair twice and nothing else.
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x40 }, data);
    }

    [Fact]
    public async Task Document_prints_as_raster_at_the_configured_width_then_cuts()
    {
        using var printer = new RecordingPrinter();
        using var services = Services();
        var manager = services.GetRequiredService<IPrinterServiceManager>();
        await manager.InitializeAsync(Config(printer.Port));
        await manager.ConnectAsync();

        // The document is drawn at 384 and rescaled to the printer's 576 dots.
        await manager.PrintDocumentAsync(Receipt(384), Font);

        var data = await printer.WaitForAsync(d => d.AsSpan().EndsWith(Cut));
        // The document starts with the same pair that connect sends.
        Assert.Equal(new byte[] { 0x1B, 0x40 }, data[..2]);
        var (widths, rows, black) = Bands(data);
        // A receipt laid out at 384 is scaled to the configured 576 dots, so every band is 72
        // bytes wide.
        Assert.All(widths, w => Assert.Equal(72, w));
        Assert.True(rows > 256 && widths.Count >= 2, "a long receipt goes out in bands of at most 256 rows");
        Assert.True(black > 500);
    }

    [Fact]
    public async Task Bitmap_prints_at_the_given_width_keeping_the_aspect_without_cut()
    {
        using var printer = new RecordingPrinter();
        using var services = Services();
        var manager = services.GetRequiredService<IPrinterServiceManager>();
        await manager.InitializeAsync(Config(printer.Port));
        await manager.ConnectAsync();

        await manager.PrintBitmapAsync(Png(100, 50), 200, 0);

        var data = await printer.WaitForAsync(d => d.Length > 2 && d[^1] == 0x0A);
        var (widths, rows, _) = Bands(data);
        // A 100×50 image printed 200 dots wide keeps its 2:1 shape: one band of 25 bytes by 100
        // rows.
        Assert.Equal([25], widths);
        Assert.Equal(100, rows);
        // Left half black: the first bytes of a row are all dots, the last ones none.
        Assert.Equal(0xFF, data[2 + 8]);
        // Byte 24 holds dots 192 to 199 of the 200, all in the white half, giving 0x00.
        Assert.Equal(0x00, data[2 + 8 + 24]);
    }

    [Fact]
    public async Task Updated_settings_print_to_the_new_printer_at_its_width()
    {
        using var first = new RecordingPrinter();
        using var second = new RecordingPrinter();
        using var services = Services();
        var manager = services.GetRequiredService<IPrinterServiceManager>();
        await manager.InitializeAsync(Config(first.Port));
        await manager.ConnectAsync();

        await manager.UpdateSettingsAsync(Config(second.Port, paperWidth: 384));
        // After the update the manager connects to the second printer, and the document is read
        // from that printer only.
        await manager.ConnectAsync();
        await manager.PrintDocumentAsync(Receipt(384), Font);

        var data = await second.WaitForAsync(d => d.AsSpan().EndsWith(Cut));
        // The new 384-dot width gives bands 48 bytes wide.
        Assert.All(Bands(data).Widths, w => Assert.Equal(48, w));
        Assert.Equal(384, manager.CurrentConfig.PaperWidth);
    }

    [Fact]
    public async Task Unreachable_printer_fails_with_its_code_and_a_later_connect_retries()
    {
        // The test expects nothing to be listening on this port, so connecting fails.
        var port = KioskHost.FreePort();

        using var services = Services();
        var manager = services.GetRequiredService<IPrinterServiceManager>();
        await manager.InitializeAsync(Config(port));

        var error = await Assert.ThrowsAsync<PrinterException>(() => manager.ConnectAsync());
        Assert.Equal(PrinterErrorCode.TcpConnectionFailed, error.ErrorCode);
        // The failed driver was dropped; the next call builds a fresh one and fails the same way.
        error = await Assert.ThrowsAsync<PrinterException>(() => manager.ConnectAsync());
        Assert.Equal(PrinterErrorCode.TcpConnectionFailed, error.ErrorCode);
        // Ping reports false instead of throwing while no connection could be made.
        Assert.False(await manager.PingAsync());
    }

    [Fact]
    public async Task Rejected_settings_keep_the_working_ones_and_printing_needs_a_connection()
    {
        using var printer = new RecordingPrinter();
        using var services = Services();
        var manager = services.GetRequiredService<IPrinterServiceManager>();

        Assert.Equal(PrinterErrorCode.PrinterNotConfigured, Assert.Throws<PrinterException>(() => PrinterConfigurationValidator.ValidateForCreate(null)).ErrorCode);
        var missing = await Assert.ThrowsAsync<PrinterException>(() => manager.PrintDocumentAsync(Receipt(384), Font));
        // Printing before any initialise fails as not configured.
        Assert.Equal(PrinterErrorCode.PrinterNotConfigured, missing.ErrorCode);

        await manager.InitializeAsync(Config(printer.Port));
        var bad = await Assert.ThrowsAsync<PrinterException>(() => manager.UpdateSettingsAsync(Config(printer.Port, paperWidth: 50)));
        Assert.Equal(PrinterErrorCode.InvalidConfiguration, bad.ErrorCode);
        var smartPos = await Assert.ThrowsAsync<PrinterException>(() => manager.UpdateSettingsAsync(
            new PrinterConfigurations { ProviderType = PrinterProviderType.SmartPOS, ConnectionType = PrinterConnectionType.TcpIp }));
        Assert.Equal(PrinterErrorCode.SmartPosProviderNotAvailable, smartPos.ErrorCode);
        // Both rejected updates leave the first configuration in place, port included.
        Assert.Equal(printer.Port, manager.CurrentConfig.Port);

        var notConnected = await Assert.ThrowsAsync<PrinterException>(() => manager.PrintDocumentAsync(Receipt(384), Font));
        // Settings alone are not enough: without ConnectAsync, printing fails as not connected.
        Assert.Equal(PrinterErrorCode.PrinterNotConnected, notConnected.ErrorCode);
    }

    [Theory]
    [InlineData(PrinterProviderType.Bixolon, PrinterConnectionType.TcpIp, "127.0.0.1", 9100, "", 576, null)]
    [InlineData(PrinterProviderType.MJ8330, PrinterConnectionType.Usb, "", 0, "SRP-330II", 100, null)]
    [InlineData(PrinterProviderType.Mock, PrinterConnectionType.Internal, "", 0, "", 1200, null)]
    [InlineData(PrinterProviderType.Mock, PrinterConnectionType.TcpIp, "", 0, "", 1201, PrinterErrorCode.InvalidConfiguration)]
    [InlineData((PrinterProviderType)42, PrinterConnectionType.TcpIp, "127.0.0.1", 9100, "", 576, PrinterErrorCode.UnsupportedProvider)]
    [InlineData(PrinterProviderType.Bixolon, (PrinterConnectionType)42, "127.0.0.1", 9100, "", 576, PrinterErrorCode.UnsupportedConnectionType)]
    [InlineData(PrinterProviderType.Bixolon, PrinterConnectionType.Internal, "127.0.0.1", 9100, "", 576, PrinterErrorCode.UnsupportedConnectionType)]
    [InlineData(PrinterProviderType.Bixolon, PrinterConnectionType.TcpIp, " ", 9100, "", 576, PrinterErrorCode.TcpInvalidEndpoint)]
    [InlineData(PrinterProviderType.Bixolon, PrinterConnectionType.TcpIp, "127.0.0.1", 0, "", 576, PrinterErrorCode.TcpInvalidEndpoint)]
    [InlineData(PrinterProviderType.Bixolon, PrinterConnectionType.Usb, "127.0.0.1", 9100, "", 576, PrinterErrorCode.InvalidConfiguration)]
    public void Validator_branches(PrinterProviderType provider, PrinterConnectionType connection, string ip, int port, string name, int width, PrinterErrorCode? expected)
    {
        var config = new PrinterConfigurations
        {
            ProviderType = provider, ConnectionType = connection, IPAddress = ip, Port = port, PrinterName = name, PaperWidth = width,
        };

        // Record.Exception gives null when validation passes, so a valid row compares null with
        // null.
        var error = Record.Exception(() => PrinterConfigurationValidator.ValidateForCreate(config));

        Assert.Equal(expected, (error as PrinterException)?.ErrorCode);
    }
}
