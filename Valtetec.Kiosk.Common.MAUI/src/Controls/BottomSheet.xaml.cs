/*
 * A content view that opens and closes a sheet panel through a two-way IsOpen property, toggle and
 * close commands, or a downward drag. When the template is applied, it finds a Border named
 * SheetPanel and keeps that panel's minimum and maximum height at fixed fractions of the view's
 * own height, updating them on each size change and each opening. Opening also resets the panel's
 * vertical offset. While the sheet is open, the pan handler drags the panel down, then either
 * closes the sheet or snaps the panel back.
 */
using System;
using Microsoft.Maui.Controls;
using System.Windows.Input;

namespace Valtetec.Kiosk.Common.MAUI.Controls
{
    public partial class BottomSheet : ContentView
    {
        public static readonly BindableProperty IsOpenProperty =
            BindableProperty.Create(
                nameof(IsOpen),
                typeof(bool),
                typeof(BottomSheet),
                false,
                BindingMode.TwoWay,
                propertyChanged: OnIsOpenChanged);

        public static readonly BindableProperty HeaderProperty =
            BindableProperty.Create(
                nameof(Header),
                typeof(View),
                typeof(BottomSheet));

        /// <summary>
        /// The two height ratios are fractions of the view's height, while the close ratio is a
        /// fraction of the panel's own height.
        /// </summary>
        private const double MinimumHeightRatio = 0.3;
        private const double MaximumHeightRatio = 0.8;
        private const double CloseDistanceRatio = 0.22;

        private Border? _sheetPanel;

        public BottomSheet()
        {
            InitializeComponent();
            ToggleCommand = new Command(() => IsOpen = !IsOpen);
            CloseCommand = new Command(Close);
            SizeChanged += (_, _) => UpdateHeightBounds();
        }

        public ICommand ToggleCommand { get; }

        public ICommand CloseCommand { get; }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public View? Header
        {
            get => (View?)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        protected override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // If no Border has this name, the field stays null and every sizing and drag step
            // returns early.
            _sheetPanel = GetTemplateChild("SheetPanel") as Border;
            UpdateHeightBounds();
        }

        protected override void OnHandlerChanging(HandlerChangingEventArgs args)
        {
            if (args.NewHandler is null && _sheetPanel is not null)
            {
                // The drag offset is cleared when the handler is removed, so the panel is not left
                // shifted if the view is attached again.
                _sheetPanel.TranslationY = 0;
            }

            base.OnHandlerChanging(args);
        }

        private static void OnIsOpenChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Only a change to true does work here, because closing clears the offset itself in
            // Close.
            if (bindable is not BottomSheet sheet || newValue is not bool isOpen || !isOpen)
                return;

            sheet.UpdateHeightBounds();
            if (sheet._sheetPanel is not null)
                sheet._sheetPanel.TranslationY = 0;
        }

        private void UpdateHeightBounds()
        {
            // This waits for a positive height, which the view does not have before its first
            // layout.
            if (_sheetPanel is null || Height <= 0)
                return;

            // For example, a view 1000 high gives the panel bounds from 300 to 800.
            _sheetPanel.MinimumHeightRequest = Height * MinimumHeightRatio;
            _sheetPanel.MaximumHeightRequest = Height * MaximumHeightRatio;
        }

        private void OnHandlePanUpdated(object? sender, PanUpdatedEventArgs e)
        {
            if (_sheetPanel is null || !IsOpen)
                return;

            switch (e.StatusType)
            {
                case Microsoft.Maui.GestureStatus.Running:
                    // Clamped at zero so an upward drag cannot lift the panel above its resting
                    // place.
                    _sheetPanel.TranslationY = Math.Max(0, e.TotalY);
                    break;

                case Microsoft.Maui.GestureStatus.Completed:
                case Microsoft.Maui.GestureStatus.Canceled:
                    // For example, a 300-high panel gives 66, so the floor of 80 applies; a
                    // 500-high panel gives 110.
                    var threshold = Math.Max(80, _sheetPanel.Height * CloseDistanceRatio);
                    if (_sheetPanel.TranslationY >= threshold)
                        Close();
                    else
                        _sheetPanel.TranslationY = 0;
                    break;
            }
        }

        private void Close()
        {
            if (_sheetPanel is not null)
                _sheetPanel.TranslationY = 0;

            IsOpen = false;
        }
    }
}
