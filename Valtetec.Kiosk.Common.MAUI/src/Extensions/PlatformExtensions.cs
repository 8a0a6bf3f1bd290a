/*
 * Adds platform-specific services, registering the Windows device identifier as the
 * IDeviceIdentifier singleton with no per-platform branch here.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Common.MAUI.Platforms.Windows;

namespace Valtetec.Kiosk.Common.MAUI.Extensions
{
    internal static class PlatformExtensions
    {
        public static MauiAppBuilder RegisterPlatofromServices(this MauiAppBuilder builder)
        {
            // Services
            builder.Services.AddSingleton<IDeviceIdentifier, WindowsDeviceIdentifier>();

            return builder;
        }
    }
}
