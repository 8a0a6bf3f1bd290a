using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
#if WINDOWS
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
#endif

namespace Valtetec.Kiosk.Common.MAUI.Extensions
{
    public static class MauiHandlersExtensions
    {
        public static MauiAppBuilder RegisterHandlerExtensions(this MauiAppBuilder builder)
        {
            EntryHandler.Mapper.AppendToMapping("RemoveNativeUnderline", (handler, view) =>
            {
#if WINDOWS
                handler.PlatformView.BorderThickness = new Microsoft.UI.Xaml.Thickness(0);
                handler.PlatformView.Background = null;
#endif
            });
            PickerHandler.Mapper.AppendToMapping("NoUnderline", (handler, view) =>
            {
            });
            return builder;
        }
    }
}
