// Stand-in for the Ralvivel pharmacy API server, which can't be had here. Serves the orders of a
// JSON file on 127.0.0.1: POST auth/token (user/password → bearer token with expiry),
// GET prescription/{barcode} and POST sell (both need a live token, 401 without), and records
// what is paid so a second sale of the same order is refused.
// Usage: RalvivelApi <port> <orders.json> <user> <password> [token lifetime in seconds, default 300]
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

if (args.Length < 4)
{
    Console.Error.WriteLine("usage: RalvivelApi <port> <orders.json> <user> <password> [tokenSeconds]");
    return 1;
}

using var server = RalvivelApiServer.Start(int.Parse(args[0]), args[1], args[2], args[3],
    args.Length > 4 ? double.Parse(args[4], CultureInfo.InvariantCulture) : 300);
Console.WriteLine($"Ralvivel stand-in listening on http://127.0.0.1:{args[0]}/ (Ctrl+C to stop)");
await Task.Delay(Timeout.Infinite);
return 0;

public sealed class RalvivelApiServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly JsonArray _orders;
    private readonly string _user, _password;
    private readonly double _tokenSeconds;
    private readonly Dictionary<string, DateTime> _tokens = new();

    private RalvivelApiServer(int port, string ordersFile, string user, string password, double tokenSeconds)
    {
        _orders = JsonNode.Parse(File.ReadAllText(ordersFile))!.AsArray();
        (_user, _password, _tokenSeconds) = (user, password, tokenSeconds);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public static RalvivelApiServer Start(int port, string ordersFile, string user, string password, double tokenSeconds = 300)
    {
        var server = new RalvivelApiServer(port, ordersFile, user, password, tokenSeconds);
        server._listener.Start();
        _ = server.ServeAsync();
        return server;
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); } catch { return; }
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            (int, JsonNode) reply;
            try { reply = Handle(context.Request, body.Length > 0 ? JsonNode.Parse(body) : null); }
            catch (Exception ex) { reply = (400, new JsonObject { ["message"] = ex.Message }); }
            var (status, answer) = reply;
            var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int, JsonNode) Handle(HttpListenerRequest request, JsonNode? body)
    {
        var path = request.Url!.AbsolutePath.Trim('/');
        if (request.HttpMethod == "POST" && path == "auth/token")
        {
            if ((string?)body?["username"] != _user || (string?)body?["password"] != _password)
                return (401, new JsonObject { ["message"] = "نام کاربری یا رمز عبور نادرست است" });
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = DateTime.UtcNow.AddSeconds(_tokenSeconds);
            return (200, new JsonObject { ["token"] = token, ["expiresIn"] = (int)Math.Ceiling(_tokenSeconds) });
        }

        var bearer = request.Headers["Authorization"]?.Replace("Bearer ", "");
        if (bearer is null || !_tokens.TryGetValue(bearer, out var expiry) || expiry < DateTime.UtcNow)
            return (401, new JsonObject { ["message"] = "توکن نامعتبر یا منقضی است" });

        if (request.HttpMethod == "GET" && path.StartsWith("prescription/"))
        {
            var order = _orders.FirstOrDefault(o => (string?)o!["barcode"] == Uri.UnescapeDataString(path[13..]));
            if (order is null)
                return (404, new JsonObject { ["message"] = "نسخه یافت نشد" });
            var amount = (decimal)order["amount"]!;
            return (200, new JsonObject
            {
                ["data"] = new JsonObject
                {
                    ["_id"] = (string?)order["id"], ["id"] = (string?)order["id"], ["serial"] = (string?)order["barcode"],
                    ["user"] = "kiosk", ["createUser"] = (string?)order["patient"],
                    ["payablePrice"] = amount, ["discountedPayablePrice"] = amount,
                    ["paidAmount"] = order["paid"]?.GetValue<bool>() == true ? amount : 0,
                    ["items"] = order["items"]?.DeepClone()
                }
            });
        }

        if (request.HttpMethod == "POST" && path == "sell")
        {
            var id = (string?)body?["items"]?[0]?["_id"];
            var order = _orders.FirstOrDefault(o => (string?)o!["id"] == id);
            if (order is null)
                return (404, new JsonObject { ["success"] = false, ["message"] = "نسخه یافت نشد" });
            if (order["paid"]?.GetValue<bool>() == true)
                return (409, new JsonObject { ["success"] = false, ["message"] = "این نسخه قبلا پرداخت شده است" });
            if ((decimal?)body!["payment"]?[0]?["price"] != (decimal)order["amount"]!)
                return (400, new JsonObject { ["success"] = false, ["message"] = "مبلغ پرداخت با مبلغ نسخه برابر نیست" });
            order["paid"] = true;
            order["payment"] = body["payment"]![0]!.DeepClone();
            return (200, new JsonObject { ["success"] = true });
        }

        return (404, new JsonObject { ["message"] = "not found" });
    }
}
