// Stand-in for a PC-POS card terminal (a device, not rebuilt) for Saman, Parsian, Pasargad and Mellat.
// It listens on 127.0.0.1, reads the frames that Valtetec.Kiosk.Payment.PcPos writes, and answers a sale with an approval that
// carries the requested amount, a generated RRN and trace and its terminal id, or with the decline code
// it was started with; inquiry, confirm/reverse and cancel are answered as Valtetec.Kiosk.Payment.PcPos expects.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace PcPosTerminal;

public sealed class PcPosTerminalStandIn : IDisposable
{
    /// <summary>
    /// Every answer carries these same values, whatever card a sale would use, where a real
    /// terminal reports the card it read.
    /// </summary>
    public const string TerminalId = "13579246";
    public const string MaskedCard = "603799******1234";

    private sealed record Tx(long Amount, string Code, string Rrn, string Trace);

    private readonly string _provider;
    private readonly string? _decline;
    private readonly int _cardDelayMs;
    private readonly Action<string>? _log;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _lock = new();
    private int _sequence = Random.Shared.Next(1000, 90000);
    private CancellationTokenSource? _cardWait;
    private Tx? _last;

    public PcPosTerminalStandIn(string provider, int port, string? declineCode = null, int cardDelayMs = 0, Action<string>? log = null)
    {
        _provider = provider is "Saman" or "Parsian" or "Pasargad" or "Mellat"
            ? provider
            : throw new ArgumentException($"Unknown provider '{provider}'.", nameof(provider));
        _decline = declineCode;
        _cardDelayMs = cardDelayMs;
        _log = log;
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>What the terminal was asked, in order: "sale 15000", "confirm", "reverse", "inquiry", "cancel", "dispose".</summary>
    public List<string> Requests { get; } = [];

    /// <summary>Released each time a sale starts waiting for the card.</summary>
    public SemaphoreSlim CardWaits { get; } = new(0);

    public void Start()
    {
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private void Note(string request)
    {
        lock (Requests) Requests.Add(request);
        _log?.Invoke($"{_provider}: {request}");
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var connection = client;
        var stream = client.GetStream();
        var chunks = Channel.CreateUnbounded<byte[]>();
        _ = PumpAsync(stream, chunks.Writer);
        var buffer = new List<byte>();
        try
        {
            while (await NextFrameAsync(chunks.Reader, buffer) is { } frame)
            {
                var reply = await HandleAsync(frame, chunks.Reader);
                if (reply is not null) await stream.WriteAsync(reply, _stop.Token);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException)
        {
            // The client went away or the stand-in is stopping.
        }
    }

    private async Task PumpAsync(NetworkStream stream, ChannelWriter<byte[]> writer)
    {
        var buffer = new byte[8192];
        try
        {
            int count;
            while ((count = await stream.ReadAsync(buffer, _stop.Token)) > 0) writer.TryWrite(buffer[..count]);
        }
        catch
        {
            // Closed or stopping: the channel is completed below.
        }
        finally
        {
            writer.TryComplete();
        }
    }

    private async Task<byte[]?> NextFrameAsync(ChannelReader<byte[]> reader, List<byte> buffer)
    {
        while (true)
        {
            var length = FrameLength(buffer);
            if (length > 0 && buffer.Count >= length)
            {
                var frame = buffer.GetRange(0, length).ToArray();
                buffer.RemoveRange(0, length);
                return frame;
            }

            if (!await reader.WaitToReadAsync()) return null;
            while (reader.TryRead(out var chunk)) buffer.AddRange(chunk);
        }
    }

    /// <summary>Total length of the first frame once it can be known, else 0.</summary>
    private int FrameLength(List<byte> b)
    {
        if (b.Count == 0) return 0;
        switch (_provider)
        {
            case "Saman": // no length prefix: one write is one packet
                return b.Count;
            case "Parsian":
                return b.Count >= 4 && int.TryParse(Encoding.ASCII.GetString([.. b.GetRange(0, 4)]), out var n) ? n + 4 : 0;
            case "Pasargad":
                return b.Count >= 4 ? 16 + BinaryPrimitives.ReadInt32BigEndian([.. b.GetRange(0, 4)]) + 20 : 0;
            default: // Mellat: 8 digits + body + CRC, or the raw "CANCEL"
                if (b[0] == (byte)'C') return b.Count;
                return b.Count >= 8 && int.TryParse(Encoding.ASCII.GetString([.. b.GetRange(0, 8)]), out var m) ? 8 + m + 2 : 0;
        }
    }

    /// <summary>
    /// Plays the customer: waits the card delay, and gives up when the client sends something else or
    /// closes (Saman's dispose packets) or a cancel arrives on another connection (Pasargad's 400).
    /// </summary>
    private async Task<bool> WaitForCardAsync(ChannelReader<byte[]> reader)
    {
        if (_cardDelayMs <= 0) return true;
        var wait = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        lock (_lock) _cardWait = wait;
        CardWaits.Release();
        var delay = Task.Delay(_cardDelayMs, wait.Token);
        await Task.WhenAny(delay, reader.WaitToReadAsync().AsTask());
        return delay.IsCompletedSuccessfully;
    }

    private Tx NewTx(long amount)
    {
        lock (_lock)
        {
            var sequence = ++_sequence;
            // Every sale gets the decline code given at start, else "00", with no bank asked. The
            // RRN is the local date as yyMMdd followed by the counter, and the trace is the
            // counter alone, so a sale numbered 41234 has trace 041234.
            var tx = new Tx(amount, _decline ?? "00",
                DateTime.Now.ToString("yyMMdd", CultureInfo.InvariantCulture) + sequence.ToString("D6", CultureInfo.InvariantCulture),
                sequence.ToString("D6", CultureInfo.InvariantCulture));
            _last = tx;
            return tx;
        }
    }

    private Tx Last()
    {
        lock (_lock) return _last ?? new Tx(0, "25", "000000000000", "000000");
    }

    private void CancelCardWait()
    {
        lock (_lock) _cardWait?.Cancel();
    }

    private async Task<byte[]?> SaleAsync(long amount, ChannelReader<byte[]> reader, Func<Tx, byte[]> answer)
    {
        Note($"sale {amount}");
        if (!await WaitForCardAsync(reader))
        {
            Note("sale abandoned");
            return null;
        }

        return answer(NewTx(amount));
    }

    private Task<byte[]?> HandleAsync(byte[] frame, ChannelReader<byte[]> reader) => _provider switch
    {
        "Saman" => HandleSamanAsync(frame, reader),
        "Parsian" => HandleParsianAsync(frame, reader),
        "Pasargad" => HandlePasargadAsync(frame, reader),
        _ => HandleMellatAsync(frame, reader),
    };

    // Saman: 0300 + 8-byte bitmap + fields + 8-byte MAC, no length prefix. Field 3 (bytes 10..12)
    // tells the packet apart; a sale has bitmap byte 0x30 and its amount as BCD at bytes 13..18.
    private async Task<byte[]?> HandleSamanAsync(byte[] frame, ChannelReader<byte[]> reader)
    {
        if (frame.Length < 19 || frame[0] != 0x03 || frame[1] != 0x00) return null;
        if (frame[2] == 0x30) return await SaleAsync(long.Parse(Convert.ToHexString(frame, 13, 6)), reader, SamanFrame);

        switch (Convert.ToHexString(frame, 10, 3))
        {
            case "000001": Note("dispose"); return null;
            case "000004": Note("confirm"); return null;
            case "000005": Note("reverse"); return null;
            case "395000": Note("inquiry"); return SamanFrame(Last());
            default: return null;
        }
    }

    private static byte[] SamanFrame(Tx tx)
    {
        var now = DateTime.Now;
        var fields = new SortedDictionary<int, byte[]>
        {
            [4] = Convert.FromHexString(tx.Amount.ToString("D12", CultureInfo.InvariantCulture)),
            [11] = Convert.FromHexString(tx.Trace),
            [12] = Convert.FromHexString(now.ToString("HHmmss", CultureInfo.InvariantCulture)),
            [13] = Convert.FromHexString(now.ToString("MMdd", CultureInfo.InvariantCulture)),
            [37] = Encoding.ASCII.GetBytes(tx.Rrn),
            [38] = Encoding.ASCII.GetBytes(tx.Trace),
            [39] = Encoding.ASCII.GetBytes(tx.Code),
            [41] = Encoding.ASCII.GetBytes(TerminalId),
            [62] = [.. Convert.FromHexString(MaskedCard.Length.ToString("D4", CultureInfo.InvariantCulture)), .. Encoding.ASCII.GetBytes(MaskedCard)],
        };
        ulong bitmap = 0;
        foreach (var field in fields.Keys) bitmap |= 1UL << (64 - field);
        var frame = new List<byte> { 0x03, 0x00 };
        var bitmapBytes = new byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(bitmapBytes, bitmap);
        frame.AddRange(bitmapBytes);
        foreach (var value in fields.Values) frame.AddRange(value);
        return [.. frame];
    }

    // Parsian: LLLL + RQ + LLL + tags (TT + LLL + value), ASCII digits.
    private async Task<byte[]?> HandleParsianAsync(byte[] frame, ChannelReader<byte[]> reader)
    {
        var tags = ParseTlv(Encoding.Latin1.GetString(frame, 4, frame.Length - 4));
        if (tags.TryGetValue("RQ", out var inner)) tags = ParseTlv(inner);

        if (tags.ContainsKey("PR")) return await SaleAsync(long.Parse(tags["AM"], CultureInfo.InvariantCulture), reader, ParsianFrame);
        if (tags.ContainsKey("LT")) { Note("inquiry"); return ParsianFrame(Last()); }
        if (tags.ContainsKey("GR")) { Note("reverse"); return ParsianFrame(Last()); }
        return null;
    }

    private static Dictionary<string, string> ParseTlv(string text)
    {
        var tags = new Dictionary<string, string>();
        for (var i = 0; i + 5 <= text.Length;)
        {
            var length = int.Parse(text.Substring(i + 2, 3), CultureInfo.InvariantCulture);
            tags[text.Substring(i, 2)] = text.Substring(i + 5, Math.Min(length, text.Length - i - 5));
            i += 5 + length;
        }

        return tags;
    }

    private static byte[] ParsianFrame(Tx tx)
    {
        var inner = new StringBuilder();
        void Tag(string tag, string value) => inner.Append(tag).Append(value.Length.ToString("D3", CultureInfo.InvariantCulture)).Append(value);
        Tag("RS", tx.Code);
        Tag("RN", tx.Rrn);
        Tag("TR", tx.Trace);
        Tag("TM", TerminalId);
        Tag("PN", MaskedCard);
        Tag("AM", tx.Amount.ToString(CultureInfo.InvariantCulture));
        Tag("TI", DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss", CultureInfo.InvariantCulture));
        Tag("SR", tx.Trace);
        var body = "RQ" + inner.Length.ToString("D3", CultureInfo.InvariantCulture) + inner;
        return Encoding.ASCII.GetBytes(body.Length.ToString("D4", CultureInfo.InvariantCulture) + body);
    }

    // Pasargad: 4-byte big-endian JSON length + 12-byte header + UTF-8 JSON + SHA-1 of all before it.
    private async Task<byte[]?> HandlePasargadAsync(byte[] frame, ChannelReader<byte[]> reader)
    {
        var length = BinaryPrimitives.ReadInt32BigEndian(frame);
        using var json = JsonDocument.Parse(Encoding.UTF8.GetString(frame, 16, length));
        var type = json.RootElement.GetProperty("TransType").GetString();
        var amount = long.Parse(json.RootElement.GetProperty("Amt").GetString() ?? "0", CultureInfo.InvariantCulture);

        switch (type)
        {
            case "200" or "202" or "204" or "212":
                return await SaleAsync(amount, reader, PasargadFrame);
            case "214": Note("confirm"); return PasargadFrame(Last());
            case "216": Note("reverse"); return PasargadFrame(Last());
            case "110" or "112": Note("inquiry"); return PasargadFrame(Last());
            case "400":
                Note("cancel");
                CancelCardWait();
                return PasargadFrame(new Tx(0, "00", "", "0"));
            default: return null;
        }
    }

    private static byte[] PasargadFrame(Tx tx)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
        {
            ["RespCode"] = tx.Code,
            ["RRN"] = tx.Rrn,
            ["Trace"] = tx.Trace,
            ["SerialNo"] = tx.Trace,
            ["TerminalId"] = TerminalId,
            ["Amt"] = tx.Amount.ToString(CultureInfo.InvariantCulture),
            ["MaskedCardNo"] = MaskedCard,
            ["TransDateTime"] = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture),
            ["Msg"] = "",
        });
        var frame = new byte[16 + json.Length + 20];
        BinaryPrimitives.WriteInt32BigEndian(frame, json.Length);
        new byte[] { 0x02, 0xF9, 0x45, 0x70, 0x33 }.CopyTo(frame, 4);
        json.CopyTo(frame, 16);
        SHA1.HashData(frame.AsSpan(0, 16 + json.Length)).CopyTo(frame, 16 + json.Length);
        return frame;
    }

    // Mellat: 8 ASCII digits (body length) + binary TLV (tag, length byte, value) + CRC-16/ARC.
    private async Task<byte[]?> HandleMellatAsync(byte[] frame, ChannelReader<byte[]> reader)
    {
        if (frame[0] == (byte)'C') { Note("dispose"); return null; }

        var tags = new Dictionary<byte, byte[]>();
        for (var i = 8; i + 2 <= frame.Length - 2;)
        {
            tags[frame[i]] = frame.AsSpan(i + 2, Math.Min(frame[i + 1], frame.Length - 2 - i - 2)).ToArray();
            i += 2 + frame[i + 1];
        }

        switch (tags.GetValueOrDefault((byte)0xA2)?.FirstOrDefault())
        {
            case 0x01 or 0x04:
                return await SaleAsync(long.Parse(Convert.ToHexString(tags[0xB0]), CultureInfo.InvariantCulture), reader, MellatFrame);
            case 0x22: Note("confirm"); return MellatFrame(Last());
            case 0x23: Note("reverse"); return MellatFrame(Last());
            case 0x16: Note("inquiry"); return MellatFrame(Last());
            default: return null;
        }
    }

    private static byte[] MellatFrame(Tx tx)
    {
        var body = new List<byte>();
        void Tag(byte tag, byte[] value) { body.Add(tag); body.Add((byte)value.Length); body.AddRange(value); }
        static byte[] Bcd(string digits) => Convert.FromHexString(digits.Length % 2 == 0 ? digits : "0" + digits);
        Tag(0xC0, Encoding.ASCII.GetBytes(tx.Code));
        Tag(0xC2, Bcd(tx.Rrn));
        Tag(0xC7, Encoding.ASCII.GetBytes(TerminalId));
        Tag(0xC8, Bcd(tx.Trace));
        // The card field is fixed, unlike a real terminal, which sends part of the card it read.
        Tag(0xC5, Bcd("6037991234"));
        Tag(0xB0, Bcd(tx.Amount.ToString(CultureInfo.InvariantCulture)));
        var frame = new List<byte>(Encoding.ASCII.GetBytes(body.Count.ToString("D8", CultureInfo.InvariantCulture)));
        frame.AddRange(body);
        ushort crc = 0;
        foreach (var b in frame)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++) crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
        }

        frame.Add((byte)(crc >> 8));
        frame.Add((byte)crc);
        return [.. frame];
    }
}
