/*
 * Immutable token data with value-based equality from the record.
 */
using System;

namespace Valtetec.Kiosk.Domain.Entities.Settings;

/// <summary>
/// ExpiresIn is a DateTimeOffset, so it holds a point in time.
/// </summary>
public record TokenValues(
    string AccessToken,
    DateTimeOffset ExpiresIn,
    string TokenType,
    string RefreshToken,
    string Scope);
