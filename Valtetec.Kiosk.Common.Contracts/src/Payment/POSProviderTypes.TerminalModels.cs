/*
 * Card terminal models; values follow declaration order from None at 0, so inserting a member
 * shifts the numbers of all later ones.
 */
namespace Valtetec.Kiosk.Common.Contracts.Payment
{
    public enum POSProviderTypes
    {
        None,
        QChangeV4,
        Jarir_UL2107,
        Aslan_UL802,
        AhuraP30,
        eAVA_S2P1,
        Khazar,
        Melli2018,
        Mobina,
        Jarir_UL2101,
        Aliv1,
        Pasargad,
        CTBC_Bancomat_2014,
        CTBC_Bancomat_2016,
        Dey_C,
        PEC5030,
        Saderat1404,
        ShahR
    }
}
