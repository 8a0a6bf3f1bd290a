/*
 * Runs a sync or async delegate and swallows any exception it throws, writing the exception text
 * to the diagnostics trace instead of passing it to the caller; a null delegate does nothing.
 */
using Microsoft.Maui.ApplicationModel;
using Valtetec.Kiosk.Application;
using Valtetec.Kiosk.Common.MAUI.Resources;
using System;
using System.Threading.Tasks;

namespace Valtetec.Kiosk.Common.MAUI.Helpers;

public static class CommandExecution
{
    #region Methods

    public static async Task ExecuteAsync(Func<Task> action)
    {
        try
        {
            if (action == null)
                return;

            // Awaiting inside the try also catches faults raised later by the returned task.
            await action.Invoke();
        }
        catch (Exception ex)
        {
            HandleException(ex);
        }
    }

    public static void Execute(Action action)
    {
        try
        {
            action?.Invoke();
        }
        catch (Exception ex)
        {
            HandleException(ex);
        }
    }

    private static void HandleException(Exception ex)
    {
        System.Diagnostics.Trace.TraceError(ex.ToString());
    }
    #endregion
}
