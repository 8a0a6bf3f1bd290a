using Microsoft.Extensions.Logging;
using Valtetec.Kiosk.Common.Contracts.Services.Navigation;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

/// <summary>
/// Represents the application information page within the Valtetec MAUI kiosk application.
/// </summary>
public partial class ApplicationInformationPage : BaseContentPage<ApplicationInformationPageViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ApplicationInformationPage"/> class.
    /// </summary>
    /// <param name="viewModel">The view model associated with the application information page.</param>
    /// <param name="navigationService">The navigation service.</param>
    /// <param name="logger">The logger.</param>
    public ApplicationInformationPage(
        ApplicationInformationPageViewModel viewModel,
        INavigationService navigationService,
        ILogger<BaseContentPage> logger)
        : base(viewModel, navigationService, logger)
    {
        // Builds the elements declared in the page markup; until it runs they do not exist, so
        // nothing here may touch them before this call.
        InitializeComponent();

        // Assigned only once the markup has been loaded.
        ViewModel = viewModel;
    }
}
