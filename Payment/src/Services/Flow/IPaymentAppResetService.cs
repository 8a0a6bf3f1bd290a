namespace Payment.Services.Flow;

/// <summary>
/// Resets all session-related services and navigates back to the landing page.
/// </summary>
public interface IPaymentAppResetService
{
    /// <summary>
    /// Resets the session and then returns to the landing page.
    /// </summary>
    Task ResetToLandingAsync();
    Task ResetAsync();
}
