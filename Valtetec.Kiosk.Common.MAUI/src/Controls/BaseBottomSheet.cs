/*
 * Sizes a Syncfusion bottom sheet to fit its content. When the content changes or the sheet opens,
 * InterceptMeasurement measures the content through CalculateExpandRatio. It writes the result
 * into CollapsedHeight or into the expanded ratios. OnPropertyChanged turns any change to the
 * Collapsed state into Hidden.
 */
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using Syncfusion.Maui.Toolkit.BottomSheet;

namespace Valtetec.Kiosk.Common.MAUI.Controls
{
    public class BaseBottomSheet : SfBottomSheet
    {
        /// <summary>
        /// Returns the content's share of screenHeight, clamped to 0.1..1. For example, 300
        /// measured plus 10+10 padding and a grabber area of 20 gives 340, and 340/1000 = 0.34.
        /// contentHeight receives the unclamped pixel total.
        /// </summary>
        protected double CalculateExpandRatio(View content, double screenHeight, out double contentHeight)
        {
            // Get accurate desired size using Measure first
            // This avoids invalid bounds during SheetContent setting
            if (content is ScrollView scrollView && scrollView.Content is not null)
            {
                contentHeight = scrollView.Content.Measure(Width, double.PositiveInfinity).Height + ContentPadding.Top + ContentPadding.Bottom;
            }
            else
            {
                contentHeight = content.Measure(Width, double.PositiveInfinity).Height + ContentPadding.Top + ContentPadding.Bottom;
            }

            if (ShowGrabber)
            {
                contentHeight += GrabberAreaHeight;
            }

            return Math.Clamp(contentHeight / screenHeight, 0.1, 1d);
        }

        protected override void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            if (propertyName == nameof(BottomSheetContent) || propertyName == nameof(IsOpen))
            {
                if (IsOpen)
                {
                    InterceptMeasurement();
                }
            }
            if (propertyName == nameof(State))
            {
                if (State == BottomSheetState.Collapsed)
                {
                    // Setting State here raises this method again with Hidden, which passes
                    // through without another change.
                    State = BottomSheetState.Hidden;
                }
            }

            base.OnPropertyChanged(propertyName);
        }


        protected void InterceptMeasurement()
        {
            if (BottomSheetContent is null)
                return;

            // Calculate final full expanded ratio
            var fullExpand = CalculateExpandRatio(BottomSheetContent, this.Height, out double contentHeight);

            if (State == BottomSheetState.Collapsed)
            {
                // Only update CollapsedHeight — do NOT touch ratios or State
                CollapsedHeight = contentHeight;
            }
            else
            {
                // Not collapsed, we can safely set HalfExpanded and FullExpanded ratios
                HalfExpandedRatio = FullExpandedRatio = fullExpand;
            }
        }
    }
}
