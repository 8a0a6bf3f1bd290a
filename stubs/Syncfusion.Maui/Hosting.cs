// Stand-in for Syncfusion.Maui.Core and Syncfusion.Maui.Toolkit (paid, not served): the builder hooks.
// The stand-in controls need no handlers of their own, so both keep the builder chain only.
namespace Syncfusion.Maui.Core.Hosting
{
    public static class CoreHostingExtensions
    {
        public static MauiAppBuilder ConfigureSyncfusionCore(this MauiAppBuilder builder) => builder;
    }
}

namespace Syncfusion.Maui.Toolkit.Hosting
{
    public static class ToolkitHostingExtensions
    {
        public static MauiAppBuilder ConfigureSyncfusionToolkit(this MauiAppBuilder builder) => builder;
    }
}
