// Stand-in for Xamarin.Forms.Xaml markup extensions ({Binding}, {StaticResource}, {x:Static} ...), OnPlatform<T>/On and ConstraintExpression.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Xaml
{
    /// <summary>
    /// Each extension here turns the properties set in XAML into one value in ProvideValue, mostly
    /// by looking names and types up through the service provider and the Loader helpers, or by
    /// building bindings, layout constraints and per-platform values.
    /// </summary>
    [ContentProperty(nameof(Key))]
    public sealed class StaticResourceExtension : IMarkupExtension
    {
        public string Key { get; set; }
        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Key == null) throw new XamlParseException("StaticResource: you must specify a key", Loader.LineInfo(serviceProvider));
            if (Loader.TryFindResource(serviceProvider, Key, out var value)) return value;
            throw new XamlParseException($"StaticResource not found for key {Key}", Loader.LineInfo(serviceProvider));
        }
    }

    [ContentProperty(nameof(Key))]
    public sealed class DynamicResourceExtension : IMarkupExtension<DynamicResource>
    {
        public string Key { get; set; }
        public DynamicResource ProvideValue(IServiceProvider serviceProvider)
        {
            if (Key == null) throw new XamlParseException("DynamicResource: you must specify a key", Loader.LineInfo(serviceProvider));
            return new DynamicResource(Key);
        }
        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) { return ProvideValue(serviceProvider); }
    }

    [ContentProperty(nameof(Name))]
    public class ReferenceExtension : IMarkupExtension
    {
        public string Name { get; set; }
        public object ProvideValue(IServiceProvider serviceProvider)
        {
            var value = (serviceProvider?.GetService(typeof(IReferenceProvider)) as IReferenceProvider)?.FindByName(Name);
            if (value == null) throw new XamlParseException($"Can not find the object referenced by `{Name}`", Loader.LineInfo(serviceProvider));
            return value;
        }
    }

    [ContentProperty(nameof(Member))]
    public class StaticExtension : IMarkupExtension
    {
        public string Member { get; set; }
        public object ProvideValue(IServiceProvider serviceProvider)
        {
            var dot = Member?.LastIndexOf('.') ?? -1;
            if (dot < 0) throw new XamlParseException($"x:Static: syntax for x:Static is [Member=][prefix:]typeName.staticMemberName", Loader.LineInfo(serviceProvider));
            var resolver = (IXamlTypeResolver)serviceProvider.GetService(typeof(IXamlTypeResolver));
            var type = resolver.Resolve(Member.Substring(0, dot), serviceProvider);
            var name = Member.Substring(dot + 1);
            for (var t = type; t != null; t = t.BaseType)
            {
                const BindingFlags f = BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly;
                var fi = t.GetField(name, f);
                if (fi != null) return fi.GetValue(null);
                var pi = t.GetProperty(name, f);
                if (pi != null) return pi.GetValue(null);
            }
            throw new XamlParseException($"x:Static: unable to find a public static field, static property, const or enum value named {name} in {type}", Loader.LineInfo(serviceProvider));
        }
    }

    [ContentProperty(nameof(TypeName))]
    public class TypeExtension : IMarkupExtension<Type>
    {
        public string TypeName { get; set; }
        public Type ProvideValue(IServiceProvider serviceProvider)
        {
            return ((IXamlTypeResolver)serviceProvider.GetService(typeof(IXamlTypeResolver))).Resolve(TypeName, serviceProvider);
        }
        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) { return ProvideValue(serviceProvider); }
    }

    public class NullExtension : IMarkupExtension
    {
        public object ProvideValue(IServiceProvider serviceProvider) { return null; }
    }

    [ContentProperty(nameof(Items))]
    public class ArrayExtension : IMarkupExtension<Array>
    {
        public ArrayExtension() { Items = new List<object>(); }
        public IList Items { get; }
        public Type Type { get; set; }
        public Array ProvideValue(IServiceProvider serviceProvider)
        {
            // A null Type gives an object array in this stub, whereas Xamarin.Forms throws for an
            // x:Array that has no Type.
            var array = Array.CreateInstance(Type ?? typeof(object), Items.Count);
            for (var i = 0; i < Items.Count; i++) array.SetValue(Items[i], i);
            return array;
        }
        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) { return ProvideValue(serviceProvider); }
    }

    [ContentProperty(nameof(Path))]
    public sealed class BindingExtension : IMarkupExtension<BindingBase>
    {
        public string Path { get; set; } = ".";
        public BindingMode Mode { get; set; } = BindingMode.Default;
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public string StringFormat { get; set; }
        public object Source { get; set; }
        public string UpdateSourceEventName { get; set; }
        public object TargetNullValue { get; set; }
        public object FallbackValue { get; set; }
        public BindingBase ProvideValue(IServiceProvider serviceProvider)
        {
            var b = new Binding(Path, Mode, Converter, ConverterParameter, StringFormat, Source) { UpdateSourceEventName = UpdateSourceEventName };
            if (TargetNullValue != null) b.TargetNullValue = TargetNullValue;
            if (FallbackValue != null) b.FallbackValue = FallbackValue;
            return b;
        }
        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) { return ProvideValue(serviceProvider); }
    }

    [ContentProperty(nameof(Path))]
    public sealed class TemplateBindingExtension : IMarkupExtension<BindingBase>
    {
        public string Path { get; set; } = ".";
        public BindingMode Mode { get; set; } = BindingMode.Default;
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public string StringFormat { get; set; }
        public BindingBase ProvideValue(IServiceProvider serviceProvider)
        {
            return new Binding(Path, Mode, Converter, ConverterParameter, StringFormat, RelativeBindingSource.TemplatedParent);
        }
        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) { return ProvideValue(serviceProvider); }
    }

    [ContentProperty(nameof(Mode))]
    public sealed class RelativeSourceExtension : IMarkupExtension<RelativeBindingSource>
    {
        public RelativeBindingSourceMode Mode { get; set; }
        public int AncestorLevel { get; set; } = 1;
        public Type AncestorType { get; set; }
        public RelativeBindingSource ProvideValue(IServiceProvider serviceProvider)
        {
            var mode = Mode;
            if (AncestorType != null && mode == default(RelativeBindingSourceMode))
                mode = typeof(Element).IsAssignableFrom(AncestorType) ? RelativeBindingSourceMode.FindAncestor : RelativeBindingSourceMode.FindAncestorBindingContext;
            if (mode == RelativeBindingSourceMode.Self) return RelativeBindingSource.Self;
            if (mode == RelativeBindingSourceMode.TemplatedParent) return RelativeBindingSource.TemplatedParent;
            return new RelativeBindingSource(mode, AncestorType, AncestorLevel);
        }
        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) { return ProvideValue(serviceProvider); }
    }

    [ContentProperty(nameof(Default))]
    public class OnPlatformExtension : IMarkupExtension
    {
        public object Default { get; set; }
        public object Android { get; set; }
        public object iOS { get; set; }
        public object GTK { get; set; }
        public object macOS { get; set; }
        public object Tizen { get; set; }
        public object UWP { get; set; }
        public object WPF { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object ProvideValue(IServiceProvider serviceProvider)
        {
            object value;
            switch (Device.RuntimePlatform)
            {
                case "Android": value = Android; break;
                case "iOS": value = iOS; break;
                case "GTK": value = GTK; break;
                case "macOS": value = macOS; break;
                case "Tizen": value = Tizen; break;
                case "UWP": value = UWP; break;
                case "WPF": value = WPF; break;
                default: value = null; break;
            }
            value = value ?? Default;
            var targetType = Loader.TargetType(serviceProvider);
            if (value == null && Converter == null)
            {
                // nothing for Android and no Default: the property keeps its default (as XF)
                if ((serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget)?.TargetProperty is BindableProperty bp) return bp.DefaultValue;
                return targetType != null && targetType.IsValueType ? Activator.CreateInstance(targetType) : null;
            }
            if (Converter != null) return Converter.Convert(value, targetType ?? typeof(object), ConverterParameter, CultureInfo.CurrentUICulture);
            return targetType == null ? value : Loader.ConvertTo(value, targetType, null, serviceProvider);
        }
    }

    [ContentProperty(nameof(Default))]
    public class OnIdiomExtension : IMarkupExtension
    {
        public object Default { get; set; }
        public object Phone { get; set; }
        public object Tablet { get; set; }
        public object Desktop { get; set; }
        public object TV { get; set; }
        public object Watch { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object ProvideValue(IServiceProvider serviceProvider)
        {
            // This stub always takes Phone and falls back to Default, ignoring Tablet, Desktop, TV
            // and Watch, whereas Xamarin.Forms picks the member that matches Device.Idiom.
            var value = Phone ?? Default;
            var targetType = Loader.TargetType(serviceProvider);
            if (Converter != null) return Converter.Convert(value, targetType ?? typeof(object), ConverterParameter, CultureInfo.CurrentUICulture);
            return targetType == null ? value : Loader.ConvertTo(value, targetType, null, serviceProvider);
        }
    }
}

namespace Xamarin.Forms
{
    [ContentProperty(nameof(Platforms))]
    public class OnPlatform<T>
    {
        public OnPlatform() { Platforms = new List<On>(); }
        public IList<On> Platforms { get; private set; }
        public T Default { get; set; }

        public static implicit operator T(OnPlatform<T> onPlatform)
        {
            foreach (var on in onPlatform.Platforms)
                if (on.Platform != null && on.Platform.Contains(Device.RuntimePlatform))
                    return (T)Xaml.Loader.ConvertTo(on.Value, typeof(T), null, null);
            return onPlatform.Default;
        }
    }

    [ContentProperty(nameof(Value))]
    public class On
    {
        public IList<string> Platform { get; set; }
        public object Value { get; set; }
    }

    public enum ConstraintType { RelativeToParent, RelativeToView, Constant }

    public class ConstraintExpression : Xaml.IMarkupExtension
    {
        public double Constant { get; set; }
        public string ElementName { get; set; }
        public double Factor { get; set; }
        public string Property { get; set; }
        public ConstraintType Type { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            switch (Type)
            {
                case ConstraintType.Constant:
                    return Constraint.Constant(Constant);
                case ConstraintType.RelativeToParent:
                    return Constraint.RelativeToParent(p => Read(p) * Factor + Constant);
                default:
                    var view = (serviceProvider?.GetService(typeof(Xaml.IReferenceProvider)) as Xaml.IReferenceProvider)?.FindByName(ElementName) as View;
                    if (view == null) throw new Xaml.XamlParseException($"ConstraintExpression: no view named {ElementName}", Xaml.Loader.LineInfo(serviceProvider));
                    return Constraint.RelativeToView(view, (p, v) => Read(v) * Factor + Constant);
            }
        }

        double Read(object o)
        {
            var pi = string.IsNullOrEmpty(Property) ? null : o.GetType().GetProperty(Property);
            return pi == null ? 0 : Convert.ToDouble(pi.GetValue(o), CultureInfo.InvariantCulture);
        }
    }
}
