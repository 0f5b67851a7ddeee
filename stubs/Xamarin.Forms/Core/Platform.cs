// Stand-in for Xamarin.Forms: platform-specifics (On<T>(), Android soft-input mode, iOS safe area) - values are kept, nothing else happens.
using System;
using System.Collections.Generic;

namespace Xamarin.Forms
{
    public interface IConfigPlatform { }
    public interface IConfigElement<out T> where T : Element { T Element { get; } }
    public interface IPlatformElementConfiguration<out TPlatform, out TElement> : IConfigElement<TElement> where TPlatform : IConfigPlatform where TElement : Element { }
    public interface IElementConfiguration<out TElement> where TElement : Element
    {
        IPlatformElementConfiguration<T, TElement> On<T>() where T : IConfigPlatform;
    }
    public class PlatformConfigurationRegistry<TPlatform, TElement> : IPlatformElementConfiguration<TPlatform, TElement> where TPlatform : IConfigPlatform where TElement : Element
    {
        public PlatformConfigurationRegistry(TElement element) { Element = element; }
        public TElement Element { get; }
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    public sealed class Android : IConfigPlatform { }
    public sealed class iOS : IConfigPlatform { }
    public sealed class Windows : IConfigPlatform { }
    public sealed class macOS : IConfigPlatform { }
    public sealed class Tizen : IConfigPlatform { }
    public sealed class GTK : IConfigPlatform { }
}

namespace Xamarin.Forms.PlatformConfiguration.AndroidSpecific
{
    using FormsElement = Xamarin.Forms.Application;
    public enum WindowSoftInputModeAdjust { Pan, Resize, Unspecified }
    public static class Application
    {
        public static readonly BindableProperty WindowSoftInputModeAdjustProperty = BindableProperty.Create("WindowSoftInputModeAdjust", typeof(WindowSoftInputModeAdjust), typeof(Application), WindowSoftInputModeAdjust.Pan);
        public static WindowSoftInputModeAdjust GetWindowSoftInputModeAdjust(BindableObject element) => (WindowSoftInputModeAdjust)element.GetValue(WindowSoftInputModeAdjustProperty);
        public static void SetWindowSoftInputModeAdjust(BindableObject element, WindowSoftInputModeAdjust value) => element.SetValue(WindowSoftInputModeAdjustProperty, value);
        public static WindowSoftInputModeAdjust GetWindowSoftInputModeAdjust(this IPlatformElementConfiguration<Android, FormsElement> config) => GetWindowSoftInputModeAdjust(config.Element);
        public static IPlatformElementConfiguration<Android, FormsElement> UseWindowSoftInputModeAdjust(this IPlatformElementConfiguration<Android, FormsElement> config, WindowSoftInputModeAdjust value)
        {
            SetWindowSoftInputModeAdjust(config.Element, value);
            return config;
        }
    }
}

namespace Xamarin.Forms.PlatformConfiguration.iOSSpecific
{
    using FormsElement = Xamarin.Forms.Page;
    public static class Page
    {
        public static readonly BindableProperty UseSafeAreaProperty = BindableProperty.Create("UseSafeArea", typeof(bool), typeof(Page), false);
        /// <summary>
        /// Nothing in this file writes through this key, so SafeAreaInsets reads as
        /// default(Thickness), with all four sides 0. On iOS, Xamarin.Forms fills the insets from
        /// the device's safe area when the page is laid out.
        /// </summary>
        static readonly BindablePropertyKey SafeAreaInsetsPropertyKey = BindableProperty.CreateReadOnly("SafeAreaInsets", typeof(Thickness), typeof(Page), default(Thickness));
        public static readonly BindableProperty SafeAreaInsetsProperty = SafeAreaInsetsPropertyKey.BindableProperty;
        public static bool GetUseSafeArea(BindableObject element) => (bool)element.GetValue(UseSafeAreaProperty);
        public static void SetUseSafeArea(BindableObject element, bool value) => element.SetValue(UseSafeAreaProperty, value);
        public static IPlatformElementConfiguration<iOS, FormsElement> SetUseSafeArea(this IPlatformElementConfiguration<iOS, FormsElement> config, bool value) { SetUseSafeArea(config.Element, value); return config; }
        public static bool UsingSafeArea(this IPlatformElementConfiguration<iOS, FormsElement> config) => GetUseSafeArea(config.Element);
        public static Thickness SafeAreaInsets(this IPlatformElementConfiguration<iOS, FormsElement> config) => (Thickness)config.Element.GetValue(SafeAreaInsetsProperty);
    }
}

namespace Xamarin.Forms.PlatformConfiguration.TizenSpecific
{
    public static class FontWeight
    {
        /// <summary>
        /// Only Normal and Bold are defined in this stub. Xamarin.Forms' TizenSpecific.FontWeight
        /// also has more weight names, such as Thin, Light and Medium.
        /// </summary>
        public const string Normal = "normal", Bold = "bold";
    }
}

namespace Xamarin.Forms
{
    public class AutomationProperties
    {
        public static readonly BindableProperty HelpTextProperty = BindableProperty.Create("HelpText", typeof(string), typeof(AutomationProperties), null);
        public static readonly BindableProperty IsInAccessibleTreeProperty = BindableProperty.Create("IsInAccessibleTree", typeof(bool?), typeof(AutomationProperties), null);
        public static readonly BindableProperty LabeledByProperty = BindableProperty.Create("LabeledBy", typeof(VisualElement), typeof(AutomationProperties), null);
        public static readonly BindableProperty NameProperty = BindableProperty.Create("Name", typeof(string), typeof(AutomationProperties), null);
        public static string GetHelpText(BindableObject bindable) => (string)bindable.GetValue(HelpTextProperty);
        public static void SetHelpText(BindableObject bindable, string value) => bindable.SetValue(HelpTextProperty, value);
        public static bool? GetIsInAccessibleTree(BindableObject bindable) => (bool?)bindable.GetValue(IsInAccessibleTreeProperty);
        public static void SetIsInAccessibleTree(BindableObject bindable, bool? value) => bindable.SetValue(IsInAccessibleTreeProperty, value);
        public static VisualElement GetLabeledBy(BindableObject bindable) => (VisualElement)bindable.GetValue(LabeledByProperty);
        public static void SetLabeledBy(BindableObject bindable, VisualElement value) => bindable.SetValue(LabeledByProperty, value);
        public static string GetName(BindableObject bindable) => (string)bindable.GetValue(NameProperty);
        public static void SetName(BindableObject bindable, string value) => bindable.SetValue(NameProperty, value);
    }
}
