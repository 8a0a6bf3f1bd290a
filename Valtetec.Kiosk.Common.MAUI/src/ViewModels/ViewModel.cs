/*
 * Base for all view models. It holds an ErrorHandler and resolves the MediatR sender from the
 * app's services on first use. Execute and ExecuteAsync route through the handler, so failures
 * become error state rather than exceptions.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;

namespace Valtetec.Kiosk.Common.MAUI.ViewModels;

public abstract partial class ViewModel : ObservableObject, IBaseViewModel
{
    [ObservableProperty]
    [NotNull]
    public partial ErrorHandlerViewModel? ErrorHandler { get; set; } = new ErrorHandlerViewModel();

    private ISender? _mediator;

    protected ISender Mediator =>
        _mediator ?? (_mediator = IPlatformApplication.Current!.Services.GetRequiredService<ISender>());

    public Task ExecuteAsync(
        Func<Task> action,
        string? errorDescription = null) => ErrorHandler.ExecuteAsync(action, errorDescription);

    public void Execute(
        Action action,
        string? errorDescription = null) => ErrorHandler.Execute(action, errorDescription);
}
