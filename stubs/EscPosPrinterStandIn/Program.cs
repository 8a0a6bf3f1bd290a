// Stand-in for an ESC/POS network receipt printer (a device, not rebuilt): listens on 127.0.0.1 at
// the port given on the command line, keeps each connection open, reads the stream as it comes
// (ESC @, GS v 0 raster bands, LF, ESC d n, GS V cut), sends nothing back, and writes every printed
// receipt (from initialise to cut) as a PNG into the folder given on the command line.
// Usage: dotnet run --project stubs/EscPosPrinterStandIn -- <port> <output-folder>
using System.Net;
using System.Net.Sockets;
using SkiaSharp;

if (args.Length < 2 || !int.TryParse(args[0], out var port) || port is < 0 or > 65535)
{
    Console.Error.WriteLine("usage: EscPosPrinterStandIn <port> <output-folder>");
    return 2;
}

var folder = Directory.CreateDirectory(args[1]).FullName;
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"ESC/POS printer stand-in on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}, receipts go to {folder}");

var receiptNumber = 0;
try
{
    while (!stop.IsCancellationRequested)
    {
        var client = await listener.AcceptTcpClientAsync(stop.Token);
        _ = Task.Run(() => ServeAsync(client, stop.Token));
    }
}
catch (OperationCanceledException)
{
}
finally
{
    listener.Stop();
}

return 0;

async Task ServeAsync(TcpClient client, CancellationToken token)
{
    using var _ = client;
    var stream = client.GetStream();
    var pending = new List<byte>();
    var receipt = new Receipt();
    var buffer = new byte[64 * 1024];

    try
    {
        int read;
        while ((read = await stream.ReadAsync(buffer, token)) > 0)
        {
            pending.AddRange(buffer.AsSpan(0, read));
            var used = Parse(pending, ref receipt);
            pending.RemoveRange(0, used);
        }
    }
    catch (Exception ex) when (ex is IOException or OperationCanceledException or SocketException)
    {
    }

    // A receipt that was printed but never cut is still written when the link closes.
    Finish(ref receipt, cut: false);
}

// Consumes every complete command at the start of data and returns how many bytes it used; a
// command split across reads stays for the next call.
int Parse(List<byte> data, ref Receipt receipt)
{
    var position = 0;
    while (position < data.Count)
    {
        var b = data[position];
        var left = data.Count - position;

        if (b == 0x1B)
        {
            if (left < 2) break;
            var command = data[position + 1];
            if (command == 0x40)
            {
                // Initialise: anything printed before it and not cut is a receipt of its own.
                Finish(ref receipt, cut: false);
                position += 2;
            }
            else if (command == 0x64)
            {
                if (left < 3) break;
                receipt.Feed(data[position + 2]);
                position += 3;
            }
            else
            {
                position += 2;
            }
        }
        else if (b == 0x1D)
        {
            if (left < 3) break;
            var command = data[position + 1];
            if (command == 0x76 && data[position + 2] == 0x30)
            {
                if (left < 8) break;
                var widthBytes = data[position + 4] + (data[position + 5] << 8);
                var rows = data[position + 6] + (data[position + 7] << 8);
                var size = widthBytes * rows;
                if (left < 8 + size) break;
                receipt.AddBand(data.GetRange(position + 8, size).ToArray(), widthBytes, rows);
                position += 8 + size;
            }
            else if (command == 0x56)
            {
                // Function A (m 0/1/48/49) has no n byte; function B (m 65/66) has one.
                var mode = data[position + 2];
                var length = mode is 0x41 or 0x42 ? 4 : 3;
                if (left < length) break;
                Finish(ref receipt, cut: true);
                position += length;
            }
            else
            {
                position += 2;
            }
        }
        else
        {
            // LF feeds one line; text and other bytes are not drawn by this stand-in.
            if (b == 0x0A) receipt.Feed(1);
            position++;
        }
    }

    return position;
}

void Finish(ref Receipt receipt, bool cut)
{
    var done = receipt;
    receipt = new Receipt();

    if (done.Width == 0)
    {
        if (cut) Console.WriteLine("cut with nothing printed");
        return;
    }

    var number = Interlocked.Increment(ref receiptNumber);
    var path = Path.Combine(folder, $"receipt-{number:D4}.png");
    done.WritePng(path);
    Console.WriteLine($"{Path.GetFileName(path)} {done.Width}x{done.Rows.Count} dots, {(cut ? "cut" : "not cut")}");
}

// One receipt as rows of dots: true is black.
sealed class Receipt
{
    private const int LineFeedDots = 30;

    public List<bool[]> Rows { get; } = [];
    public int Width { get; private set; }

    public void AddBand(byte[] data, int widthBytes, int rows)
    {
        Width = Math.Max(Width, widthBytes * 8);
        for (var y = 0; y < rows; y++)
        {
            var row = new bool[widthBytes * 8];
            for (var x = 0; x < row.Length; x++)
            {
                row[x] = (data[(y * widthBytes) + (x / 8)] & (0x80 >> (x % 8))) != 0;
            }

            Rows.Add(row);
        }
    }

    // Feeds before anything is printed move no paper that a receipt shows.
    public void Feed(int lines)
    {
        if (Width == 0) return;
        for (var i = 0; i < lines * LineFeedDots; i++) Rows.Add(new bool[Width]);
    }

    public void WritePng(string path)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(Width, Rows.Count, SKColorType.Gray8, SKAlphaType.Opaque));
        for (var y = 0; y < Rows.Count; y++)
        {
            for (var x = 0; x < Width; x++)
            {
                var black = x < Rows[y].Length && Rows[y][x];
                bitmap.SetPixel(x, y, black ? SKColors.Black : SKColors.White);
            }
        }

        using var file = File.Create(path);
        bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
    }
}
