/*
 * Why a payment is cancelled: three cases before the card swipe, plus app shutdown.
 */
namespace Valtetec.Kiosk.Common.Contracts.Payment;

public enum PaymentCancelReason : byte
{
    Unknown = 0,
    UserLeftBeforeCardSwipe = 1,
    UserPressedBackBeforeCardSwipe = 2,
    TimeoutBeforeCardSwipe = 3,
    AppShutdown = 4
}
