/*
 * Two payment time limits, both whole seconds, read-only to consumers.
 */
namespace Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;

public interface IPOSTimers
{
    int SwipeGracePeriodSeconds { get; }

    int PaymentTimeOutPeriodSeconds { get; }
}
