// Stand-in for Xamarin.Forms: ResourceDictionary, Style, Setter, triggers, trigger actions and behaviors.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public interface IResourceDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        bool TryGetValue(string key, out object value);
    }

    public class ResourceDictionary : IResourceDictionary, IDictionary<string, object>
    {
        readonly Dictionary<string, object> _inner = new Dictionary<string, object>();
        readonly ObservableCollection<ResourceDictionary> _merged = new ObservableCollection<ResourceDictionary>();
        ResourceDictionary _mergedInstance;
        Uri _source;
        internal event EventHandler ValuesChanged;

        public ResourceDictionary()
        {
            _merged.CollectionChanged += (s, e) =>
            {
                foreach (ResourceDictionary d in e.OldItems ?? new ResourceDictionary[0]) d.ValuesChanged -= OnChildChanged;
                foreach (ResourceDictionary d in e.NewItems ?? new ResourceDictionary[0]) d.ValuesChanged += OnChildChanged;
                Changed();
            };
        }
        void OnChildChanged(object sender, EventArgs e) => Changed();
        void Changed() => ValuesChanged?.Invoke(this, EventArgs.Empty);

        public ICollection<ResourceDictionary> MergedDictionaries => _merged;

        [TypeConverter(typeof(UriTypeConverter))]
        public Uri Source
        {
            get => _source;
            // Setting Source from code here only stores the Uri and loads nothing, while
            // Xamarin.Forms throws InvalidOperationException when Source is changed outside XAML.
            // In this stub, a loaded dictionary joins the lookup only through SetAndLoadSource.
            set { _source = value; }
        }
        /// <summary>Used by the XAML loader: Source="X.xaml" with the dictionary loaded from it (looked up after own keys, before MergedDictionaries).</summary>
        public void SetAndLoadSource(Uri value, ResourceDictionary instance)
        {
            _source = value;
            if (_mergedInstance != null) _mergedInstance.ValuesChanged -= OnChildChanged;
            _mergedInstance = instance;
            if (instance != null) instance.ValuesChanged += OnChildChanged;
            Changed();
        }
        public ResourceDictionary MergedInstance => _mergedInstance;

        public void Add(string key, object value)
        {
            if (_inner.ContainsKey(key)) throw new ArgumentException($"A resource with the key '{key}' is already present in the ResourceDictionary.");
            _inner.Add(key, value);
            Changed();
        }
        public void Add(Style style)
        {
            // Class styles are stored directly under the prefixed class key. A second style with
            // the same Class therefore hits the duplicate-key ArgumentException in Add.
            // Xamarin.Forms instead keeps a list of styles under that key and appends to it.
            if (string.IsNullOrEmpty(style.Class)) Add(style.TargetType.FullName, style);
            else Add(Style.StyleClassPrefix + style.Class, style);
        }
        public void Add(ResourceDictionary mergedResourceDictionary) => _merged.Add(mergedResourceDictionary);
        public object this[string index]
        {
            get
            {
                if (TryGetValue(index, out object v)) return v;
                throw new KeyNotFoundException($"The resource '{index}' is not present in the dictionary.");
            }
            set { _inner[index] = value; Changed(); }
        }
        public bool TryGetValue(string key, out object value)
        {
            if (key == null) { value = null; return false; }
            if (_inner.TryGetValue(key, out value)) return true;
            if (_mergedInstance != null && _mergedInstance.TryGetValue(key, out value)) return true;
            for (int i = _merged.Count - 1; i >= 0; i--) if (_merged[i] != null && _merged[i].TryGetValue(key, out value)) return true;
            value = null;
            return false;
        }
        public bool ContainsKey(string key) => _inner.ContainsKey(key);
        public bool Remove(string key) { bool r = _inner.Remove(key); if (r) Changed(); return r; }
        public void Clear() { _inner.Clear(); Changed(); }
        public int Count => _inner.Count;
        public ICollection<string> Keys => _inner.Keys;
        public ICollection<object> Values => _inner.Values;
        public bool IsReadOnly => false;
        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);
        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)_inner).Contains(item);
        void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object>>)_inner).CopyTo(array, arrayIndex);
        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item) => Remove(item.Key);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _inner.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [ContentProperty("Setters")]
    public sealed class Style
    {
        internal const string StyleClassPrefix = "Xamarin.Forms.StyleClass.";
        public Style() { }
        public Style(Type targetType) { TargetType = targetType ?? throw new ArgumentNullException(nameof(targetType)); }
        public Type TargetType { get; set; }
        public Style BasedOn { get; set; }
        public string BaseResourceKey { get; set; }
        public bool ApplyToDerivedTypes { get; set; }
        public bool CanCascade { get; set; }
        public string Class { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
        public IList<TriggerBase> Triggers { get; } = new List<TriggerBase>();
        public IList<Behavior> Behaviors { get; } = new List<Behavior>();

        IEnumerable<Style> Chain(BindableObject target)
        {
            var list = new List<Style>();
            var seen = new HashSet<Style>();
            for (var s = this; s != null && seen.Add(s);)
            {
                list.Insert(0, s);
                if (s.BasedOn != null) s = s.BasedOn;
                else if (s.BaseResourceKey != null && target is Element e && e.TryFindResource(s.BaseResourceKey, out object b)) s = b as Style;
                else s = null;
            }
            return list;
        }
        internal void Apply(BindableObject target)
        {
            var chain = Chain(target).ToList();
            foreach (var s in chain) foreach (var setter in s.Setters) setter.Apply(target, BindableObject.StyleLayer, null);
            foreach (var s in chain)
            {
                foreach (var b in s.Behaviors) ((IAttachedObject)b).AttachTo(target);
                foreach (var t in s.Triggers) ((IAttachedObject)t).AttachTo(target);
            }
        }
        internal void UnApply(BindableObject target)
        {
            var chain = Chain(target).ToList();
            foreach (var s in chain)
            {
                foreach (var t in s.Triggers) ((IAttachedObject)t).DetachFrom(target);
                foreach (var b in s.Behaviors) ((IAttachedObject)b).DetachFrom(target);
            }
            foreach (var s in chain) foreach (var setter in s.Setters) setter.UnApply(target, BindableObject.StyleLayer, null);
        }
    }

    [ContentProperty("Value")]
    public sealed class Setter
    {
        public BindableProperty Property { get; set; }
        public object Value { get; set; }
        /// <summary>
        /// Apply and UnApply never read TargetName in this stub, so the setter always acts on the
        /// object it is applied to. In Xamarin.Forms, a non-empty TargetName sends the setter to
        /// the element found by that name.
        /// </summary>
        public string TargetName { get; set; }

        internal void Apply(BindableObject target, int layer, object token)
        {
            if (Property == null) return;
            var v = Value;
            // Outside the style layer (for example when a trigger applies the setter), this stub
            // evaluates a binding only once, through a Probe against the target's BindingContext.
            // It also looks up a DynamicResource only once, and skips it for a non-Element target
            // or a missing key. The resulting value is stored and does not stay live.
            // Xamarin.Forms sets the binding or dynamic resource itself on the target, so the
            // value keeps updating.
            if (v is BindingBase b)
            {
                if (layer == BindableObject.StyleLayer) { target.SetBindingCore(Property, b, layer); return; }
                var probe = new Probe { BindingContext = target.BindingContext };
                probe.SetBinding(Probe.ValueProperty, b);
                v = probe.GetValue(Probe.ValueProperty);
            }
            if (v is DynamicResource dr)
            {
                if (target is Element e)
                {
                    if (layer == BindableObject.StyleLayer) { e.SetDynamicResourceCore(Property, dr.Key, layer); return; }
                    if (!e.TryFindResource(dr.Key, out v)) return;
                }
                else return;
            }
            try { target.SetValueCore(Property, v, layer, token); }
            catch (ArgumentException) { }
        }
        internal void UnApply(BindableObject target, int layer, object token)
        {
            if (Property == null) return;
            if (layer == BindableObject.StyleLayer)
            {
                target.RemoveStyleBinding(Property);
                var s = target.GetSlot(Property, false);
                if (s != null) s.StyleDyn = null;
            }
            target.ClearLayer(Property, layer, token);
        }
    }

    internal sealed class Probe : BindableObject
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create("Value", typeof(object), typeof(Probe), null);
    }

    public abstract class TriggerAction
    {
        internal TriggerAction(Type associatedType) { AssociatedType = associatedType; }
        protected Type AssociatedType { get; }
        protected abstract void Invoke(object sender);
        internal void DoInvoke(object sender) => Invoke(sender);
    }
    public abstract class TriggerAction<T> : TriggerAction where T : BindableObject
    {
        protected TriggerAction() : base(typeof(T)) { }
        protected override void Invoke(object sender) => Invoke((T)sender);
        protected abstract void Invoke(T sender);
    }

    public abstract class TriggerBase : BindableObject, IAttachedObject
    {
        readonly Dictionary<BindableObject, bool> _active = new Dictionary<BindableObject, bool>();
        internal TriggerBase(Type targetType) { TargetType = targetType; }
        public Type TargetType { get; set; }
        public IList<TriggerAction> EnterActions { get; } = new List<TriggerAction>();
        public IList<TriggerAction> ExitActions { get; } = new List<TriggerAction>();
        /// <summary>
        /// IsSealed is set on attach, but nothing in this stub checks it, so Property, Value and
        /// Setters of a trigger in use can still be changed. Xamarin.Forms throws
        /// InvalidOperationException for such changes once the trigger has been applied.
        /// </summary>
        public bool IsSealed { get; internal set; }
        internal virtual IList<Setter> SetterList => null;

        void IAttachedObject.AttachTo(BindableObject bindable)
        {
            if (_active.ContainsKey(bindable)) return;
            IsSealed = true;
            _active[bindable] = false;
            Attach(bindable);
            Evaluate(bindable);
        }
        void IAttachedObject.DetachFrom(BindableObject bindable)
        {
            if (!_active.TryGetValue(bindable, out bool on)) return;
            Detach(bindable);
            if (on) SetActive(bindable, false, false);
            _active.Remove(bindable);
        }
        internal abstract void Attach(BindableObject target);
        internal abstract void Detach(BindableObject target);
        internal abstract bool Check(BindableObject target);
        internal void Evaluate(BindableObject target)
        {
            if (!_active.TryGetValue(target, out bool on)) return;
            bool now = Check(target);
            if (now != on) SetActive(target, now, true);
        }
        void SetActive(BindableObject target, bool on, bool runActions)
        {
            _active[target] = on;
            if (SetterList != null)
                foreach (var s in SetterList) { if (on) s.Apply(target, BindableObject.TriggerLayer, this); else s.UnApply(target, BindableObject.TriggerLayer, this); }
            if (runActions) foreach (var a in on ? EnterActions : ExitActions) a.DoInvoke(target);
        }
        internal static bool Matches(object current, object value)
        {
            if (Equals(current, value)) return true;
            if (current == null || value == null) return false;
            return Conv.TryConvert(value, current.GetType(), out object c) && Equals(current, c);
        }
    }

    [ContentProperty("Setters")]
    public sealed class Trigger : TriggerBase
    {
        readonly Dictionary<BindableObject, System.ComponentModel.PropertyChangedEventHandler> _handlers = new Dictionary<BindableObject, System.ComponentModel.PropertyChangedEventHandler>();
        public Trigger() : base(null) { }
        public Trigger(Type targetType) : base(targetType) { }
        public BindableProperty Property { get; set; }
        public object Value { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
        internal override IList<Setter> SetterList => Setters;
        internal override void Attach(BindableObject target)
        {
            System.ComponentModel.PropertyChangedEventHandler h = (s, e) => { if (Property != null && e.PropertyName == Property.PropertyName) Evaluate(target); };
            _handlers[target] = h;
            target.PropertyChanged += h;
        }
        internal override void Detach(BindableObject target)
        {
            if (_handlers.TryGetValue(target, out var h)) { target.PropertyChanged -= h; _handlers.Remove(target); }
        }
        internal override bool Check(BindableObject target)
            => Property != null && Matches(Property == VisualElement.IsEnabledProperty && target is VisualElement ve ? ve.IsEnabled : target.GetValue(Property), Value);
    }

    [ContentProperty("Setters")]
    public sealed class DataTrigger : TriggerBase
    {
        static int s_count;
        readonly BindableProperty _probe;
        public DataTrigger() : this(null) { }
        public DataTrigger(Type targetType) : base(targetType)
        {
            _probe = BindableProperty.Create("DataTriggerProbe" + System.Threading.Interlocked.Increment(ref s_count), typeof(object), typeof(DataTrigger), null,
                propertyChanged: (b, o, n) => Evaluate(b));
        }
        public BindingBase Binding { get; set; }
        public object Value { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
        internal override IList<Setter> SetterList => Setters;
        internal override void Attach(BindableObject target) { if (Binding != null) target.SetBindingCore(_probe, Binding, BindableObject.LocalLayer); }
        internal override void Detach(BindableObject target) { target.RemoveBinding(_probe); target.ClearLayer(_probe, BindableObject.LocalLayer); }
        internal override bool Check(BindableObject target) => Binding != null && Matches(target.GetValue(_probe), Value);
    }

    public abstract class Behavior : BindableObject, IAttachedObject
    {
        internal Behavior(Type associatedType) { AssociatedType = associatedType; }
        protected Type AssociatedType { get; }
        void IAttachedObject.AttachTo(BindableObject bindable)
        {
            if (bindable == null) throw new ArgumentNullException(nameof(bindable));
            if (!AssociatedType.IsInstanceOfType(bindable)) throw new InvalidOperationException("bindable not an instance of AssociatedType");
            OnAttachedTo(bindable);
        }
        void IAttachedObject.DetachFrom(BindableObject bindable) => OnDetachingFrom(bindable);
        protected virtual void OnAttachedTo(BindableObject bindable) { }
        protected virtual void OnDetachingFrom(BindableObject bindable) { }
    }
    public abstract class Behavior<T> : Behavior where T : BindableObject
    {
        protected Behavior() : base(typeof(T)) { }
        protected override void OnAttachedTo(BindableObject bindable) { base.OnAttachedTo(bindable); OnAttachedTo((T)bindable); }
        protected virtual void OnAttachedTo(T bindable) { }
        protected override void OnDetachingFrom(BindableObject bindable) { OnDetachingFrom((T)bindable); base.OnDetachingFrom(bindable); }
        protected virtual void OnDetachingFrom(T bindable) { }
    }
}

namespace Xamarin.Forms.Internals
{
    public interface IDynamicResourceHandler { void SetDynamicResource(BindableProperty property, string key); }
    public class DynamicResource
    {
        public DynamicResource(string key) { Key = key; }
        public string Key { get; private set; }
    }
    public interface IResourcesProvider
    {
        bool IsResourcesCreated { get; }
        ResourceDictionary Resources { get; set; }
    }
    /// <summary>Resource lookup for the XAML loader (StaticResource): the element, its ancestors, then Application.Current.Resources (merged dictionaries included).</summary>
    public static class ResourceLookup
    {
        public static bool TryGetResource(Element element, string key, out object value)
        {
            if (element != null) return element.TryFindResource(key, out value);
            var app = Application.Current;
            value = null;
            return app != null && app.IsResourcesCreated && app.Resources.TryGetValue(key, out value);
        }
    }
}
