// Stand-in for Xamarin.Forms: templates, cells, ListView, CollectionView (ItemsView family), BindableLayout, TableView. Every item gets its element at once (no virtualization).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Internals
{
    public interface IDataTemplate { Func<object> LoadTemplate { get; set; } }
}

namespace Xamarin.Forms
{
    public class ElementTemplate : IDataTemplate
    {
        internal ElementTemplate() { }
        internal ElementTemplate(Type type) { if (type == null) throw new ArgumentNullException(nameof(type)); LoadTemplate = () => Activator.CreateInstance(type); }
        internal ElementTemplate(Func<object> loadTemplate) { LoadTemplate = loadTemplate ?? throw new ArgumentNullException(nameof(loadTemplate)); }
        public Func<object> LoadTemplate { get; set; }
        public object CreateContent()
        {
            if (LoadTemplate == null) throw new InvalidOperationException("LoadTemplate should not be null");
            if (this is DataTemplateSelector) throw new InvalidOperationException("Cannot call CreateContent directly on a DataTemplateSelector");
            var o = LoadTemplate();
            OnCreated(o);
            return o;
        }
        internal virtual void OnCreated(object content) { }
    }

    public class DataTemplate : ElementTemplate
    {
        public DataTemplate() { }
        public DataTemplate(Type type) : base(type) { }
        public DataTemplate(Func<object> loadTemplate) : base(loadTemplate) { }
        public IDictionary<BindableProperty, BindingBase> Bindings { get; } = new Dictionary<BindableProperty, BindingBase>();
        public IDictionary<BindableProperty, object> Values { get; } = new Dictionary<BindableProperty, object>();
        public void SetBinding(BindableProperty property, BindingBase binding) { Values.Remove(property); Bindings[property] = binding; }
        public void SetValue(BindableProperty property, object value) { Bindings.Remove(property); Values[property] = value; }
        internal override void OnCreated(object content)
        {
            if (!(content is BindableObject b)) return;
            foreach (var kv in Values) b.SetValue(kv.Key, kv.Value);
            foreach (var kv in Bindings) b.SetBinding(kv.Key, kv.Value);
        }
        // Picks the template for one item (DataTemplateSelector aware) and makes its content.
        internal static object Make(DataTemplate template, object item, BindableObject container)
        {
            var t = template is DataTemplateSelector sel ? sel.SelectTemplate(item, container) : template;
            return t?.CreateContent();
        }
    }

    public abstract class DataTemplateSelector : DataTemplate
    {
        public DataTemplate SelectTemplate(object item, BindableObject container)
        {
            var t = OnSelectTemplate(item, container);
            if (t is DataTemplateSelector) throw new NotSupportedException("DataTemplateSelector.OnSelectTemplate must not return another DataTemplateSelector");
            return t;
        }
        protected abstract DataTemplate OnSelectTemplate(object item, BindableObject container);
    }

