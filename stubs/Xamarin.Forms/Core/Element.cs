// Stand-in for Xamarin.Forms: Element tree (Parent, children, BindingContext inheritance, dynamic resources), NavigableElement, VisualElement, View.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    /// <summary>
    /// Keeps a tree of elements in which each child's Parent, inherited BindingContext, dynamic
    /// resources and implicit style are refreshed whenever the tree changes. Children come in
    /// through AddLogicalChild, often by way of ElementCollection, and extras such as gesture
    /// recognizers come in through AddExtra. Setting Parent runs TreeChanged down the subtree. That
    /// reapplies bindings and looks up each dynamic resource key in the nearest ancestor
    /// dictionaries, then in Application.Current. For a VisualElement it also picks the explicit or
    /// implicit style. Layout, focus, measuring and visual states are reduced to state kept on the
    /// element itself.
    /// </summary>
    public class ElementEventArgs : EventArgs
    {
        public ElementEventArgs(Element element) { Element = element ?? throw new ArgumentNullException(nameof(element)); }
        public Element Element { get; }
    }

    public abstract class Element : BindableObject, IDynamicResourceHandler
    {
        public static readonly BindableProperty AutomationIdProperty = BindableProperty.Create(nameof(AutomationId), typeof(string), typeof(Element), null);
        public static readonly BindableProperty ClassIdProperty = BindableProperty.Create(nameof(ClassId), typeof(string), typeof(Element), null);
        internal readonly List<Element> InternalChildren = new List<Element>();
        internal readonly List<BindableObject> Extras = new List<BindableObject>();
        internal Element TemplateOwner;
        Element _parent;
        IList<Effect> _effects;

        public string AutomationId { get => Get<string>(AutomationIdProperty); set => SetValue(AutomationIdProperty, value); }
        public string ClassId { get => Get<string>(ClassIdProperty); set => SetValue(ClassIdProperty, value); }
        public string StyleId { get; set; }
        public Guid Id { get; } = Guid.NewGuid();
        public Element RealParent => _parent;
        public IList<Effect> Effects
        {
            get
            {
                if (_effects == null)
                {
                    var c = new ObservableCollection<Effect>();
                    c.CollectionChanged += (s, e) => { foreach (Effect x in e.NewItems ?? new Effect[0]) x.AttachTo(this); foreach (Effect x in e.OldItems ?? new Effect[0]) x.DetachFrom(); };
                    _effects = c;
                }
                return _effects;
            }
        }

        /// <summary>The visible child elements (used by the device's screen printer).</summary>
        public IReadOnlyList<Element> LogicalChildren => InternalChildren.ToArray();

        public event EventHandler<ElementEventArgs> ChildAdded, ChildRemoved, DescendantAdded, DescendantRemoved;

        public Element Parent
        {
            get => _parent;
            set
            {
                if (_parent == value) return;
                OnPropertyChanging(nameof(Parent));
                _parent = value;
                if (!(value is ContentPresenter)) SetInheritedBindingContext(this, value?.BindingContext); // a presenter's content takes the templated parent's context
                OnParentSet();
                TreeChanged();
                OnPropertyChanged(nameof(Parent));
            }
        }

        protected virtual void OnParentSet() { }

        internal void AddLogicalChild(Element child, int index = -1)
        {
            if (child == null || InternalChildren.Contains(child)) return;
            if (child._parent != null && child._parent != this) child._parent.DetachChild(child);
            if (index < 0 || index > InternalChildren.Count) InternalChildren.Add(child); else InternalChildren.Insert(index, child);
            OnChildAdded(child);
        }
        internal void RemoveLogicalChild(Element child)
        {
            if (child == null) return;
            int idx = InternalChildren.IndexOf(child);
            if (idx < 0) return;
            InternalChildren.RemoveAt(idx);
            OnChildRemoved(child, idx);
        }
        internal void ClearLogicalChildren() { foreach (var c in InternalChildren.ToArray()) RemoveLogicalChild(c); }
        // A child being moved to another parent leaves this one's lists.
        internal virtual void DetachChild(Element child)
        {
            if (this is Layout l && l.ChildList is System.Collections.IList cl && cl.Contains(child)) cl.Remove(child);
            if (InternalChildren.Contains(child)) RemoveLogicalChild(child);
            else if (Extras.Contains(child)) { Extras.Remove(child); child._parent = null; }
        }
        internal void AddExtra(BindableObject b)
        {
            if (b == null || Extras.Contains(b)) return;
            Extras.Add(b);
            if (b is Element e) e.Parent = this; else SetInheritedBindingContext(b, BindingContext);
        }
        internal void RemoveExtra(BindableObject b)
        {
            if (b == null || !Extras.Remove(b)) return;
            if (b is Element e) { if (e._parent == this) e.Parent = null; } else SetInheritedBindingContext(b, null);
        }

        protected virtual void OnChildAdded(Element child)
        {
            child.Parent = this;
            ChildAdded?.Invoke(this, new ElementEventArgs(child));
            for (var p = this; p != null; p = p._parent) p.DescendantAdded?.Invoke(p, new ElementEventArgs(child));
        }
        protected virtual void OnChildRemoved(Element child, int oldLogicalIndex)
        {
            if (child._parent == this) child.Parent = null;
            ChildRemoved?.Invoke(this, new ElementEventArgs(child));
            for (var p = this; p != null; p = p._parent) p.DescendantRemoved?.Invoke(p, new ElementEventArgs(child));
        }

        protected override void OnBindingContextChanged()
        {
            var ctx = BindingContext;
            if (!(this is ContentPresenter)) foreach (var c in InternalChildren.ToArray()) SetInheritedBindingContext(c, ctx);
            foreach (var x in Extras.ToArray()) SetInheritedBindingContext(x, ctx);
            base.OnBindingContextChanged();
        }

        // Called when this element or an ancestor got a new parent, or resources on the path changed.
        internal void TreeChanged()
        {
            OnTreeChanged();
            foreach (var c in InternalChildren.ToArray()) c.TreeChanged();
            foreach (var x in Extras.ToArray()) (x as Element)?.TreeChanged();
        }
        internal virtual void OnTreeChanged()
        {
            ApplyBindings(true);
            ResolveDynamicResources();
        }
        internal void ResourcesChanged() => TreeChanged();

        public void SetDynamicResource(BindableProperty property, string key) => SetDynamicResourceCore(property, key, LocalLayer);
        void IDynamicResourceHandler.SetDynamicResource(BindableProperty property, string key) => SetDynamicResource(property, key);
        internal void SetDynamicResourceCore(BindableProperty p, string key, int layer)
        {
            var s = GetSlot(p, true);
            if (layer == LocalLayer) { if (s.LocalBinding != null) RemoveBinding(p); s.LocalDyn = key; }
            else { if (s.StyleBinding != null) RemoveStyleBinding(p); s.StyleDyn = key; }
            if (TryFindResource(key, out object v)) SetValueCore(p, v, layer, null, true);
        }
        public void RemoveDynamicResource(BindableProperty property) { var s = GetSlot(property, false); if (s != null) s.LocalDyn = null; }
        internal void ResolveDynamicResources()
        {
            foreach (var kv in Slots.ToArray())
            {
                if (kv.Value.StyleDyn != null && TryFindResource(kv.Value.StyleDyn, out object sv)) SetValueCore(kv.Key, sv, StyleLayer, null, true);
                if (kv.Value.LocalDyn != null && TryFindResource(kv.Value.LocalDyn, out object lv)) SetValueCore(kv.Key, lv, LocalLayer, null, true);
            }
        }

        internal bool TryFindResource(string key, out object value)
        {
            Element top = this;
            for (var e = this; e != null; e = e._parent)
            {
                top = e;
                if (e is IResourcesProvider rp && rp.IsResourcesCreated && rp.Resources.TryGetValue(key, out value)) return true;
            }
            var app = Application.Current;
            if (app != null && top != app && app.IsResourcesCreated && app.Resources.TryGetValue(key, out value)) return true;
            value = null;
            return false;
        }

        internal static Element FindTemplatedParent(Element e)
        {
            for (var x = e; x != null; x = x._parent) if (x.TemplateOwner != null) return x.TemplateOwner;
            return null;
        }

        /// <summary>The object registered under <paramref name="name"/> in the nearest name scope up the tree (XAML x:Name).</summary>
        public object FindByName(string name)
        {
            for (var e = this; e != null; e = e._parent)
            {
                var scope = NameScope.GetNameScope(e);
                if (scope != null) return scope.FindByName(name);
            }
            throw new InvalidOperationException("this element is not in a namescope");
        }

        public IEnumerable<Element> Descendants()
        {
            foreach (var c in InternalChildren.ToArray())
            {
                yield return c;
                foreach (var d in c.Descendants()) yield return d;
            }
        }
    }

    public abstract class NavigableElement : Element
    {
        public INavigation Navigation => NavigationImpl.For(this);
        internal virtual NavigationImpl OwnNavigation => null;
    }

    public class FocusEventArgs : EventArgs
    {
        public FocusEventArgs(VisualElement visualElement, bool isFocused) { VisualElement = visualElement; IsFocused = isFocused; }
        public bool IsFocused { get; }
        public VisualElement VisualElement { get; }
    }

    [Flags] public enum MeasureFlags { None = 0, IncludeMargins = 1 }

    public partial class VisualElement : NavigableElement, IAnimatable, IResourcesProvider
    {
        static BindableProperty P<T>(string name, object def = null, BindingMode mode = BindingMode.OneWay, BindingPropertyChangedDelegate changed = null)
            => BindableProperty.Create(name, typeof(T), typeof(VisualElement), def, mode, propertyChanged: changed);
        public static readonly BindableProperty InputTransparentProperty = P<bool>(nameof(InputTransparent), false);
        public static readonly BindableProperty IsEnabledProperty = P<bool>(nameof(IsEnabled), true);
        static readonly BindablePropertyKey XPropertyKey = BindableProperty.CreateReadOnly(nameof(X), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty XProperty = XPropertyKey.BindableProperty;
        static readonly BindablePropertyKey YPropertyKey = BindableProperty.CreateReadOnly(nameof(Y), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty YProperty = YPropertyKey.BindableProperty;
        static readonly BindablePropertyKey WidthPropertyKey = BindableProperty.CreateReadOnly(nameof(Width), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty WidthProperty = WidthPropertyKey.BindableProperty;
        static readonly BindablePropertyKey HeightPropertyKey = BindableProperty.CreateReadOnly(nameof(Height), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty HeightProperty = HeightPropertyKey.BindableProperty;
        static readonly BindablePropertyKey IsFocusedPropertyKey = BindableProperty.CreateReadOnly(nameof(IsFocused), typeof(bool), typeof(VisualElement), false);
        public static readonly BindableProperty IsFocusedProperty = IsFocusedPropertyKey.BindableProperty;
        public static readonly BindableProperty AnchorXProperty = P<double>(nameof(AnchorX), .5d);
        public static readonly BindableProperty AnchorYProperty = P<double>(nameof(AnchorY), .5d);
        public static readonly BindableProperty TranslationXProperty = P<double>(nameof(TranslationX), 0d);
        public static readonly BindableProperty TranslationYProperty = P<double>(nameof(TranslationY), 0d);
        public static readonly BindableProperty RotationProperty = P<double>(nameof(Rotation), 0d);
        public static readonly BindableProperty RotationXProperty = P<double>(nameof(RotationX), 0d);
        public static readonly BindableProperty RotationYProperty = P<double>(nameof(RotationY), 0d);
        public static readonly BindableProperty ScaleProperty = P<double>(nameof(Scale), 1d);
        public static readonly BindableProperty ScaleXProperty = P<double>(nameof(ScaleX), 1d);
        public static readonly BindableProperty ScaleYProperty = P<double>(nameof(ScaleY), 1d);
        public static readonly BindableProperty IsVisibleProperty = P<bool>(nameof(IsVisible), true);
        public static readonly BindableProperty OpacityProperty = P<double>(nameof(Opacity), 1d);
        public static readonly BindableProperty BackgroundColorProperty = P<Color>(nameof(BackgroundColor), Color.Default);
        public static readonly BindableProperty BackgroundProperty = P<Brush>(nameof(Background), null);
        public static readonly BindableProperty WidthRequestProperty = P<double>(nameof(WidthRequest), -1d);
        public static readonly BindableProperty HeightRequestProperty = P<double>(nameof(HeightRequest), -1d);
        public static readonly BindableProperty MinimumWidthRequestProperty = P<double>(nameof(MinimumWidthRequest), -1d);
        public static readonly BindableProperty MinimumHeightRequestProperty = P<double>(nameof(MinimumHeightRequest), -1d);
        public static readonly BindableProperty FlowDirectionProperty = P<FlowDirection>(nameof(FlowDirection), FlowDirection.MatchParent);
        public static readonly BindableProperty TabIndexProperty = P<int>(nameof(TabIndex), 0);
        public static readonly BindableProperty IsTabStopProperty = P<bool>(nameof(IsTabStop), true);
        public static readonly BindableProperty StyleProperty = P<Style>(nameof(Style), null, changed: (b, o, n) => ((VisualElement)b).UpdateStyle());
        public static readonly BindableProperty BehaviorsProperty = P<IList<Behavior>>(nameof(Behaviors));
        public static readonly BindableProperty TriggersProperty = P<IList<TriggerBase>>(nameof(Triggers));

        ResourceDictionary _resources;
        AttachedCollection<Behavior> _behaviors;
        AttachedCollection<TriggerBase> _triggers;
        Style _appliedStyle;

        public bool InputTransparent { get => Get<bool>(InputTransparentProperty); set => SetValue(InputTransparentProperty, value); }
        // as in Xamarin.Forms 5, a disabled parent disables what it holds
        public bool IsEnabled { get => Get<bool>(IsEnabledProperty) && IsEnabledCore && !(Parent is VisualElement p && !p.IsEnabled); set => SetValue(IsEnabledProperty, value); }
        protected virtual bool IsEnabledCore => true;
        public double X => Get<double>(XProperty);
        public double Y => Get<double>(YProperty);
        public double Width => Get<double>(WidthProperty);
        public double Height => Get<double>(HeightProperty);
        public bool IsFocused => Get<bool>(IsFocusedProperty);
        public double AnchorX { get => Get<double>(AnchorXProperty); set => SetValue(AnchorXProperty, value); }
        public double AnchorY { get => Get<double>(AnchorYProperty); set => SetValue(AnchorYProperty, value); }
        public double TranslationX { get => Get<double>(TranslationXProperty); set => SetValue(TranslationXProperty, value); }
        public double TranslationY { get => Get<double>(TranslationYProperty); set => SetValue(TranslationYProperty, value); }
        public double Rotation { get => Get<double>(RotationProperty); set => SetValue(RotationProperty, value); }
        public double RotationX { get => Get<double>(RotationXProperty); set => SetValue(RotationXProperty, value); }
        public double RotationY { get => Get<double>(RotationYProperty); set => SetValue(RotationYProperty, value); }
        public double Scale { get => Get<double>(ScaleProperty); set => SetValue(ScaleProperty, value); }
        public double ScaleX { get => Get<double>(ScaleXProperty); set => SetValue(ScaleXProperty, value); }
        public double ScaleY { get => Get<double>(ScaleYProperty); set => SetValue(ScaleYProperty, value); }
        public bool IsVisible { get => Get<bool>(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public double Opacity { get => Get<double>(OpacityProperty); set => SetValue(OpacityProperty, value); }
        public Color BackgroundColor { get => Get<Color>(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        public Brush Background { get => Get<Brush>(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
        public double WidthRequest { get => Get<double>(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }
        public double HeightRequest { get => Get<double>(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
        public double MinimumWidthRequest { get => Get<double>(MinimumWidthRequestProperty); set => SetValue(MinimumWidthRequestProperty, value); }
        public double MinimumHeightRequest { get => Get<double>(MinimumHeightRequestProperty); set => SetValue(MinimumHeightRequestProperty, value); }
        public FlowDirection FlowDirection { get => Get<FlowDirection>(FlowDirectionProperty); set => SetValue(FlowDirectionProperty, value); }
        public int TabIndex { get => Get<int>(TabIndexProperty); set => SetValue(TabIndexProperty, value); }
        public bool IsTabStop { get => Get<bool>(IsTabStopProperty); set => SetValue(IsTabStopProperty, value); }
        public Style Style { get => Get<Style>(StyleProperty); set => SetValue(StyleProperty, value); }
        public IList<string> StyleClass { get; set; }
        public Rectangle Bounds => new Rectangle(X, Y, Width, Height);
        public IVisual Visual { get; set; }

        public IList<Behavior> Behaviors => _behaviors ?? (_behaviors = new AttachedCollection<Behavior>(this));
        public IList<TriggerBase> Triggers => _triggers ?? (_triggers = new AttachedCollection<TriggerBase>(this));

        public bool IsResourcesCreated => _resources != null;
        public ResourceDictionary Resources
        {
            get
            {
                if (_resources == null) { _resources = new ResourceDictionary(); _resources.ValuesChanged += OnResourcesChanged; }
                return _resources;
            }
            set
            {
                if (_resources == value) return;
                if (_resources != null) _resources.ValuesChanged -= OnResourcesChanged;
                _resources = value;
                if (_resources != null) _resources.ValuesChanged += OnResourcesChanged;
                OnResourcesChanged(this, EventArgs.Empty);
            }
        }
        void OnResourcesChanged(object sender, EventArgs e) => ResourcesChanged();

        internal override void OnTreeChanged()
        {
            base.OnTreeChanged();
            UpdateStyle();
        }

        void UpdateStyle()
        {
            var target = Style ?? FindImplicitStyle();
            if (target == _appliedStyle) return;
            var old = _appliedStyle;
            _appliedStyle = target;
            old?.UnApply(this);
            target?.Apply(this);
        }
        Style FindImplicitStyle()
        {
            for (var t = GetType(); t != null && t != typeof(BindableObject); t = t.BaseType)
            {
                if (TryFindResource(t.FullName, out object v) && v is Style s && (t == GetType() || s.ApplyToDerivedTypes)) return s;
                if (t == typeof(VisualElement)) break;
            }
            return null;
        }

        public event EventHandler<FocusEventArgs> Focused, Unfocused;
        public event EventHandler SizeChanged, MeasureInvalidated, ChildrenReordered;
        public event EventHandler<FocusRequestArgs> FocusChangeRequested;

        /// <summary>
        /// Xamarin.Forms asks the platform through FocusChangeRequested and returns its answer.
        /// This stub never raises that event and sets IsFocused itself whenever the element is
        /// enabled and visible, so Focus succeeds with no renderer present; Unfocus works the same
        /// way.
        /// </summary>
        public bool Focus()
        {
            if (IsFocused) return true;
            if (!IsEnabled || !IsVisible) return false;
            SetValue(IsFocusedPropertyKey, true);
            Focused?.Invoke(this, new FocusEventArgs(this, true));
            return true;
        }
        public void Unfocus()
        {
            if (!IsFocused) return;
            SetValue(IsFocusedPropertyKey, false);
            Unfocused?.Invoke(this, new FocusEventArgs(this, false));
        }

        public void Layout(Rectangle bounds)
        {
            bool sizeChanged = Width != bounds.Width || Height != bounds.Height;
            SetValue(XPropertyKey, bounds.X);
            SetValue(YPropertyKey, bounds.Y);
            SetValue(WidthPropertyKey, bounds.Width);
            SetValue(HeightPropertyKey, bounds.Height);
            if (sizeChanged) { SizeAllocated(bounds.Width, bounds.Height); SizeChanged?.Invoke(this, EventArgs.Empty); }
        }
        protected void SizeAllocated(double width, double height) => OnSizeAllocated(width, height);
        // no measuring here: each child view is given the whole area of its parent
        protected virtual void OnSizeAllocated(double width, double height) { foreach (var v in LogicalChildren.OfType<View>()) v.Layout(new Rectangle(0, 0, width, height)); }

        public virtual SizeRequest GetSizeRequest(double widthConstraint, double heightConstraint) => OnMeasure(widthConstraint, heightConstraint);
        /// <summary>
        /// The flags are ignored here, unlike Xamarin.Forms, where IncludeMargins adds the view's
        /// Margin to the returned request.
        /// </summary>
        public SizeRequest Measure(double widthConstraint, double heightConstraint, MeasureFlags flags = MeasureFlags.None) => GetSizeRequest(widthConstraint, heightConstraint);
        protected virtual SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
            => new SizeRequest(new Size(WidthRequest >= 0 ? WidthRequest : 0, HeightRequest >= 0 ? HeightRequest : 0));
        [Obsolete] protected virtual SizeRequest OnSizeRequest(double widthConstraint, double heightConstraint) => OnMeasure(widthConstraint, heightConstraint);
        protected void InvalidateMeasure() => MeasureInvalidated?.Invoke(this, EventArgs.Empty);
        protected virtual void InvalidateMeasureOverride() => InvalidateMeasure();
        protected virtual void OnChildrenReordered() => ChildrenReordered?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// BatchBegin and BatchCommit have empty bodies in this stub. Xamarin.Forms counts nested
        /// batches and raises its batch-committed notification when the outermost batch is
        /// committed.
        /// </summary>
        public void BatchBegin() { }
        public void BatchCommit() { }
    }

    public class FocusRequestArgs : EventArgs
    {
        public bool Focus { get; set; }
        public bool Result { get; set; }
    }

    public interface IVisual { }
    public static class VisualMarker
    {
        sealed class V : IVisual { }
        public static IVisual Default { get; } = new V();
        public static IVisual Material { get; } = new V();
        public static IVisual MatchParent { get; } = new V();
    }

    public partial class View : VisualElement, IGestureRecognizers
    {
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View), default(Thickness));
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        readonly ObservableCollection<IGestureRecognizer> _gestures = new ObservableCollection<IGestureRecognizer>();
        protected internal View()
        {
            _gestures.CollectionChanged += (s, e) =>
            {
                foreach (var o in e.OldItems ?? new object[0]) RemoveExtra(o as BindableObject);
                foreach (var n in e.NewItems ?? new object[0]) AddExtra(n as BindableObject);
                if (e.Action == NotifyCollectionChangedAction.Reset) foreach (var x in Extras.OfType<IGestureRecognizer>().ToArray()) RemoveExtra((BindableObject)x);
            };
        }
        public Thickness Margin { get => Get<Thickness>(MarginProperty); set => SetValue(MarginProperty, value); }
        public LayoutOptions HorizontalOptions { get => Get<LayoutOptions>(HorizontalOptionsProperty); set => SetValue(HorizontalOptionsProperty, value); }
        public LayoutOptions VerticalOptions { get => Get<LayoutOptions>(VerticalOptionsProperty); set => SetValue(VerticalOptionsProperty, value); }
        public IList<IGestureRecognizer> GestureRecognizers => _gestures;
    }

    public interface IGestureRecognizers { IList<IGestureRecognizer> GestureRecognizers { get; } }

    // Collection of children owned by an element: adding sets Parent, removing clears it.
    internal class ElementCollection<T> : ObservableCollection<T> where T : Element
    {
        readonly Element _owner;
        public ElementCollection(Element owner) { _owner = owner; }
        internal virtual Element OwnerElement => _owner;
        protected override void InsertItem(int index, T item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            base.InsertItem(index, item);
            OwnerElement.AddLogicalChild(item, LogicalIndex(index));
        }
        int LogicalIndex(int index) => index < Count - 1 ? Math.Max(0, OwnerElement.InternalChildren.IndexOf(this[index + 1])) : -1;
        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);
            OwnerElement.RemoveLogicalChild(item);
        }
        protected override void SetItem(int index, T item)
        {
            var old = this[index];
            base.SetItem(index, item);
            OwnerElement.RemoveLogicalChild(old);
            OwnerElement.AddLogicalChild(item, LogicalIndex(index));
        }
        protected override void ClearItems()
        {
            var items = this.ToArray();
            base.ClearItems();
            foreach (var i in items) OwnerElement.RemoveLogicalChild(i);
        }
        protected override void MoveItem(int oldIndex, int newIndex)
        {
            base.MoveItem(oldIndex, newIndex);
            var item = this[newIndex];
            var list = OwnerElement.InternalChildren;
            list.Remove(item);
            int li = newIndex < Count - 1 ? list.IndexOf(this[newIndex + 1]) : -1;
            if (li < 0) list.Add(item); else list.Insert(li, item);
        }
    }

    // Collection of behaviors / triggers attached to one object.
    public class AttachedCollection<T> : ObservableCollection<T> where T : BindableObject, IAttachedObject
    {
        readonly BindableObject _owner;
        public AttachedCollection() { }
        public AttachedCollection(BindableObject owner) { _owner = owner; }
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); if (_owner != null) item.AttachTo(_owner); }
        protected override void RemoveItem(int index) { var item = this[index]; base.RemoveItem(index); if (_owner != null) item.DetachFrom(_owner); }
        protected override void ClearItems() { var items = this.ToArray(); base.ClearItems(); if (_owner != null) foreach (var i in items) i.DetachFrom(_owner); }
        protected override void SetItem(int index, T item) { var old = this[index]; base.SetItem(index, item); if (_owner != null) { old.DetachFrom(_owner); item.AttachTo(_owner); } }
    }

    public interface IAttachedObject
    {
        void AttachTo(BindableObject bindable);
        void DetachFrom(BindableObject bindable);
    }

    public class Effect
    {
        protected Effect() { }
        public Element Element { get; private set; }
        public bool IsAttached { get; private set; }
        public string ResolveId { get; internal set; }
        /// <summary>
        /// Any name gives a RoutingEffect that carries only that id. Xamarin.Forms instead looks
        /// the name up among the exported effects and gives a null effect when none is found.
        /// </summary>
        public static Effect Resolve(string name) => new RoutingEffect(name, true);
        protected virtual void OnAttached() { }
        protected virtual void OnDetached() { }
        internal void AttachTo(Element e) { Element = e; IsAttached = true; OnAttached(); }
        internal void DetachFrom() { OnDetached(); IsAttached = false; Element = null; }
    }
    public class RoutingEffect : Effect
    {
        protected RoutingEffect(string effectId) { ResolveId = effectId; }
        internal RoutingEffect(string effectId, bool _) { ResolveId = effectId; }
    }
    [AttributeUsage(AttributeTargets.Assembly)]
    public class ResolutionGroupNameAttribute : Attribute { public ResolutionGroupNameAttribute(string name) { ShortName = name; } internal string ShortName { get; } }
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class ExportEffectAttribute : Attribute { public ExportEffectAttribute(Type effectType, string uniqueName) { Type = effectType; Id = uniqueName; } internal Type Type { get; } internal string Id { get; } }
}

namespace Xamarin.Forms
{
    // no visual state groups are defined by the app: going to a state changes nothing
    public static class VisualStateManager
    {
        /// <summary>
        /// Unlike Xamarin.Forms, which applies the setters of a matching state in the element's
        /// visual state groups and then returns true, this ignores any groups set on the element.
        /// </summary>
        public static bool GoToState(VisualElement visualElement, string name) => false;
    }
}
