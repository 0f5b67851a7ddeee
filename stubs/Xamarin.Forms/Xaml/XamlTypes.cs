// Stand-in for Xamarin.Forms.Xaml / Xamarin.Forms.Internals: XAML attributes, exception, service interfaces and name scopes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Xaml
{
    [Flags]
    public enum XamlCompilationOptions { Skip = 1 << 0, Compile = 1 << 1 }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) { XamlCompilationOptions = xamlCompilationOptions; }
        public XamlCompilationOptions XamlCompilationOptions { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class XamlFilePathAttribute : Attribute
    {
        public XamlFilePathAttribute([CallerFilePath] string filePath = "") { FilePath = filePath; }
        public string FilePath { get; }
    }

    // Written by the build step (build/Xamarin.Forms.targets) for every .xaml: embedded resource name, project path and x:Class.
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class XamlResourceIdAttribute : Attribute
    {
        public XamlResourceIdAttribute(string resourceId, string path, Type type) { ResourceId = resourceId; Path = path; Type = type; }
        public string ResourceId { get; }
        public string Path { get; }
        public Type Type { get; }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message) { }
        public XamlParseException(string message, IXmlLineInfo xmlInfo, Exception innerException = null)
            : base(Format(message, xmlInfo), innerException) { XmlInfo = xmlInfo; UnformattedMessage = message; }
        internal XamlParseException(string message, IXmlLineInfo xmlInfo, Exception innerException, bool located)
            : base(message, innerException) { XmlInfo = xmlInfo; UnformattedMessage = message; Located = located; }
        public IXmlLineInfo XmlInfo { get; }
        internal string UnformattedMessage { get; }
        internal bool Located { get; }
        static string Format(string message, IXmlLineInfo info)
        {
            return info != null && info.HasLineInfo() ? $"Position {info.LineNumber}:{info.LinePosition}. {message}" : message;
        }
    }

    public interface IMarkupExtension { object ProvideValue(IServiceProvider serviceProvider); }
    public interface IMarkupExtension<out T> : IMarkupExtension { new T ProvideValue(IServiceProvider serviceProvider); }
    public interface IValueProvider { object ProvideValue(IServiceProvider serviceProvider); }
    public interface IProvideValueTarget { object TargetObject { get; } object TargetProperty { get; } }
    public interface IReferenceProvider { object FindByName(string name); }
    public interface IRootObjectProvider { object RootObject { get; } }
    public interface IXmlLineInfoProvider { IXmlLineInfo XmlLineInfo { get; } }
    public interface IXamlTypeResolver
    {
        Type Resolve(string qualifiedTypeName, IServiceProvider serviceProvider = null);
        bool TryResolve(string qualifiedTypeName, out Type type);
    }
}

namespace Xamarin.Forms.Internals
{
    public interface INameScope
    {
        object FindByName(string name);
        void RegisterName(string name, object scopedElement);
        void UnregisterName(string name);
    }

    public class NameScope : INameScope
    {
        /// <summary>
        /// Scopes are kept in a static ConditionalWeakTable keyed by object in this stub, so an
        /// entry lives only as long as its key and no change notification is raised; Xamarin.Forms
        /// instead stores a bindable object's scope in an attached NameScope bindable property read
        /// and written with GetValue and SetValue.
        /// </summary>
        static readonly ConditionalWeakTable<object, INameScope> scopes = new ConditionalWeakTable<object, INameScope>();
        readonly Dictionary<string, object> names = new Dictionary<string, object>();
        internal INameScope Parent { get; set; }

        public static INameScope GetNameScope(BindableObject bindable) { return GetScope(bindable); }
        public static void SetNameScope(BindableObject bindable, INameScope value) { SetScope(bindable, value); }
        internal static INameScope GetScope(object o) { return o != null && scopes.TryGetValue(o, out var s) ? s : null; }
        internal static void SetScope(object o, INameScope value)
        {
            scopes.Remove(o);
            if (value != null) scopes.Add(o, value);
        }

        public object FindByName(string name)
        {
            return names.TryGetValue(name, out var o) ? o : Parent?.FindByName(name);
        }

        public void RegisterName(string name, object scopedElement)
        {
            if (names.ContainsKey(name)) throw new ArgumentException($"An element with the name \"{name}\" already exists in this NameScope");
            names[name] = scopedElement;
        }

        public void UnregisterName(string name) { names.Remove(name); }
    }
}

namespace Xamarin.Forms
{
    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name)
        {
            return Xaml.Extensions.FindByName<T>(element, name);
        }
    }
}
