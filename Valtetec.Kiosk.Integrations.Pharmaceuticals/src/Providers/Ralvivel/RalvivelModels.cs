using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valtetec.Kiosk.Integrations.Pharmaceuticals.Providers.Ralvivel;

/// <summary>Body of POST auth/token; sent with web defaults as {"username","password"}.</summary>
public sealed class RalvivelTokenRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

/// <summary>
/// Answer of auth/token, read case-insensitively. The token may come as "token" or
/// "access_token"/"accessToken", the lifetime in seconds as "expiresIn" or "expires_in".
/// </summary>
public sealed class RalvivelTokenResponse
{
    public string? Token { get; set; }
    public string? AccessToken { get; set; }
    [JsonPropertyName("access_token")]
    public string? SnakeAccessToken { get; set; }
    public int? ExpiresIn { get; set; }
    [JsonPropertyName("expires_in")]
    public int? SnakeExpiresIn { get; set; }

    public string? EffectiveToken => !string.IsNullOrWhiteSpace(Token) ? Token
        : !string.IsNullOrWhiteSpace(AccessToken) ? AccessToken : SnakeAccessToken;

    /// <summary>0 when the answer gives no lifetime; the service then uses its default.</summary>
    public int ExpiresInSeconds => ExpiresIn ?? SnakeExpiresIn ?? 0;
}

/// <summary>Body of POST sell: the fetched prescription items as they came, and the card payment.</summary>
public sealed class RalvivelSellRequest
{
    public List<JsonElement> Items { get; set; } = [];
    public decimal Discount { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string Timestamp { get; set; } = string.Empty;
    public List<RalvivelPayment> Payment { get; set; } = [];
}

/// <summary>One payment line of a sell; serialized as moneyPool, mode, price, rrn, terminalId, pan, trandate, trackingCode.</summary>
public sealed class RalvivelPayment
{
    public string MoneyPool { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string? RRN { get; set; }
    public string? TerminalId { get; set; }
    public string? PAN { get; set; }
    public string Trandate { get; set; } = string.Empty;
    public string? TrackingCode { get; set; }
}

/// <summary>Answer of sell: {"success":true}, or a reason under "message" or "error".</summary>
public sealed class RalvivelSellResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? Error { get; set; }

    public string? EffectiveMessage => !string.IsNullOrWhiteSpace(Message) ? Message : Error;
}