    public class ControlTemplate : ElementTemplate
    {
        public ControlTemplate() { }
        public ControlTemplate(Type type) : base(type) { }
        public ControlTemplate(Func<object> createTemplate) : base(createTemplate) { }
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object group, object item) : this(group, item, -1) { }
        public ItemTappedEventArgs(object group, object item, int itemIndex) { Group = group; Item = item; ItemIndex = itemIndex; }
        public object Group { get; }
        public object Item { get; }
        public int ItemIndex { get; }
    }
    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem) : this(selectedItem, -1) { }
        public SelectedItemChangedEventArgs(object selectedItem, int selectedItemIndex) { SelectedItem = selectedItem; SelectedItemIndex = selectedItemIndex; }
        public object SelectedItem { get; }
        public int SelectedItemIndex { get; }
    }
    public sealed class ItemVisibilityEventArgs : EventArgs
    {
        public ItemVisibilityEventArgs(object item, int itemIndex) { Item = item; ItemIndex = itemIndex; }
        public object Item { get; }
        public int ItemIndex { get; }
    }
    public class ItemsViewScrolledEventArgs : EventArgs
    {
        public double HorizontalDelta { get; set; }
        public double VerticalDelta { get; set; }
        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }
        public int FirstVisibleItemIndex { get; set; }
        public int CenterItemIndex { get; set; }
        public int LastVisibleItemIndex { get; set; }
    }
    public class SelectionChangedEventArgs : EventArgs
    {
        static readonly IReadOnlyList<object> s_empty = new object[0];
        public SelectionChangedEventArgs(object previousSelection, object currentSelection)
        {
            PreviousSelection = previousSelection == null ? s_empty : new[] { previousSelection };
            CurrentSelection = currentSelection == null ? s_empty : new[] { currentSelection };
        }
        public SelectionChangedEventArgs(IList<object> previousSelection, IList<object> currentSelection)
        {
            PreviousSelection = previousSelection?.ToList() ?? (IReadOnlyList<object>)s_empty;
            CurrentSelection = currentSelection?.ToList() ?? (IReadOnlyList<object>)s_empty;
        }
        public IReadOnlyList<object> PreviousSelection { get; }
        public IReadOnlyList<object> CurrentSelection { get; }
    }

    public abstract class Cell : Element
    {
        public const int DefaultCellHeight = 40;
        public static readonly BindableProperty IsEnabledProperty = BP.Make<Cell, bool>(nameof(IsEnabled), true);
        readonly ObservableCollection<MenuItem> _actions = new ObservableCollection<MenuItem>();
        protected Cell()
        {
            _actions.CollectionChanged += (s, e) =>
            {
                foreach (MenuItem o in e.OldItems ?? new MenuItem[0]) RemoveExtra(o);
                foreach (MenuItem n in e.NewItems ?? new MenuItem[0]) AddExtra(n);
            };
        }
        public double Height { get; set; } = -1;
        public double RenderHeight => Height > 0 ? Height : DefaultCellHeight;
        public bool IsEnabled { get => Get<bool>(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public IList<MenuItem> ContextActions => _actions;
        public bool HasContextActions => _actions.Count > 0;
        public bool IsContextActionsLegacyModeEnabled { get; set; }
        public event EventHandler Tapped, Appearing, Disappearing, ForceUpdateSizeRequested;
        protected virtual void OnTapped() => Tapped?.Invoke(this, EventArgs.Empty);
        protected virtual void OnAppearing() => Appearing?.Invoke(this, EventArgs.Empty);
        protected virtual void OnDisappearing() => Disappearing?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// This stub raises ForceUpdateSizeRequested every time it is called; Xamarin.Forms raises
        /// it only when the cell's parent is a ListView with HasUnevenRows set.
        /// </summary>
        public void ForceUpdateSize() => ForceUpdateSizeRequested?.Invoke(this, EventArgs.Empty);
        public void SendTapped() { if (IsEnabled) OnTapped(); }
        public void SendAppearing() => OnAppearing();
        public void SendDisappearing() => OnDisappearing();
    }

    [ContentProperty("View")]
    public class ViewCell : Cell
    {
        View _view;
        public View View
        {
            get => _view;
            set
            {
                if (_view == value) return;
                OnPropertyChanging();
                if (_view != null) RemoveLogicalChild(_view);
                _view = value;
                if (_view != null) AddLogicalChild(_view);
                OnPropertyChanged();
            }
        }
    }

    public class TextCell : Cell
    {
        public static readonly BindableProperty TextProperty = BP.Make<TextCell, string>(nameof(Text));
        public static readonly BindableProperty DetailProperty = BP.Make<TextCell, string>(nameof(Detail));
        public static readonly BindableProperty TextColorProperty = BP.Make<TextCell, Color>(nameof(TextColor), Color.Default);
        public static readonly BindableProperty DetailColorProperty = BP.Make<TextCell, Color>(nameof(DetailColor), Color.Default);
        public static readonly BindableProperty CommandProperty = BP.Make<TextCell, ICommand>(nameof(Command));
        public static readonly BindableProperty CommandParameterProperty = BP.Make<TextCell, object>(nameof(CommandParameter));
        public string Text { get => Get<string>(TextProperty); set => SetValue(TextProperty, value); }
        public string Detail { get => Get<string>(DetailProperty); set => SetValue(DetailProperty, value); }
        public Color TextColor { get => Get<Color>(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public Color DetailColor { get => Get<Color>(DetailColorProperty); set => SetValue(DetailColorProperty, value); }
        public ICommand Command { get => Get<ICommand>(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        protected override void OnTapped() { base.OnTapped(); Cmd.Run(Command, CommandParameter); }
    }
    public class ImageCell : TextCell
    {
        public static readonly BindableProperty ImageSourceProperty = BP.Make<ImageCell, ImageSource>(nameof(ImageSource));
        public ImageSource ImageSource { get => Get<ImageSource>(ImageSourceProperty); set => SetValue(ImageSourceProperty, value); }
    }
    public class EntryCell : Cell
    {
        public static readonly BindableProperty TextProperty = BP.Make<EntryCell, string>(nameof(Text), null, BindingMode.TwoWay);
        public static readonly BindableProperty LabelProperty = BP.Make<EntryCell, string>(nameof(Label));
        public static readonly BindableProperty PlaceholderProperty = BP.Make<EntryCell, string>(nameof(Placeholder));
        public static readonly BindableProperty LabelColorProperty = BP.Make<EntryCell, Color>(nameof(LabelColor), Color.Default);
        public static readonly BindableProperty KeyboardProperty = BP.Make<EntryCell, Keyboard>(nameof(Keyboard), Keyboard.Default);
        public static readonly BindableProperty HorizontalTextAlignmentProperty = BP.Make<EntryCell, TextAlignment>(nameof(HorizontalTextAlignment), TextAlignment.Start);
        public static readonly BindableProperty VerticalTextAlignmentProperty = BP.Make<EntryCell, TextAlignment>(nameof(VerticalTextAlignment), TextAlignment.Center);
        public string Text { get => Get<string>(TextProperty); set => SetValue(TextProperty, value); }
        public string Label { get => Get<string>(LabelProperty); set => SetValue(LabelProperty, value); }
        public string Placeholder { get => Get<string>(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
        public Color LabelColor { get => Get<Color>(LabelColorProperty); set => SetValue(LabelColorProperty, value); }
        public Keyboard Keyboard { get => Get<Keyboard>(KeyboardProperty); set => SetValue(KeyboardProperty, value); }
        public TextAlignment HorizontalTextAlignment { get => Get<TextAlignment>(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
        public TextAlignment VerticalTextAlignment { get => Get<TextAlignment>(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
        public event EventHandler Completed;
        public void SendCompleted() => Completed?.Invoke(this, EventArgs.Empty);
    }
    public class SwitchCell : Cell
    {
        public static readonly BindableProperty OnProperty = BP.Make<SwitchCell, bool>(nameof(On), false, BindingMode.TwoWay, changed: (b, o, n) => ((SwitchCell)b).OnChanged?.Invoke(b, new ToggledEventArgs((bool)n)));
        public static readonly BindableProperty TextProperty = BP.Make<SwitchCell, string>(nameof(Text));
        public static readonly BindableProperty OnColorProperty = BP.Make<SwitchCell, Color>(nameof(OnColor), Color.Default);
        public bool On { get => Get<bool>(OnProperty); set => SetValue(OnProperty, value); }
        public string Text { get => Get<string>(TextProperty); set => SetValue(TextProperty, value); }
        public Color OnColor { get => Get<Color>(OnColorProperty); set => SetValue(OnColorProperty, value); }
        public event EventHandler<ToggledEventArgs> OnChanged;
    }

    // Keeps an element's realized item elements in step with an items source (reusing an item's element while the item stays).
    internal sealed class ItemsRealizer
    {
        sealed class Key : IEquatable<Key>
        {
            public object Item; public bool Group;
            public bool Equals(Key o) => o != null && Group == o.Group && Equals(Item, o.Item);
            public override bool Equals(object obj) => Equals(obj as Key);
            public override int GetHashCode() => (Item?.GetHashCode() ?? 0) ^ (Group ? 1 : 0);
        }
        readonly List<INotifyCollectionChanged> _subs = new List<INotifyCollectionChanged>();
        readonly List<Tuple<Key, Element>> _made = new List<Tuple<Key, Element>>();
        readonly Action _refresh;
        public ItemsRealizer(Action refresh) { _refresh = refresh; }
        void OnChanged(object s, NotifyCollectionChangedEventArgs e)
        {
            // a replaced item gets a new cell, as on the phone (ReportItemChange replaces an item by itself)
            if (e.Action == NotifyCollectionChangedAction.Replace) _made.RemoveAll(m => !m.Item1.Group && e.OldItems.Contains(m.Item1.Item));
            _refresh();
        }

        public void Watch(IEnumerable source, bool grouped)
        {
            foreach (var s in _subs) s.CollectionChanged -= OnChanged;
            _subs.Clear();
            if (source is INotifyCollectionChanged n) { n.CollectionChanged += OnChanged; _subs.Add(n); }
            if (grouped && source != null)
                foreach (var g in source) if (g is INotifyCollectionChanged gn && !_subs.Contains(gn)) { gn.CollectionChanged += OnChanged; _subs.Add(gn); }
        }

        // Returns the elements for the given items, reusing old ones; newItems gets the ones made now (with their item and index).
        public List<Element> Realize(IEnumerable<Tuple<object, bool>> items, Func<object, bool, Element> make, List<Tuple<Element, object, int>> newItems)
        {
            var pool = new Dictionary<Key, Queue<Element>>();
            foreach (var m in _made) { if (!pool.TryGetValue(m.Item1, out var q)) pool[m.Item1] = q = new Queue<Element>(); q.Enqueue(m.Item2); }
            _made.Clear();
            var result = new List<Element>();
            int index = 0;
            foreach (var it in items)
            {
                var key = new Key { Item = it.Item1, Group = it.Item2 };
                Element e = pool.TryGetValue(key, out var q) && q.Count > 0 ? q.Dequeue() : null;
                if (e == null)
                {
                    e = make(it.Item1, it.Item2);
                    if (e == null) continue;
                    if (!it.Item2) newItems?.Add(Tuple.Create(e, it.Item1, index));
                }
                _made.Add(Tuple.Create(key, e));
                result.Add(e);
                if (!it.Item2) index++;
            }
            return result;
        }
        public IEnumerable<Element> Made => _made.Select(m => m.Item2);
        public Element Find(object item) => _made.FirstOrDefault(m => !m.Item1.Group && Equals(m.Item1.Item, item))?.Item2;

        // Sets owner's logical children to exactly 'want', in order, with minimal add/remove.
        public static void Sync(Element owner, IList<Element> want)
        {
            var set = new HashSet<Element>(want);
            foreach (var c in owner.InternalChildren.ToArray()) if (!set.Contains(c)) owner.RemoveLogicalChild(c);
            for (int i = 0; i < want.Count; i++)
            {
                var list = owner.InternalChildren;
                if (i < list.Count && list[i] == want[i]) continue;
                if (list.Contains(want[i])) { list.Remove(want[i]); list.Insert(i, want[i]); }
                else owner.AddLogicalChild(want[i], i);
            }
        }
        public static IEnumerable<Tuple<object, bool>> Flatten(IEnumerable source, bool grouped)
        {
            if (source == null) yield break;
            foreach (var x in source.Cast<object>().ToList())
            {
                yield return Tuple.Create(x, grouped);
                if (grouped && x is IEnumerable g && !(x is string)) foreach (var y in g.Cast<object>().ToList()) yield return Tuple.Create(y, false);
            }
        }
    }

    public abstract class ItemsView<TVisual> : View where TVisual : BindableObject
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ItemsView<TVisual>), null,
            propertyChanged: (b, o, n) => ((ItemsView<TVisual>)b).OnItemsSourceChanged());
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(ItemsView<TVisual>), null,
            propertyChanged: (b, o, n) => ((ItemsView<TVisual>)b).Refresh(true));
        internal ItemsView() { }
        public IEnumerable ItemsSource { get => Get<IEnumerable>(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => Get<DataTemplate>(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        internal abstract void OnItemsSourceChanged();
        internal abstract void Refresh(bool remake);
        protected virtual TVisual CreateDefault(object item) => null;
    }

    public class ListView : ItemsView<Cell>
    {
        public static readonly BindableProperty IsPullToRefreshEnabledProperty = BP.Make<ListView, bool>(nameof(IsPullToRefreshEnabled), false);
        public static readonly BindableProperty IsRefreshingProperty = BP.Make<ListView, bool>(nameof(IsRefreshing), false, BindingMode.TwoWay);
        public static readonly BindableProperty RefreshCommandProperty = BP.Make<ListView, ICommand>(nameof(RefreshCommand));
        public static readonly BindableProperty RefreshControlColorProperty = BP.Make<ListView, Color>(nameof(RefreshControlColor), Color.Default);
        public static readonly BindableProperty HeaderProperty = BP.Make<ListView, object>(nameof(Header), null, changed: (b, o, n) => ((ListView)b).Refresh(false));
        public static readonly BindableProperty HeaderTemplateProperty = BP.Make<ListView, DataTemplate>(nameof(HeaderTemplate), null, changed: (b, o, n) => ((ListView)b).Refresh(false));
        public static readonly BindableProperty FooterProperty = BP.Make<ListView, object>(nameof(Footer), null, changed: (b, o, n) => ((ListView)b).Refresh(false));
        public static readonly BindableProperty FooterTemplateProperty = BP.Make<ListView, DataTemplate>(nameof(FooterTemplate), null, changed: (b, o, n) => ((ListView)b).Refresh(false));
        public static readonly BindableProperty SelectedItemProperty = BP.Make<ListView, object>(nameof(SelectedItem), null, BindingMode.OneWayToSource,
            changed: (b, o, n) => ((ListView)b).OnSelectedItemChanged(n));
        public static readonly BindableProperty SelectionModeProperty = BP.Make<ListView, ListViewSelectionMode>(nameof(SelectionMode), ListViewSelectionMode.Single);
        public static readonly BindableProperty HasUnevenRowsProperty = BP.Make<ListView, bool>(nameof(HasUnevenRows), false);
        public static readonly BindableProperty RowHeightProperty = BP.Make<ListView, int>(nameof(RowHeight), -1);
        public static readonly BindableProperty GroupHeaderTemplateProperty = BP.Make<ListView, DataTemplate>(nameof(GroupHeaderTemplate), null, changed: (b, o, n) => ((ListView)b).Refresh(true));
        public static readonly BindableProperty IsGroupingEnabledProperty = BP.Make<ListView, bool>(nameof(IsGroupingEnabled), false, changed: (b, o, n) => ((ListView)b).OnItemsSourceChanged());
        public static readonly BindableProperty SeparatorVisibilityProperty = BP.Make<ListView, SeparatorVisibility>(nameof(SeparatorVisibility), SeparatorVisibility.Default);
        public static readonly BindableProperty SeparatorColorProperty = BP.Make<ListView, Color>(nameof(SeparatorColor), Color.Default);
        public static readonly BindableProperty HorizontalScrollBarVisibilityProperty = BP.Make<ListView, ScrollBarVisibility>(nameof(HorizontalScrollBarVisibility), ScrollBarVisibility.Default);
        public static readonly BindableProperty VerticalScrollBarVisibilityProperty = BP.Make<ListView, ScrollBarVisibility>(nameof(VerticalScrollBarVisibility), ScrollBarVisibility.Default);
        readonly ItemsRealizer _realizer;
        BindingBase _groupDisplay;
        Element _header, _footer;
        bool _refreshing;

        public ListView() : this(ListViewCachingStrategy.RetainElement) { }
        /// <summary>
        /// The caching strategy is only stored and never read. Whatever its value, cells are kept
        /// per item by the realizer. In Xamarin.Forms, RecycleElement reuses cells across items by
        /// changing their binding context.
        /// </summary>
        public ListView(ListViewCachingStrategy cachingStrategy) { CachingStrategy = cachingStrategy; _realizer = new ItemsRealizer(() => Refresh(false)); }

        public ListViewCachingStrategy CachingStrategy { get; set; }
        public bool IsPullToRefreshEnabled { get => Get<bool>(IsPullToRefreshEnabledProperty); set => SetValue(IsPullToRefreshEnabledProperty, value); }
        public bool IsRefreshing { get => Get<bool>(IsRefreshingProperty); set => SetValue(IsRefreshingProperty, value); }
        public ICommand RefreshCommand { get => Get<ICommand>(RefreshCommandProperty); set => SetValue(RefreshCommandProperty, value); }
        public Color RefreshControlColor { get => Get<Color>(RefreshControlColorProperty); set => SetValue(RefreshControlColorProperty, value); }
        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public DataTemplate HeaderTemplate { get => Get<DataTemplate>(HeaderTemplateProperty); set => SetValue(HeaderTemplateProperty, value); }
        public object Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }
        public DataTemplate FooterTemplate { get => Get<DataTemplate>(FooterTemplateProperty); set => SetValue(FooterTemplateProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public ListViewSelectionMode SelectionMode { get => Get<ListViewSelectionMode>(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }
        public bool HasUnevenRows { get => Get<bool>(HasUnevenRowsProperty); set => SetValue(HasUnevenRowsProperty, value); }
        public int RowHeight { get => Get<int>(RowHeightProperty); set => SetValue(RowHeightProperty, value); }
        public DataTemplate GroupHeaderTemplate { get => Get<DataTemplate>(GroupHeaderTemplateProperty); set => SetValue(GroupHeaderTemplateProperty, value); }
        public bool IsGroupingEnabled { get => Get<bool>(IsGroupingEnabledProperty); set => SetValue(IsGroupingEnabledProperty, value); }
        public SeparatorVisibility SeparatorVisibility { get => Get<SeparatorVisibility>(SeparatorVisibilityProperty); set => SetValue(SeparatorVisibilityProperty, value); }
        public Color SeparatorColor { get => Get<Color>(SeparatorColorProperty); set => SetValue(SeparatorColorProperty, value); }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get => Get<ScrollBarVisibility>(HorizontalScrollBarVisibilityProperty); set => SetValue(HorizontalScrollBarVisibilityProperty, value); }
        public ScrollBarVisibility VerticalScrollBarVisibility { get => Get<ScrollBarVisibility>(VerticalScrollBarVisibilityProperty); set => SetValue(VerticalScrollBarVisibilityProperty, value); }
        public BindingBase GroupDisplayBinding { get => _groupDisplay; set { _groupDisplay = value; Refresh(true); } }
        public BindingBase GroupShortNameBinding { get; set; }

        public event EventHandler<ItemVisibilityEventArgs> ItemAppearing, ItemDisappearing;
        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;
        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler<ScrolledEventArgs> Scrolled;
        public event EventHandler Refreshing;
        public event EventHandler<ScrollToRequestedEventArgs> ScrollToRequested;

        internal override void OnItemsSourceChanged() { _realizer.Watch(ItemsSource, IsGroupingEnabled); Refresh(false); }

        internal override void Refresh(bool remake)
        {
            if (_realizer == null) return;
            if (remake) { ItemsRealizer.Sync(this, new List<Element>()); _realizer.Realize(new Tuple<object, bool>[0], null, null); }
            if (IsGroupingEnabled) _realizer.Watch(ItemsSource, true);
            var made = new List<Tuple<Element, object, int>>();
            var rows = _realizer.Realize(ItemsRealizer.Flatten(ItemsSource, IsGroupingEnabled), (item, isGroup) => isGroup ? MakeGroupHeader(item) : MakeCell(item), made);
            _header = MakeDecoration(Header, HeaderTemplate, _header);
            _footer = MakeDecoration(Footer, FooterTemplate, _footer);
            var want = new List<Element>();
            if (_header != null) want.Add(_header);
            want.AddRange(rows);
            if (_footer != null) want.Add(_footer);
            ItemsRealizer.Sync(this, want);
            // Each cell made in this refresh gets Appearing and ItemAppearing once, queued to the
            // main thread, because every row is realized at once. Cells dropped from the rows
            // never get Disappearing or ItemDisappearing here. In Xamarin.Forms, the platform
            // raises both as rows scroll into and out of view.
            if (made.Count > 0)
                Device.BeginInvokeOnMainThread(() =>
                {
                    foreach (var m in made)
                    {
                        if (m.Item1.Parent != this) continue;
                        ((Cell)m.Item1).SendAppearing();
                        ItemAppearing?.Invoke(this, new ItemVisibilityEventArgs(m.Item2, m.Item3));
                    }
                });
        }

        Element MakeDecoration(object value, DataTemplate template, Element old)
        {
            if (value == null && template == null) return null;
            if (old != null && (old == value || (template != null && old.BindingContext == value))) return old;
            if (template != null)
            {
                var o = DataTemplate.Make(template, value, this) as Element;
                if (o != null) o.BindingContext = value;
                return o;
            }
            if (value is Element e) return e;
            return new Label { Text = value.ToString() };
        }

        Cell MakeCell(object item)
        {
            var content = ItemTemplate == null ? null : DataTemplate.Make(ItemTemplate, item, this);
            var cell = content as Cell ?? (content is View v ? new ViewCell { View = v } : new TextCell { Text = item?.ToString() });
            cell.BindingContext = item;
            return cell;
        }
        Cell MakeGroupHeader(object group)
        {
            Cell cell;
            if (GroupHeaderTemplate != null)
            {
                var content = DataTemplate.Make(GroupHeaderTemplate, group, this);
                cell = content as Cell ?? (content is View v ? new ViewCell { View = v } : null);
                if (cell == null) return null;
            }
            else
            {
                var tc = new TextCell();
                if (_groupDisplay != null) tc.SetBinding(TextCell.TextProperty, _groupDisplay); else tc.Text = group?.ToString();
                cell = tc;
            }
            cell.BindingContext = group;
            return cell;
        }

        /// <summary>The realized cell of an item (null if none).</summary>
        public Cell GetCell(object item) => _realizer.Find(item) as Cell;

        void OnSelectedItemChanged(object item)
        {
            int index = -1;
            if (item != null && ItemsSource != null) index = ItemsRealizer.Flatten(ItemsSource, IsGroupingEnabled).Where(t => !t.Item2).Select(t => t.Item1).ToList().IndexOf(item);
            ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(item, index));
        }

        /// <summary>A tap on an item's row: selects it (unless SelectionMode is None), runs the cell's Tapped/Command and raises ItemTapped.</summary>
        public void SendItemTapped(object item)
        {
            if (!IsEnabled) return;
            var cell = GetCell(item);
            if (cell != null && !cell.IsEnabled) return;
            object group = null;
            int index = -1, i = 0;
            foreach (var t in ItemsRealizer.Flatten(ItemsSource, IsGroupingEnabled))
            {
                if (t.Item2) { group = t.Item1; i = 0; continue; }
                if (Equals(t.Item1, item)) { index = i; break; }
                i++;
            }
            if (SelectionMode != ListViewSelectionMode.None) SelectedItem = item;
            cell?.SendTapped();
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(IsGroupingEnabled ? group : null, item, index));
        }
        public void NotifyRowTapped(object item) => SendItemTapped(item);

        public void BeginRefresh()
        {
            if (_refreshing) return;
            _refreshing = true;
            try
            {
                IsRefreshing = true;
                Refreshing?.Invoke(this, EventArgs.Empty);
                Cmd.Run(RefreshCommand, null);
            }
            finally { _refreshing = false; }
        }
        public void SendRefreshing() => BeginRefresh();
        public void EndRefresh() => IsRefreshing = false;
        public void ScrollTo(object item, ScrollToPosition position, bool animated) => ScrollToRequested?.Invoke(this, new ScrollToRequestedEventArgs(item, null, position, animated));
        public void ScrollTo(object item, object group, ScrollToPosition position, bool animated) => ScrollToRequested?.Invoke(this, new ScrollToRequestedEventArgs(item, group, position, animated));
        public void SendScrolled(ScrolledEventArgs args) => Scrolled?.Invoke(this, args);
    }

    public interface IItemsLayout { }
    [TypeConverter(typeof(ItemsLayoutTypeConverter))]
    public abstract class ItemsLayout : BindableObject, IItemsLayout
    {
        public static readonly BindableProperty SnapPointsAlignmentProperty = BP.Make<ItemsLayout, SnapPointsAlignment>(nameof(SnapPointsAlignment), SnapPointsAlignment.Start);
        public static readonly BindableProperty SnapPointsTypeProperty = BP.Make<ItemsLayout, SnapPointsType>(nameof(SnapPointsType), SnapPointsType.None);
        protected ItemsLayout(ItemsLayoutOrientation orientation) { Orientation = orientation; }
        public ItemsLayoutOrientation Orientation { get; set; }
        public SnapPointsAlignment SnapPointsAlignment { get => Get<SnapPointsAlignment>(SnapPointsAlignmentProperty); set => SetValue(SnapPointsAlignmentProperty, value); }
        public SnapPointsType SnapPointsType { get => Get<SnapPointsType>(SnapPointsTypeProperty); set => SetValue(SnapPointsTypeProperty, value); }
    }
    public class LinearItemsLayout : ItemsLayout
    {
        public static readonly BindableProperty ItemSpacingProperty = BP.Make<LinearItemsLayout, double>(nameof(ItemSpacing), 0d);
        public LinearItemsLayout() : base(ItemsLayoutOrientation.Vertical) { }
        public LinearItemsLayout(ItemsLayoutOrientation orientation) : base(orientation) { }
        public static readonly IItemsLayout Vertical = new LinearItemsLayout(ItemsLayoutOrientation.Vertical);
        public static readonly IItemsLayout Horizontal = new LinearItemsLayout(ItemsLayoutOrientation.Horizontal);
        /// <summary>
        /// CarouselVertical and CarouselDefault keep the default snap settings here. In
        /// Xamarin.Forms they use MandatorySingle snapping with Center alignment.
        /// </summary>
        public static readonly IItemsLayout CarouselVertical = new LinearItemsLayout(ItemsLayoutOrientation.Vertical);
        public static readonly IItemsLayout CarouselDefault = new LinearItemsLayout(ItemsLayoutOrientation.Horizontal);
        public double ItemSpacing { get => Get<double>(ItemSpacingProperty); set => SetValue(ItemSpacingProperty, value); }
    }
    public class GridItemsLayout : ItemsLayout
    {
        public static readonly BindableProperty SpanProperty = BP.Make<GridItemsLayout, int>(nameof(Span), 1, validate: (b, v) => (int)v >= 1);
        public static readonly BindableProperty VerticalItemSpacingProperty = BP.Make<GridItemsLayout, double>(nameof(VerticalItemSpacing), 0d);
        public static readonly BindableProperty HorizontalItemSpacingProperty = BP.Make<GridItemsLayout, double>(nameof(HorizontalItemSpacing), 0d);
        public GridItemsLayout() : base(ItemsLayoutOrientation.Vertical) { }
        public GridItemsLayout(ItemsLayoutOrientation orientation) : base(orientation) { }
        public GridItemsLayout(int span, ItemsLayoutOrientation orientation) : base(orientation) { Span = span; }
        public int Span { get => Get<int>(SpanProperty); set => SetValue(SpanProperty, value); }
        public double VerticalItemSpacing { get => Get<double>(VerticalItemSpacingProperty); set => SetValue(VerticalItemSpacingProperty, value); }
        public double HorizontalItemSpacing { get => Get<double>(HorizontalItemSpacingProperty); set => SetValue(HorizontalItemSpacingProperty, value); }
    }

    public abstract class ItemsView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BP.Make<ItemsView, IEnumerable>(nameof(ItemsSource), null, changed: (b, o, n) => ((ItemsView)b).OnItemsSourceChanged());
        public static readonly BindableProperty ItemTemplateProperty = BP.Make<ItemsView, DataTemplate>(nameof(ItemTemplate), null, changed: (b, o, n) => ((ItemsView)b).Refresh(true));
        public static readonly BindableProperty EmptyViewProperty = BP.Make<ItemsView, object>(nameof(EmptyView), null, changed: (b, o, n) => ((ItemsView)b).Refresh(false));
        public static readonly BindableProperty EmptyViewTemplateProperty = BP.Make<ItemsView, DataTemplate>(nameof(EmptyViewTemplate), null, changed: (b, o, n) => ((ItemsView)b).Refresh(false));
        public static readonly BindableProperty HorizontalScrollBarVisibilityProperty = BP.Make<ItemsView, ScrollBarVisibility>(nameof(HorizontalScrollBarVisibility), ScrollBarVisibility.Default);
        public static readonly BindableProperty VerticalScrollBarVisibilityProperty = BP.Make<ItemsView, ScrollBarVisibility>(nameof(VerticalScrollBarVisibility), ScrollBarVisibility.Default);
        public static readonly BindableProperty RemainingItemsThresholdProperty = BP.Make<ItemsView, int>(nameof(RemainingItemsThreshold), -1);
        public static readonly BindableProperty RemainingItemsThresholdReachedCommandProperty = BP.Make<ItemsView, ICommand>(nameof(RemainingItemsThresholdReachedCommand));
        public static readonly BindableProperty RemainingItemsThresholdReachedCommandParameterProperty = BP.Make<ItemsView, object>(nameof(RemainingItemsThresholdReachedCommandParameter));
        internal readonly ItemsRealizer Realizer;
        Element _empty;
        internal ItemsView() { Realizer = new ItemsRealizer(() => Refresh(false)); }
        public IEnumerable ItemsSource { get => Get<IEnumerable>(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => Get<DataTemplate>(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public object EmptyView { get => GetValue(EmptyViewProperty); set => SetValue(EmptyViewProperty, value); }
        public DataTemplate EmptyViewTemplate { get => Get<DataTemplate>(EmptyViewTemplateProperty); set => SetValue(EmptyViewTemplateProperty, value); }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get => Get<ScrollBarVisibility>(HorizontalScrollBarVisibilityProperty); set => SetValue(HorizontalScrollBarVisibilityProperty, value); }
        public ScrollBarVisibility VerticalScrollBarVisibility { get => Get<ScrollBarVisibility>(VerticalScrollBarVisibilityProperty); set => SetValue(VerticalScrollBarVisibilityProperty, value); }
        public int RemainingItemsThreshold { get => Get<int>(RemainingItemsThresholdProperty); set => SetValue(RemainingItemsThresholdProperty, value); }
        public ICommand RemainingItemsThresholdReachedCommand { get => Get<ICommand>(RemainingItemsThresholdReachedCommandProperty); set => SetValue(RemainingItemsThresholdReachedCommandProperty, value); }
        public object RemainingItemsThresholdReachedCommandParameter { get => GetValue(RemainingItemsThresholdReachedCommandParameterProperty); set => SetValue(RemainingItemsThresholdReachedCommandParameterProperty, value); }
        public ItemsUpdatingScrollMode ItemsUpdatingScrollMode { get; set; }
        public event EventHandler<ItemsViewScrolledEventArgs> Scrolled;
        public event EventHandler<ScrollToRequestedEventArgs> ScrollToRequested;
        public event EventHandler RemainingItemsThresholdReached;
        public void ScrollTo(int index, int groupIndex = -1, ScrollToPosition position = ScrollToPosition.MakeVisible, bool animate = true) => ScrollToRequested?.Invoke(this, new ScrollToRequestedEventArgs(index, groupIndex, position, animate));
        public void ScrollTo(object item, object group = null, ScrollToPosition position = ScrollToPosition.MakeVisible, bool animate = true) => ScrollToRequested?.Invoke(this, new ScrollToRequestedEventArgs(item, group, position, animate));
        public void SendScrolled(ItemsViewScrolledEventArgs e) { Scrolled?.Invoke(this, e); OnScrolled(e); }
        protected virtual void OnScrolled(ItemsViewScrolledEventArgs e) { }
        /// <summary>
        /// Nothing in this stub raises the threshold event when items scroll; only a caller of this
        /// method does. In Xamarin.Forms, the platform raises it when scrolling comes within
        /// RemainingItemsThreshold of the end.
        /// </summary>
        public void SendRemainingItemsThresholdReached() { RemainingItemsThresholdReached?.Invoke(this, EventArgs.Empty); Cmd.Run(RemainingItemsThresholdReachedCommand, RemainingItemsThresholdReachedCommandParameter); }
        internal virtual bool Grouped => false;
        internal virtual void Decorate(List<Element> items) { }
        internal virtual Element MakeGroupHeader(object group) => null;

        internal void OnItemsSourceChanged() { Realizer.Watch(ItemsSource, Grouped); Refresh(false); }
        internal void Refresh(bool remake)
        {
            if (Realizer == null) return;
            if (remake) { ItemsRealizer.Sync(this, new List<Element>()); Realizer.Realize(new Tuple<object, bool>[0], null, null); }
            if (Grouped) Realizer.Watch(ItemsSource, true);
            var rows = Realizer.Realize(ItemsRealizer.Flatten(ItemsSource, Grouped), (item, isGroup) => isGroup ? MakeGroupHeader(item) : MakeItem(item), null);
            if (rows.Count == 0 && (EmptyView != null || EmptyViewTemplate != null))
            {
                if (_empty == null || (_empty != EmptyView && _empty.BindingContext != EmptyView))
                {
                    _empty = EmptyViewTemplate != null ? DataTemplate.Make(EmptyViewTemplate, EmptyView, this) as Element : EmptyView as Element ?? new Label { Text = EmptyView.ToString() };
                    if (EmptyViewTemplate != null && _empty != null) _empty.BindingContext = EmptyView;
                }
                if (_empty != null) rows.Add(_empty);
            }
            Decorate(rows);
            ItemsRealizer.Sync(this, rows);
        }
        internal Element MakeItem(object item)
        {
            var content = ItemTemplate == null ? null : DataTemplate.Make(ItemTemplate, item, this) as Element;
            var e = content ?? new Label { Text = item?.ToString() };
            e.BindingContext = item;
            return e;
        }
        /// <summary>The realized view of an item (null if none).</summary>
        public Element GetItemView(object item) => Realizer.Find(item);
    }

    public class StructuredItemsView : ItemsView
    {
        public static readonly BindableProperty HeaderProperty = BP.Make<StructuredItemsView, object>(nameof(Header), null, changed: (b, o, n) => ((ItemsView)b).Refresh(false));
        public static readonly BindableProperty HeaderTemplateProperty = BP.Make<StructuredItemsView, DataTemplate>(nameof(HeaderTemplate), null, changed: (b, o, n) => ((ItemsView)b).Refresh(false));
        public static readonly BindableProperty FooterProperty = BP.Make<StructuredItemsView, object>(nameof(Footer), null, changed: (b, o, n) => ((ItemsView)b).Refresh(false));
        public static readonly BindableProperty FooterTemplateProperty = BP.Make<StructuredItemsView, DataTemplate>(nameof(FooterTemplate), null, changed: (b, o, n) => ((ItemsView)b).Refresh(false));
        public static readonly BindableProperty ItemsLayoutProperty = BP.Make<StructuredItemsView, IItemsLayout>(nameof(ItemsLayout), null, creator: b => new LinearItemsLayout(ItemsLayoutOrientation.Vertical));
        public static readonly BindableProperty ItemSizingStrategyProperty = BP.Make<StructuredItemsView, ItemSizingStrategy>(nameof(ItemSizingStrategy), ItemSizingStrategy.MeasureAllItems);
        Element _header, _footer;
        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public DataTemplate HeaderTemplate { get => Get<DataTemplate>(HeaderTemplateProperty); set => SetValue(HeaderTemplateProperty, value); }
        public object Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }
        public DataTemplate FooterTemplate { get => Get<DataTemplate>(FooterTemplateProperty); set => SetValue(FooterTemplateProperty, value); }
        [TypeConverter(typeof(ItemsLayoutTypeConverter))]
        public IItemsLayout ItemsLayout { get => Get<IItemsLayout>(ItemsLayoutProperty); set => SetValue(ItemsLayoutProperty, value); }
        public ItemSizingStrategy ItemSizingStrategy { get => Get<ItemSizingStrategy>(ItemSizingStrategyProperty); set => SetValue(ItemSizingStrategyProperty, value); }
        Element Deco(object value, DataTemplate t, Element old)
        {
            if (value == null && t == null) return null;
            if (old != null && (old == value || (t != null && old.BindingContext == value))) return old;
            if (t != null) { var e = DataTemplate.Make(t, value, this) as Element; if (e != null) e.BindingContext = value; return e; }
            return value as Element ?? new Label { Text = value.ToString() };
        }
        internal override void Decorate(List<Element> items)
        {
            _header = Deco(Header, HeaderTemplate, _header);
            _footer = Deco(Footer, FooterTemplate, _footer);
            if (_header != null) items.Insert(0, _header);
            if (_footer != null) items.Add(_footer);
        }
    }

    public class SelectableItemsView : StructuredItemsView
    {
        public static readonly BindableProperty SelectionModeProperty = BP.Make<SelectableItemsView, SelectionMode>(nameof(SelectionMode), SelectionMode.None);
        public static readonly BindableProperty SelectedItemProperty = BP.Make<SelectableItemsView, object>(nameof(SelectedItem), null, BindingMode.TwoWay,
            changed: (b, o, n) => ((SelectableItemsView)b).RaiseSelectionChanged(new SelectionChangedEventArgs(o, n)));
        public static readonly BindableProperty SelectedItemsProperty = BP.Make<SelectableItemsView, IList<object>>(nameof(SelectedItems), null, BindingMode.OneWay,
            changed: (b, o, n) => ((SelectableItemsView)b).SelectedItemsSet((IList<object>)o, (IList<object>)n),
            creator: b => ((SelectableItemsView)b).NewSelection());
        public static readonly BindableProperty SelectionChangedCommandProperty = BP.Make<SelectableItemsView, ICommand>(nameof(SelectionChangedCommand));
        public static readonly BindableProperty SelectionChangedCommandParameterProperty = BP.Make<SelectableItemsView, object>(nameof(SelectionChangedCommandParameter));
        List<object> _lastSelection = new List<object>();
        bool _updating;
        public SelectionMode SelectionMode { get => Get<SelectionMode>(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public IList<object> SelectedItems { get => Get<IList<object>>(SelectedItemsProperty); set => SetValue(SelectedItemsProperty, value); }
        public ICommand SelectionChangedCommand { get => Get<ICommand>(SelectionChangedCommandProperty); set => SetValue(SelectionChangedCommandProperty, value); }
        public object SelectionChangedCommandParameter { get => GetValue(SelectionChangedCommandParameterProperty); set => SetValue(SelectionChangedCommandParameterProperty, value); }
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        IList<object> NewSelection()
        {
            var c = new ObservableCollection<object>();
            c.CollectionChanged += OnSelectedItemsChanged;
            return c;
        }
        void SelectedItemsSet(IList<object> o, IList<object> n)
        {
            if (o is INotifyCollectionChanged oc) oc.CollectionChanged -= OnSelectedItemsChanged;
            if (n is INotifyCollectionChanged nc) nc.CollectionChanged += OnSelectedItemsChanged;
            OnSelectedItemsChanged(null, null);
        }
        void OnSelectedItemsChanged(object s, NotifyCollectionChangedEventArgs e)
        {
            if (_updating) return;
            var now = SelectedItems?.ToList() ?? new List<object>();
            var prev = _lastSelection;
            _lastSelection = now;
            RaiseSelectionChanged(new SelectionChangedEventArgs(prev, now));
        }
        public void UpdateSelectedItems(IList<object> newSelection)
        {
            _updating = true;
            try { SelectedItems.Clear(); foreach (var i in newSelection) SelectedItems.Add(i); }
            finally { _updating = false; }
            OnSelectedItemsChanged(null, null);
        }
        void RaiseSelectionChanged(SelectionChangedEventArgs args)
        {
            SelectionChanged?.Invoke(this, args);
            Cmd.Run(SelectionChangedCommand, SelectionChangedCommandParameter);
            OnSelectionChanged(args);
        }
        protected virtual void OnSelectionChanged(SelectionChangedEventArgs args) { }

        /// <summary>A tap on an item: Single mode selects it, Multiple toggles it in SelectedItems.</summary>
        public void SendItemTapped(object item)
        {
            if (!IsEnabled) return;
            if (SelectionMode == SelectionMode.Single) SelectedItem = item;
            else if (SelectionMode == SelectionMode.Multiple) { if (SelectedItems.Contains(item)) SelectedItems.Remove(item); else SelectedItems.Add(item); }
        }
    }

    public class GroupableItemsView : SelectableItemsView
    {
        public static readonly BindableProperty IsGroupedProperty = BP.Make<GroupableItemsView, bool>(nameof(IsGrouped), false, changed: (b, o, n) => ((ItemsView)b).OnItemsSourceChanged());
        public static readonly BindableProperty GroupHeaderTemplateProperty = BP.Make<GroupableItemsView, DataTemplate>(nameof(GroupHeaderTemplate), null, changed: (b, o, n) => ((ItemsView)b).Refresh(true));
        /// <summary>
        /// GroupFooterTemplate is only stored; no group footer is ever realized in this stub.
        /// Xamarin.Forms shows it after each group when IsGrouped is set.
        /// </summary>
        public static readonly BindableProperty GroupFooterTemplateProperty = BP.Make<GroupableItemsView, DataTemplate>(nameof(GroupFooterTemplate));
        public bool IsGrouped { get => Get<bool>(IsGroupedProperty); set => SetValue(IsGroupedProperty, value); }
        public DataTemplate GroupHeaderTemplate { get => Get<DataTemplate>(GroupHeaderTemplateProperty); set => SetValue(GroupHeaderTemplateProperty, value); }
        public DataTemplate GroupFooterTemplate { get => Get<DataTemplate>(GroupFooterTemplateProperty); set => SetValue(GroupFooterTemplateProperty, value); }
        internal override bool Grouped => IsGrouped;
        internal override Element MakeGroupHeader(object group)
        {
            if (GroupHeaderTemplate == null) return null;
            var e = DataTemplate.Make(GroupHeaderTemplate, group, this) as Element;
            if (e != null) e.BindingContext = group;
            return e;
        }
    }

    public class ReorderableItemsView : GroupableItemsView
    {
        public static readonly BindableProperty CanMixGroupsProperty = BP.Make<ReorderableItemsView, bool>(nameof(CanMixGroups), false);
        public static readonly BindableProperty CanReorderItemsProperty = BP.Make<ReorderableItemsView, bool>(nameof(CanReorderItems), false);
        public bool CanMixGroups { get => Get<bool>(CanMixGroupsProperty); set => SetValue(CanMixGroupsProperty, value); }
        public bool CanReorderItems { get => Get<bool>(CanReorderItemsProperty); set => SetValue(CanReorderItemsProperty, value); }
        public event EventHandler ReorderCompleted;
        public void SendReorderCompleted() => ReorderCompleted?.Invoke(this, EventArgs.Empty);
    }

    public class CollectionView : ReorderableItemsView { }

    // Items made from an attached items source into a Layout<View>'s Children.
    public static class BindableLayout
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.CreateAttached("ItemsSource", typeof(IEnumerable), typeof(Layout<View>), null, propertyChanged: (b, o, n) => Controller(b)?.SourceChanged());
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.CreateAttached("ItemTemplate", typeof(DataTemplate), typeof(Layout<View>), null, propertyChanged: (b, o, n) => Controller(b)?.Refresh(true));
        public static readonly BindableProperty ItemTemplateSelectorProperty = BindableProperty.CreateAttached("ItemTemplateSelector", typeof(DataTemplateSelector), typeof(Layout<View>), null, propertyChanged: (b, o, n) => Controller(b)?.Refresh(true));
        public static readonly BindableProperty EmptyViewProperty = BindableProperty.CreateAttached("EmptyView", typeof(object), typeof(Layout<View>), null, propertyChanged: (b, o, n) => Controller(b)?.Refresh(false));
        public static readonly BindableProperty EmptyViewTemplateProperty = BindableProperty.CreateAttached("EmptyViewTemplate", typeof(DataTemplate), typeof(Layout<View>), null, propertyChanged: (b, o, n) => Controller(b)?.Refresh(false));
        static readonly ConditionalWeakTable<BindableObject, LayoutController> s_controllers = new ConditionalWeakTable<BindableObject, LayoutController>();

        public static IEnumerable GetItemsSource(BindableObject b) => (IEnumerable)b.GetValue(ItemsSourceProperty);
        public static void SetItemsSource(BindableObject b, IEnumerable value) => b.SetValue(ItemsSourceProperty, value);
        public static DataTemplate GetItemTemplate(BindableObject b) => (DataTemplate)b.GetValue(ItemTemplateProperty);
        public static void SetItemTemplate(BindableObject b, DataTemplate value) => b.SetValue(ItemTemplateProperty, value);
        public static DataTemplateSelector GetItemTemplateSelector(BindableObject b) => (DataTemplateSelector)b.GetValue(ItemTemplateSelectorProperty);
        public static void SetItemTemplateSelector(BindableObject b, DataTemplateSelector value) => b.SetValue(ItemTemplateSelectorProperty, value);
        public static object GetEmptyView(BindableObject b) => b.GetValue(EmptyViewProperty);
        public static void SetEmptyView(BindableObject b, object value) => b.SetValue(EmptyViewProperty, value);
        public static DataTemplate GetEmptyViewTemplate(BindableObject b) => (DataTemplate)b.GetValue(EmptyViewTemplateProperty);
        public static void SetEmptyViewTemplate(BindableObject b, DataTemplate value) => b.SetValue(EmptyViewTemplateProperty, value);

        static LayoutController Controller(BindableObject b) => b is Layout<View> l ? s_controllers.GetValue(b, x => new LayoutController(l)) : null;

        sealed class LayoutController
        {
            readonly Layout<View> _layout;
            readonly ItemsRealizer _realizer;
            View _empty;
            public LayoutController(Layout<View> layout) { _layout = layout; _realizer = new ItemsRealizer(() => Refresh(false)); }
            public void SourceChanged() { _realizer.Watch(GetItemsSource(_layout), false); Refresh(false); }
            public void Refresh(bool remake)
            {
                if (remake) { foreach (var m in _realizer.Made.ToList()) _layout.Children.Remove((View)m); _realizer.Realize(new Tuple<object, bool>[0], null, null); }
                var src = GetItemsSource(_layout);
                var views = _realizer.Realize(ItemsRealizer.Flatten(src, false), (item, g) => Make(item), null).Cast<View>().ToList();
                if (views.Count == 0 && src != null && (GetEmptyView(_layout) != null || GetEmptyViewTemplate(_layout) != null))
                {
                    var ev = GetEmptyView(_layout);
                    if (_empty == null)
                    {
                        var t = GetEmptyViewTemplate(_layout);
                        _empty = t != null ? DataTemplate.Make(t, ev, _layout) as View : ev as View ?? new Label { Text = ev?.ToString() };
                        if (t != null && _empty != null) _empty.BindingContext = ev;
                    }
                    if (_empty != null) views.Add(_empty);
                }
                else _empty = null;
                var children = _layout.Children;
                var keep = new HashSet<View>(views);
                foreach (var c in children.ToList()) if (!keep.Contains(c)) children.Remove(c);
                for (int i = 0; i < views.Count; i++)
                {
                    if (i < children.Count && children[i] == views[i]) continue;
                    int at = children.IndexOf(views[i]);
                    if (at >= 0) ((ObservableCollection<View>)children).Move(at, i);
                    else children.Insert(i, views[i]);
                }
            }
            View Make(object item)
            {
                var t = GetItemTemplate(_layout) ?? GetItemTemplateSelector(_layout);
                var v = t == null ? new Label { Text = item?.ToString() } : DataTemplate.Make(t, item, _layout) as View;
                if (v != null) v.BindingContext = item;
                return v;
            }
        }
    }

    public abstract class TableSectionBase : BindableObject
    {
        public static readonly BindableProperty TitleProperty = BP.Make<TableSectionBase, string>(nameof(Title));
        public static readonly BindableProperty TextColorProperty = BP.Make<TableSectionBase, Color>(nameof(TextColor), Color.Default);
        protected TableSectionBase() { }
        protected TableSectionBase(string title) { Title = title; }
        public string Title { get => Get<string>(TitleProperty); set => SetValue(TitleProperty, value); }
        public Color TextColor { get => Get<Color>(TextColorProperty); set => SetValue(TextColorProperty, value); }
        internal event EventHandler Changed;
        internal void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
    }
    [ContentProperty("Items")]
    public abstract class TableSectionBase<T> : TableSectionBase, IList<T>, INotifyCollectionChanged where T : BindableObject
    {
        readonly ObservableCollection<T> _items = new ObservableCollection<T>();
        protected TableSectionBase() { _items.CollectionChanged += (s, e) => { CollectionChanged?.Invoke(this, e); RaiseChanged(); }; }
        protected TableSectionBase(string title) : this() { Title = title; }
        public IList<T> Items => this;
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public int Count => _items.Count;
        public bool IsReadOnly => false;
        public void Add(T item) => _items.Add(item);
        public void Add(IEnumerable<T> items) { foreach (var i in items) _items.Add(i); }
        public void Clear() => _items.Clear();
        public bool Contains(T item) => _items.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public int IndexOf(T item) => _items.IndexOf(item);
        public void Insert(int index, T item) => _items.Insert(index, item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
    }
    public sealed class TableSection : TableSectionBase<Cell> { public TableSection() { } public TableSection(string title) : base(title) { } }
    public sealed class TableRoot : TableSectionBase<TableSection>
    {
        public TableRoot() { CollectionChanged += (s, e) => { foreach (TableSection n in e.NewItems ?? new TableSection[0]) n.Changed += (x, y) => RaiseChanged(); }; }
        public TableRoot(string title) : this() { Title = title; }
    }

    [ContentProperty("Root")]
    public class TableView : View
    {
        public static readonly BindableProperty RowHeightProperty = BP.Make<TableView, int>(nameof(RowHeight), -1);
        public static readonly BindableProperty HasUnevenRowsProperty = BP.Make<TableView, bool>(nameof(HasUnevenRows), false);
        TableRoot _root;
        public TableView() : this(null) { }
        public TableView(TableRoot root) { Root = root ?? new TableRoot(); }
        public TableRoot Root
        {
            get => _root;
            set
            {
                if (_root != null) _root.Changed -= OnRootChanged;
                _root = value;
                if (_root != null) _root.Changed += OnRootChanged;
                OnRootChanged(this, EventArgs.Empty);
                OnPropertyChanged();
            }
        }
        void OnRootChanged(object s, EventArgs e) => ItemsRealizer.Sync(this, _root == null ? new List<Element>() : _root.SelectMany(sec => sec).Cast<Element>().ToList());
        public TableIntent Intent { get; set; } = TableIntent.Data;
        public int RowHeight { get => Get<int>(RowHeightProperty); set => SetValue(RowHeightProperty, value); }
        public bool HasUnevenRows { get => Get<bool>(HasUnevenRowsProperty); set => SetValue(HasUnevenRowsProperty, value); }
    }
}
