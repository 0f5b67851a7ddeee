// Stand-in for Xamarin.Forms: Binding, MultiBinding, TemplateBinding, RelativeBindingSource and the expressions that follow paths through INotifyPropertyChanged.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms
{
    /// <summary>
    /// Copies values between a property path on a source object and a BindableProperty on a target
    /// object. Each binding kind builds an expression for its target, and the expression resolves
    /// its source in one of three ways: an explicit Source, a relative source walked up the element
    /// tree, or the binding context. A path observer reads each step of the path by reflection or
    /// through a static field named after the property with a Property suffix. It subscribes to
    /// property and collection change events at every step and re-subscribes whenever one fires.
    /// Values pass through converters, null substitution, string formatting and fallback before
    /// they are set on the target. In TwoWay and OneWayToSource modes, changes on the target go
    /// back through ConvertBack to the last step of the path.
    /// </summary>
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }
    public interface IMultiValueConverter
    {
        object Convert(object[] values, Type targetType, object parameter, CultureInfo culture);
        object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture);
    }
    public delegate void CollectionSynchronizationCallback(IEnumerable collection, object context, Action accessMethod, bool writeAccess);

    public abstract class BindingBase
    {
        object _targetNull, _fallback;
        internal bool HasFallback, HasTargetNull, IsApplied;
        /// <summary>
        /// None of the setters in this stub check anything, and IsApplied is never read.
        /// Xamarin.Forms throws InvalidOperationException when a binding that is already applied is
        /// changed.
        /// </summary>
        public BindingMode Mode { get; set; } = BindingMode.Default;
        public string StringFormat { get; set; }
        public object TargetNullValue { get => _targetNull; set { _targetNull = value; HasTargetNull = true; } }
        public object FallbackValue { get => _fallback; set { _fallback = value; HasFallback = true; } }
        internal abstract BindingExpressionBase CreateExpression(BindableObject target, BindableProperty property, int layer);
        internal object NullAndFormat(object v)
        {
            if (v == null && HasTargetNull) v = TargetNullValue;
            if (StringFormat != null && v != BindableProperty.UnsetValue) v = string.Format(StringFormat, v);
            return v;
        }
        /// <summary>
        /// Both methods have empty bodies in this stub, so the collection, context and callback are
        /// never stored or used. Xamarin.Forms records them so that its views can synchronize
        /// access to the collection.
        /// </summary>
        public static void EnableCollectionSynchronization(IEnumerable collection, object context, CollectionSynchronizationCallback callback) { }
        public static void DisableCollectionSynchronization(IEnumerable collection) { }
    }

    public sealed class Binding : BindingBase
    {
        public const string SelfPath = ".";
        public static readonly object DoNothing = new object();
        public Binding() { }
        /// <summary>
        /// A null path is accepted here and is treated as an empty path, which binds to the whole
        /// source. Xamarin.Forms throws ArgumentNullException for a null path and ArgumentException
        /// for one that is blank or whitespace.
        /// </summary>
        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, object converterParameter = null, string stringFormat = null, object source = null)
        {
            Path = path; Mode = mode; Converter = converter; ConverterParameter = converterParameter; StringFormat = stringFormat; Source = source;
        }
        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }
        public string UpdateSourceEventName { get; set; }
        internal override BindingExpressionBase CreateExpression(BindableObject target, BindableProperty property, int layer) => new BindingExpression(this, target, property, layer);
    }

    public sealed class TemplateBinding : BindingBase
    {
        public TemplateBinding() { }
        public TemplateBinding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, object converterParameter = null, string stringFormat = null)
        {
            Path = path; Mode = mode; Converter = converter; ConverterParameter = converterParameter; StringFormat = stringFormat;
        }
        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        internal override BindingExpressionBase CreateExpression(BindableObject target, BindableProperty property, int layer)
        {
            var b = new Binding(Path, Mode, Converter, ConverterParameter, StringFormat, RelativeBindingSource.TemplatedParent);
            if (HasFallback) b.FallbackValue = FallbackValue;
            if (HasTargetNull) b.TargetNullValue = TargetNullValue;
            return new BindingExpression(b, target, property, layer) { Binding = this };
        }
    }

    [ContentProperty(nameof(Bindings))]
    public sealed class MultiBinding : BindingBase
    {
        public IList<BindingBase> Bindings { get; set; } = new List<BindingBase>();
        public IMultiValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        internal override BindingExpressionBase CreateExpression(BindableObject target, BindableProperty property, int layer) => new MultiBindingExpression(this, target, property, layer);
    }

    public enum RelativeBindingSourceMode { TemplatedParent, Self, FindAncestor, FindAncestorBindingContext }

    public sealed class RelativeBindingSource
    {
        public RelativeBindingSource(RelativeBindingSourceMode mode, Type ancestorType = null, int ancestorLevel = 1)
        {
            if ((mode == RelativeBindingSourceMode.FindAncestor || mode == RelativeBindingSourceMode.FindAncestorBindingContext) && ancestorType == null)
                throw new InvalidOperationException("AncestorType is required for FindAncestor");
            Mode = mode; AncestorType = ancestorType; AncestorLevel = ancestorLevel < 1 ? 1 : ancestorLevel;
        }
        public RelativeBindingSourceMode Mode { get; }
        public Type AncestorType { get; }
        public int AncestorLevel { get; }
        public static RelativeBindingSource Self { get; } = new RelativeBindingSource(RelativeBindingSourceMode.Self);
        public static RelativeBindingSource TemplatedParent { get; } = new RelativeBindingSource(RelativeBindingSourceMode.TemplatedParent);

        internal object Resolve(BindableObject target, out bool ok)
        {
            ok = true;
            if (Mode == RelativeBindingSourceMode.Self) return target;
            var e = target as Element;
            if (Mode == RelativeBindingSourceMode.TemplatedParent)
            {
                var tp = Element.FindTemplatedParent(e);
                ok = tp != null;
                return tp;
            }
            bool byContext = Mode == RelativeBindingSourceMode.FindAncestorBindingContext || !typeof(Element).IsAssignableFrom(AncestorType);
            int level = AncestorLevel;
            for (var p = e?.Parent; p != null; p = p.Parent)
            {
                if (byContext)
                {
                    var ctx = p.BindingContext;
                    if (ctx != null && AncestorType.IsInstanceOfType(ctx) && --level == 0) return ctx;
                }
                else if (AncestorType.IsInstanceOfType(p) && --level == 0) return p;
            }
            ok = false;
            return null;
        }
    }

    internal abstract class BindingExpressionBase
    {
        public BindingBase Binding;
        public readonly BindableObject Target;
        public readonly BindableProperty Property;
        public readonly int Layer;
        public bool Applying, DependsOnTree, UsesContext, Detached;
        protected BindingExpressionBase(BindingBase b, BindableObject target, BindableProperty p, int layer) { Binding = b; Target = target; Property = p; Layer = layer; }
        public BindingMode Mode => Binding.Mode == BindingMode.Default ? Property.DefaultBindingMode : Binding.Mode;
        public abstract void Apply();
        public abstract void TargetChanged(object value);
        public abstract void Detach();
        protected void SetTarget(object v)
        {
            if (v == Forms.Binding.DoNothing || Detached) return;
            if (v == BindableProperty.UnsetValue) v = Property.DefaultValue;
            if (v == null && Property.ReturnType.IsValueType && Nullable.GetUnderlyingType(Property.ReturnType) == null) return;
            if (v != null && !Property.ReturnType.IsInstanceOfType(v) && !Conv.TryConvert(v, Property.ReturnType, out v)) return;
            Applying = true;
            try { Target.SetValueCore(Property, v, Layer, null, true); }
            catch (ArgumentException) { }
            finally { Applying = false; }
        }

        internal static object ResolveSource(object source, BindableObject target, BindableProperty p, out bool ok, out bool tree, out bool context)
        {
            ok = true; tree = false; context = false;
            if (source is RelativeBindingSource rs)
            {
                tree = rs.Mode != RelativeBindingSourceMode.Self;
                context = rs.Mode == RelativeBindingSourceMode.FindAncestorBindingContext;
                return rs.Resolve(target, out ok);
            }
            if (source != null) return source;
            context = true;
            return p == BindableObject.BindingContextProperty ? target.InheritedBindingContext : target.BindingContext;
        }
    }

    internal sealed class BindingExpression : BindingExpressionBase
    {
        readonly Binding _b;
        readonly PathObserver _obs;
        bool _resolved, _pushing;
        public BindingExpression(Binding b, BindableObject target, BindableProperty p, int layer) : base(b, target, p, layer)
        {
            _b = b;
            _obs = new PathObserver(b.Path, OnSourceChanged);
        }
        public override void Apply()
        {
            if (Detached) return;
            var mode = Mode;
            var src = ResolveSource(_b.Source, Target, Property, out _resolved, out DependsOnTree, out UsesContext);
            _obs.Attach(_resolved ? src : null, mode == BindingMode.OneWay || mode == BindingMode.TwoWay || mode == BindingMode.OneWayToSource);
            if (!_resolved) return;
            if (mode == BindingMode.OneWayToSource) { Push(Target.GetValue(Property)); return; }
            SetTarget(Compute());
        }
        void OnSourceChanged()
        {
            if (Detached || _pushing || !_resolved) return;
            var mode = Mode;
            if (mode == BindingMode.OneWay || mode == BindingMode.TwoWay) SetTarget(Compute());
        }
        internal object Compute()
        {
            if (!_obs.TryGetValue(out object v)) return _b.HasFallback ? _b.FallbackValue : Property.DefaultValue;
            if (_b.Converter != null)
            {
                v = _b.Converter.Convert(v, Property.ReturnType, _b.ConverterParameter, CultureInfo.CurrentUICulture);
                if (v == Forms.Binding.DoNothing) return v;
                if (v == BindableProperty.UnsetValue) return _b.HasFallback ? _b.FallbackValue : Property.DefaultValue;
            }
            return _b.NullAndFormat(v);
        }
        internal object ComputeRaw(out bool ok) { ok = _obs.TryGetValue(out object v); return v; }
        public override void TargetChanged(object value)
        {
            var mode = Mode;
            if (Applying || Detached || (mode != BindingMode.TwoWay && mode != BindingMode.OneWayToSource)) return;
            Push(value);
        }
        void Push(object value)
        {
            if (!_resolved) return;
            if (_b.Converter != null)
            {
                value = _b.Converter.ConvertBack(value, _obs.LeafType ?? typeof(object), _b.ConverterParameter, CultureInfo.CurrentUICulture);
                if (value == Forms.Binding.DoNothing || value == BindableProperty.UnsetValue) return;
            }
            _pushing = true;
            try { _obs.TrySetValue(value); }
            finally { _pushing = false; }
        }
        public override void Detach() { Detached = true; _obs.Attach(null, false); }
    }

    internal sealed class MultiBindingExpression : BindingExpressionBase
    {
        readonly MultiBinding _mb;
        List<Tuple<BindingBase, PathObserver, bool>> _parts = new List<Tuple<BindingBase, PathObserver, bool>>();
        bool _pushing;
        public MultiBindingExpression(MultiBinding b, BindableObject target, BindableProperty p, int layer) : base(b, target, p, layer) { _mb = b; }
        public override void Apply()
        {
            if (Detached) return;
            foreach (var part in _parts) part.Item2.Attach(null, false);
            _parts.Clear();
            bool sub = Mode != BindingMode.OneTime;
            foreach (var child in _mb.Bindings)
            {
                var b = child as Binding ?? (child is TemplateBinding tb ? new Binding(tb.Path, tb.Mode, tb.Converter, tb.ConverterParameter, tb.StringFormat, RelativeBindingSource.TemplatedParent) : null);
                if (b == null) continue;
                var obs = new PathObserver(b.Path, OnSourceChanged);
                var src = ResolveSource(b.Source, Target, Property, out bool ok, out bool tree, out bool ctx);
                DependsOnTree |= tree; UsesContext |= ctx;
                obs.Attach(ok ? src : null, sub);
                _parts.Add(Tuple.Create((BindingBase)b, obs, ok));
            }
            SetTarget(Compute());
        }
        void OnSourceChanged() { if (!_pushing && !Detached) SetTarget(Compute()); }
        object Compute()
        {
            var values = new object[_parts.Count];
            for (int i = 0; i < values.Length; i++)
            {
                var b = (Binding)_parts[i].Item1;
                if (!_parts[i].Item3 || !_parts[i].Item2.TryGetValue(out object v)) { values[i] = b.HasFallback ? b.FallbackValue : BindableProperty.UnsetValue; continue; }
                if (b.Converter != null) v = b.Converter.Convert(v, typeof(object), b.ConverterParameter, CultureInfo.CurrentUICulture);
                values[i] = b.NullAndFormat(v);
            }
            object r;
            if (_mb.Converter != null)
            {
                r = _mb.Converter.Convert(values, Property.ReturnType, _mb.ConverterParameter, CultureInfo.CurrentUICulture);
                if (r == Forms.Binding.DoNothing) return r;
                if (r == BindableProperty.UnsetValue) return _mb.HasFallback ? _mb.FallbackValue : Property.DefaultValue;
                return _mb.NullAndFormat(r);
            }
            if (_mb.StringFormat != null) return string.Format(_mb.StringFormat, values);
            return _mb.HasFallback ? _mb.FallbackValue : Property.DefaultValue;
        }
        public override void TargetChanged(object value)
        {
            var mode = Mode;
            if (Applying || Detached || _mb.Converter == null || (mode != BindingMode.TwoWay && mode != BindingMode.OneWayToSource)) return;
            var back = _mb.Converter.ConvertBack(value, _parts.Select(p => p.Item2.LeafType ?? typeof(object)).ToArray(), _mb.ConverterParameter, CultureInfo.CurrentUICulture);
            if (back == null) return;
            _pushing = true;
            try
            {
                for (int i = 0; i < back.Length && i < _parts.Count; i++)
                {
                    var b = (Binding)_parts[i].Item1;
                    var m = b.Mode == BindingMode.Default ? mode : b.Mode;
                    if (back[i] == Forms.Binding.DoNothing || back[i] == BindableProperty.UnsetValue || (m != BindingMode.TwoWay && m != BindingMode.OneWayToSource)) continue;
                    var v = back[i];
                    if (b.Converter != null) v = b.Converter.ConvertBack(v, _parts[i].Item2.LeafType ?? typeof(object), b.ConverterParameter, CultureInfo.CurrentUICulture);
                    _parts[i].Item2.TrySetValue(v);
                }
            }
            finally { _pushing = false; }
        }
        public override void Detach() { Detached = true; foreach (var p in _parts) p.Item2.Attach(null, false); }
    }

    // Follows a dotted path ("A.B[0].C", "[Key]", ".") and reports changes along it.
    internal sealed class PathObserver
    {
        sealed class Step { public string Name; public string Index; }
        static readonly ConcurrentDictionary<string, Step[]> s_paths = new ConcurrentDictionary<string, Step[]>();
        static readonly ConcurrentDictionary<Tuple<Type, string>, PropertyInfo> s_props = new ConcurrentDictionary<Tuple<Type, string>, PropertyInfo>();
        readonly Step[] _steps;
        readonly Action _changed;
        object _root;
        bool _subscribe, _hasRoot;
        readonly List<Action> _unsub = new List<Action>();
        public Type LeafType;

        public PathObserver(string path, Action changed) { _steps = s_paths.GetOrAdd(path ?? "", Parse); _changed = changed; }

        static Step[] Parse(string path)
        {
            var steps = new List<Step>();
            foreach (var raw in SplitDots(path.Trim()))
            {
                var part = raw.Trim();
                if (part.Length == 0 || part == ".") continue;
                int br = part.IndexOf('[');
                if (br != 0) steps.Add(new Step { Name = br < 0 ? part : part.Substring(0, br).Trim() });
                while (br >= 0)
                {
                    int end = part.IndexOf(']', br);
                    if (end < 0) throw new FormatException("Unbalanced [ in binding path " + path);
                    steps.Add(new Step { Index = part.Substring(br + 1, end - br - 1).Trim() });
                    br = part.IndexOf('[', end);
                }
            }
            return steps.ToArray();
        }
        static IEnumerable<string> SplitDots(string path)
        {
            int depth = 0, start = 0;
            for (int i = 0; i < path.Length; i++)
            {
                if (path[i] == '[') depth++;
                else if (path[i] == ']') depth--;
                else if (path[i] == '.' && depth == 0) { yield return path.Substring(start, i - start); start = i + 1; }
            }
            yield return path.Substring(start);
        }

        public void Attach(object root, bool subscribe)
        {
            Unsubscribe();
            _root = root; _hasRoot = root != null; _subscribe = subscribe;
            if (_hasRoot && _subscribe) Subscribe();
        }
        // Property changes may come from worker threads while the main thread re-subscribes.
        void Unsubscribe() { Action[] all; lock (_unsub) { all = _unsub.ToArray(); _unsub.Clear(); } foreach (var u in all) u(); }

        void Subscribe() { lock (_unsub) SubscribeSteps(); }
        void SubscribeSteps()
        {
            object o = _root;
            for (int i = 0; i < _steps.Length && o != null; i++)
            {
                var step = _steps[i];
                if (o is INotifyPropertyChanged inpc)
                {
                    PropertyChangedEventHandler h = (s, e) =>
                    {
                        var n = e.PropertyName;
                        if (string.IsNullOrEmpty(n) || n == step.Name || (step.Index != null && (n == "Item[]" || n == "Item" || n == "Item[" + step.Index + "]"))) Resubscribe();
                    };
                    inpc.PropertyChanged += h;
                    _unsub.Add(() => inpc.PropertyChanged -= h);
                }
                if (step.Index != null && o is INotifyCollectionChanged incc)
                {
                    NotifyCollectionChangedEventHandler h = (s, e) => Resubscribe();
                    incc.CollectionChanged += h;
                    _unsub.Add(() => incc.CollectionChanged -= h);
                }
                if (!Eval(o, step, out o, out _)) break;
            }
        }
        void Resubscribe()
        {
            if (!_hasRoot) return;
            lock (_unsub) { Unsubscribe(); Subscribe(); }
            _changed();
        }

        public bool TryGetValue(out object value)
        {
            value = null;
            if (!_hasRoot) return false;
            object o = _root;
            LeafType = null;
            for (int i = 0; i < _steps.Length; i++)
            {
                if (o == null || !Eval(o, _steps[i], out o, out LeafType)) { value = null; return false; }
            }
            value = o;
            return true;
        }

        public bool TrySetValue(object value)
        {
            if (!_hasRoot || _steps.Length == 0) return false;
            object o = _root;
            for (int i = 0; i < _steps.Length - 1; i++) if (o == null || !Eval(o, _steps[i], out o, out _)) return false;
            if (o == null) return false;
            var last = _steps[_steps.Length - 1];
            try
            {
                if (last.Name != null)
                {
                    var pi = Prop(o.GetType(), last.Name);
                    if (pi != null && pi.CanWrite && pi.SetMethod != null && pi.SetMethod.IsPublic)
                    {
                        if (!Conv.TryConvert(value, pi.PropertyType, out object cv)) return false;
                        pi.SetValue(o, cv);
                        return true;
                    }
                    if (pi == null && o is BindableObject bo && FindBindable(o.GetType(), last.Name) is BindableProperty bp && !bp.IsReadOnly) { bo.SetValue(bp, value); return true; }
                    return false;
                }
                if (o is IList list && !(o is Array) && int.TryParse(last.Index, out int li)) { list[li] = value; return true; }
                if (o is Array arr && int.TryParse(last.Index, out int ai)) { arr.SetValue(value, ai); return true; }
                var ix = Indexer(o.GetType(), last.Index, out object key);
                if (ix != null && ix.CanWrite && Conv.TryConvert(value, ix.PropertyType, out object v2)) { ix.SetValue(o, v2, new[] { key }); return true; }
            }
            catch (Exception) { }
            return false;
        }

        static bool Eval(object o, Step step, out object result, out Type type)
        {
            result = null; type = null;
            try
            {
                if (step.Name != null)
                {
                    var pi = Prop(o.GetType(), step.Name);
                    if (pi != null && pi.GetMethod != null) { type = pi.PropertyType; result = pi.GetValue(o); return true; }
                    if (o is BindableObject bo && FindBindable(o.GetType(), step.Name) is BindableProperty bp) { type = bp.ReturnType; result = bo.GetValue(bp); return true; }
                    return false;
                }
                if (o is Array arr && int.TryParse(step.Index, out int ai)) { type = o.GetType().GetElementType(); if (ai < 0 || ai >= arr.Length) return false; result = arr.GetValue(ai); return true; }
                var ix = Indexer(o.GetType(), step.Index, out object key);
                if (ix != null)
                {
                    type = ix.PropertyType;
                    if (o is IList l && key is int k && (k < 0 || k >= l.Count)) return false;
                    if (o is IDictionary d && !d.Contains(key)) return false;
                    result = ix.GetValue(o, new[] { key });
                    return true;
                }
                if (o is IList list && int.TryParse(step.Index, out int li)) { if (li < 0 || li >= list.Count) return false; result = list[li]; return true; }
            }
            catch (Exception) { }
            return false;
        }

        static PropertyInfo Prop(Type t, string name) => s_props.GetOrAdd(Tuple.Create(t, name), k =>
        {
            for (var x = k.Item1; x != null; x = x.BaseType)
            {
                var pi = x.GetProperty(k.Item2, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (pi != null && pi.GetIndexParameters().Length == 0) return pi;
            }
            foreach (var i in k.Item1.GetInterfaces())
            {
                var pi = i.GetProperty(k.Item2);
                if (pi != null) return pi;
            }
            return null;
        });

        static BindableProperty FindBindable(Type t, string name)
        {
            for (var x = t; x != null; x = x.BaseType)
            {
                var f = x.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (f != null && f.GetValue(null) is BindableProperty bp) return bp;
            }
            return null;
        }

        static PropertyInfo Indexer(Type t, string index, out object key)
        {
            key = index;
            PropertyInfo best = null;
            foreach (var pi in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var ps = pi.GetIndexParameters();
                if (ps.Length != 1) continue;
                var pt = ps[0].ParameterType;
                if (pt == typeof(string) || pt == typeof(object)) { if (best == null) { best = pi; key = index; } }
                else if (pt == typeof(int) && int.TryParse(index, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) { best = pi; key = n; break; }
                else if (Conv.TryConvert(index, pt, out object k2)) { best = pi; key = k2; }
            }
            return best;
        }
    }
}
