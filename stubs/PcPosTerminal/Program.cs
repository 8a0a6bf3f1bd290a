// Stand-in for a PC-POS card terminal (a device, not rebuilt): starts PcPosTerminalStandIn from the command line.
using PcPosTerminal;

if (args.Length < 2 || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("usage: PcPosTerminal <Saman|Parsian|Pasargad|Mellat> <port> [--decline <code>] [--card-delay <ms>]");
    return 2;
}

string? decline = null;
var cardDelayMs = 0;
for (var i = 2; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--decline") decline = args[i + 1];
    else if (args[i] == "--card-delay") cardDelayMs = int.Parse(args[i + 1]);
}

using var terminal = new PcPosTerminalStandIn(args[0], port, decline, cardDelayMs, Console.WriteLine);
terminal.Start();
Console.WriteLine($"{args[0]} terminal stand-in listening on 127.0.0.1:{terminal.Port}. Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
