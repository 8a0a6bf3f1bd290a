/*
 * Models a JSON response. ExteraInfoOut holds status flags, two spellings of a message and an
 * array of per-order results. Each result may nest a Details block that branches into user,
 * patient, document, customer and doctor records, and DocumentInfo further holds prescription data
 * and line items. All types are plain property bags for the serializer, and GetMessage is the only
 * method. Value-typed fields whose keys are absent keep their default of zero or false, so only
 * the nullable ones show whether a key was sent.
 */
using System.Text.Json.Serialization;

namespace Valtetec.Kiosk.Integrations.Pharmaceuticals.Providers.ImenAfzar;

public sealed class ExteraInfoOut
{
    [JsonPropertyName("transactionDone")]
    public bool TransactionDone { get; set; }

    /// <summary>
    /// Indicates whether the response contains an application-level error.
    /// Matches the <c>Error: true/false</c> field in ImenAfzar response bodies.
    /// </summary>
    [JsonPropertyName("Error")]
    public bool Error { get; set; }

    [JsonPropertyName("result")]
    public ExteraInfoResult[]? Result { get; set; }

    /// <summary>
    /// The body may carry its text under either "message" or "Message". The two keys are kept in
    /// separate properties so neither overwrites the other, and GetMessage chooses between them.
    /// </summary>
    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("Message")]
    public string? PascalMessage { get; set; }

    /// <summary>
    /// Prefers the camelCase Message and falls back to PascalMessage when Message is null, empty or
    /// whitespace; the fallback may itself be null. For example, message " " with Message "Paid"
    /// yields "Paid", while message "ok" yields "ok" whatever Message holds.
    /// </summary>
    public string? GetMessage()
    {
        if (string.IsNullOrWhiteSpace(Message))
            return PascalMessage;

        return Message;
    }
}

public sealed class ExteraInfoResult
{
    /// <summary>
    /// Order numbers come back as strings here, while ExtraInInfo sends them as long values, so
    /// matching a result to its requested order needs a conversion.
    /// </summary>
    [JsonPropertyName("OrderNo")]
    public string? OrderNo { get; set; }

    /// <summary>
    /// Decimal here, while the PaidPrice in ExtraInInfo is a long.
    /// </summary>
    [JsonPropertyName("PaidPrice")]
    public decimal PaidPrice { get; set; }

    [JsonPropertyName("TrackingCode")]
    public string? TrackingCode { get; set; }

    [JsonPropertyName("Message")]
    public string? Message { get; set; }

    [JsonPropertyName("PaidCompletely")]
    public bool PaidCompletely { get; set; }

    /// <summary>
    /// Stays null when the result has no Details key.
    /// </summary>
    [JsonPropertyName("Details")]
    public ExteraInfoResultDetails? Details { get; set; }
}

public sealed class ExteraInfoResultDetails
{

    [JsonPropertyName("UserInfo")]
    public ExtraUserInfo? UserInfo { get; set; }

    [JsonPropertyName("PatientInfo")]
    public PatientInfo? PatientInfo { get; set; }

    [JsonPropertyName("DocumentInfo")]
    public DocumentInfo? DocumentInfo { get; set; }

    [JsonPropertyName("CustomerInfo")]
    public CustomerInfo? CustomerInfo { get; set; }

    [JsonPropertyName("DoctorInfo")]
    public DoctorInfo? DoctorInfo { get; set; }

}
public sealed class DoctorInfo
{
    [JsonPropertyName("DoctorCode")]
    public int DoctorCode { get; set; }

    [JsonPropertyName("DoctorFullName")]
    public string? DoctorFullName { get; set; }

    [JsonPropertyName("DoctorMedicalCode")]
    public string? DoctorMedicalCode { get; set; }
}

public sealed class CustomerInfo
{
    [JsonPropertyName("CustomerName")]
    public string? CustomerName { get; set; }
}

public sealed class DocumentInfo
{
    [JsonPropertyName("BaseDocKindName")]
    public string? BaseDocKindName { get; set; }

    [JsonPropertyName("Barcode")]
    public string? Barcode { get; set; }

    [JsonPropertyName("ReferenceNumber")]
    public int ReferenceNumber { get; set; }

    [JsonPropertyName("ReferenceDate")]
    public string? ReferenceDate { get; set; }

    /// <summary>
    /// Unlike the string fields Date and ReferenceDate, this value goes through the serializer's
    /// DateTime conversion. Its text must be in a format that converter accepts, or deserialization
    /// fails.
    /// </summary>
    [JsonPropertyName("DocumentCreateTime")]
    public DateTime DocumentCreateTime { get; set; }

    [JsonPropertyName("Date")]
    public string? Date { get; set; }

    [JsonPropertyName("TotalPrice")]
    public decimal TotalPrice { get; set; }

    [JsonPropertyName("PayablePrice")]
    public decimal PayablePrice { get; set; }

    [JsonPropertyName("PaidPrice")]
    public decimal PaidPrice { get; set; }

    [JsonPropertyName("DrugTotalPrice")]
    public decimal DrugTotalPrice { get; set; }

    [JsonPropertyName("PatientShareOfService")]
    public decimal PatientShareOfService { get; set; }

    [JsonPropertyName("OrganShareOfService")]
    public decimal OrganShareOfService { get; set; }

    [JsonPropertyName("TotalServicePrice")]
    public decimal TotalServicePrice { get; set; }

    [JsonPropertyName("PrescriptionInfo")]
    public PrescriptionInfo? PrescriptionInfo { get; set; }

    [JsonPropertyName("DetailInfo")]
    public DetailInfo[]? DetailInfo { get; set; }
}

public sealed class DetailInfo
{
    [JsonPropertyName("Code")]
    public long Code { get; set; }

    [JsonPropertyName("Name")]
    public string? Name { get; set; }

    [JsonPropertyName("PersianName")]
    public string? PersianName { get; set; }

    [JsonPropertyName("Quantity")]
    public decimal Quantity { get; set; }

    [JsonPropertyName("Instruction")]
    public string? Instruction { get; set; }

    [JsonPropertyName("DrugTotalPrice")]
    public decimal DrugTotalPrice { get; set; }

    /// <summary>
    /// Nullable, unlike DrugTotalPrice, so a missing share stays null instead of reading as zero.
    /// </summary>
    [JsonPropertyName("OrganShare")]
    public decimal? OrganShare { get; set; }

    [JsonPropertyName("FreeShare")]
    public decimal? FreeShare { get; set; }
}

public sealed class PrescriptionInfo
{
    [JsonPropertyName("TrackingCode")]
    public string? TrackingCode { get; set; }


    [JsonPropertyName("SequenceNumber")]
    public string? SequenceNumber { get; set; }


    [JsonPropertyName("PatientShare")]
    public decimal PatientShare { get; set; }

    [JsonPropertyName("OrganShare")]
    public decimal OrganShare { get; set; }

    [JsonPropertyName("OrganName")]
    public string? OrganName { get; set; }
}

public sealed class PatientInfo
{
    [JsonPropertyName("PatientId")]
    public int PatientId { get; set; }

    [JsonPropertyName("PatientFullName")]
    public string? PatientFullName { get; set; }

    [JsonPropertyName("PatientNationalCode")]
    public string? PatientNationalCode { get; set; }
}

public sealed class ExtraUserInfo
{
    [JsonPropertyName("UserCode")]
    public int UserCode { get; set; }

    [JsonPropertyName("UserName")]
    public string? UserName { get; set; }
}
