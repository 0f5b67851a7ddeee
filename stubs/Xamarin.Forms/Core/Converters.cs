// Stand-in for Xamarin.Forms: XAML attribute type converters (TypeConverter / TypeConverterAttribute, as XF places them) and attributes the XAML loader reads.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Xamarin.Forms.Shapes;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class ParameterAttribute : Attribute
    {
        public ParameterAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class QueryPropertyAttribute : Attribute
    {
        public QueryPropertyAttribute(string name, string queryId) { Name = name; QueryId = queryId; }
        public string Name { get; }
        public string QueryId { get; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class TypeConverterAttribute : Attribute
    {
        public TypeConverterAttribute() { ConverterTypeName = ""; }
        public TypeConverterAttribute(Type type) { ConverterType = type; ConverterTypeName = type.AssemblyQualifiedName; }
        public TypeConverterAttribute(string typeName) { ConverterTypeName = typeName; }
        public Type ConverterType { get; }
        public string ConverterTypeName { get; }
    }

    public abstract class TypeConverter
    {
        public virtual bool CanConvertFrom(Type sourceType) => sourceType == typeof(string);
        [Obsolete("use ConvertFromInvariantString (string)")]
        public virtual object ConvertFrom(object o) => ConvertFromInvariantString(o?.ToString());
        [Obsolete("use ConvertFromInvariantString (string)")]
        public virtual object ConvertFrom(CultureInfo culture, object o) => ConvertFromInvariantString(o?.ToString());
        /// <summary>
        /// In this stub the base throws NotImplementedException for any converter that does not
        /// override it. In Xamarin.Forms the base instead calls the obsolete ConvertFrom overloads
        /// with the invariant culture, and those give null when nothing overrides them.
        /// </summary>
        public virtual object ConvertFromInvariantString(string value) => throw new NotImplementedException();
        public virtual string ConvertToInvariantString(object value) => value?.ToString();
    }

    // Lookup of the converter a type declares (Xamarin.Forms.TypeConverterAttribute, or System.ComponentModel's).
    internal static class TypeConverters
    {
        sealed class SystemConverter : TypeConverter
        {
            readonly System.ComponentModel.TypeConverter _c;
            public SystemConverter(System.ComponentModel.TypeConverter c) { _c = c; }
            public override object ConvertFromInvariantString(string value) => _c.ConvertFromInvariantString(value);
        }
        static readonly ConcurrentDictionary<Type, TypeConverter> s_cache = new ConcurrentDictionary<Type, TypeConverter>();
        public static TypeConverter ForType(Type t) => s_cache.GetOrAdd(t, x => FromMember(x));
        public static TypeConverter FromMember(MemberInfo m)
        {
            var a = m.GetCustomAttribute<TypeConverterAttribute>();
            var ct = a?.ConverterType ?? (a != null ? Type.GetType(a.ConverterTypeName) : null);
            if (ct != null && typeof(TypeConverter).IsAssignableFrom(ct)) return (TypeConverter)Activator.CreateInstance(ct);
            var sa = m.GetCustomAttribute<System.ComponentModel.TypeConverterAttribute>();
            var st = sa == null ? null : Type.GetType(sa.ConverterTypeName);
            if (st != null && typeof(System.ComponentModel.TypeConverter).IsAssignableFrom(st)) return new SystemConverter((System.ComponentModel.TypeConverter)Activator.CreateInstance(st));
            return null;
        }
        internal static string[] Parts(string value, params char[] seps) => (value ?? "").Split(seps.Length == 0 ? new[] { ',' } : seps).Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        internal static double D(string s) => double.Parse(s, NumberStyles.Number, CultureInfo.InvariantCulture);
        internal static string StripPrefix(string v, string prefix) { v = v.Trim(); return v.StartsWith(prefix + ".", StringComparison.Ordinal) ? v.Substring(prefix.Length + 1) : v; }
        internal static Exception Fail(string value, Type t) => new InvalidOperationException($"Cannot convert \"{value}\" into {t}");
    }

    public class ColorTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value == null) throw TypeConverters.Fail(value, typeof(Color));
            var v = TypeConverters.StripPrefix(value, "Color");
            if (v.StartsWith("#", StringComparison.Ordinal)) { var c = Color.FromHex(v); if (!c.IsDefault) return c; throw TypeConverters.Fail(value, typeof(Color)); }
            var lower = v.ToLowerInvariant();
            if (lower.StartsWith("rgb", StringComparison.Ordinal) || lower.StartsWith("hsl", StringComparison.Ordinal))
            {
                int o = v.IndexOf('('), e = v.LastIndexOf(')');
                var p = TypeConverters.Parts(v.Substring(o + 1, e - o - 1));
                double N(int i, double max) { var s = p[i]; return s.EndsWith("%") ? TypeConverters.D(s.TrimEnd('%')) / 100 : TypeConverters.D(s) / max; }
                double a = p.Length > 3 ? N(3, 1) : 1;
                return lower.StartsWith("rgb") ? new Color(N(0, 255), N(1, 255), N(2, 255), a) : Color.FromHsla(N(0, 360), N(1, 100), N(2, 100), a);
            }
            if (Color.TryFromName(v, out Color named)) return named;
            if (v.Length == 3 || v.Length == 4 || v.Length == 6 || v.Length == 8) { var c = Color.FromHex(v); if (!c.IsDefault) return c; }
            throw TypeConverters.Fail(value, typeof(Color));
        }
        public override string ConvertToInvariantString(object value) => value is Color c ? c.ToHex() : base.ConvertToInvariantString(value);
    }

    public class ThicknessTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var p = TypeConverters.Parts(value, ',', ' ').Select(TypeConverters.D).ToArray();
            switch (p.Length)
            {
                case 1: return new Thickness(p[0]);
                case 2: return new Thickness(p[0], p[1]);
                case 4: return new Thickness(p[0], p[1], p[2], p[3]);
                default: throw TypeConverters.Fail(value, typeof(Thickness));
            }
        }
    }

    public class CornerRadiusTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var p = TypeConverters.Parts(value, ',', ' ').Select(TypeConverters.D).ToArray();
            if (p.Length == 1) return new CornerRadius(p[0]);
            if (p.Length == 4) return new CornerRadius(p[0], p[1], p[2], p[3]);
            throw TypeConverters.Fail(value, typeof(CornerRadius));
        }
    }

    public class GridLengthTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var v = value?.Trim() ?? throw TypeConverters.Fail(value, typeof(GridLength));
            if (v.Equals("auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
            if (v == "*") return GridLength.Star;
            if (v.EndsWith("*", StringComparison.Ordinal)) return new GridLength(TypeConverters.D(v.Substring(0, v.Length - 1)), GridUnitType.Star);
            return new GridLength(TypeConverters.D(v));
        }
    }
    public class ColumnDefinitionCollectionTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var c = new ColumnDefinitionCollection();
            foreach (var p in TypeConverters.Parts(value)) c.Add(new ColumnDefinition { Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString(p) });
            return c;
        }
    }
    public class RowDefinitionCollectionTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var c = new RowDefinitionCollection();
            foreach (var p in TypeConverters.Parts(value)) c.Add(new RowDefinition { Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString(p) });
            return c;
        }
    }

    public sealed class LayoutOptionsConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var v = TypeConverters.StripPrefix(value ?? "", "LayoutOptions");
            var f = typeof(LayoutOptions).GetField(v, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (f != null) return f.GetValue(null);
            throw TypeConverters.Fail(value, typeof(LayoutOptions));
        }
    }

    public class FontSizeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var v = value?.Trim() ?? throw TypeConverters.Fail(value, typeof(double));
            if (double.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out double size)) return size;
            v = TypeConverters.StripPrefix(v, "NamedSize");
            if (Enum.TryParse(v, true, out NamedSize named)) return Device.GetNamedSize(named, typeof(Label), false);
            throw TypeConverters.Fail(value, typeof(double));
        }
    }

    public sealed class FontAttributesConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var r = FontAttributes.None;
            foreach (var p in TypeConverters.Parts(value, ',', '|', ' '))
            {
                if (!Enum.TryParse(TypeConverters.StripPrefix(p, "FontAttributes"), true, out FontAttributes a)) throw TypeConverters.Fail(value, typeof(FontAttributes));
                r |= a;
            }
            return r;
        }
    }

    public class TextAlignmentConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var v = TypeConverters.StripPrefix(value ?? "", "TextAlignment");
            switch (v.ToLowerInvariant())
            {
                case "start": case "left": return TextAlignment.Start;
                case "center": case "middle": return TextAlignment.Center;
                case "end": case "right": return TextAlignment.End;
            }
            throw TypeConverters.Fail(value, typeof(TextAlignment));
        }
    }

    public sealed class ImageSourceConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value == null) throw TypeConverters.Fail(value, typeof(ImageSource));
            return Uri.TryCreate(value, UriKind.Absolute, out Uri uri) && uri.Scheme != "file" ? ImageSource.FromUri(uri) : ImageSource.FromFile(value);
        }
    }
    public sealed class FileImageSourceConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) => value == null ? throw TypeConverters.Fail(value, typeof(FileImageSource)) : (FileImageSource)ImageSource.FromFile(value);
    }

    public class KeyboardTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var v = TypeConverters.StripPrefix(value ?? "", "Keyboard");
            var p = typeof(Keyboard).GetProperty(v, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (p != null && p.PropertyType == typeof(Keyboard)) return p.GetValue(null);
            throw TypeConverters.Fail(value, typeof(Keyboard));
        }
    }

    public class RectangleTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var p = TypeConverters.Parts(value).Select(TypeConverters.D).ToArray();
            if (p.Length == 4) return new Rectangle(p[0], p[1], p[2], p[3]);
            throw TypeConverters.Fail(value, typeof(Rectangle));
        }
    }
    public sealed class BoundsTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var p = TypeConverters.Parts(value);
            double N(int i) => p[i].Equals("AutoSize", StringComparison.OrdinalIgnoreCase) ? AbsoluteLayout.AutoSize : TypeConverters.D(p[i]);
            if (p.Length == 2) return new Rectangle(N(0), N(1), AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize);
            if (p.Length == 4) return new Rectangle(N(0), N(1), N(2), N(3));
            throw TypeConverters.Fail(value, typeof(Rectangle));
        }
    }
    public class PointTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var p = TypeConverters.Parts(value).Select(TypeConverters.D).ToArray();
            if (p.Length == 2) return new Point(p[0], p[1]);
            throw TypeConverters.Fail(value, typeof(Point));
        }
    }

    public class EasingTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var v = TypeConverters.StripPrefix(value ?? "", "Easing");
            var f = typeof(Easing).GetField(v, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (f != null) return f.GetValue(null);
            throw TypeConverters.Fail(value, typeof(Easing));
        }
    }

    public class WebViewSourceTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) => value == null ? throw TypeConverters.Fail(value, typeof(WebViewSource)) : new UrlWebViewSource { Url = value };
    }

    public class ListStringTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) => value == null ? null : TypeConverters.Parts(value).ToList();
    }

    public sealed class TypeTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
            => Type.GetType(value ?? "") ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(value)).FirstOrDefault(t => t != null) ?? throw TypeConverters.Fail(value, typeof(Type));
    }

    public class UriTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) => string.IsNullOrWhiteSpace(value) ? null : new Uri(value, UriKind.RelativeOrAbsolute);
    }

    public class BrushTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) => new SolidColorBrush((Color)new ColorTypeConverter().ConvertFromInvariantString(value));
    }

    public class DoubleCollectionConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) => new DoubleCollection(TypeConverters.Parts(value, ',', ' ').Select(TypeConverters.D).ToArray());
    }

    public class ItemsLayoutTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var p = TypeConverters.Parts(value);
            var kind = p.Length > 0 ? p[0] : "";
            int span = p.Length > 1 ? int.Parse(p[1], CultureInfo.InvariantCulture) : 1;
            switch (kind)
            {
                case "VerticalList": return LinearItemsLayout.Vertical;
                case "HorizontalList": return LinearItemsLayout.Horizontal;
                case "VerticalGrid": return new GridItemsLayout(span, ItemsLayoutOrientation.Vertical);
                case "HorizontalGrid": return new GridItemsLayout(span, ItemsLayoutOrientation.Horizontal);
            }
            throw TypeConverters.Fail(value, typeof(IItemsLayout));
        }
    }

    public class FlexBasisTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var v = value?.Trim() ?? "";
            if (v.Equals("auto", StringComparison.OrdinalIgnoreCase)) return FlexBasis.Auto;
            if (v.EndsWith("%", StringComparison.Ordinal)) return new FlexBasis((float)TypeConverters.D(v.TrimEnd('%')) / 100, true);
            return new FlexBasis((float)TypeConverters.D(v));
        }
    }

    public class ConstraintTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) => Constraint.Constant(TypeConverters.D(value));
    }
}
