/*
 * Builds the barcode scanning page's view tree in code: a four-row grid holding the header, the
 * scanner animation area, the scanner placement view, a hidden entry for scanner input, and
 * overlays layered by ZIndex. Each named element is registered in the page's name scope so that
 * the responsive visual states, which target elements by name, can find them. Those states live on
 * PageLayout and change header spacing, font sizes, logo size and instruction size as the window
 * width changes. Every resource lookup goes through FindStaticResource, so the page's own
 * dictionary must be assigned before any lookup.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Payment.ViewModels.Pages;
using Payment.Views.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.MAUI.Converters;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Controls;
using Entry = Microsoft.Maui.Controls.Entry;
using Label = Microsoft.Maui.Controls.Label;

namespace Payment.Views.Pages;

public partial class BarcodeScanningPage : Valtetec.Kiosk.Common.MAUI.Controls.BaseContentPage<BarcodeScanningPageViewModel>
{
    /// <summary>
    /// Each of these properties uses its backing field and throws InvalidOperationException if read
    /// before InitializeComponent assigns it.
    /// </summary>
    internal Grid PageLayout { get => field ?? throw new InvalidOperationException($"'{nameof(PageLayout)}' has not been initialized."); private set; }

    internal Border HeaderBorder { get => field ?? throw new InvalidOperationException($"'{nameof(HeaderBorder)}' has not been initialized."); private set; }

    internal Grid HeaderGrid { get => field ?? throw new InvalidOperationException($"'{nameof(HeaderGrid)}' has not been initialized."); private set; }

    internal HorizontalStackLayout BrandStack { get => field ?? throw new InvalidOperationException($"'{nameof(BrandStack)}' has not been initialized."); private set; }

    internal Label BrandTitleLabel { get => field ?? throw new InvalidOperationException($"'{nameof(BrandTitleLabel)}' has not been initialized."); private set; }

    internal Label BrandSubtitleLabel { get => field ?? throw new InvalidOperationException($"'{nameof(BrandSubtitleLabel)}' has not been initialized."); private set; }

    internal Label PharmacyNameLabel { get => field ?? throw new InvalidOperationException($"'{nameof(PharmacyNameLabel)}' has not been initialized."); private set; }

    internal Image PharmacyLogo { get => field ?? throw new InvalidOperationException($"'{nameof(PharmacyLogo)}' has not been initialized."); private set; }

    internal Grid ScannerAnimationContainer { get => field ?? throw new InvalidOperationException($"'{nameof(ScannerAnimationContainer)}' has not been initialized."); private set; }

    internal Image ScannerAnimation { get => field ?? throw new InvalidOperationException($"'{nameof(ScannerAnimation)}' has not been initialized."); private set; }

    internal BarcodeScannerPlacementView ScannerPlacementView { get => field ?? throw new InvalidOperationException($"'{nameof(ScannerPlacementView)}' has not been initialized."); private set; }

    internal Entry BarcodeInputEntry { get => field ?? throw new InvalidOperationException($"'{nameof(BarcodeInputEntry)}' has not been initialized."); private set; }

	/// <summary>
	/// These attributes tell nullability analysis that every listed property is non-null once this
	/// method returns, which matches the assignments made near its start.
	/// </summary>
	[MemberNotNull(nameof(PageLayout))]
	[MemberNotNull(nameof(HeaderBorder))]
	[MemberNotNull(nameof(HeaderGrid))]
	[MemberNotNull(nameof(BrandStack))]
	[MemberNotNull(nameof(BrandTitleLabel))]
	[MemberNotNull(nameof(BrandSubtitleLabel))]
	[MemberNotNull(nameof(PharmacyNameLabel))]
	[MemberNotNull(nameof(PharmacyLogo))]
	[MemberNotNull(nameof(ScannerAnimationContainer))]
	[MemberNotNull(nameof(ScannerAnimation))]
	[MemberNotNull(nameof(ScannerPlacementView))]
	[MemberNotNull(nameof(BarcodeInputEntry))]
	private void InitializeComponent()
	{
		var ratioClampConverter = new RatioClampConverter();
		var resources = new ResourceDictionary();

		PageLayout = new Grid();
		HeaderBorder = new Border();
		HeaderGrid = new Grid();
		BrandStack = new HorizontalStackLayout();
		BrandTitleLabel = new Label();
		BrandSubtitleLabel = new Label();
		PharmacyNameLabel = new Label();
		PharmacyLogo = new Image();
		ScannerAnimationContainer = new Grid();
		ScannerAnimation = new Image();
		ScannerPlacementView = new BarcodeScannerPlacementView();
		BarcodeInputEntry = new Entry();

		var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
		NameScope.SetNameScope(this, nameScope);
		foreach (var (name, element) in new (string, Element)[]
		{
			("PageLayout", PageLayout),
			("HeaderBorder", HeaderBorder),
			("HeaderGrid", HeaderGrid),
			("BrandStack", BrandStack),
			("BrandTitleLabel", BrandTitleLabel),
			("BrandSubtitleLabel", BrandSubtitleLabel),
			("PharmacyNameLabel", PharmacyNameLabel),
			("PharmacyLogo", PharmacyLogo),
			("ScannerAnimationContainer", ScannerAnimationContainer),
			("ScannerAnimation", ScannerAnimation),
			("ScannerPlacementView", ScannerPlacementView),
			("BarcodeInputEntry", BarcodeInputEntry),
		})
		{
			nameScope.RegisterName(name, element);
			element.StyleId ??= name;
		}

		this.Resources = resources;
		resources.Add("RatioClampConverter", ratioClampConverter);
		Padding = new Thickness(0d);
		SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("White"));
		FlowDirection = FlowDirection.RightToLeft;

		PageLayout.RowDefinitions = new RowDefinitionCollection(
			new RowDefinition(new GridLength(152d, GridUnitType.Absolute)),
			new RowDefinition(new GridLength(48d, GridUnitType.Absolute)),
			new RowDefinition(new GridLength(1120d, GridUnitType.Absolute)),
			new RowDefinition(new GridLength(600d, GridUnitType.Absolute)));
		PageLayout.RowSpacing = 0d;
		PageLayout.Padding = new Thickness(0d);
		PageLayout.Margin = new Thickness(0d);
		PageLayout.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("White"));

		var visualStateGroup = new VisualStateGroup { Name = "ResponsiveStates" };
		visualStateGroup.States.Add(CreateResponsiveState("VeryLargeKiosk", 1200.01, "p-6", "Size-4", "Text-lg", "Text-lg", true, "Text-xl", "Size-12", 84d));
		visualStateGroup.States.Add(CreateResponsiveState("Large", 900.01, "p-5", "Size-4", "Text-base", "Text-base", true, "Text-lg", "Size-10", 76d));
		visualStateGroup.States.Add(CreateResponsiveState("Medium", 600.01, "p-4", "Size-3", "Text-sm", "Text-sm", true, "Text-base", "Size-8", 50d));
		visualStateGroup.States.Add(CreateResponsiveState("Base", 430.01, "p-3", "Size-2", "Text-xs", null, false, "Text-sm", "Size-8", 34d));
		visualStateGroup.States.Add(CreateResponsiveState("Small", 380.01, "p-3", "Size-2", "Text-xs", null, false, "Text-xs", "Size-6", 29d));
		visualStateGroup.States.Add(CreateResponsiveState("VerySmall", 0d, "p-2", "Size-2", "Text-xs", null, false, "Text-xs", "Size-6", 25d));
		VisualStateManager.GetVisualStateGroups(PageLayout).Add(visualStateGroup);

		Grid.SetRow(HeaderBorder, 0);
		HeaderBorder.Padding = (Thickness)FindStaticResource("p-5");
		HeaderBorder.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("White"));
		HeaderBorder.StrokeThickness = 0d;
		HeaderBorder.HorizontalOptions = LayoutOptions.Fill;
		HeaderBorder.VerticalOptions = LayoutOptions.Fill;
		var tapGestureRecognizer = new TapGestureRecognizer();
		tapGestureRecognizer.Tapped += OnHeaderTapped;
		HeaderBorder.GestureRecognizers.Add(tapGestureRecognizer);

		HeaderGrid.ColumnDefinitions = new ColumnDefinitionCollection(
			new ColumnDefinition(GridLength.Auto),
			new ColumnDefinition(GridLength.Star),
			new ColumnDefinition(GridLength.Auto));
		HeaderGrid.ColumnSpacing = (double)FindStaticResource("Size-4");
		HeaderGrid.FlowDirection = FlowDirection.LeftToRight;

		Grid.SetColumn(BrandStack, 0);
		BrandStack.Spacing = (double)FindStaticResource("Size-1");
		BrandStack.FlowDirection = FlowDirection.LeftToRight;
		BrandStack.HorizontalOptions = LayoutOptions.Start;
		BrandStack.VerticalOptions = LayoutOptions.Center;

		BrandTitleLabel.Text = "PAYMENT";
		BrandTitleLabel.FontFamily = "IRANSansXFA800";
		BrandTitleLabel.FontSize = (double)FindStaticResource("Text-base");
		BrandTitleLabel.SetValue(Label.TextColorProperty, FindStaticResource("SuccessDark100"));
		BrandTitleLabel.VerticalTextAlignment = TextAlignment.Center;
		BrandStack.Children.Add(BrandTitleLabel);

		BrandSubtitleLabel.Text = "by Valtetec.co (12.5.)";
		BrandSubtitleLabel.FontFamily = "IRANSansXFA500";
		BrandSubtitleLabel.FontSize = (double)FindStaticResource("Text-base");
		BrandSubtitleLabel.SetValue(Label.TextColorProperty, FindStaticResource("GreyDark10"));
		BrandSubtitleLabel.VerticalTextAlignment = TextAlignment.Center;
		BrandStack.Children.Add(BrandSubtitleLabel);
		HeaderGrid.Children.Add(BrandStack);

		Grid.SetColumn(PharmacyNameLabel, 1);
		PharmacyNameLabel.SetBinding(Label.TextProperty, nameof(BarcodeScanningPageViewModel.KioskDisplayName));
		PharmacyNameLabel.FontFamily = "IRANSansXFA800";
		PharmacyNameLabel.FontSize = (double)FindStaticResource("Text-lg");
		PharmacyNameLabel.SetValue(Label.TextColorProperty, FindStaticResource("GreyDark10"));
		PharmacyNameLabel.FlowDirection = FlowDirection.RightToLeft;
		PharmacyNameLabel.HorizontalOptions = LayoutOptions.End;
		PharmacyNameLabel.VerticalOptions = LayoutOptions.Center;
		PharmacyNameLabel.HorizontalTextAlignment = TextAlignment.End;
		PharmacyNameLabel.VerticalTextAlignment = TextAlignment.Center;
		PharmacyNameLabel.LineBreakMode = LineBreakMode.TailTruncation;
		HeaderGrid.Children.Add(PharmacyNameLabel);

		Grid.SetColumn(PharmacyLogo, 2);
		PharmacyLogo.Source = ImageSource.FromFile("pharmacy_logo.png");
		PharmacyLogo.WidthRequest = (double)FindStaticResource("Size-10");
		PharmacyLogo.HeightRequest = (double)FindStaticResource("Size-10");
		PharmacyLogo.Aspect = Aspect.AspectFit;
		PharmacyLogo.HorizontalOptions = LayoutOptions.End;
		PharmacyLogo.VerticalOptions = LayoutOptions.Center;
		HeaderGrid.Children.Add(PharmacyLogo);

		HeaderBorder.Content = HeaderGrid;
		PageLayout.Children.Add(HeaderBorder);

		Grid.SetRow(ScannerAnimationContainer, 2);
		ScannerAnimationContainer.HorizontalOptions = LayoutOptions.Center;
		ScannerAnimationContainer.VerticalOptions = LayoutOptions.Center;
		ScannerAnimationContainer.SetBinding(VisualElement.WidthRequestProperty,
			new Binding("Width", converter: ratioClampConverter, converterParameter: "0.851852|280|1400", source: PageLayout) { FallbackValue = "409" });
		ScannerAnimationContainer.SetBinding(VisualElement.HeightRequestProperty,
			new Binding("Height", converter: ratioClampConverter, converterParameter: "0.60|320|1120", source: PageLayout) { FallbackValue = "560" });

		ScannerAnimation.Aspect = Aspect.AspectFit;
		ScannerAnimation.IsAnimationPlaying = false;
		ScannerAnimation.HorizontalOptions = LayoutOptions.Fill;
		ScannerAnimation.VerticalOptions = LayoutOptions.Fill;
		ScannerAnimation.InputTransparent = true;
		ScannerAnimationContainer.Children.Add(ScannerAnimation);
		PageLayout.Children.Add(ScannerAnimationContainer);

		Grid.SetRow(ScannerPlacementView, 3);
		ScannerPlacementView.SetValue(BarcodeScannerPlacementView.InstructionTextProperty, "قبض خود را اسکن کنید");
		ScannerPlacementView.SetValue(BarcodeScannerPlacementView.InstructionFontSizeProperty, 34d);
		ScannerPlacementView.SetBinding(BarcodeScannerPlacementView.PlacementProperty, nameof(BarcodeScanningPageViewModel.ScannerPlacement));
		ScannerPlacementView.SetValue(BarcodeScannerPlacementView.IsAnimationPlayingProperty, false);
		ScannerPlacementView.HorizontalOptions = LayoutOptions.Fill;
		ScannerPlacementView.VerticalOptions = LayoutOptions.Fill;
		PageLayout.Children.Add(ScannerPlacementView);

		Grid.SetRow(BarcodeInputEntry, 0);
		Grid.SetRowSpan(BarcodeInputEntry, 4);
		BarcodeInputEntry.WidthRequest = 1d;
		BarcodeInputEntry.HeightRequest = 1d;
		BarcodeInputEntry.Opacity = 0d;
		BarcodeInputEntry.Keyboard = Keyboard.Text;
		BarcodeInputEntry.Completed += OnBarcodeInputCompleted;
		BarcodeInputEntry.TextChanged += OnBarcodeInputTextChanged;
		PageLayout.Children.Add(BarcodeInputEntry);

		var kioskDeviceAccessBottomSheet = new KioskDeviceAccessBottomSheet();
		Grid.SetRow(kioskDeviceAccessBottomSheet, 0);
		Grid.SetRowSpan(kioskDeviceAccessBottomSheet, 4);
		kioskDeviceAccessBottomSheet.ZIndex = 400;
		kioskDeviceAccessBottomSheet.HorizontalOptions = LayoutOptions.Fill;
		kioskDeviceAccessBottomSheet.VerticalOptions = LayoutOptions.Fill;
		kioskDeviceAccessBottomSheet.SetBinding(BindableObject.BindingContextProperty, nameof(BarcodeScanningPageViewModel.KioskDeviceAccess));
		kioskDeviceAccessBottomSheet.SetBinding(VisualElement.IsVisibleProperty, "IsOpen");
		PageLayout.Children.Add(kioskDeviceAccessBottomSheet);

		var continueSessionBottomSheet = new ContinueSessionBottomSheet();
		Grid.SetRow(continueSessionBottomSheet, 0);
		Grid.SetRowSpan(continueSessionBottomSheet, 4);
		continueSessionBottomSheet.ZIndex = 900;
		continueSessionBottomSheet.HorizontalOptions = LayoutOptions.Fill;
		continueSessionBottomSheet.VerticalOptions = LayoutOptions.Fill;
		PageLayout.Children.Add(continueSessionBottomSheet);

		var toastHost = new ToastHost();
		Grid.SetRow(toastHost, 0);
		Grid.SetRowSpan(toastHost, 4);
		toastHost.ZIndex = 1000;
		toastHost.HorizontalOptions = LayoutOptions.Fill;
		toastHost.VerticalOptions = LayoutOptions.Start;
		PageLayout.Children.Add(toastHost);

		Content = PageLayout;
	}

	/// <summary>
	/// Builds one width-triggered state whose setters reach elements through the TargetName values
	/// registered in InitializeComponent. A renamed element therefore needs its name changed here
	/// as well.
	/// </summary>
	private VisualState CreateResponsiveState(
		string name,
		double minWindowWidth,
		string headerPaddingKey,
		string headerSpacingKey,
		string brandTitleSizeKey,
		string? brandSubtitleSizeKey,
		bool showBrandSubtitle,
		string pharmacyNameSizeKey,
		string logoSizeKey,
		double instructionFontSize)
	{
		var visualState = new VisualState { Name = name };
		// When several states' triggers are met, the one with the largest minimum width applies.
		// For example, a width of 1000 selects Large (900.01), while a width of exactly 900 falls
		// to Medium because 900 is below 900.01.
		visualState.StateTriggers.Add(new AdaptiveTrigger { MinWindowWidth = minWindowWidth });
		visualState.Setters.Add(new Setter { TargetName = "HeaderBorder", Property = Border.PaddingProperty, Value = FindStaticResource(headerPaddingKey) });
		visualState.Setters.Add(new Setter { TargetName = "HeaderGrid", Property = Grid.ColumnSpacingProperty, Value = FindStaticResource(headerSpacingKey) });
		visualState.Setters.Add(new Setter { TargetName = "BrandTitleLabel", Property = Label.FontSizeProperty, Value = FindStaticResource(brandTitleSizeKey) });
		// A null key adds no font-size setter for the subtitle. Every call that passes null also
		// hides the subtitle.
		if (brandSubtitleSizeKey is not null)
		{
			visualState.Setters.Add(new Setter { TargetName = "BrandSubtitleLabel", Property = Label.FontSizeProperty, Value = FindStaticResource(brandSubtitleSizeKey) });
		}
		visualState.Setters.Add(new Setter { TargetName = "BrandSubtitleLabel", Property = VisualElement.IsVisibleProperty, Value = showBrandSubtitle });
		visualState.Setters.Add(new Setter { TargetName = "PharmacyNameLabel", Property = Label.FontSizeProperty, Value = FindStaticResource(pharmacyNameSizeKey) });
		visualState.Setters.Add(new Setter { TargetName = "PharmacyLogo", Property = VisualElement.WidthRequestProperty, Value = FindStaticResource(logoSizeKey) });
		visualState.Setters.Add(new Setter { TargetName = "PharmacyLogo", Property = VisualElement.HeightRequestProperty, Value = FindStaticResource(logoSizeKey) });
		visualState.Setters.Add(new Setter { TargetName = "ScannerPlacementView", Property = BarcodeScannerPlacementView.InstructionFontSizeProperty, Value = instructionFontSize });
		return visualState;
	}

	/// <summary>
	/// Looks in the page's own resources first and then in the application's resources.
	/// </summary>
	private object FindStaticResource(string key)
	{
		if (Resources.TryGetValue(key, out var value))
			return value;
		if (Application.Current is not null && Application.Current.Resources.TryGetValue(key, out value))
			return value;
		// A missing key stops page construction. The direct casts at the call sites, such as
		// (double) or (Thickness), also throw if a key holds a value of another type.
		throw new KeyNotFoundException($"StaticResource not found for key {key}");
	}
}
