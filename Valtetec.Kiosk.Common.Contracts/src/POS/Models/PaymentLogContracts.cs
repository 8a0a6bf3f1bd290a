/*
 * Fixed string names for payment logging: PaymentLogStreams names the separate log channels, and
 * PaymentLogFields names the structured properties attached to log entries, giving writers one
 * shared set of keys.
 */
namespace Valtetec.Kiosk.Common.Contracts.POS.Models;

public static class PaymentLogStreams
{
    public const string AppFlow = "AppFlow";
    public const string Transaction = "Transaction";
    public const string PaymentDiagnostics = "PaymentDiagnostics";
}

/// <summary>
/// Each value equals its constant's name. Because C# const values are copied into the assemblies
/// that use them, changing a value takes effect only after those assemblies are rebuilt, and it
/// changes the key that appears in log output.
/// </summary>
public static class PaymentLogFields
{
    public const string CorrelationId = "CorrelationId";
    public const string LocalTransactionId = "LocalTransactionId";
    public const string ProviderName = "ProviderName";
    public const string ProviderType = "ProviderType";
    public const string ConnectionType = "ConnectionType";
    public const string OperationType = "OperationType";
    public const string TransactionState = "TransactionState";
    public const string FailureCategory = "FailureCategory";
    public const string Amount = "Amount";
    public const string TerminalId = "TerminalId";
    public const string TraceNumber = "TraceNumber";
    public const string Rrn = "Rrn";
    public const string MaskedCardNumber = "MaskedCardNumber";
    public const string ProviderResponseCode = "ProviderResponseCode";
    public const string ProviderMessage = "ProviderMessage";
    public const string ElapsedMilliseconds = "ElapsedMilliseconds";
}
