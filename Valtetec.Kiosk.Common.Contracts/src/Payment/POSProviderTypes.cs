namespace Valtetec.Kiosk.Common.Contracts.Payment;

/// <summary>
/// Card-terminal providers start at 0 and smart-POS providers at 100; Fake at 250 is kept away from
/// both ranges.
/// </summary>
public enum POSProviderTypes
{
    Saman = 0,
    Mellat = 1,
    Parsian = 2,
    Pasargad = 3,

    SepSmartPos = 100,
    BehSmartPos = 101,

    Fake = 250,

    // Not 0: 0 (Saman) is what an unset stored setting means.
    None = -1,
}
