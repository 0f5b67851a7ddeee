// Stand-in for Xamarin.Forms: value types (Color, Thickness, GridLength, LayoutOptions, Rectangle, Size, Point, CornerRadius, Keyboard, Font) and enums.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms
{
    [TypeConverter(typeof(ColorTypeConverter))]
    public struct Color : IEquatable<Color>
    {
        readonly int _mode; // 0 = default, 1 = set
        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }
        public Color(double r, double g, double b, double a) { _mode = 1; R = Clamp(r); G = Clamp(g); B = Clamp(b); A = Clamp(a); }
        public Color(double r, double g, double b) : this(r, g, b, 1) { }
        public Color(double value) : this(value, value, value, 1) { }
        Color(bool isDefault) { _mode = 0; R = G = B = A = -1; }
        static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
        public bool IsDefault => _mode == 0;
        public static Color Default => new Color(true);
        public static Color Accent { get; internal set; } = FromRgb(0x33, 0xB5, 0xE5);
        public static void SetAccent(Color value) => Accent = value;
        /// <summary>
        /// Hue, Saturation and Luminosity are recomputed from the clamped RGB on every read,
        /// because this stub keeps no HSL values, unlike Xamarin.Forms, whose FromHsla stores them.
        /// As a result a gray loses its hue. For example, FromHsla(0.5, 0, 0.5) gives R=G=B=0.5, so
        /// d is 0 in ToHsl and Hue reads 0. WithSaturation on that color then rebuilds it from hue
        /// 0, not 0.5.
        /// </summary>
        public double Hue { get { ToHsl(out double h, out _, out _); return h; } }
        public double Saturation { get { ToHsl(out _, out double s, out _); return s; } }
        public double Luminosity { get { ToHsl(out _, out _, out double l); return l; } }
        void ToHsl(out double h, out double s, out double l)
        {
            double max = Math.Max(R, Math.Max(G, B)), min = Math.Min(R, Math.Min(G, B)), d = max - min;
            l = (max + min) / 2; h = 0; s = 0;
            if (d <= 0) return;
            s = l < 0.5 ? d / (max + min) : d / (2 - max - min);
            if (max == R) h = (G - B) / d + (G < B ? 6 : 0); else if (max == G) h = (B - R) / d + 2; else h = (R - G) / d + 4;
            h /= 6;
        }
        public static Color FromHsla(double h, double s, double l, double a = 1)
        {
            if (s == 0) return new Color(l, l, l, a);
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
            double F(double t) { if (t < 0) t += 1; if (t > 1) t -= 1; if (t < 1.0 / 6) return p + (q - p) * 6 * t; if (t < 0.5) return q; if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6; return p; }
            return new Color(F(h + 1.0 / 3), F(h), F(h - 1.0 / 3), a);
        }
        public Color WithHue(double h) => FromHsla(h, Saturation, Luminosity, A);
        public Color WithSaturation(double s) => FromHsla(Hue, s, Luminosity, A);
        public Color WithLuminosity(double l) => FromHsla(Hue, Saturation, l, A);
        public Color AddLuminosity(double delta) => FromHsla(Hue, Saturation, Luminosity + delta, A);
        public Color MultiplyAlpha(double alpha) => new Color(R, G, B, A * alpha);
        public static Color FromRgb(int r, int g, int b) => FromRgba(r, g, b, 255);
        public static Color FromRgba(int r, int g, int b, int a) => new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
        public static Color FromRgb(double r, double g, double b) => new Color(r, g, b, 1);
        public static Color FromRgba(double r, double g, double b, double a) => new Color(r, g, b, a);
        public static Color FromUint(uint argb) => FromRgba((int)((argb >> 16) & 0xff), (int)((argb >> 8) & 0xff), (int)(argb & 0xff), (int)(argb >> 24));
        public static Color FromHex(string hex)
        {
            if (hex == null) return Default;
            string h = hex.Trim().TrimStart('#');
            uint v;
            if (!uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return Default;
            switch (h.Length)
            {
                case 3: return FromRgb((int)((v >> 8) & 0xf) * 17, (int)((v >> 4) & 0xf) * 17, (int)(v & 0xf) * 17);
                case 4: return FromRgba((int)((v >> 8) & 0xf) * 17, (int)((v >> 4) & 0xf) * 17, (int)(v & 0xf) * 17, (int)((v >> 12) & 0xf) * 17);
                case 6: return FromUint(0xff000000 | v);
                case 8: return FromUint(v);
                default: return Default;
            }
        }
        public static bool IsValidHex(string hex) => !FromHex(hex).IsDefault;
        public string ToHex() => "#" + ((int)Math.Round(A * 255)).ToString("X2") + ((int)Math.Round(R * 255)).ToString("X2") + ((int)Math.Round(G * 255)).ToString("X2") + ((int)Math.Round(B * 255)).ToString("X2");
        public bool Equals(Color o) => _mode == o._mode && (_mode == 0 || (R == o.R && G == o.G && B == o.B && A == o.A));
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(_mode, R, G, B, A);
        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
        /// <summary>
        /// Xamarin.Forms' ToString also lists Hue, Saturation and Luminosity after the four
        /// channels, while this stub prints only A, R, G and B.
        /// </summary>
        public override string ToString() => IsDefault ? "Default" : string.Format(CultureInfo.InvariantCulture, "[Color: A={0}, R={1}, G={2}, B={3}]", A, R, G, B);
        internal static bool TryFromName(string name, out Color c)
        {
            var f = typeof(Color).GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (f != null && f.FieldType == typeof(Color)) { c = (Color)f.GetValue(null); return true; }
            if (string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase)) { c = Default; return true; }
            if (string.Equals(name, "Accent", StringComparison.OrdinalIgnoreCase)) { c = Accent; return true; }
            c = Default; return false;
        }
        public static readonly Color Transparent = FromRgba(255, 255, 255, 0), AliceBlue = FromUint(0xFFF0F8FF), AntiqueWhite = FromUint(0xFFFAEBD7), Aqua = FromUint(0xFF00FFFF),
            Aquamarine = FromUint(0xFF7FFFD4), Azure = FromUint(0xFFF0FFFF), Beige = FromUint(0xFFF5F5DC), Bisque = FromUint(0xFFFFE4C4), Black = FromUint(0xFF000000),
            BlanchedAlmond = FromUint(0xFFFFEBCD), Blue = FromUint(0xFF0000FF), BlueViolet = FromUint(0xFF8A2BE2), Brown = FromUint(0xFFA52A2A), BurlyWood = FromUint(0xFFDEB887),
            CadetBlue = FromUint(0xFF5F9EA0), Chartreuse = FromUint(0xFF7FFF00), Chocolate = FromUint(0xFFD2691E), Coral = FromUint(0xFFFF7F50), CornflowerBlue = FromUint(0xFF6495ED),
            Cornsilk = FromUint(0xFFFFF8DC), Crimson = FromUint(0xFFDC143C), Cyan = FromUint(0xFF00FFFF), DarkBlue = FromUint(0xFF00008B), DarkCyan = FromUint(0xFF008B8B),
            DarkGoldenrod = FromUint(0xFFB8860B), DarkGray = FromUint(0xFFA9A9A9), DarkGreen = FromUint(0xFF006400), DarkKhaki = FromUint(0xFFBDB76B), DarkMagenta = FromUint(0xFF8B008B),
            DarkOliveGreen = FromUint(0xFF556B2F), DarkOrange = FromUint(0xFFFF8C00), DarkOrchid = FromUint(0xFF9932CC), DarkRed = FromUint(0xFF8B0000), DarkSalmon = FromUint(0xFFE9967A),
            DarkSeaGreen = FromUint(0xFF8FBC8F), DarkSlateBlue = FromUint(0xFF483D8B), DarkSlateGray = FromUint(0xFF2F4F4F), DarkTurquoise = FromUint(0xFF00CED1), DarkViolet = FromUint(0xFF9400D3),
            DeepPink = FromUint(0xFFFF1493), DeepSkyBlue = FromUint(0xFF00BFFF), DimGray = FromUint(0xFF696969), DodgerBlue = FromUint(0xFF1E90FF), Firebrick = FromUint(0xFFB22222),
            FloralWhite = FromUint(0xFFFFFAF0), ForestGreen = FromUint(0xFF228B22), Fuchsia = FromUint(0xFFFF00FF), Gainsboro = FromUint(0xFFDCDCDC), GhostWhite = FromUint(0xFFF8F8FF),
            Gold = FromUint(0xFFFFD700), Goldenrod = FromUint(0xFFDAA520), Gray = FromUint(0xFF808080), Green = FromUint(0xFF008000), GreenYellow = FromUint(0xFFADFF2F),
            Honeydew = FromUint(0xFFF0FFF0), HotPink = FromUint(0xFFFF69B4), IndianRed = FromUint(0xFFCD5C5C), Indigo = FromUint(0xFF4B0082), Ivory = FromUint(0xFFFFFFF0),
            Khaki = FromUint(0xFFF0E68C), Lavender = FromUint(0xFFE6E6FA), LavenderBlush = FromUint(0xFFFFF0F5), LawnGreen = FromUint(0xFF7CFC00), LemonChiffon = FromUint(0xFFFFFACD),
            LightBlue = FromUint(0xFFADD8E6), LightCoral = FromUint(0xFFF08080), LightCyan = FromUint(0xFFE0FFFF), LightGoldenrodYellow = FromUint(0xFFFAFAD2), LightGray = FromUint(0xFFD3D3D3),
            LightGreen = FromUint(0xFF90EE90), LightPink = FromUint(0xFFFFB6C1), LightSalmon = FromUint(0xFFFFA07A), LightSeaGreen = FromUint(0xFF20B2AA), LightSkyBlue = FromUint(0xFF87CEFA),
            LightSlateGray = FromUint(0xFF778899), LightSteelBlue = FromUint(0xFFB0C4DE), LightYellow = FromUint(0xFFFFFFE0), Lime = FromUint(0xFF00FF00), LimeGreen = FromUint(0xFF32CD32),
            Linen = FromUint(0xFFFAF0E6), Magenta = FromUint(0xFFFF00FF), Maroon = FromUint(0xFF800000), MediumAquamarine = FromUint(0xFF66CDAA), MediumBlue = FromUint(0xFF0000CD),
            MediumOrchid = FromUint(0xFFBA55D3), MediumPurple = FromUint(0xFF9370DB), MediumSeaGreen = FromUint(0xFF3CB371), MediumSlateBlue = FromUint(0xFF7B68EE), MediumSpringGreen = FromUint(0xFF00FA9A),
            MediumTurquoise = FromUint(0xFF48D1CC), MediumVioletRed = FromUint(0xFFC71585), MidnightBlue = FromUint(0xFF191970), MintCream = FromUint(0xFFF5FFFA), MistyRose = FromUint(0xFFFFE4E1),
            Moccasin = FromUint(0xFFFFE4B5), NavajoWhite = FromUint(0xFFFFDEAD), Navy = FromUint(0xFF000080), OldLace = FromUint(0xFFFDF5E6), Olive = FromUint(0xFF808000),
            OliveDrab = FromUint(0xFF6B8E23), Orange = FromUint(0xFFFFA500), OrangeRed = FromUint(0xFFFF4500), Orchid = FromUint(0xFFDA70D6), PaleGoldenrod = FromUint(0xFFEEE8AA),
            PaleGreen = FromUint(0xFF98FB98), PaleTurquoise = FromUint(0xFFAFEEEE), PaleVioletRed = FromUint(0xFFDB7093), PapayaWhip = FromUint(0xFFFFEFD5), PeachPuff = FromUint(0xFFFFDAB9),
            Peru = FromUint(0xFFCD853F), Pink = FromUint(0xFFFFC0CB), Plum = FromUint(0xFFDDA0DD), PowderBlue = FromUint(0xFFB0E0E6), Purple = FromUint(0xFF800080),
            Red = FromUint(0xFFFF0000), RosyBrown = FromUint(0xFFBC8F8F), RoyalBlue = FromUint(0xFF4169E1), SaddleBrown = FromUint(0xFF8B4513), Salmon = FromUint(0xFFFA8072),
            SandyBrown = FromUint(0xFFF4A460), SeaGreen = FromUint(0xFF2E8B57), SeaShell = FromUint(0xFFFFF5EE), Sienna = FromUint(0xFFA0522D), Silver = FromUint(0xFFC0C0C0),
            SkyBlue = FromUint(0xFF87CEEB), SlateBlue = FromUint(0xFF6A5ACD), SlateGray = FromUint(0xFF708090), Snow = FromUint(0xFFFFFAFA), SpringGreen = FromUint(0xFF00FF7F),
            SteelBlue = FromUint(0xFF4682B4), Tan = FromUint(0xFFD2B48C), Teal = FromUint(0xFF008080), Thistle = FromUint(0xFFD8BFD8), Tomato = FromUint(0xFFFF6347),
            Turquoise = FromUint(0xFF40E0D0), Violet = FromUint(0xFFEE82EE), Wheat = FromUint(0xFFF5DEB3), White = FromUint(0xFFFFFFFF), WhiteSmoke = FromUint(0xFFF5F5F5),
            Yellow = FromUint(0xFFFFFF00), YellowGreen = FromUint(0xFF9ACD32);
        public static implicit operator System.Drawing.Color(Color c) => c.IsDefault ? System.Drawing.Color.Empty : System.Drawing.Color.FromArgb((int)(c.A * 255), (int)(c.R * 255), (int)(c.G * 255), (int)(c.B * 255));
        public static implicit operator Color(System.Drawing.Color c) => c.IsEmpty ? Default : FromRgba(c.R, c.G, c.B, c.A);
    }

    [TypeConverter(typeof(ThicknessTypeConverter))]
    public struct Thickness : IEquatable<Thickness>
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double HorizontalThickness => Left + Right;
        public double VerticalThickness => Top + Bottom;
        public bool IsDefault => Left == 0 && Top == 0 && Right == 0 && Bottom == 0;
        public static implicit operator Thickness(double uniformSize) => new Thickness(uniformSize);
        public static implicit operator Thickness(Size size) => new Thickness(size.Width, size.Height);
        public bool Equals(Thickness o) => Left == o.Left && Top == o.Top && Right == o.Right && Bottom == o.Bottom;
        public override bool Equals(object obj) => obj is Thickness t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);
        public static bool operator ==(Thickness a, Thickness b) => a.Equals(b);
        public static bool operator !=(Thickness a, Thickness b) => !a.Equals(b);
        public void Deconstruct(out double left, out double top, out double right, out double bottom) { left = Left; top = Top; right = Right; bottom = Bottom; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", Left, Top, Right, Bottom);
    }

    [TypeConverter(typeof(CornerRadiusTypeConverter))]
    public struct CornerRadius : IEquatable<CornerRadius>
    {
        public double TopLeft { get; }
        public double TopRight { get; }
        public double BottomLeft { get; }
        public double BottomRight { get; }
        public CornerRadius(double uniformRadius) : this(uniformRadius, uniformRadius, uniformRadius, uniformRadius) { }
        public CornerRadius(double topLeft, double topRight, double bottomLeft, double bottomRight) { TopLeft = topLeft; TopRight = topRight; BottomLeft = bottomLeft; BottomRight = bottomRight; }
        public static implicit operator CornerRadius(double uniformRadius) => new CornerRadius(uniformRadius);
        public bool Equals(CornerRadius o) => TopLeft == o.TopLeft && TopRight == o.TopRight && BottomLeft == o.BottomLeft && BottomRight == o.BottomRight;
        public override bool Equals(object obj) => obj is CornerRadius c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(TopLeft, TopRight, BottomLeft, BottomRight);
        public static bool operator ==(CornerRadius a, CornerRadius b) => a.Equals(b);
        public static bool operator !=(CornerRadius a, CornerRadius b) => !a.Equals(b);
    }

    public enum GridUnitType { Absolute, Star, Auto }

    [TypeConverter(typeof(GridLengthTypeConverter))]
    public struct GridLength : IEquatable<GridLength>
    {
        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
        public static GridLength Star => new GridLength(1, GridUnitType.Star);
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public bool IsAbsolute => GridUnitType == GridUnitType.Absolute;
        public bool IsAuto => GridUnitType == GridUnitType.Auto;
        public bool IsStar => GridUnitType == GridUnitType.Star;
        public GridLength(double value) : this(value, GridUnitType.Absolute) { }
        public GridLength(double value, GridUnitType type)
        {
            if (value < 0 || double.IsNaN(value)) throw new ArgumentException("value is less than 0 or is not a number", nameof(value));
            Value = value; GridUnitType = type;
        }
        public static implicit operator GridLength(double absoluteValue) => new GridLength(absoluteValue);
        public bool Equals(GridLength o) => Value == o.Value && GridUnitType == o.GridUnitType;
        public override bool Equals(object obj) => obj is GridLength g && Equals(g);
        public override int GetHashCode() => HashCode.Combine(Value, GridUnitType);
        public static bool operator ==(GridLength a, GridLength b) => a.Equals(b);
        public static bool operator !=(GridLength a, GridLength b) => !a.Equals(b);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0}.{1}", Value, GridUnitType);
    }

    public enum LayoutAlignment { Start, Center, End, Fill }

    [TypeConverter(typeof(LayoutOptionsConverter))]
    public struct LayoutOptions : IEquatable<LayoutOptions>
    {
        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false), Center = new LayoutOptions(LayoutAlignment.Center, false),
            End = new LayoutOptions(LayoutAlignment.End, false), Fill = new LayoutOptions(LayoutAlignment.Fill, false),
            StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true), CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true),
            EndAndExpand = new LayoutOptions(LayoutAlignment.End, true), FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
        public LayoutOptions(LayoutAlignment alignment, bool expands) { Alignment = alignment; Expands = expands; }
        public LayoutAlignment Alignment { get; set; }
        public bool Expands { get; set; }
        public bool Equals(LayoutOptions o) => Alignment == o.Alignment && Expands == o.Expands;
        public override bool Equals(object obj) => obj is LayoutOptions l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(Alignment, Expands);
        public static bool operator ==(LayoutOptions a, LayoutOptions b) => a.Equals(b);
        public static bool operator !=(LayoutOptions a, LayoutOptions b) => !a.Equals(b);
    }

    [TypeConverter(typeof(PointTypeConverter))]
    public struct Point : IEquatable<Point>
    {
        public static Point Zero = new Point();
        public double X { get; set; }
        public double Y { get; set; }
        public Point(double x, double y) { X = x; Y = y; }
        public Point(Size sz) { X = sz.Width; Y = sz.Height; }
        public bool IsEmpty => X == 0 && Y == 0;
        public Point Offset(double dx, double dy) => new Point(X + dx, Y + dy);
        public Point Round() => new Point(Math.Round(X), Math.Round(Y));
        public double Distance(Point other) => Math.Sqrt(Math.Pow(X - other.X, 2) + Math.Pow(Y - other.Y, 2));
        public static Point operator +(Point p, Size s) => new Point(p.X + s.Width, p.Y + s.Height);
        public static Point operator -(Point p, Size s) => new Point(p.X - s.Width, p.Y - s.Height);
        public bool Equals(Point o) => X == o.X && Y == o.Y;
        public override bool Equals(object obj) => obj is Point p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public static bool operator ==(Point a, Point b) => a.Equals(b);
        public static bool operator !=(Point a, Point b) => !a.Equals(b);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{X={0} Y={1}}}", X, Y);
    }

    public struct Size : IEquatable<Size>
    {
        public static readonly Size Zero;
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool IsZero => Width == 0 && Height == 0;
        public static Size operator +(Size a, Size b) => new Size(a.Width + b.Width, a.Height + b.Height);
        public static Size operator -(Size a, Size b) => new Size(a.Width - b.Width, a.Height - b.Height);
        public static Size operator *(Size a, double v) => new Size(a.Width * v, a.Height * v);
        public static explicit operator Point(Size s) => new Point(s.Width, s.Height);
        public bool Equals(Size o) => Width == o.Width && Height == o.Height;
        public override bool Equals(object obj) => obj is Size s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(Width, Height);
        public static bool operator ==(Size a, Size b) => a.Equals(b);
        public static bool operator !=(Size a, Size b) => !a.Equals(b);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{Width={0} Height={1}}}", Width, Height);
    }

    public struct SizeRequest
    {
        public SizeRequest(Size request, Size minimum) { Request = request; Minimum = minimum; }
        public SizeRequest(Size request) { Request = request; Minimum = request; }
        public Size Request { get; set; }
        public Size Minimum { get; set; }
    }

    [TypeConverter(typeof(RectangleTypeConverter))]
    public struct Rectangle : IEquatable<Rectangle>
    {
        public static Rectangle Zero = new Rectangle();
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Rectangle(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public Rectangle(Point loc, Size sz) : this(loc.X, loc.Y, sz.Width, sz.Height) { }
        public static Rectangle FromLTRB(double left, double top, double right, double bottom) => new Rectangle(left, top, right - left, bottom - top);
        public double Left { get => X; set => X = value; }
        public double Top { get => Y; set => Y = value; }
        public double Right => X + Width;
        public double Bottom => Y + Height;
        public Point Location { get => new Point(X, Y); set { X = value.X; Y = value.Y; } }
        public Size Size { get => new Size(Width, Height); set { Width = value.Width; Height = value.Height; } }
        public Point Center => new Point(X + Width / 2, Y + Height / 2);
        public bool IsEmpty => Width <= 0 || Height <= 0;
        public bool Contains(Point p) => p.X >= X && p.X < Right && p.Y >= Y && p.Y < Bottom;
        public bool Contains(double x, double y) => Contains(new Point(x, y));
        public bool Contains(Rectangle r) => r.X >= X && r.Right <= Right && r.Y >= Y && r.Bottom <= Bottom;
        public bool IntersectsWith(Rectangle r) => !(r.X > Right || r.Right < X || r.Y > Bottom || r.Bottom < Y);
        public Rectangle Offset(double dx, double dy) => new Rectangle(X + dx, Y + dy, Width, Height);
        public Rectangle Inflate(double w, double h) => new Rectangle(X - w, Y - h, Width + 2 * w, Height + 2 * h);
        public bool Equals(Rectangle o) => X == o.X && Y == o.Y && Width == o.Width && Height == o.Height;
        public override bool Equals(object obj) => obj is Rectangle r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
        public static bool operator ==(Rectangle a, Rectangle b) => a.Equals(b);
        public static bool operator !=(Rectangle a, Rectangle b) => !a.Equals(b);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{X={0} Y={1} Width={2} Height={3}}}", X, Y, Width, Height);
    }

    [Flags] public enum KeyboardFlags { None = 0, CapitalizeSentence = 1, Spellcheck = 2, Suggestions = 4, CapitalizeWord = 8, CapitalizeCharacter = 16, CapitalizeNone = 32, All = -1 }

    [TypeConverter(typeof(KeyboardTypeConverter))]
    public class Keyboard
    {
        readonly string _name;
        internal Keyboard(string name, KeyboardFlags flags = KeyboardFlags.None) { _name = name; Flags = flags; }
        public KeyboardFlags Flags { get; }
        /// <summary>
        /// Every keyboard here is a plain Keyboard, told apart only by reference and by the name
        /// that ToString returns. In Xamarin.Forms, each named keyboard is its own internal
        /// subclass (Keyboard.Chat is a ChatKeyboard, for example), and Create returns a
        /// CustomKeyboard, which is where Flags lives.
        /// </summary>
        public static Keyboard Plain { get; } = new Keyboard("Plain");
        public static Keyboard Default { get; } = new Keyboard("Default");
        public static Keyboard Chat { get; } = new Keyboard("Chat");
        public static Keyboard Email { get; } = new Keyboard("Email");
        public static Keyboard Numeric { get; } = new Keyboard("Numeric");
        public static Keyboard Telephone { get; } = new Keyboard("Telephone");
        public static Keyboard Text { get; } = new Keyboard("Text");
        public static Keyboard Url { get; } = new Keyboard("Url");
        public static Keyboard Create(KeyboardFlags flags) => new Keyboard("Custom", flags);
        public override string ToString() => _name;
    }

    public struct Font
    {
        public string FontFamily { get; private set; }
        public double FontSize { get; private set; }
        public NamedSize NamedSize { get; private set; }
        public FontAttributes FontAttributes { get; private set; }
        public bool IsDefault => FontFamily == null && FontSize == 0 && NamedSize == NamedSize.Default && FontAttributes == FontAttributes.None;
        public static Font Default => default(Font);
        public static Font OfSize(string name, double size) => new Font { FontFamily = name, FontSize = size };
        public static Font SystemFontOfSize(double size) => new Font { FontSize = size };
        public static Font SystemFontOfSize(NamedSize size) => new Font { NamedSize = size };
        public static Font SystemFontOfSize(double size, FontAttributes attributes) => new Font { FontSize = size, FontAttributes = attributes };
        public Font WithSize(double size) => new Font { FontFamily = FontFamily, FontSize = size, FontAttributes = FontAttributes };
        public Font WithAttributes(FontAttributes a) => new Font { FontFamily = FontFamily, FontSize = FontSize, NamedSize = NamedSize, FontAttributes = a };
    }

    [Flags] public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
    public enum NamedSize { Default, Micro, Small, Medium, Large, Body, Header, Title, Subtitle, Caption }
    public enum TextAlignment { Start, Center, End }
    public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }
    public enum TextTransform { None, Default, Lowercase, Uppercase }
    public enum TextDecorations { None = 0, Underline = 1, Strikethrough = 2 }
    public enum TextType { Text, Html }
    public enum StackOrientation { Vertical, Horizontal }
    public enum ScrollOrientation { Vertical, Horizontal, Both, Neither }
    public enum ScrollBarVisibility { Default, Always, Never }
    public enum ScrollToPosition { MakeVisible, Start, Center, End }
    public enum ScrollToMode { Element, Position }
    public enum Aspect { AspectFit, AspectFill, Fill }
    public enum SeparatorVisibility { Default, None }
    public enum ListViewCachingStrategy { RetainElement = 0, RecycleElement = 1, RecycleElementAndDataTemplate = 3 }
    public enum ListViewSelectionMode { None, Single }
    public enum SelectionMode { None, Single, Multiple }
    public enum ItemSizingStrategy { MeasureAllItems, MeasureFirstItem }
    public enum ItemsLayoutOrientation { Vertical, Horizontal }
    public enum ItemsUpdatingScrollMode { KeepItemsInView, KeepScrollOffset, KeepLastItemInView }
    public enum SnapPointsAlignment { Start, Center, End }
    public enum SnapPointsType { None, Mandatory, MandatoryOnSingle }
    public enum GestureStatus { Started, Running, Completed, Canceled }
    [Flags] public enum SwipeDirection { Right = 1, Left = 2, Up = 4, Down = 8 }
    public enum EditorAutoSizeOption { Disabled, TextChanges }
    public enum ReturnType { Default, Done, Go, Next, Search, Send }
    public enum ClearButtonVisibility { Never, WhileEditing }
    [Flags] public enum AbsoluteLayoutFlags { None = 0, XProportional = 1, YProportional = 2, WidthProportional = 4, HeightProportional = 8, PositionProportional = 3, SizeProportional = 12, All = -1 }
    public enum ToolbarItemOrder { Default, Primary, Secondary }
    public enum TableIntent { Menu, Settings, Form, Data }
    public enum TargetIdiom { Unsupported, Phone, Tablet, Desktop, TV, Watch }
    public enum FlowDirection { MatchParent, LeftToRight, RightToLeft }
    public enum KeyboardType { Default }
    public enum WebNavigationEvent { Back = 1, Forward, NewPage, Refresh }
    public enum WebNavigationResult { Success = 1, Cancel, Timeout, Failure }
    public enum DragAndDropAction { Copy, Move }
    public enum DataPackageOperation { None, Copy }
    public enum OSAppTheme { Unspecified, Light, Dark }
    public enum DependencyFetchTarget { GlobalInstance, NewInstance }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum FlexJustify { Start = 1, Center, End, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum FlexAlignItems { Stretch, Center, Start, End }
    public enum FlexAlignContent { Stretch, Center, Start, End, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum FlexAlignSelf { Auto, Stretch, Center, Start, End }
    public enum FlexWrap { NoWrap, Wrap, Reverse }
    public enum FlexPosition { Relative, Absolute }

    [TypeConverter(typeof(FlexBasisTypeConverter))]
    public struct FlexBasis
    {
        public static FlexBasis Auto = new FlexBasis { IsAuto = true };
        public bool IsAuto { get; private set; }
        public bool IsRelative { get; private set; }
        public float Length { get; private set; }
        /// <summary>
        /// There is no range check here, so any length is stored as given. Xamarin.Forms throws
        /// ArgumentException for a negative length or for a relative length above 1.
        /// </summary>
        public FlexBasis(float length, bool isRelative = false) { Length = length; IsRelative = isRelative; IsAuto = false; }
        public static implicit operator FlexBasis(float length) => new FlexBasis(length);
    }
}
