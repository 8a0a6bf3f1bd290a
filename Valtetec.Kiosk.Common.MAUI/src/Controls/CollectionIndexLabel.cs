/*
 * Shows where the label's binding context sits within the items source of a CollectionView, which
 * is either set explicitly or found by walking up the parent chain. Each binding context change
 * resolves that view, subscribes to the source's change notifications and refreshes the text. Each
 * later collection change recomputes the text. The position is zero-based or one-based depending
 * on Mode, and is inserted into Format.
 */
using System.Collections;
using System.Collections.Specialized;

namespace Valtetec.Kiosk.Common.MAUI.Controls
{
    public class CollectionIndexLabel : Label
    {
        public static readonly BindableProperty ModeProperty =
            BindableProperty.Create(
                nameof(Mode),
                typeof(IndexMode),
                typeof(CollectionIndexLabel),
                IndexMode.Index,
                BindingMode.TwoWay);

        public static readonly BindableProperty FormatProperty =
            BindableProperty.Create(
                nameof(Format),
                typeof(string),
                typeof(CollectionIndexLabel),
                "{0}",
                BindingMode.TwoWay);

        public static readonly BindableProperty CollectionViewProperty =
            BindableProperty.Create(
                nameof(CollectionView),
                typeof(CollectionView),
                typeof(CollectionIndexLabel),
                default(CollectionView),
                BindingMode.TwoWay);

        private CollectionView _collectionView;
        /// <summary>
        /// Kept so the previous source can be unsubscribed when the label attaches again.
        /// </summary>
        private INotifyCollectionChanged _observable;

        public CollectionView CollectionView
        {
            get => (CollectionView)GetValue(CollectionViewProperty);
            set => SetValue(CollectionViewProperty, value);
        }

        public IndexMode Mode
        {
            get => (IndexMode)GetValue(ModeProperty);
            set => SetValue(ModeProperty, value);
        }

        public string Format
        {
            get => (string)GetValue(FormatProperty);
            set => SetValue(FormatProperty, value);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            AttachToCollectionView();
            UpdateText();
        }

        private void AttachToCollectionView()
        {
            // An explicit CollectionView wins. Otherwise the search starts at the label itself and
            // moves up through its ancestors.
            _collectionView = this.CollectionView ?? FindParentCollectionView(this);

            if (_collectionView?.ItemsSource is INotifyCollectionChanged observable)
            {
                // Removing the old handler first keeps a reattach from subscribing twice.
                if (_observable != null)
                {
                    _observable.CollectionChanged -= OnCollectionChanged;
                }

                _observable = observable;
                _observable.CollectionChanged += OnCollectionChanged;
            }
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateText();
        }

        private void UpdateText()
        {
            // IndexOf needs an IList. Without one, or without a binding context, the current text
            // stays unchanged.
            if (_collectionView?.ItemsSource is not IList list || BindingContext == null)
                return;

            int index = list.IndexOf(BindingContext);

            // An item not found in the list, for example one already removed, keeps its previous
            // text.
            if (index < 0)
                return;

            // For the third item, index is 2: Index shows 2, while Count and any other mode show
            // 3.
            object value = Mode switch
            {
                IndexMode.Index => index,
                IndexMode.Count => index + 1,
                _ => index + 1
            };

            Text = string.Format(Format, value);
        }

        private static CollectionView FindParentCollectionView(Element element)
        {
            while (element != null)
            {
                if (element is CollectionView collectionView)
                    return collectionView;

                element = element.Parent;
            }

            return null;
        }
    }
}
