// Stand-in for Xamarin.Forms: layouts and containers (Layout<T>, StackLayout, Grid, AbsoluteLayout, RelativeLayout, FlexLayout, ContentView, Frame, ScrollView, TemplatedView, ContentPresenter, RefreshView).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
    [ContentProperty("Children")]
    public abstract class Layout : View
    {
        public static readonly BindableProperty IsClippedToBoundsProperty = BindableProperty.Create(nameof(IsClippedToBounds), typeof(bool), typeof(Layout), false);
        public static readonly BindableProperty CascadeInputTransparentProperty = BindableProperty.Create(nameof(CascadeInputTransparent), typeof(bool), typeof(Layout), true);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout), default(Thickness),
            propertyChanged: (b, o, n) => ((Layout)b).OnPaddingChanged(), defaultValueCreator: b => ((Layout)b).DefaultPadding);
        internal virtual Thickness DefaultPadding => default(Thickness);
        public bool IsClippedToBounds { get => Get<bool>(IsClippedToBoundsProperty); set => SetValue(IsClippedToBoundsProperty, value); }
        public bool CascadeInputTransparent { get => Get<bool>(CascadeInputTransparentProperty); set => SetValue(CascadeInputTransparentProperty, value); }
        public Thickness Padding { get => Get<Thickness>(PaddingProperty); set => SetValue(PaddingProperty, value); }
        internal virtual void OnPaddingChanged() { }
        public IReadOnlyList<Element> Children => LogicalChildren;
        internal virtual object ChildList => null;
        public event EventHandler LayoutChanged;
        public void ForceLayout() => LayoutChanged?.Invoke(this, EventArgs.Empty);
        public void LowerChild(View view) { if (InternalChildren.Remove(view)) InternalChildren.Insert(0, view); }
        public void RaiseChild(View view) { if (InternalChildren.Remove(view)) InternalChildren.Add(view); }
        protected virtual void LayoutChildren(double x, double y, double width, double height) { }
        protected virtual void InvalidateLayout() { }
        protected virtual void OnChildMeasureInvalidated() { }
        protected virtual bool ShouldInvalidateOnChildAdded(View child) => true;
        protected virtual bool ShouldInvalidateOnChildRemoved(View child) => true;
        protected void UpdateChildrenLayout() { }
        public static void LayoutChildIntoBoundingRegion(VisualElement child, Rectangle region) => child.Layout(region);
    }

    public interface IViewContainer<T> where T : VisualElement { IList<T> Children { get; } }

    public abstract class Layout<T> : Layout, IViewContainer<T> where T : View
    {
        readonly ElementCollection<T> _children;
        protected Layout() : this(null) { }
        internal Layout(ElementCollection<T> children)
        {
            _children = children ?? new ElementCollection<T>(this);
            _children.CollectionChanged += (s, e) =>
            {
                foreach (T v in e.OldItems ?? new T[0]) OnRemoved(v);
                foreach (T v in e.NewItems ?? new T[0]) OnAdded(v);
            };
        }
        public new IList<T> Children => _children;
        internal override object ChildList => _children;
        protected virtual void OnAdded(T view) { }
        protected virtual void OnRemoved(T view) { }
    }

    public class StackLayout : Layout<View>
    {
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(StackOrientation), typeof(StackLayout), StackOrientation.Vertical);
        public static readonly BindableProperty SpacingProperty = BindableProperty.Create(nameof(Spacing), typeof(double), typeof(StackLayout), 6d);
        public StackOrientation Orientation { get => Get<StackOrientation>(OrientationProperty); set => SetValue(OrientationProperty, value); }
        public double Spacing { get => Get<double>(SpacingProperty); set => SetValue(SpacingProperty, value); }
    }

    public interface IDefinition { event EventHandler SizeChanged; }

    public sealed class ColumnDefinition : BindableObject, IDefinition
    {
        public static readonly BindableProperty WidthProperty = BindableProperty.Create(nameof(Width), typeof(GridLength), typeof(ColumnDefinition), new GridLength(1, GridUnitType.Star),
            propertyChanged: (b, o, n) => ((ColumnDefinition)b).SizeChanged?.Invoke(b, EventArgs.Empty));
        public ColumnDefinition() { }
        public ColumnDefinition(GridLength width) { Width = width; }
        public GridLength Width { get => Get<GridLength>(WidthProperty); set => SetValue(WidthProperty, value); }
        public event EventHandler SizeChanged;
    }
    public sealed class RowDefinition : BindableObject, IDefinition
    {
        public static readonly BindableProperty HeightProperty = BindableProperty.Create(nameof(Height), typeof(GridLength), typeof(RowDefinition), new GridLength(1, GridUnitType.Star),
            propertyChanged: (b, o, n) => ((RowDefinition)b).SizeChanged?.Invoke(b, EventArgs.Empty));
        public RowDefinition() { }
        public RowDefinition(GridLength height) { Height = height; }
        public GridLength Height { get => Get<GridLength>(HeightProperty); set => SetValue(HeightProperty, value); }
        public event EventHandler SizeChanged;
    }

    public class DefinitionCollection<T> : IList<T> where T : IDefinition
    {
        readonly List<T> _list = new List<T>();
        internal DefinitionCollection() { }
        internal Action<T, bool> Changed;
        public event EventHandler ItemSizeChanged;
        void Hook(T item, bool add) { if (add) item.SizeChanged += OnSize; else item.SizeChanged -= OnSize; Changed?.Invoke(item, add); ItemSizeChanged?.Invoke(this, EventArgs.Empty); }
        void OnSize(object s, EventArgs e) => ItemSizeChanged?.Invoke(this, EventArgs.Empty);
        public T this[int index] { get => _list[index]; set { Hook(_list[index], false); _list[index] = value; Hook(value, true); } }
        public int Count => _list.Count;
        public bool IsReadOnly => false;
        public void Add(T item) { _list.Add(item); Hook(item, true); }
        public void Clear() { foreach (var i in _list.ToArray()) { _list.Remove(i); Hook(i, false); } }
        public bool Contains(T item) => _list.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => _list.CopyTo(array, arrayIndex);
        public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public int IndexOf(T item) => _list.IndexOf(item);
        public void Insert(int index, T item) { _list.Insert(index, item); Hook(item, true); }
        public bool Remove(T item) { bool r = _list.Remove(item); if (r) Hook(item, false); return r; }
        public void RemoveAt(int index) => Remove(_list[index]);
    }
    [TypeConverter(typeof(ColumnDefinitionCollectionTypeConverter))]
    public sealed class ColumnDefinitionCollection : DefinitionCollection<ColumnDefinition> { }
    [TypeConverter(typeof(RowDefinitionCollectionTypeConverter))]
    public sealed class RowDefinitionCollection : DefinitionCollection<RowDefinition> { }

    public partial class Grid : Layout<View>
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0, validateValue: (b, v) => (int)v >= 0);
        public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1, validateValue: (b, v) => (int)v >= 1);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0, validateValue: (b, v) => (int)v >= 0);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1, validateValue: (b, v) => (int)v >= 1);
        public static readonly BindableProperty RowSpacingProperty = BindableProperty.Create(nameof(RowSpacing), typeof(double), typeof(Grid), 6d);
        public static readonly BindableProperty ColumnSpacingProperty = BindableProperty.Create(nameof(ColumnSpacing), typeof(double), typeof(Grid), 6d);
        public static readonly BindableProperty ColumnDefinitionsProperty = BindableProperty.Create(nameof(ColumnDefinitions), typeof(ColumnDefinitionCollection), typeof(Grid), null,
            propertyChanged: (b, o, n) => ((Grid)b).HookDefinitions((IEnumerable)o, (IEnumerable)n), defaultValueCreator: b => ((Grid)b).Hook<ColumnDefinitionCollection, ColumnDefinition>(new ColumnDefinitionCollection()));
        public static readonly BindableProperty RowDefinitionsProperty = BindableProperty.Create(nameof(RowDefinitions), typeof(RowDefinitionCollection), typeof(Grid), null,
            propertyChanged: (b, o, n) => ((Grid)b).HookDefinitions((IEnumerable)o, (IEnumerable)n), defaultValueCreator: b => ((Grid)b).Hook<RowDefinitionCollection, RowDefinition>(new RowDefinitionCollection()));

        public Grid() : base(new GridElementCollection(null)) { ((GridElementCollection)base.Children).Owner = this; }
        internal Grid(bool _) : this() { }

        C Hook<C, T>(C c) where C : DefinitionCollection<T> where T : BindableObject, IDefinition
        {
            c.Changed = (d, add) => { if (add) AddExtra(d); else RemoveExtra(d); };
            foreach (var d in c) AddExtra(d);
            return c;
        }
        void HookDefinitions(IEnumerable old, IEnumerable nw)
        {
            if (old is DefinitionCollection<ColumnDefinition> oc) { oc.Changed = null; foreach (var d in oc) RemoveExtra(d); }
            if (old is DefinitionCollection<RowDefinition> orc) { orc.Changed = null; foreach (var d in orc) RemoveExtra(d); }
            if (nw is DefinitionCollection<ColumnDefinition> nc) Hook<DefinitionCollection<ColumnDefinition>, ColumnDefinition>(nc);
            if (nw is DefinitionCollection<RowDefinition> nrc) Hook<DefinitionCollection<RowDefinition>, RowDefinition>(nrc);
        }

        public new IGridList<View> Children => (IGridList<View>)base.Children;
        public ColumnDefinitionCollection ColumnDefinitions { get => Get<ColumnDefinitionCollection>(ColumnDefinitionsProperty); set => SetValue(ColumnDefinitionsProperty, value); }
        public RowDefinitionCollection RowDefinitions { get => Get<RowDefinitionCollection>(RowDefinitionsProperty); set => SetValue(RowDefinitionsProperty, value); }
        public double RowSpacing { get => Get<double>(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }
        public double ColumnSpacing { get => Get<double>(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }

        public static int GetColumn(BindableObject bindable) => (int)bindable.GetValue(ColumnProperty);
        public static int GetColumnSpan(BindableObject bindable) => (int)bindable.GetValue(ColumnSpanProperty);
        public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty);
        public static int GetRowSpan(BindableObject bindable) => (int)bindable.GetValue(RowSpanProperty);
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
        public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);
        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);

        public interface IGridList<T> : IList<T> where T : View
        {
            void Add(View view, int left, int top);
            void Add(View view, int left, int right, int top, int bottom);
            void AddHorizontal(IEnumerable<View> views);
            void AddHorizontal(View view);
            void AddVertical(IEnumerable<View> views);
            void AddVertical(View view);
        }

        sealed class GridElementCollection : ElementCollection<View>, IGridList<View>
        {
            public Grid Owner;
            public GridElementCollection(Element owner) : base(null) { }
            internal override Element OwnerElement => Owner;
            public void Add(View view, int left, int top) { SetColumn(view, left); SetRow(view, top); Add(view); }
            public void Add(View view, int left, int right, int top, int bottom)
            {
                SetColumn(view, left); SetRow(view, top); SetColumnSpan(view, Math.Max(1, right - left)); SetRowSpan(view, Math.Max(1, bottom - top)); Add(view);
            }
            int MaxCol => this.Count == 0 ? -1 : this.Max(v => GetColumn(v) + GetColumnSpan(v) - 1);
            int MaxRow => this.Count == 0 ? -1 : this.Max(v => GetRow(v) + GetRowSpan(v) - 1);
            public void AddHorizontal(IEnumerable<View> views) { foreach (var v in views.ToArray()) AddHorizontal(v); }
            public void AddHorizontal(View view) { int r = Math.Max(0, MaxRow); Add(view, MaxCol + 1, 0 <= r ? 0 : 0); }
            public void AddVertical(IEnumerable<View> views) { foreach (var v in views.ToArray()) AddVertical(v); }
            public void AddVertical(View view) => Add(view, 0, MaxRow + 1);
        }
    }

    public class AbsoluteLayout : Layout<View>
    {
        public static readonly BindableProperty LayoutFlagsProperty = BindableProperty.CreateAttached("LayoutFlags", typeof(AbsoluteLayoutFlags), typeof(AbsoluteLayout), AbsoluteLayoutFlags.None);
        public static readonly BindableProperty LayoutBoundsProperty = BindableProperty.CreateAttached("LayoutBounds", typeof(Rectangle), typeof(AbsoluteLayout), new Rectangle(0, 0, AutoSize, AutoSize));
        public static double AutoSize => -1;
        public AbsoluteLayout() : base(new AbsoluteElementCollection(null)) { ((AbsoluteElementCollection)base.Children).Owner = this; }
        public new IAbsoluteList<View> Children => (IAbsoluteList<View>)base.Children;
        [TypeConverter(typeof(BoundsTypeConverter))]
        public static Rectangle GetLayoutBounds(BindableObject bindable) => (Rectangle)bindable.GetValue(LayoutBoundsProperty);
        public static AbsoluteLayoutFlags GetLayoutFlags(BindableObject bindable) => (AbsoluteLayoutFlags)bindable.GetValue(LayoutFlagsProperty);
        public static void SetLayoutBounds(BindableObject bindable, Rectangle bounds) => bindable.SetValue(LayoutBoundsProperty, bounds);
        public static void SetLayoutFlags(BindableObject bindable, AbsoluteLayoutFlags flags) => bindable.SetValue(LayoutFlagsProperty, flags);
        public interface IAbsoluteList<T> : IList<T> where T : View
        {
            void Add(View view, Rectangle bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None);
            void Add(View view, Point position);
        }
        sealed class AbsoluteElementCollection : ElementCollection<View>, IAbsoluteList<View>
        {
            public AbsoluteLayout Owner;
            public AbsoluteElementCollection(Element owner) : base(null) { }
            internal override Element OwnerElement => Owner;
            public void Add(View view, Rectangle bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None) { SetLayoutBounds(view, bounds); SetLayoutFlags(view, flags); Add(view); }
            public void Add(View view, Point position) { SetLayoutBounds(view, new Rectangle(position.X, position.Y, AutoSize, AutoSize)); Add(view); }
        }
    }

    [TypeConverter(typeof(ConstraintTypeConverter))]
    public sealed class Constraint
    {
        internal Func<RelativeLayout, double> Measure;
        internal IEnumerable<View> RelativeTo = new View[0];
        public static Constraint Constant(double size) => new Constraint { Measure = p => size };
        public static Constraint FromExpression(Expression<Func<double>> expression) { var f = expression.Compile(); return new Constraint { Measure = p => f() }; }
        public static Constraint RelativeToParent(Func<RelativeLayout, double> measure) => new Constraint { Measure = measure };
        public static Constraint RelativeToView(View view, Func<RelativeLayout, View, double> measure) => new Constraint { Measure = p => measure(p, view), RelativeTo = new[] { view } };
        public double Compute(RelativeLayout parent) => Measure(parent);
    }

    public class RelativeLayout : Layout<View>
    {
        public static readonly BindableProperty XConstraintProperty = BindableProperty.CreateAttached("XConstraint", typeof(Constraint), typeof(RelativeLayout), null);
        public static readonly BindableProperty YConstraintProperty = BindableProperty.CreateAttached("YConstraint", typeof(Constraint), typeof(RelativeLayout), null);
        public static readonly BindableProperty WidthConstraintProperty = BindableProperty.CreateAttached("WidthConstraint", typeof(Constraint), typeof(RelativeLayout), null);
        public static readonly BindableProperty HeightConstraintProperty = BindableProperty.CreateAttached("HeightConstraint", typeof(Constraint), typeof(RelativeLayout), null);
        public static readonly BindableProperty BoundsConstraintProperty = BindableProperty.CreateAttached("BoundsConstraint", typeof(BoundsConstraint), typeof(RelativeLayout), null);
        public RelativeLayout() : base(new RelativeElementCollection(null)) { ((RelativeElementCollection)base.Children).Owner = this; }
        public new IRelativeList<View> Children => (IRelativeList<View>)base.Children;
        public static Constraint GetXConstraint(BindableObject bindable) => (Constraint)bindable.GetValue(XConstraintProperty);
        public static Constraint GetYConstraint(BindableObject bindable) => (Constraint)bindable.GetValue(YConstraintProperty);
        public static Constraint GetWidthConstraint(BindableObject bindable) => (Constraint)bindable.GetValue(WidthConstraintProperty);
        public static Constraint GetHeightConstraint(BindableObject bindable) => (Constraint)bindable.GetValue(HeightConstraintProperty);
        public static BoundsConstraint GetBoundsConstraint(BindableObject bindable) => (BoundsConstraint)bindable.GetValue(BoundsConstraintProperty);
        public static void SetXConstraint(BindableObject bindable, Constraint value) => bindable.SetValue(XConstraintProperty, value);
        public static void SetYConstraint(BindableObject bindable, Constraint value) => bindable.SetValue(YConstraintProperty, value);
        public static void SetWidthConstraint(BindableObject bindable, Constraint value) => bindable.SetValue(WidthConstraintProperty, value);
        public static void SetHeightConstraint(BindableObject bindable, Constraint value) => bindable.SetValue(HeightConstraintProperty, value);
        public static void SetBoundsConstraint(BindableObject bindable, BoundsConstraint value) => bindable.SetValue(BoundsConstraintProperty, value);
        public interface IRelativeList<T> : IList<T> where T : View
        {
            void Add(T view, Expression<Func<Rectangle>> bounds);
            void Add(T view, Expression<Func<double>> x = null, Expression<Func<double>> y = null, Expression<Func<double>> width = null, Expression<Func<double>> height = null);
            void Add(T view, Constraint xConstraint = null, Constraint yConstraint = null, Constraint widthConstraint = null, Constraint heightConstraint = null);
        }
        sealed class RelativeElementCollection : ElementCollection<View>, IRelativeList<View>
        {
            public RelativeLayout Owner;
            public RelativeElementCollection(Element owner) : base(null) { }
            internal override Element OwnerElement => Owner;
            public void Add(View view, Expression<Func<Rectangle>> bounds) { SetBoundsConstraint(view, BoundsConstraint.FromExpression(bounds)); base.Add(view); }
            public void Add(View view, Expression<Func<double>> x = null, Expression<Func<double>> y = null, Expression<Func<double>> width = null, Expression<Func<double>> height = null)
                => AddC(view, x == null ? null : Constraint.FromExpression(x), y == null ? null : Constraint.FromExpression(y), width == null ? null : Constraint.FromExpression(width), height == null ? null : Constraint.FromExpression(height));
            public void Add(View view, Constraint xConstraint = null, Constraint yConstraint = null, Constraint widthConstraint = null, Constraint heightConstraint = null) => AddC(view, xConstraint, yConstraint, widthConstraint, heightConstraint);
            void AddC(View view, Constraint xConstraint, Constraint yConstraint, Constraint widthConstraint, Constraint heightConstraint)
            {
                SetXConstraint(view, xConstraint); SetYConstraint(view, yConstraint); SetWidthConstraint(view, widthConstraint); SetHeightConstraint(view, heightConstraint);
                base.Add(view);
            }
        }
    }

    public sealed class BoundsConstraint
    {
        Func<Rectangle> _f;
        public static BoundsConstraint FromExpression(Expression<Func<Rectangle>> expression, IEnumerable<View> parents = null) => new BoundsConstraint { _f = expression.Compile() };
        internal Rectangle Compute() => _f();
    }

    public class FlexLayout : Layout<View>
    {
        static BindableProperty P<T>(string n, object d) => BindableProperty.Create(n, typeof(T), typeof(FlexLayout), d);
        static BindableProperty A<T>(string n, object d) => BindableProperty.CreateAttached(n, typeof(T), typeof(FlexLayout), d);
        public static readonly BindableProperty DirectionProperty = P<FlexDirection>(nameof(Direction), FlexDirection.Row);
        public static readonly BindableProperty JustifyContentProperty = P<FlexJustify>(nameof(JustifyContent), FlexJustify.Start);
        public static readonly BindableProperty AlignContentProperty = P<FlexAlignContent>(nameof(AlignContent), FlexAlignContent.Stretch);
        public static readonly BindableProperty AlignItemsProperty = P<FlexAlignItems>(nameof(AlignItems), FlexAlignItems.Stretch);
        public static readonly BindableProperty PositionProperty = P<FlexPosition>(nameof(Position), FlexPosition.Relative);
        public static readonly BindableProperty WrapProperty = P<FlexWrap>(nameof(Wrap), FlexWrap.NoWrap);
        public static readonly BindableProperty OrderProperty = A<int>("Order", 0);
        public static readonly BindableProperty GrowProperty = A<float>("Grow", 0f);
        public static readonly BindableProperty ShrinkProperty = A<float>("Shrink", 1f);
        public static readonly BindableProperty AlignSelfProperty = A<FlexAlignSelf>("AlignSelf", FlexAlignSelf.Auto);
        public static readonly BindableProperty BasisProperty = A<FlexBasis>("Basis", FlexBasis.Auto);
        public FlexDirection Direction { get => Get<FlexDirection>(DirectionProperty); set => SetValue(DirectionProperty, value); }
        public FlexJustify JustifyContent { get => Get<FlexJustify>(JustifyContentProperty); set => SetValue(JustifyContentProperty, value); }
        public FlexAlignContent AlignContent { get => Get<FlexAlignContent>(AlignContentProperty); set => SetValue(AlignContentProperty, value); }
        public FlexAlignItems AlignItems { get => Get<FlexAlignItems>(AlignItemsProperty); set => SetValue(AlignItemsProperty, value); }
        public FlexPosition Position { get => Get<FlexPosition>(PositionProperty); set => SetValue(PositionProperty, value); }
        public FlexWrap Wrap { get => Get<FlexWrap>(WrapProperty); set => SetValue(WrapProperty, value); }
        public static int GetOrder(BindableObject b) => (int)b.GetValue(OrderProperty);
        public static void SetOrder(BindableObject b, int v) => b.SetValue(OrderProperty, v);
        public static float GetGrow(BindableObject b) => (float)b.GetValue(GrowProperty);
        public static void SetGrow(BindableObject b, float v) => b.SetValue(GrowProperty, v);
        public static float GetShrink(BindableObject b) => (float)b.GetValue(ShrinkProperty);
        public static void SetShrink(BindableObject b, float v) => b.SetValue(ShrinkProperty, v);
        public static FlexAlignSelf GetAlignSelf(BindableObject b) => (FlexAlignSelf)b.GetValue(AlignSelfProperty);
        public static void SetAlignSelf(BindableObject b, FlexAlignSelf v) => b.SetValue(AlignSelfProperty, v);
        public static FlexBasis GetBasis(BindableObject b) => (FlexBasis)b.GetValue(BasisProperty);
        public static void SetBasis(BindableObject b, FlexBasis v) => b.SetValue(BasisProperty, v);
    }

    // Shared by TemplatedView and TemplatedPage: the control template's root replaces the raw content as visible child.
    internal interface ITemplatedHost { Element TemplateRoot { get; set; } ControlTemplate ControlTemplate { get; } void UpdateVisibleChildren(); void OnApplyTemplateInternal(); }
    internal static class TemplateHost
    {
        public static void Apply(Element host)
        {
            var h = (ITemplatedHost)host;
            if (h.TemplateRoot != null) { var old = h.TemplateRoot; h.TemplateRoot = null; host.RemoveLogicalChild(old); old.TemplateOwner = null; }
            if (h.ControlTemplate != null && h.ControlTemplate.CreateContent() is Element root)
            {
                root.TemplateOwner = host;
                h.TemplateRoot = root;
            }
            h.UpdateVisibleChildren();
            h.OnApplyTemplateInternal();
        }
        public static void SetChildren(Element host, Element content)
        {
            var want = ((ITemplatedHost)host).TemplateRoot ?? content;
            foreach (var c in host.InternalChildren.ToArray()) if (c != want) host.RemoveLogicalChild(c);
            if (want != null) host.AddLogicalChild(want);
        }
        public static Element GetTemplateChild(Element root, string name)
        {
            if (root == null) return null;
            var scope = Internals.NameScope.GetNameScope(root);
            return scope?.FindByName(name) as Element ?? root.Descendants().FirstOrDefault(d => d.StyleId == name);
        }
    }

    public class TemplatedView : Layout, ITemplatedHost
    {
        public static readonly BindableProperty ControlTemplateProperty = BindableProperty.Create(nameof(ControlTemplate), typeof(ControlTemplate), typeof(TemplatedView), null,
            propertyChanged: (b, o, n) => TemplateHost.Apply((Element)b));
        public ControlTemplate ControlTemplate { get => Get<ControlTemplate>(ControlTemplateProperty); set => SetValue(ControlTemplateProperty, value); }
        Element ITemplatedHost.TemplateRoot { get; set; }
        internal Element TemplateRoot => ((ITemplatedHost)this).TemplateRoot;
        void ITemplatedHost.UpdateVisibleChildren() => UpdateVisibleChildren();
        internal virtual void UpdateVisibleChildren() => TemplateHost.SetChildren(this, null);
        void ITemplatedHost.OnApplyTemplateInternal() => OnApplyTemplate();
        protected virtual void OnApplyTemplate() { }
        protected object GetTemplateChild(string name) => TemplateHost.GetTemplateChild(TemplateRoot, name);
    }

    [ContentProperty("Content")]
    public class ContentView : TemplatedView
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentView), null,
            propertyChanged: (b, o, n) => ((ContentView)b).UpdateVisibleChildren());
        public View Content { get => Get<View>(ContentProperty); set => SetValue(ContentProperty, value); }
        internal override void UpdateVisibleChildren() => TemplateHost.SetChildren(this, TemplateRoot == null ? Content : null);
        protected override void OnBindingContextChanged() { base.OnBindingContextChanged(); if (TemplateRoot != null && Content != null) SetInheritedBindingContext(Content, BindingContext); }
    }

    public class ContentPresenter : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPresenter), null,
            propertyChanged: (b, o, n) => { var p = (ContentPresenter)b; p.RemoveLogicalChild(o as Element); if (n != null) { p.AddLogicalChild((Element)n); SetInheritedBindingContext((View)n, FindTemplatedParent(p)?.BindingContext); } });
        public ContentPresenter() { SetBinding(ContentProperty, new TemplateBinding("Content")); }
        public View Content { get => Get<View>(ContentProperty); set => SetValue(ContentProperty, value); }
    }

    public class Frame : ContentView
    {
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(Frame), Color.Default);
        [Obsolete] public static readonly BindableProperty OutlineColorProperty = BorderColorProperty;
        public static readonly BindableProperty HasShadowProperty = BindableProperty.Create(nameof(HasShadow), typeof(bool), typeof(Frame), true);
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(float), typeof(Frame), -1f);
        internal override Thickness DefaultPadding => new Thickness(20);
        public Color BorderColor { get => Get<Color>(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        [Obsolete] public Color OutlineColor { get => BorderColor; set => BorderColor = value; }
        public bool HasShadow { get => Get<bool>(HasShadowProperty); set => SetValue(HasShadowProperty, value); }
        public float CornerRadius { get => Get<float>(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    }

    public class ScrolledEventArgs : EventArgs
    {
        public ScrolledEventArgs(double x, double y) { ScrollX = x; ScrollY = y; }
        public double ScrollX { get; }
        public double ScrollY { get; }
    }

    [ContentProperty("Content")]
    public class ScrollView : Layout
    {
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(ScrollOrientation), typeof(ScrollView), ScrollOrientation.Vertical);
        static readonly BindablePropertyKey ScrollXPropertyKey = BindableProperty.CreateReadOnly(nameof(ScrollX), typeof(double), typeof(ScrollView), 0d);
        public static readonly BindableProperty ScrollXProperty = ScrollXPropertyKey.BindableProperty;
        static readonly BindablePropertyKey ScrollYPropertyKey = BindableProperty.CreateReadOnly(nameof(ScrollY), typeof(double), typeof(ScrollView), 0d);
        public static readonly BindableProperty ScrollYProperty = ScrollYPropertyKey.BindableProperty;
        static readonly BindablePropertyKey ContentSizePropertyKey = BindableProperty.CreateReadOnly(nameof(ContentSize), typeof(Size), typeof(ScrollView), default(Size));
        public static readonly BindableProperty ContentSizeProperty = ContentSizePropertyKey.BindableProperty;
        public static readonly BindableProperty HorizontalScrollBarVisibilityProperty = BindableProperty.Create(nameof(HorizontalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ScrollView), ScrollBarVisibility.Default);
        public static readonly BindableProperty VerticalScrollBarVisibilityProperty = BindableProperty.Create(nameof(VerticalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ScrollView), ScrollBarVisibility.Default);
        View _content;
        public View Content
        {
            get => _content;
            set
            {
                if (_content == value) return;
                OnPropertyChanging();
                if (_content != null) RemoveLogicalChild(_content);
                _content = value;
                if (_content != null) AddLogicalChild(_content);
                OnPropertyChanged();
            }
        }
        public ScrollOrientation Orientation { get => Get<ScrollOrientation>(OrientationProperty); set => SetValue(OrientationProperty, value); }
        public double ScrollX => Get<double>(ScrollXProperty);
        public double ScrollY => Get<double>(ScrollYProperty);
        public Size ContentSize => Get<Size>(ContentSizeProperty);
        public ScrollBarVisibility HorizontalScrollBarVisibility { get => Get<ScrollBarVisibility>(HorizontalScrollBarVisibilityProperty); set => SetValue(HorizontalScrollBarVisibilityProperty, value); }
        public ScrollBarVisibility VerticalScrollBarVisibility { get => Get<ScrollBarVisibility>(VerticalScrollBarVisibilityProperty); set => SetValue(VerticalScrollBarVisibilityProperty, value); }
        public event EventHandler<ScrolledEventArgs> Scrolled;
        public event EventHandler<ScrollToRequestedEventArgs> ScrollToRequested;
        public Task ScrollToAsync(double x, double y, bool animated) { SetScrolledPosition(x, y); return Task.CompletedTask; }
        public Task ScrollToAsync(Element element, ScrollToPosition position, bool animated)
        {
            ScrollToRequested?.Invoke(this, new ScrollToRequestedEventArgs(element, position, animated));
            SetScrolledPosition(ScrollX, ScrollY);
            return Task.CompletedTask;
        }
        public void SetScrolledPosition(double x, double y)
        {
            SetValue(ScrollXPropertyKey, x);
            SetValue(ScrollYPropertyKey, y);
            Scrolled?.Invoke(this, new ScrolledEventArgs(x, y));
        }
        public void SendScrollFinished() { }
    }

    public class ScrollToRequestedEventArgs : EventArgs
    {
        public ScrollToRequestedEventArgs(Element element, ScrollToPosition position, bool shouldAnimate) { Element = element; Position = position; ShouldAnimate = shouldAnimate; }
        public ScrollToRequestedEventArgs(object item, object group, ScrollToPosition position, bool shouldAnimate) { Item = item; Group = group; Position = position; ShouldAnimate = shouldAnimate; }
        public Element Element { get; }
        public object Item { get; }
        public object Group { get; }
        public ScrollToPosition Position { get; }
        public bool ShouldAnimate { get; }
        public double ScrollX { get; }
        public double ScrollY { get; }
    }

    public class RefreshView : ContentView
    {
        public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(RefreshView), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => { if ((bool)n) ((RefreshView)b).OnRefreshing(); });
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(RefreshView), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(RefreshView), null);
        public static readonly BindableProperty RefreshColorProperty = BindableProperty.Create(nameof(RefreshColor), typeof(Color), typeof(RefreshView), Color.Default);
        public bool IsRefreshing { get => Get<bool>(IsRefreshingProperty); set => SetValue(IsRefreshingProperty, value); }
        public ICommand Command { get => Get<ICommand>(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public Color RefreshColor { get => Get<Color>(RefreshColorProperty); set => SetValue(RefreshColorProperty, value); }
        public event EventHandler Refreshing;
        void OnRefreshing()
        {
            if (Command != null && Command.CanExecute(CommandParameter)) Command.Execute(CommandParameter);
            Refreshing?.Invoke(this, EventArgs.Empty);
        }
    }
}
