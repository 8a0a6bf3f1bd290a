// Stand-in for the ImenAfzar pharmacy API server, which can't be had here; it answers the routes
// that ImenAfzarIntegrationService calls, on 127.0.0.1, with HTTP Basic authentication:
// GET health, GET order/{barcode} (an ExteraInfoOut with the order's details), POST payment (an
// ExtraInInfo). Orders come from a JSON file; what is paid is recorded, and a second payment of
// the same order is refused.
// Usage: ImenAfzarApi <port> <orders.json> <user> <password>
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

if (args.Length < 4)
{
    Console.Error.WriteLine("usage: ImenAfzarApi <port> <orders.json> <user> <password>");
    return 1;
}

using var server = ImenAfzarApiServer.Start(int.Parse(args[0]), args[1], args[2], args[3]);
Console.WriteLine($"ImenAfzar stand-in listening on http://127.0.0.1:{args[0]}/ (Ctrl+C to stop)");
await Task.Delay(Timeout.Infinite);
return 0;

public sealed class ImenAfzarApiServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly JsonArray _orders;
    private readonly string _authorization;

    private ImenAfzarApiServer(int port, string ordersFile, string user, string password)
    {
        _orders = JsonNode.Parse(File.ReadAllText(ordersFile))!.AsArray();
        _authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}"));
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public static ImenAfzarApiServer Start(int port, string ordersFile, string user, string password)
    {
        var server = new ImenAfzarApiServer(port, ordersFile, user, password);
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
            catch (Exception ex) { reply = (400, Failure(ex.Message)); }
            var (status, answer) = reply;
            var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private static JsonObject Failure(string message) => new() { ["transactionDone"] = false, ["Error"] = true, ["message"] = message };

    private (int, JsonNode) Handle(HttpListenerRequest request, JsonNode? body)
    {
        if (request.Headers["Authorization"] != _authorization)
            return (401, Failure("نام کاربری یا رمز عبور نادرست است"));

        var path = request.Url!.AbsolutePath.Trim('/');
        if (request.HttpMethod == "GET" && path == "health")
            return (200, new JsonObject { ["Error"] = false });

        if (request.HttpMethod == "GET" && path.StartsWith("order/"))
        {
            var order = _orders.FirstOrDefault(o => (string?)o!["barcode"] == Uri.UnescapeDataString(path[6..]));
            if (order is null)
                return (404, Failure("سفارش یافت نشد"));
            var amount = (decimal)order["amount"]!;
            var paid = order["paid"]?.GetValue<bool>() == true;
            var details = new JsonArray(order["items"]?.AsArray().Select(i => (JsonNode)new JsonObject
            {
                ["PersianName"] = (string?)i!["name"], ["Quantity"] = (decimal)i["quantity"]!,
                ["DrugTotalPrice"] = (decimal)i["quantity"]! * (decimal)i["price"]!
            }).ToArray() ?? []);
            return (200, new JsonObject
            {
                ["transactionDone"] = false, ["Error"] = false,
                ["result"] = new JsonArray(new JsonObject
                {
                    ["OrderNo"] = (string?)order["id"], ["PaidPrice"] = paid ? amount : 0, ["PaidCompletely"] = paid,
                    ["Details"] = new JsonObject
                    {
                        ["PatientInfo"] = new JsonObject { ["PatientFullName"] = (string?)order["patient"] },
                        ["DocumentInfo"] = new JsonObject
                        {
                            ["Barcode"] = (string?)order["barcode"], ["TotalPrice"] = amount, ["PayablePrice"] = amount,
                            ["PaidPrice"] = paid ? amount : 0, ["DetailInfo"] = details
                        }
                    }
                })
            });
        }

        if (request.HttpMethod == "POST" && path == "payment")
        {
            var id = body?["OrderNos"]?[0]?.ToString();
            var order = _orders.FirstOrDefault(o => (string?)o!["id"] == id);
            if (order is null)
                return (404, Failure("سفارش یافت نشد"));
            if (order["paid"]?.GetValue<bool>() == true)
                return (409, Failure("این سفارش قبلا پرداخت شده است"));
            if ((decimal?)body!["PaidPrice"] != (decimal)order["amount"]!)
                return (400, Failure("مبلغ پرداخت با مبلغ سفارش برابر نیست"));
            order["paid"] = true;
            order["payment"] = body.DeepClone();
            return (200, new JsonObject
            {
                ["transactionDone"] = true, ["Error"] = false,
                ["result"] = new JsonArray(new JsonObject
                {
                    ["OrderNo"] = id, ["PaidPrice"] = order["amount"]!.DeepClone(),
                    ["TrackingCode"] = (string?)body["TrackingCode"], ["PaidCompletely"] = true
                })
            });
        }

        return (404, Failure("not found"));
    }
}
