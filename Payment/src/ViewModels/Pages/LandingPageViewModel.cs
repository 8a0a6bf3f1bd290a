/*
 * Shows the landing image and navigates to barcode scanning when its command runs. The first load
 * sets the image source and the GIF flag and logs an app-flow entry, while later loads of the same
 * instance do nothing. The image path always resolves to the green default GIF.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Valtetec.Kiosk.Common.Logging.Interfaces;
using Valtetec.Kiosk.Common.Logging.Models;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Payment.Views.Pages;

namespace Payment.ViewModels.Pages
{
    public partial class LandingPageViewModel : BaseViewModel<LandingPage>
    {
        private const string DefaultLandingGreenGif = "default_landing_page_green.gif";
        private const string DefaultLandingWhiteGif = "default_landing_page_white.gif";
        private readonly INavigationService _navigationService;
        private readonly ILoggerService _logger;

        /// <summary>
        /// Makes the image setup and log entry happen only once per instance, even if the page
        /// loads again.
        /// </summary>
        private bool _loaded;

        [ObservableProperty]
        private ImageSource _landingImageSource = ImageSource.FromFile(DefaultLandingGreenGif);

        [ObservableProperty]
        private bool _isLandingGif = true;

        public LandingPageViewModel(
            INavigationService navigationService,
            ILoggerService logger)
        {
            _navigationService = navigationService;
            _logger = logger;
        }

        protected override Task OnLoadedAsync()
        {
            if (_loaded)
                return Task.CompletedTask;

            _loaded = true;
            LoadLandingImage();
            _logger.LogAppFlow(new AppFlowEntry
            {
                ScreenName = "LandingPage",
                Action = "LandingPageLoaded"
            });

            return Task.CompletedTask;
        }

        private void LoadLandingImage()
        {
            var path = ResolveLandingImagePath();

            LandingImageSource = ImageSource.FromFile(path);
            // The extension is compared case-insensitively, so "banner.GIF" also counts as a GIF.
            IsLandingGif = IsGifFile(path);
        }

        private string ResolveLandingImagePath()
        {
            return DefaultLandingGreenGif;
        }

        private static bool IsGifFile(string path)
        {
            return string.Equals(
                System.IO.Path.GetExtension(path),
                ".gif",
                StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSupportedImageFile(string path)
        {
            var extension = System.IO.Path
                .GetExtension(path)
                .ToLowerInvariant();

            return extension is
                ".gif" or ".webp" or ".png" or ".jpg" or ".jpeg";
        }

        [RelayCommand]
        private async Task GoToBarcodeScanningAsync()
        {
            _logger.LogAppFlow(new AppFlowEntry
            {
                ScreenName = "LandingPage",
                Action = "GoToBarcodeScanning"
            });

            // Navigation targets the scanning page by its view model type, after the app-flow
            // entry is logged.
            await _navigationService.GoToAsync<BarcodeScanningPageViewModel>();
        }
    }
}
