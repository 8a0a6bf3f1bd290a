/*
 * Defines the JSON bodies carried inside Pasargad frames. PasargadProtocol serialises
 * PasargadJsonRequest to build a request frame, and PasargadJsonResponse is the shape the response
 * JSON is read into. JsonPropertyName fixes each wire name whatever naming policy the serializer
 * uses. Every request value is typed as a string, amounts included, and every response property
 * passes through PasargadFlexibleStringJsonConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad.Messages;

/// <summary>
/// JSON request sent inside a Pasargad frame.
/// </summary>
public sealed class PasargadJsonRequest
{
    /// <summary>
    /// When PasargadProtocol's own builders fill this, the value comes from CreateRequestNumber, so
    /// it is a string of 1 to 4 digits.
    /// </summary>
    [JsonPropertyName("ReqNo")]
    public required string ReqNo { get; init; }

    /// <summary>
    /// The builders write the amount as a plain invariant integer string with no separators, e.g. a
    /// total of 3500 becomes "3500".
    /// </summary>
    [JsonPropertyName("Amt")]
    public required string Amt { get; init; }

    [JsonPropertyName("LocalDateTime")]
    public required string LocalDateTime { get; init; }

    [JsonPropertyName("TransType")]
    public required string TransType { get; init; }

    /// <summary>
    /// Defaults to empty so that a request with no routing or lookup data serialises an empty
    /// string instead of null.
    /// </summary>
    [JsonPropertyName("Additional")]
    public string Additional { get; init; } = string.Empty;

    /// <summary>
    /// On the request side Msg is an array and serialises as [] when unset, while the response's
    /// Msg is a single string.
    /// </summary>
    [JsonPropertyName("Msg")]
    public string[] Msg { get; init; } = Array.Empty<string>();
}

/// <summary>
/// JSON response received inside a Pasargad frame.
///
/// Fields may arrive in numeric or string representation.
/// </summary>
public sealed class PasargadJsonResponse
{
    [JsonPropertyName("ReqNo")]
    [JsonConverter(typeof(PasargadFlexibleStringJsonConverter))]
    public string ReqNo { get; init; }

    [JsonPropertyName("Amt")]
    [JsonConverter(typeof(PasargadFlexibleStringJsonConverter))]
    public string Amt { get; init; }

    [JsonPropertyName("TransDateTime")]
    [JsonConverter(typeof(PasargadFlexibleStringJsonConverter))]
    public string TransDateTime { get; init; }

    [JsonPropertyName("RRN")]
    [JsonConverter(typeof(PasargadFlexibleStringJsonConverter))]
    public string RRN { get; init; }

    [JsonPropertyName("Trace")]
    [JsonConverter(typeof(PasargadFlexibleStringJsonConverter))]
    public string Trace { get; init; }

    [JsonPropertyName("SerialNo")]
    [JsonConverter(typeof(PasargadFlexibleStringJsonConverter))]
    public string SerialNo { get; init; }

    [JsonPropertyName("MerchantId")]
    [JsonConverter(typeof(PasargadFlexibleStringJsonConverter))]
    public string MerchantId { get; init; }

    [JsonPropertyName("TerminalId")]
    [JsonConverter(typeof(PasargadFlexibleStringJsonConverter))]
    public string TerminalId { get; init; }

    /// <summary>
    /// Keep both UniqueId and UniqeId spellings so the provider can read either shape.
    /// </summary>
    [JsonPropertyName("UniqueId")]
    [JsonConverter(typeof(PasargadFlexibleStringJsonConverter))]
    public string UniqueId { get; init; }

    /// <summary>
    /// Paired with UniqueId; callers should read EffectiveUniqueId rather than either property
    /// directly.
    /// </summary>
    [JsonPropertyName("UniqeId")]
    [JsonConverter(typeof(PasargadFlexibleStringJsonConverter))]
    public string UniqeId { get; init; }

    [JsonPropertyName("TransType")]
    [JsonConverter(typeof(PasargadFlexibleStringJsonConverter))]
    public string TransType { get; init; }

    [JsonPropertyName("RespCode")]
    [JsonConverter(typeof(PasargadFlexibleStringJsonConverter))]
    public string RespCode { get; init; }

    [JsonPropertyName("PosEntryMode")]
    [JsonConverter(typeof(PasargadFlexibleStringJsonConverter))]
    public string PosEntryMode { get; init; }

    [JsonPropertyName("Additional")]
    [JsonConverter(typeof(PasargadFlexibleStringJsonConverter))]
    public string Additional { get; init; }

    [JsonPropertyName("Msg")]
    [JsonConverter(typeof(PasargadFlexibleStringJsonConverter))]
    public string Msg { get; init; }

    [JsonPropertyName("MaskedCardNo")]
    [JsonConverter(typeof(PasargadFlexibleStringJsonConverter))]
    public string MaskedCardNo { get; init; }

    [JsonPropertyName("LastFourDigitsOfCard")]
    [JsonConverter(typeof(PasargadFlexibleStringJsonConverter))]
    public string LastFourDigitsOfCard { get; init; }

    /// <summary>
    /// Returns UniqueId whenever it is non-null, even when it is empty. UniqeId is used only when
    /// UniqueId is null, for example when that key is absent from the JSON.
    /// </summary>
    public string EffectiveUniqueId =>
        UniqueId ?? UniqeId;
}
