// Stand-in for the TotalSolution back office: starts BackOfficeServer from the command line.
// Usage: TotalSolutionBackOffice <port> <user> <password> [dataFolder]
using TotalSolutionBackOffice;

if (args.Length < 3 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: TotalSolutionBackOffice <port> <user> <password> [dataFolder]");
    return 1;
}
using var server = new BackOfficeServer(port, args[1], args[2], args.Length > 3 ? args[3] : Directory.GetCurrentDirectory());
Console.WriteLine($"TotalSolution back-office stand-in on http://127.0.0.1:{port}/ (Ctrl+C to stop)");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
