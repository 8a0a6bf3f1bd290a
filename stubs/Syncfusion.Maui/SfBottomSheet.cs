// Stand-in for Syncfusion.Maui.Toolkit (paid, not served): the bottom sheet with the members Valtetec.Kiosk.Common.MAUI's BaseBottomSheet uses.
// IsOpen and State follow each other; the sheet content is shown over the page content while open.
namespace Syncfusion.Maui.Toolkit.BottomSheet;

public enum BottomSheetState { FullExpanded, HalfExpanded, Collapsed, Hidden }

public class SfBottomSheet : ContentView
{
    public static readonly BindableProperty IsOpenProperty = BindableProperty.Create(nameof(IsOpen), typeof(bool), typeof(SfBottomSheet), false, BindingMode.TwoWay,
        propertyChanged: (b, _, n) => ((SfBottomSheet)b).State = (bool)n ? BottomSheetState.HalfExpanded : BottomSheetState.Hidden);
    public static readonly BindableProperty StateProperty = BindableProperty.Create(nameof(State), typeof(BottomSheetState), typeof(SfBottomSheet), BottomSheetState.Hidden, BindingMode.TwoWay,
        propertyChanged: (b, _, n) => ((SfBottomSheet)b).IsOpen = (BottomSheetState)n != BottomSheetState.Hidden);
    public static readonly BindableProperty BottomSheetContentProperty = BindableProperty.Create(nameof(BottomSheetContent), typeof(View), typeof(SfBottomSheet));
    public static readonly BindableProperty ContentPaddingProperty = BindableProperty.Create(nameof(ContentPadding), typeof(Thickness), typeof(SfBottomSheet), Thickness.Zero);
    public static readonly BindableProperty ShowGrabberProperty = BindableProperty.Create(nameof(ShowGrabber), typeof(bool), typeof(SfBottomSheet), true);
    public static readonly BindableProperty GrabberAreaHeightProperty = BindableProperty.Create(nameof(GrabberAreaHeight), typeof(double), typeof(SfBottomSheet), 24d);
    public static readonly BindableProperty CollapsedHeightProperty = BindableProperty.Create(nameof(CollapsedHeight), typeof(double), typeof(SfBottomSheet), 100d);
    public static readonly BindableProperty HalfExpandedRatioProperty = BindableProperty.Create(nameof(HalfExpandedRatio), typeof(double), typeof(SfBottomSheet), 0.5);
    public static readonly BindableProperty FullExpandedRatioProperty = BindableProperty.Create(nameof(FullExpandedRatio), typeof(double), typeof(SfBottomSheet), 1d);

    public SfBottomSheet()
    {
        ControlTemplate = new ControlTemplate(() =>
        {
            var sheet = new ContentView { VerticalOptions = LayoutOptions.End };
            sheet.SetBinding(ContentView.ContentProperty, new Binding(nameof(BottomSheetContent), source: RelativeBindingSource.TemplatedParent));
            sheet.SetBinding(IsVisibleProperty, new Binding(nameof(IsOpen), source: RelativeBindingSource.TemplatedParent));
            sheet.SetBinding(PaddingProperty, new Binding(nameof(ContentPadding), source: RelativeBindingSource.TemplatedParent));
            return new Grid { new ContentPresenter(), sheet };
        });
    }

    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    public BottomSheetState State { get => (BottomSheetState)GetValue(StateProperty); set => SetValue(StateProperty, value); }
    public View? BottomSheetContent { get => (View?)GetValue(BottomSheetContentProperty); set => SetValue(BottomSheetContentProperty, value); }
    public Thickness ContentPadding { get => (Thickness)GetValue(ContentPaddingProperty); set => SetValue(ContentPaddingProperty, value); }
    public bool ShowGrabber { get => (bool)GetValue(ShowGrabberProperty); set => SetValue(ShowGrabberProperty, value); }
    public double GrabberAreaHeight { get => (double)GetValue(GrabberAreaHeightProperty); set => SetValue(GrabberAreaHeightProperty, value); }
    public double CollapsedHeight { get => (double)GetValue(CollapsedHeightProperty); set => SetValue(CollapsedHeightProperty, value); }
    public double HalfExpandedRatio { get => (double)GetValue(HalfExpandedRatioProperty); set => SetValue(HalfExpandedRatioProperty, value); }
    public double FullExpandedRatio { get => (double)GetValue(FullExpandedRatioProperty); set => SetValue(FullExpandedRatioProperty, value); }
}
