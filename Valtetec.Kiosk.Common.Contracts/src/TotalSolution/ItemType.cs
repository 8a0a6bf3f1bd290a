namespace Valtetec.Kiosk.Common.Contracts.TotalSolution;

/// <summary>
/// Starts at 1, so a default of zero is no valid item type.
/// </summary>
public enum ItemType : byte
{
    /// <summary>
    /// Normal counter
    /// is clickable
    /// </summary>
    HasPrice = 1,


    /// <summary>
    /// The price of the item is calculated by receiving other information 
    /// is not clickable
    /// </summary>
    NoPrice = 2,


    /// <summary>
    /// in this state you can be added to the cart and no need to any payment process
    /// can be (adding water, swipe card, etc)
    /// </summary>
    FreePayment = 3
}
