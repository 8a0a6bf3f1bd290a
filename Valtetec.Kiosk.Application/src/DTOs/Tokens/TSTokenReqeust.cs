namespace Valtetec.Kiosk.Application.DTOs.Tokens;

/// <summary>
/// OAuth password-grant request to the TotalSolution back office.
/// </summary>
public record TSTokenReqeust(string UserName, string Password, string ClientId, string ClientSecret, string GrantType, string Scope);
