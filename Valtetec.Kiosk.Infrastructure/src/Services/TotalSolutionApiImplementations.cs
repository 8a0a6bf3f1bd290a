/*
 * Each call builds its request from the current options: Url joins BaseUrl, stripped of trailing
 * slashes, to the path; Get attaches a bearer header when a token is stored; and Send throws on
 * any non-success status, so callers see an exception rather than an empty result. Token posts the
 * credentials as a form and returns a domain token value.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.DTOs.Tokens;
using Valtetec.Kiosk.Common.Contracts.TotalSolution;
using Valtetec.Kiosk.Domain.Entities.Settings;

namespace Valtetec.Kiosk.Infrastructure.Services;

/// <summary>
/// HTTP client of the TotalSolution back office. Address, credentials and token are read from the
/// options on every call, so settings swapped in memory (PingQuery) take effect at once.
/// </summary>
internal sealed class TotalSolutionApiImplementations(IOptionService options) : ITotalSolutionApiImplementations
{
    /// <summary>
    /// One static client with a 15-second timeout serves every instance and every request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// A BaseUrl written with or without trailing slashes gives the same result, for example base
    /// plus health becomes base/health.
    /// </summary>
    private Uri Url(string path) => new(options.Settings.KioskSettings.BaseUrl.TrimEnd('/') + "/" + path);

    private HttpRequestMessage Get(string path)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, Url(path));
        var token = options.Settings.KioskSettings.Token;
        // Without a stored token the request goes out with no authorization header.
        if (token != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
        return request;
    }

    private static async Task<HttpResponseMessage> Send(HttpRequestMessage request)
        => (await Http.SendAsync(request)).EnsureSuccessStatusCode();

    public async Task<string> HealthAsync()
        => await (await Send(Get("health"))).Content.ReadAsStringAsync();

    public async Task<ActiveCampaignDetailsDto> ActiveCampaignDetails(Guid ownerId, Guid? saleChannelId = null)
    {
        // The channel parameter is appended only when saleChannelId has a value; Guids print as
        // hex digits and hyphens, so they need no escaping.
        var path = $"api/campaigns/active?ownerId={ownerId}" + (saleChannelId is { } channel ? $"&saleChannelId={channel}" : "");
        return (await (await Send(Get(path))).Content.ReadFromJsonAsync<ActiveCampaignDetailsDto>())!;
    }

    public async Task<byte[]> Thumbnail(Guid Id, Guid ownerId)
        => await (await Send(Get($"api/files/{Id}/thumbnail?ownerId={ownerId}"))).Content.ReadAsByteArrayAsync();

    public async Task<TokenValues> Token(TSTokenReqeust request)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = request.GrantType,
            ["username"] = request.UserName,
            ["password"] = request.Password,
            ["client_id"] = request.ClientId,
            ["client_secret"] = request.ClientSecret,
            ["scope"] = request.Scope,
        });
        // Built directly rather than through Get, so no bearer header is attached to the token
        // request.
        var response = await Send(new HttpRequestMessage(HttpMethod.Post, Url("connect/token")) { Content = form });
        // An expires_in of 3600 read at 10:00 UTC gives an expiry of 11:00 UTC, counted from when
        // the answer was read.
        var token = (await response.Content.ReadFromJsonAsync<TokenResponse>())!;
        // The domain keeps the expiry as an absolute time.
        return new TokenValues(token.AccessToken, DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn), token.TokenType, token.RefreshToken, token.Scope);
    }

    private sealed record TokenResponse(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn,
        [property: JsonPropertyName("token_type")] string TokenType,
        [property: JsonPropertyName("refresh_token")] string RefreshToken,
        [property: JsonPropertyName("scope")] string Scope);
}
