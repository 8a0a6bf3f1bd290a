namespace Valtetec.Kiosk.Common.Contracts.Payment;

/// <summary>
/// Defines how a new purchase is to be implemented in the card terminal
/// </summary>
public enum POSPurchaseModes
{
    /// <summary>
    /// The most common purchase method, where user enters password right after insert the card and
    /// the transaction is performed immediately
    /// </summary>
    OneStepImmediate = 0,
    /// <summary>
    /// Some card terminals redirect the user to bank's site to approve card/transaction,
    /// then the response is received (For Ahura P30, we should redirect the user to http://bankref.example/default.aspx
    /// while in other cases such as "CTBC_Bancomat_2016", we will not redirect the user but let them to directly
    /// approve it in the user interface, the port control is not with us)
    /// </summary>
    OneStepRedirect,
    /// <summary>
    /// Other cards do not perform the transaction at the first step, but they cause a OTP password to be sent
    /// to their cellphone user (such as "Pasargad") and kiosk is supposed to request another action on the card
    /// with a second password for card readers
    /// </summary>
    TwoStep
}
