using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Mellat;

/// <summary>
/// Represents the response codes used by Mellat TPC protocol.
/// </summary>
public class MellatResponseCodes : IImportantResponses
{
    /// <summary>
    /// Matches the value the Mellat parser assigns for "OK" or a numeric zero status.
    /// </summary>
    public int Success => 0;
}
