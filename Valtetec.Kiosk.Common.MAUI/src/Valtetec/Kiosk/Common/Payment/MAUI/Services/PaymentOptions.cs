/*
 * Lets subscribers register async reset handlers and runs them one at a time, in subscription
 * order, awaiting each before the next starts.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Valtetec.Kiosk.Common.Payment.MAUI.Services;

public sealed class PaymentOptions
{
    public event Func<Task>? OnReset;

    public async Task TriggerResetAsync()
    {
        if (OnReset is null) return;
        foreach (var handler in OnReset.GetInvocationList().Cast<Func<Task>>())
            await handler();
    }
}
