/*
 * Shows a set of TabItem views as a tab strip: a header row of equal-width cells, a host grid that
 * holds only the selected item, and an indicator under the active header. Setting Items, changing
 * the collection and the Loaded event all lead to Rebuild, which clamps the index, recreates the
 * headers and re-renders the content. Header sizes and the first appearing call wait until the
 * control has loaded. Header taps, horizontal swipes and outside changes to SelectedIndex all go
 * through ApplySelection, which sends disappearing and appearing calls, restyles the headers,
 * moves the indicator and raises SelectedTabChanged.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Input;


namespace Valtetec.Kiosk.Common.MAUI.Controls;


[ContentProperty(nameof(Items))]
public partial class TabView : ContentView
{
	/// <summary>
	/// Width of one header column, which is HeaderGrid width divided by the item count; while it is
	/// 0, UpdateIndicatorPosition does nothing.
	/// </summary>
	private double tabWidth;
	/// <summary>
	/// Horizontal distance of the current pan; it is reset on Started and read when the pan ends.
	/// </summary>
	private double panTotalX;
	private bool isLoaded;
	/// <summary>
	/// True only while SetSelectedIndexInternal assigns SelectedIndex, so OnSelectedIndexChanged
	/// returns early and ApplySelection runs just once for that change.
	/// </summary>
	private bool isInternalSelectionChange;
	/// <summary>
	/// Ensures the first shown tab gets SendAppearing, even though the default index 0 never raises
	/// a property change.
	/// </summary>
	private bool hasAppearedOnce;

	public static readonly BindableProperty ItemsProperty =
		BindableProperty.Create(
			nameof(Items),
			typeof(ObservableCollection<TabItem>),
			typeof(TabView),
			propertyChanged: OnItemsChanged);

	public static readonly BindableProperty SelectedIndexProperty =
		BindableProperty.Create(
			nameof(SelectedIndex),
			typeof(int),
			typeof(TabView),
			defaultValue: 0,
			defaultBindingMode: BindingMode.TwoWay,
			propertyChanged: OnSelectedIndexChanged);

	public ObservableCollection<TabItem> Items
	{
		get => (ObservableCollection<TabItem>)GetValue(ItemsProperty);
		set => SetValue(ItemsProperty, value);
	}

	public int SelectedIndex
	{
		get => (int)GetValue(SelectedIndexProperty);
		set => SetValue(SelectedIndexProperty, value);
	}

	public event EventHandler<TabItem>? SelectedTabChanged;
	public ICommand HeaderClickCommand { get; }



	public TabView()
	{
		InitializeComponent();
		// This assignment fires OnItemsChanged, which subscribes to the collection and runs
		// Rebuild before Loaded, so only the headers and content are built at that point.
		Items = new ObservableCollection<TabItem>();
		HeaderClickCommand = new Command<int>(OnHeaderClicked);
		Loaded += OnLoaded;
	}


	private static void OnItemsChanged(BindableObject bindable, object oldValue, object newValue)
	{
		if (bindable is not TabView view)
			return;

		if (oldValue is ObservableCollection<TabItem> oldItems)
			oldItems.CollectionChanged -= view.OnItemsCollectionChanged;

		if (newValue is ObservableCollection<TabItem> newItems)
			newItems.CollectionChanged += view.OnItemsCollectionChanged;

		// Any replacement collection rebuilds the whole view; the old collection is detached first
		// so it no longer triggers rebuilds.
		view.Rebuild();
	}

	private void OnItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		Rebuild();
	}

	private void OnLoaded(object? sender, EventArgs e)
	{
		isLoaded = true;
		Rebuild();
	}

	protected override void OnSizeAllocated(double width, double height)
	{
		base.OnSizeAllocated(width, height);

		if (width <= 0 || height <= 0)
			return;

		UpdateHeaderMetrics();
		UpdateSelectionVisualState();


	}

	private void Rebuild()
	{
		EnsureItemsCollection();
		ClampSelectedIndex();
		BuildHeaders();
		RenderSelectedTab();

		// Before Loaded, sizes are not known yet; OnLoaded sets isLoaded and calls Rebuild again
		// to apply metrics and appearing.
		if (!isLoaded)
			return;

		UpdateHeaderMetrics();
		UpdateSelectionVisualState();
		SendInitialAppearingIfNeeded();
	}

	private void EnsureItemsCollection()
	{
		Items ??= new ObservableCollection<TabItem>();
	}

	private void ClampSelectedIndex()
	{
		if (Items.Count == 0)
		{
			// On an empty list the index resets to 0; the ApplySelection call inside
			// SetSelectedIndexInternal then returns at once.
			if (SelectedIndex != 0)
				SetSelectedIndexInternal(0);

			return;
		}

		// For example, with 3 items and SelectedIndex 5 the value becomes 2, and tab 2 gets
		// SendAppearing; no disappearing call is sent because 5 is out of range.
		int clamped = Math.Clamp(SelectedIndex, 0, Items.Count - 1);
		if (clamped != SelectedIndex)
			SetSelectedIndexInternal(clamped);
	}

	private void BuildHeaders()
	{
		if (HeaderGrid == null)
			return;


		// Clearing the labels together with the grid keeps headerLabels[i] matched to column i,
		// which UpdateHeaderStyles depends on.
		headerLabels.Clear();
		HeaderGrid.Children.Clear();
		HeaderGrid.ColumnDefinitions.Clear();
		// Removing the handler before adding it keeps exactly one subscription across repeated
		// rebuilds.
		HeaderGrid.SizeChanged -= OnHeaderGridSizeChanged;
		HeaderGrid.SizeChanged += OnHeaderGridSizeChanged;




		for (int i = 0; i < Items.Count; i++)
		{
			HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = GridLength.Star
			});

			var header = CreateHeaderItem(Items[i], i);
			Grid.SetColumn(header, i);
			HeaderGrid.Children.Add(header);
		}
	}

	private TouchableView CreateHeaderItem(TabItem item, int index)
	{
		var label = new Label
		{
			Text = item.Title,
			Style = (Style)Resources["HaderLabel"],
		};
		headerLabels.Add(label);


		var touchable = new TouchableView
		{
			Command = HeaderClickCommand,
			CommandParameter = index,

			Content = new Grid
			{
				Children =
				{
					label
				}
			}
		};




		return touchable;
	}

	private void RenderSelectedTab()
	{
		if (ItemsHost == null)
			return;

		// Only the selected item is kept as a child, so every other tab is taken out of the visual
		// tree.
		ItemsHost.Children.Clear();
		ItemsHost.RowDefinitions.Clear();
		ItemsHost.ColumnDefinitions.Clear();

		ItemsHost.RowDefinitions.Add(new RowDefinition
		{
			Height = GridLength.Star
		});

		ItemsHost.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Star
		});

		if (Items.Count == 0)
			return;

		if (SelectedIndex < 0 || SelectedIndex >= Items.Count)
			return;

		var selected = Items[SelectedIndex];
		Grid.SetRow(selected, 0);
		Grid.SetColumn(selected, 0);
		selected.HorizontalOptions = LayoutOptions.Fill;
		selected.VerticalOptions = LayoutOptions.Fill;

		ItemsHost.Children.Add(selected);
	}

	private void OnHeaderClicked(int index)
	{
		SelectIndex(index);
	}

	private void OnPanUpdated(object sender, PanUpdatedEventArgs e)
	{
		if (Items.Count <= 1)
			return;

		switch (e.StatusType)
		{
			case GestureStatus.Started:
				panTotalX = 0;
				break;

			case GestureStatus.Running:
				panTotalX = e.TotalX;
				break;

			case GestureStatus.Completed:
			case GestureStatus.Canceled:
				HandlePanCompleted();
				break;
		}
	}

	private void HandlePanCompleted()
	{
		// Pans shorter than 60 units are ignored. A pan of TotalX -80 moves to the next tab in
		// left-to-right layout and to the previous tab in right-to-left layout; SelectIndex clamps
		// the result at either end.
		if (Math.Abs(panTotalX) < 60)
			return;

		bool isRtl = FlowDirection == FlowDirection.RightToLeft;

		if (panTotalX < 0)
			SelectIndex(isRtl ? SelectedIndex - 1 : SelectedIndex + 1);
		else
			SelectIndex(isRtl ? SelectedIndex + 1 : SelectedIndex - 1);
	}

	private static void OnSelectedIndexChanged(BindableObject bindable, object oldValue, object newValue)
	{
		if (bindable is not TabView view)
			return;

		if (view.isInternalSelectionChange)
			return;

		int oldIndex = (int)oldValue;
		int newIndex = (int)newValue;

		// An out-of-range value set from outside is left as it is, with no rendering, until the
		// next Rebuild clamps it.
		if (newIndex < 0 || newIndex >= view.Items.Count)
			return;

		view.ApplySelection(oldIndex, newIndex, raiseEvent: true);
	}

	private void SelectIndex(int index)
	{
		if (Items.Count == 0)
			return;

		index = Math.Clamp(index, 0, Items.Count - 1);

		// Selecting the current tab only refreshes the visuals and raises no events.
		if (index == SelectedIndex)
		{
			UpdateSelectionVisualState();
			return;
		}

		SetSelectedIndexInternal(index);
	}

	private void SetSelectedIndexInternal(int index)
	{

		// The old index must be read before the assignment, because afterwards SelectedIndex
		// already holds the new value.
		int oldIndex = SelectedIndex;

		isInternalSelectionChange = true;
		SelectedIndex = index;
		isInternalSelectionChange = false;

		ApplySelection(oldIndex, index, raiseEvent: true);
	}

	private void ApplySelection(int previousIndex, int newIndex, bool raiseEvent)
	{
		if (Items.Count == 0 || newIndex < 0 || newIndex >= Items.Count)
			return;

		if (previousIndex >= 0 && previousIndex < Items.Count && previousIndex != newIndex)
			Items[previousIndex].SendDisappearing();

		RenderSelectedTab();

		// When the index is unchanged, appearing is still sent if no tab has appeared yet.
		if (previousIndex != newIndex || !hasAppearedOnce)
			Items[newIndex].SendAppearing();

		UpdateSelectionVisualState();

		if (raiseEvent)
			SelectedTabChanged?.Invoke(this, Items[newIndex]);

		hasAppearedOnce = true;
	}

	private void SendInitialAppearingIfNeeded()
	{
		// This handles the first load when the selection never changed, so ApplySelection never
		// ran.
		if (hasAppearedOnce || Items.Count == 0)
			return;

		if (SelectedIndex >= 0 && SelectedIndex < Items.Count)
		{
			Items[SelectedIndex].SendAppearing();
			hasAppearedOnce = true;
		}
	}

	private void OnHeaderGridSizeChanged(object? sender, EventArgs e)
	{
		UpdateHeaderMetrics();
	}

	private void UpdateHeaderMetrics()
	{
		if (HeaderGrid == null || Indicator == null)
			return;

		if (Items.Count == 0 || HeaderGrid.Width <= 0)
			return;

		// For example, a grid 300 wide with 3 items gives a tabWidth of 100 and an indicator 100
		// wide.
		tabWidth = HeaderGrid.Width / Items.Count;
		Indicator.WidthRequest = tabWidth;

		UpdateIndicatorPosition();
	}

	private void UpdateSelectionVisualState()
	{


		UpdateHeaderStyles();
		UpdateIndicatorPosition();
	}

	private void UpdateIndicatorPosition()
	{
		if (Indicator == null || tabWidth <= 0 || Items.Count == 0)
			return;

		// Each index step shifts the indicator by one tab width in the negative X direction; index
		// 2 with tabWidth 100 gives -200.
		Indicator.TranslationX = -(SelectedIndex * tabWidth);
	}




	readonly List<Label> headerLabels = new();

	private void UpdateHeaderStyles()
	{
		for (int i = 0; i < headerLabels.Count; i++)
		{
			// The selected header gets the ActiveHaderLabel style and all others get HaderLabel,
			// both looked up in this control's Resources.
			headerLabels[i].Style = (Style)this.Resources[((i == SelectedIndex) ? "ActiveHaderLabel" : "HaderLabel")];
		}
	}

}
