/*
 * Validates form properties and keeps one localized message per invalid property in a dictionary
 * for the view to bind to. Validation changes are ignored until StartLiveValidation is called.
 * After that, each ErrorsChanged event updates that property's entry. Actions are routed through
 * ErrorHandler, and the mediator is resolved lazily from the app's services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Valtetec.Kiosk.Common.MAUI.Localization;

namespace Valtetec.Kiosk.Common.MAUI.ViewModels;

public abstract partial class FormViewModel : ObservableValidator, IBaseViewModel
{
    private ISender? _mediator;
    /// <summary>
    /// Resolved on first use, so IPlatformApplication.Current must be set by then.
    /// </summary>
    protected ISender Mediator => _mediator ??= IPlatformApplication.Current!.Services.GetRequiredService<ISender>();

    public bool LiveValidationEnabled { get; private set; } = false;

    [ObservableProperty] private ErrorHandlerViewModel _errorHandler = new();

    [ObservableProperty] private Dictionary<string, string> errors = new();

    protected FormViewModel()
    {
        ErrorsChanged += (_, e) =>
        {
            if (!LiveValidationEnabled) return;

            SyncErrorsDictionary(e.PropertyName);
        };
    }

    public Task ExecuteAsync(Func<Task> action, string? errorDescription = null) =>
        ErrorHandler.ExecuteAsync(action, errorDescription);
    
    public void Execute(Action action, string? errorDescription = null) =>
        ErrorHandler.Execute(action, errorDescription);

    public void StartLiveValidation()
    {
        if (LiveValidationEnabled) return;
        // The flag is set before validating so the ErrorsChanged events raised by
        // ValidateAllProperties already fill Errors; the null sync afterwards rebuilds only from
        // keys already present.
        LiveValidationEnabled = true;
        ValidateAllProperties();
        SyncErrorsDictionary(null);
    }

    public bool IsValid
    {
        get
        {
            // Each read revalidates every property, which also refreshes Errors once live
            // validation is on.
            ValidateAllProperties();
            return !HasErrors;
        }
    }

    // Lägger till felmeddelandet i dictionaryn eller tar bort det.
    private void SyncErrorsDictionary(string? propertyName)
    {
        if(propertyName is null)
        {
            var newErrors = new Dictionary<string, string>();
            
            foreach(var error in Errors.Keys)
            {
                var first = GetErrors(error)?.Cast<object>().FirstOrDefault();
                var message = first?.ToString();

                // Falls back to the untranslated message when the localization lookup returns
                // null.
                if (!string.IsNullOrWhiteSpace(message))
                    newErrors[error] = Localization.Localization.Instance[message] ?? message;
            }

            Errors = newErrors;
            return;
        }

        var firstError = GetErrors(propertyName)?.Cast<object>().FirstOrDefault();
        string? errorMessage = firstError?.ToString();

        // Nuvarande felmeddelanden
        var existingErrors = new Dictionary<string, string>(Errors);

        if (string.IsNullOrWhiteSpace(errorMessage))
        {
            existingErrors.Remove(propertyName);
        }
        else
        {
            existingErrors[propertyName] = Localization.Localization.Instance[errorMessage] ?? errorMessage;
        }

        // A new dictionary is assigned instead of editing the old one, so the generated setter
        // sees a different reference and raises PropertyChanged.
        Errors = existingErrors;
    }
}
