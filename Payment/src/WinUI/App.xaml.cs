using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace Payment.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication, IXamlMetadataProvider
{
    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        // Loads the WinUI resources declared in App.xaml before MAUI builds the app.
        this.InitializeComponent();
    }

    /// <summary>
    /// MAUI calls this once to build the shared app from MauiProgram.
    /// </summary>
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
