// Stand-in for Xamarin.Forms: BindableObject / BindableProperty with a value store in layers (style < local < trigger).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
    public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }
    public delegate bool ValidateValueDelegate(BindableObject bindable, object value);
    public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);
    public delegate void BindingPropertyChangingDelegate(BindableObject bindable, object oldValue, object newValue);
    public delegate object CoerceValueDelegate(BindableObject bindable, object value);
    public delegate object CreateDefaultValueDelegate(BindableObject bindable);

    public sealed class BindableProperty
    {
        public static readonly object UnsetValue = new object();
        BindableProperty(string name, Type type, Type decl, object def, BindingMode mode, ValidateValueDelegate validate, BindingPropertyChangedDelegate changed,
            BindingPropertyChangingDelegate changing, CoerceValueDelegate coerce, CreateDefaultValueDelegate creator, bool readOnly, bool attached)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (type == null) throw new ArgumentNullException(nameof(type));
            PropertyName = name; ReturnType = type; DeclaringType = decl;
            // A null default on a non-nullable value type becomes that type's zero value; a
            // default of another type is converted when Conv can, else kept as given.
            if (def == null && type.IsValueType && Nullable.GetUnderlyingType(type) == null) def = Activator.CreateInstance(type);
            else if (def != null && !type.IsInstanceOfType(def) && Conv.TryConvert(def, type, out object c)) def = c;
            DefaultValue = def;
            DefaultBindingMode = mode == BindingMode.Default ? BindingMode.OneWay : mode;
            ValidateValue = validate; PropertyChanged = changed; PropertyChanging = changing; CoerceValue = coerce; DefaultValueCreator = creator;
            IsReadOnly = readOnly; IsAttached = attached;
        }
        public string PropertyName { get; }
        public Type ReturnType { get; }
        public Type DeclaringType { get; }
        public object DefaultValue { get; }
        public BindingMode DefaultBindingMode { get; }
        public bool IsReadOnly { get; }
        internal bool IsAttached { get; }
        internal ValidateValueDelegate ValidateValue { get; }
        internal BindingPropertyChangedDelegate PropertyChanged { get; }
        internal BindingPropertyChangingDelegate PropertyChanging { get; }
        internal CoerceValueDelegate CoerceValue { get; }
        internal CreateDefaultValueDelegate DefaultValueCreator { get; }

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null, BindingMode defaultBindingMode = BindingMode.OneWay,
            ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
            => new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, propertyChanging, coerceValue, defaultValueCreator, false, false);
        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode defaultBindingMode = BindingMode.OneWay,
            ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
            => new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, propertyChanging, coerceValue, defaultValueCreator, false, true);
        public static BindablePropertyKey CreateReadOnly(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode defaultBindingMode = BindingMode.OneWayToSource,
            ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
            => new BindablePropertyKey(new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, propertyChanging, coerceValue, defaultValueCreator, true, false));
        public static BindablePropertyKey CreateAttachedReadOnly(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode defaultBindingMode = BindingMode.OneWayToSource,
            ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
            => new BindablePropertyKey(new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, propertyChanging, coerceValue, defaultValueCreator, true, true));
        public override string ToString() => PropertyName;
    }

    public sealed class BindablePropertyKey
    {
        internal BindablePropertyKey(BindableProperty property) { BindableProperty = property; }
        public BindableProperty BindableProperty { get; }
    }

    // One property's values. Layers: Style (0) < Local (1) < active triggers (last wins).
    internal sealed class Slot
    {
        public object Style, Local, Created;
        public bool HasStyle, HasLocal, HasCreated;
        public List<KeyValuePair<object, object>> Triggers;
        public BindingExpressionBase StyleBinding, LocalBinding;
        public string StyleDyn, LocalDyn;
        public Slot Clone() { var c = (Slot)MemberwiseClone(); if (Triggers != null) c.Triggers = new List<KeyValuePair<object, object>>(Triggers); return c; }
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        internal const int StyleLayer = 0, LocalLayer = 1, TriggerLayer = 2;
        public static readonly BindableProperty BindingContextProperty = BindableProperty.Create(nameof(BindingContext), typeof(object), typeof(BindableObject), null,
            propertyChanged: (b, o, n) => b.BindingContextDidChange());
        internal readonly Dictionary<BindableProperty, Slot> Slots = new Dictionary<BindableProperty, Slot>();
        object _inheritedContext;

        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;
        public event EventHandler BindingContextChanged;

        public object BindingContext { get => GetValue(BindingContextProperty); set => SetValue(BindingContextProperty, value); }
        public IDispatcher Dispatcher => Internals.MainLoop.Dispatcher;

        internal Slot GetSlot(BindableProperty p, bool create)
        {
            if (Slots.TryGetValue(p, out Slot s) || !create) return s;
            return Slots[p] = new Slot();
        }

        object Effective(BindableProperty p, Slot s)
        {
            if (s != null)
            {
                // A trigger value hides local and style values even when it was set earlier than
                // them.
                if (s.Triggers != null && s.Triggers.Count > 0) return s.Triggers[s.Triggers.Count - 1].Value;
                if (s.HasLocal) return s.Local;
                if (s.HasStyle) return s.Style;
            }
            if (p == BindingContextProperty) return _inheritedContext;
            if (p.DefaultValueCreator != null)
            {
                s = s ?? GetSlot(p, true);
                if (!s.HasCreated) { s.Created = p.DefaultValueCreator(this); s.HasCreated = true; }
                return s.Created;
            }
            return p.DefaultValue;
        }

        public object GetValue(BindableProperty property)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            return Effective(property, GetSlot(property, false));
        }
        internal T Get<T>(BindableProperty p) { var v = GetValue(p); return v == null ? default(T) : (T)v; }

        public void SetValue(BindableProperty property, object value)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            if (property.IsReadOnly) throw new InvalidOperationException($"The BindableProperty \"{property.PropertyName}\" is readonly.");
            SetLocal(property, value);
        }
        public void SetValue(BindablePropertyKey propertyKey, object value) => SetLocal(propertyKey.BindableProperty, value);

        void SetLocal(BindableProperty p, object value)
        {
            var s = GetSlot(p, false);
            if (s != null)
            {
                // A write made by the binding itself (Applying) keeps the binding; an outside
                // write drops a OneWay or OneTime binding but keeps TwoWay and OneWayToSource
                // ones.
                if (s.LocalBinding != null && !s.LocalBinding.Applying)
                {
                    var m = s.LocalBinding.Mode;
                    if (m == BindingMode.OneWay || m == BindingMode.OneTime) RemoveBinding(p);
                }
                if (s.LocalDyn != null) s.LocalDyn = null;
            }
            SetValueCore(p, value, LocalLayer);
        }

        internal void SetValueCore(BindableProperty p, object value, int layer, object token = null, bool fromBinding = false)
        {
            if (value == BindableProperty.UnsetValue) { ClearLayer(p, layer, token); return; }
            if (value != null && !p.ReturnType.IsInstanceOfType(value))
            {
                if (!Conv.TryConvert(value, p.ReturnType, out object c))
                    throw new ArgumentException($"Value is an invalid value for {p.PropertyName}", nameof(value));
                value = c;
            }
            else if (value == null && p.ReturnType.IsValueType && Nullable.GetUnderlyingType(p.ReturnType) == null)
                value = Activator.CreateInstance(p.ReturnType);
            if (p.ValidateValue != null && !p.ValidateValue(this, value)) throw new ArgumentException($"Value is an invalid value for {p.PropertyName}", nameof(value));
            if (p.CoerceValue != null) value = p.CoerceValue(this, value);
            var s = GetSlot(p, true);
            var next = s.Clone();
            Store(next, value, layer, token);
            Commit(p, s, next, fromBinding);
        }

        static void Store(Slot s, object value, int layer, object token)
        {
            if (layer == StyleLayer) { s.Style = value; s.HasStyle = true; }
            else if (layer == LocalLayer) { s.Local = value; s.HasLocal = true; }
            else
            {
                s.Triggers = s.Triggers ?? new List<KeyValuePair<object, object>>();
                // Re-applying with the same token replaces that trigger's value and moves it to
                // the end, so it becomes the winning one.
                s.Triggers.RemoveAll(kv => kv.Key == token);
                s.Triggers.Add(new KeyValuePair<object, object>(token, value));
            }
        }

        void Commit(BindableProperty p, Slot s, Slot next, bool fromBinding)
        {
            object old = Effective(p, s), nw = Effective(p, next);
            bool changed = p == BindingContextProperty ? !ReferenceEquals(old, nw) : !Equals(old, nw);
            if (changed)
            {
                p.PropertyChanging?.Invoke(this, old, nw);
                OnPropertyChanging(p.PropertyName);
            }
            // Only the value layers are copied back; the bindings and dynamic-resource keys on the
            // slot stay as they were.
            s.Style = next.Style; s.HasStyle = next.HasStyle; s.Local = next.Local; s.HasLocal = next.HasLocal; s.Triggers = next.Triggers;
            if (!changed) return;
            if (!fromBinding)
            {
                s.LocalBinding?.TargetChanged(nw);
                s.StyleBinding?.TargetChanged(nw);
            }
            p.PropertyChanged?.Invoke(this, old, nw);
            OnPropertyChanged(p.PropertyName);
        }

        internal void ClearLayer(BindableProperty p, int layer, object token = null)
        {
            var s = GetSlot(p, false);
            if (s == null) return;
            var next = s.Clone();
            if (layer == StyleLayer) { next.Style = null; next.HasStyle = false; }
            else if (layer == LocalLayer) { next.Local = null; next.HasLocal = false; }
            else next.Triggers?.RemoveAll(kv => kv.Key == token);
            Commit(p, s, next, true);
        }

        public void ClearValue(BindableProperty property)
        {
            if (property.IsReadOnly) throw new InvalidOperationException($"The BindableProperty \"{property.PropertyName}\" is readonly.");
            ClearValueCore(property);
        }
        public void ClearValue(BindablePropertyKey propertyKey) => ClearValueCore(propertyKey.BindableProperty);
        void ClearValueCore(BindableProperty p)
        {
            var s = GetSlot(p, false);
            if (s == null) return;
            if (s.LocalBinding != null) RemoveBinding(p);
            s.LocalDyn = null;
            ClearLayer(p, LocalLayer);
        }

        public bool IsSet(BindableProperty targetProperty)
        {
            var s = GetSlot(targetProperty, false);
            // Values held only by an active trigger or by a created default don't count as set.
            return s != null && (s.HasLocal || s.HasStyle);
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            if (targetProperty == null) throw new ArgumentNullException(nameof(targetProperty));
            if (binding == null) throw new ArgumentNullException(nameof(binding));
            SetBindingCore(targetProperty, binding, LocalLayer);
        }

        internal void SetBindingCore(BindableProperty p, BindingBase binding, int layer)
        {
            var s = GetSlot(p, true);
            if (layer == LocalLayer) { s.LocalBinding?.Detach(); s.LocalDyn = null; } else { s.StyleBinding?.Detach(); s.StyleDyn = null; }
            var expr = binding.CreateExpression(this, p, layer);
            if (layer == LocalLayer) s.LocalBinding = expr; else s.StyleBinding = expr;
            binding.IsApplied = true;
            expr.Apply();
        }

        public void RemoveBinding(BindableProperty property)
        {
            var s = GetSlot(property, false);
            if (s?.LocalBinding == null) return;
            s.LocalBinding.Detach();
            s.LocalBinding = null;
        }
        internal void RemoveStyleBinding(BindableProperty p)
        {
            var s = GetSlot(p, false);
            if (s?.StyleBinding == null) return;
            s.StyleBinding.Detach();
            s.StyleBinding = null;
        }
        internal BindingBase GetBinding(BindableProperty p) => GetSlot(p, false)?.LocalBinding?.Binding;

        protected void ApplyBindings() => ApplyBindings(false);
        internal void ApplyBindings(bool onlyRelative)
        {
            foreach (var s in Slots.Values.ToArray())
            {
                if (s.LocalBinding != null && (!onlyRelative || s.LocalBinding.DependsOnTree)) s.LocalBinding.Apply();
                if (s.StyleBinding != null && (!onlyRelative || s.StyleBinding.DependsOnTree)) s.StyleBinding.Apply();
            }
        }
        protected void UnapplyBindings()
        {
            foreach (var s in Slots.Values) { s.LocalBinding?.Detach(); s.StyleBinding?.Detach(); }
        }

        internal object InheritedBindingContext => _inheritedContext;
        public static void SetInheritedBindingContext(BindableObject bindable, object value)
        {
            var s = bindable.GetSlot(BindingContextProperty, false);
            if (s != null && (s.HasLocal || s.LocalBinding != null))
            {
                bindable._inheritedContext = value;
                if (s.LocalBinding != null && s.LocalBinding.UsesContext) s.LocalBinding.Apply();
                return;
            }
            if (ReferenceEquals(bindable._inheritedContext, value)) return;
            bindable.OnPropertyChanging(nameof(BindingContext));
            bindable._inheritedContext = value;
            bindable.BindingContextDidChange();
            bindable.OnPropertyChanged(nameof(BindingContext));
        }

        void BindingContextDidChange()
        {
            foreach (var s in Slots.ToArray())
            {
                if (s.Key == BindingContextProperty) continue;
                if (s.Value.LocalBinding != null && s.Value.LocalBinding.UsesContext) s.Value.LocalBinding.Apply();
                if (s.Value.StyleBinding != null && s.Value.StyleBinding.UsesContext) s.Value.StyleBinding.Apply();
            }
            OnBindingContextChanged();
        }

        protected virtual void OnBindingContextChanged() => BindingContextChanged?.Invoke(this, EventArgs.Empty);
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        protected virtual void OnPropertyChanging([CallerMemberName] string propertyName = null) => PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));
        internal void RaisePropertyChanged(string name) => OnPropertyChanged(name);
        /// <summary>
        /// The coerced value is written to the local layer, so from then on it overrides any style
        /// value.
        /// </summary>
        public void CoerceValue(BindableProperty property) { var v = GetValue(property); if (property.CoerceValue != null) SetValueCore(property, property.CoerceValue(this, v), LocalLayer); }
    }

    internal static class BP
    {
        public static BindableProperty Make<TDecl, T>(string name, object def = null, BindingMode mode = BindingMode.OneWay, BindingPropertyChangedDelegate changed = null,
            CoerceValueDelegate coerce = null, CreateDefaultValueDelegate creator = null, ValidateValueDelegate validate = null)
            => BindableProperty.Create(name, typeof(T), typeof(TDecl), def, mode, validate, changed, null, coerce, creator);
        public static BindablePropertyKey ReadOnly<TDecl, T>(string name, object def = null)
            => BindableProperty.CreateReadOnly(name, typeof(T), typeof(TDecl), def);
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path, BindingMode mode = BindingMode.Default,
            IValueConverter converter = null, string stringFormat = null)
            => self.SetBinding(targetProperty, new Binding(path, mode, converter, stringFormat: stringFormat));
        /// <summary>
        /// Always stores the light color; the dark color is ignored and no theme change updates it,
        /// unlike Xamarin.Forms, which follows the app's requested theme.
        /// </summary>
        public static void SetAppThemeColor(this BindableObject self, BindableProperty targetProperty, Color light, Color dark) => self.SetValue(targetProperty, light);
    }

    // Value conversion used by SetValue, bindings and setters: assignable, numeric/enum/IConvertible, implicit operators, type converters, ToString.
    internal static class Conv
    {
        public static bool TryConvert(object value, Type target, out object result)
        {
            result = value;
            if (target == typeof(object)) return true;
            var under = Nullable.GetUnderlyingType(target);
            if (value == null) { result = null; return !target.IsValueType || under != null; }
            if (target.IsInstanceOfType(value)) return true;
            if (under != null) target = under;
            if (target.IsInstanceOfType(value)) return true;
            try
            {
                if (value is string str)
                {
                    var conv = TypeConverters.ForType(target);
                    if (conv != null) { result = conv.ConvertFromInvariantString(str); return result != null || !target.IsValueType; }
                    if (target.IsEnum) { result = Enum.Parse(target, str.Trim(), true); return true; }
                    if (target == typeof(TimeSpan)) { result = TimeSpan.Parse(str, CultureInfo.InvariantCulture); return true; }
                    if (target == typeof(Guid)) { result = Guid.Parse(str); return true; }
                    if (target == typeof(Uri)) { result = new Uri(str, UriKind.RelativeOrAbsolute); return true; }
                    if (target == typeof(Type)) { result = Type.GetType(str); return result != null; }
                }
                if (target == typeof(string)) { result = value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString(); return true; }
                var op = FindImplicit(value.GetType(), target);
                if (op != null) { result = op.Invoke(null, new[] { value }); return true; }
                if (target.IsEnum && value is IConvertible) { result = Enum.ToObject(target, Convert.ChangeType(value, Enum.GetUnderlyingType(target), CultureInfo.InvariantCulture)); return true; }
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                {
                    if (value is string s2 && string.IsNullOrWhiteSpace(s2) && target != typeof(char)) return false;
                    result = Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (Exception) { }
            result = null;
            return false;
        }

        static MethodInfo FindImplicit(Type from, Type to)
        {
            foreach (var t in new[] { to, from })
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    if ((m.Name == "op_Implicit" || m.Name == "op_Explicit") && m.ReturnType == to)
                    {
                        var ps = m.GetParameters();
                        if (ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(from)) return m;
                    }
            return null;
        }
    }
}
