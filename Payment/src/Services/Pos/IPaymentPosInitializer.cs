namespace Payment.Services.Pos;

/// <summary>
/// Contract for initializing the POS connection for shopping
/// </summary>
public interface IPaymentPosInitializer
{
    /// <summary>
    /// Initialize the POS connection if not already connected.
    /// </summary>
    Task EnsureInitializedAsync();
}
