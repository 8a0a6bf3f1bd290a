// Stand-in for CommunityToolkit.Maui (not served): the builder hook and the toolkit's XAML namespace.
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Behaviors")]

namespace CommunityToolkit.Maui;

/// <summary>Toolkit options; the repo sets none.</summary>
public sealed class Options;

public static class AppBuilderExtensions
{
    /// <summary>The converters and behaviors need no registration; this keeps the app's builder chain.</summary>
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder, Action<Options>? options = null)
    {
        options?.Invoke(new Options());
        return builder;
    }
}
