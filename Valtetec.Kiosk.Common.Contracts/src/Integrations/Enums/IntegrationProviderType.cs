/*
 * Integration backends to choose from; None is 0, so an unset ProviderType reads as None.
 */
namespace Valtetec.Kiosk.Common.Contracts.Integrations.Enums;

public enum IntegrationProviderType
{
    None,
    Test, 
    Ralvivel,
    ImenAfzar,
    Alrolia,
    Garbevio,
}
