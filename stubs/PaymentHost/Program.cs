// Stand-in for the platform that runs the Payment app (a Windows kiosk): a headless host. It sets the
// Dispatcher and the Essentials hooks, starts the app from MauiProgram.CreateMauiApp(), creates its
// window, then reads one command a line and prints what the screen shows. It holds no app logic.
using PaymentHost;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: PaymentHost <appDataFolder>");
    return 2;
}

var platform = HeadlessPlatform.Start(args[0]);
await platform.StartAppAsync(Payment.MauiProgram.CreateMauiApp);
var screen = new Screen(platform);
await screen.WatchToastsAsync(Console.Out);
Console.WriteLine(await screen.SettleAsync());

while (Console.ReadLine() is { } line)
{
    var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0)
        continue;
    try
    {
        switch (parts[0])
        {
            case "quit":
                await platform.StopAsync();
                return 0;
            case "page":
                break;
            case "tap" when parts.Length > 1:
                await screen.TapAsync(parts[1], parts.Length > 2 ? parts[2] : null);
                break;
            case "set" when parts.Length > 1:
                await screen.SetAsync(parts[1], parts.Length > 2 ? parts[2] : "");
                break;
            case "scan" when parts.Length > 1:
                await screen.ScanAsync(string.Join(' ', parts[1..]));
                break;
            case "wait" when parts.Length > 1:
                await Task.Delay(TimeSpan.FromSeconds(double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture)));
                break;
            default:
                Console.WriteLine("commands: page | tap <Command> [arg] | set <Property> <value> | scan <barcode> | wait <seconds> | quit");
                continue;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"! {ex.GetType().Name}: {ex.Message}");
    }
    Console.WriteLine(await screen.SettleAsync());
}
await platform.StopAsync();
return 0;
