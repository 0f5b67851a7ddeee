// Stand-in for Xamarin.Forms: Page, ContentPage, NavigationPage, Application, INavigation (stack + modal stack with OnAppearing/OnDisappearing) and the alert hub.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;
using Xamarin.Forms.PlatformConfiguration;

namespace Xamarin.Forms
{
    public interface INavigation
    {
        IReadOnlyList<Page> ModalStack { get; }
        IReadOnlyList<Page> NavigationStack { get; }
        void InsertPageBefore(Page page, Page before);
        Task<Page> PopAsync();
        Task<Page> PopAsync(bool animated);
        Task<Page> PopModalAsync();
        Task<Page> PopModalAsync(bool animated);
        Task PopToRootAsync();
        Task PopToRootAsync(bool animated);
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task PushModalAsync(Page page);
        Task PushModalAsync(Page page, bool animated);
        void RemovePage(Page page);
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Page page) { Page = page ?? throw new ArgumentNullException(nameof(page)); }
        public Page Page { get; }
    }
    public class ModalEventArgs : EventArgs { public ModalEventArgs(Page modal) { Modal = modal; } public Page Modal { get; } }
    public class ModalPushedEventArgs : ModalEventArgs { public ModalPushedEventArgs(Page modal) : base(modal) { } }
    public class ModalPoppedEventArgs : ModalEventArgs { public ModalPoppedEventArgs(Page modal) : base(modal) { } }
    public class ModalPushingEventArgs : ModalEventArgs { public ModalPushingEventArgs(Page modal) : base(modal) { } }
    public class ModalPoppingEventArgs : ModalEventArgs { public ModalPoppingEventArgs(Page modal) : base(modal) { } public bool Cancel { get; set; } }

    // The navigation seen from one element: its NavigationPage (if any) for the stack, the application's modal stack.
    internal sealed class NavigationImpl : INavigation
    {
        readonly Page _page;
        readonly NavigationPage _nav;
        NavigationImpl(Page page, NavigationPage nav) { _page = page; _nav = nav; }
        internal static NavigationImpl For(Element e)
        {
            Page page = null;
            for (var x = e; x != null; x = x.Parent) if (x is Page p) { page = p; break; }
            NavigationPage nav = null;
            for (var x = (Element)page; x != null; x = x.Parent)
            {
                if (x is NavigationPage np) { nav = np; break; }
                if (x != page && x is Page) break;
            }
            return new NavigationImpl(page, nav);
        }
        static readonly List<Page> s_noAppModals = new List<Page>();
        internal static List<Page> Modals => Application.Current?.ModalPages ?? s_noAppModals;

        public IReadOnlyList<Page> ModalStack => Modals.ToList();
        public IReadOnlyList<Page> NavigationStack => _nav?.Stack.ToList() ?? new List<Page>();
        NavigationPage Nav => _nav ?? throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
        public void InsertPageBefore(Page page, Page before) => Nav.InsertPageBefore(page, before);
        public Task<Page> PopAsync() => PopAsync(true);
        public Task<Page> PopAsync(bool animated) => Nav.PopAsync(animated);
        public Task<Page> PopModalAsync() => PopModalAsync(true);
        public Task<Page> PopModalAsync(bool animated)
        {
            var app = Application.Current;
            if (app != null) return Task.FromResult(app.PopModal());
            if (s_noAppModals.Count == 0) throw new InvalidOperationException("Can't pop modal without any modals pushed");
            var top = s_noAppModals[s_noAppModals.Count - 1];
            s_noAppModals.RemoveAt(s_noAppModals.Count - 1);
            top.SendDisappearing();
            return Task.FromResult(top);
        }
        public Task PopToRootAsync() => PopToRootAsync(true);
        public Task PopToRootAsync(bool animated) => Nav.PopToRootAsync(animated);
        public Task PushAsync(Page page) => PushAsync(page, true);
        public Task PushAsync(Page page, bool animated) => Nav.PushAsync(page, animated);
        public Task PushModalAsync(Page page) => PushModalAsync(page, true);
        public Task PushModalAsync(Page page, bool animated)
        {
            if (page == null) throw new ArgumentNullException(nameof(page));
            var app = Application.Current;
            if (app != null) app.PushModal(page);
            else { s_noAppModals.Add(page); page.SendAppearing(); }
            return Task.CompletedTask;
        }
        public void RemovePage(Page page) => Nav.RemovePage(page);
    }

    public class Page : VisualElement, IElementConfiguration<Page>
    {
        public const string BusySetSignalName = "Xamarin.BusySet";
        public const string AlertSignalName = "Xamarin.SendAlert";
        public const string ActionSheetSignalName = "Xamarin.ShowActionSheet";
        public static readonly BindableProperty TitleProperty = BP.Make<Page, string>(nameof(Title));
        public static readonly BindableProperty IconImageSourceProperty = BP.Make<Page, ImageSource>(nameof(IconImageSource));
        public static readonly BindableProperty BackgroundImageSourceProperty = BP.Make<Page, ImageSource>(nameof(BackgroundImageSource));
        public static readonly BindableProperty IsBusyProperty = BP.Make<Page, bool>(nameof(IsBusy), false);
        public static readonly BindableProperty PaddingProperty = BP.Make<Page, Thickness>(nameof(Padding), default(Thickness));
        readonly ObservableCollection<ToolbarItem> _toolbar = new ObservableCollection<ToolbarItem>();
        readonly Dictionary<Type, object> _platformConfigs = new Dictionary<Type, object>();
        bool _appeared;

        public Page()
        {
            _toolbar.CollectionChanged += (s, e) =>
            {
                foreach (ToolbarItem o in e.OldItems ?? new ToolbarItem[0]) RemoveExtra(o);
                foreach (ToolbarItem n in e.NewItems ?? new ToolbarItem[0]) AddExtra(n);
            };
        }
        public string Title { get => Get<string>(TitleProperty); set => SetValue(TitleProperty, value); }
        public ImageSource IconImageSource { get => Get<ImageSource>(IconImageSourceProperty); set => SetValue(IconImageSourceProperty, value); }
        [Obsolete] public FileImageSource Icon { get => IconImageSource as FileImageSource; set => IconImageSource = value; }
        public ImageSource BackgroundImageSource { get => Get<ImageSource>(BackgroundImageSourceProperty); set => SetValue(BackgroundImageSourceProperty, value); }
        /// <summary>
        /// Setting IsBusy only stores the value in this stub. Xamarin.Forms also sends a
        /// BusySetSignalName message through MessagingCenter when the value changes on a page that
        /// has appeared.
        /// </summary>
        public bool IsBusy { get => Get<bool>(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
        public Thickness Padding { get => Get<Thickness>(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public IList<ToolbarItem> ToolbarItems => _toolbar;
        public Rectangle ContainerArea { get; set; }
        public bool IgnoresContainerArea { get; set; }
        /// <summary>True between SendAppearing and SendDisappearing.</summary>
        public bool IsAppearing => _appeared;

        public event EventHandler Appearing, Disappearing, LayoutChanged;

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }
        protected virtual bool OnBackButtonPressed() => false;
        public bool SendBackButtonPressed() => OnBackButtonPressed();

        /// <summary>The page is shown: the first time it also gets the screen size (Device.Info.ScaledScreenSize) through Layout/OnSizeAllocated.</summary>
        public void SendAppearing()
        {
            if (_appeared) return;
            _appeared = true;
            if (Width < 0) { var s = Device.Info.ScaledScreenSize; Layout(new Rectangle(0, 0, s.Width, s.Height)); }
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
            Application.Current?.RaisePageAppearing(this);
            foreach (var p in ShownChildren()) p.SendAppearing();
        }
        public void SendDisappearing()
        {
            if (!_appeared) return;
            foreach (var p in ShownChildren()) p.SendDisappearing();
            _appeared = false;
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
            Application.Current?.RaisePageDisappearing(this);
        }
        internal virtual IEnumerable<Page> ShownChildren() => Enumerable.Empty<Page>();

        /// <summary>
        /// Alerts, action sheets and prompts are queued on AlertHub.Pending rather than sent as
        /// MessagingCenter messages under AlertSignalName, ActionSheetSignalName or the prompt
        /// signal as Xamarin.Forms does. Nothing appears on screen, and the returned task stays
        /// incomplete until something calls AlertRequest.Answer.
        /// </summary>
        public Task DisplayAlert(string title, string message, string cancel) => AlertHub.Ask(new AlertRequest(this, AlertKind.Alert, title, message, null, cancel, null, null));
        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            var answer = await AlertHub.Ask(new AlertRequest(this, AlertKind.Alert, title, message, accept, cancel, null, null));
            return accept != null && answer == accept;
        }
        /// <summary>
        /// The flowDirection argument is ignored in this stub, and the call forwards to the
        /// overload without it.
        /// </summary>
        public Task DisplayAlert(string title, string message, string cancel, FlowDirection flowDirection) => DisplayAlert(title, message, cancel);
        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel, FlowDirection flowDirection) => DisplayAlert(title, message, accept, cancel);
        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
            => AlertHub.Ask(new AlertRequest(this, AlertKind.ActionSheet, title, null, null, cancel, destruction, buttons));
        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, FlowDirection flowDirection, params string[] buttons) => DisplayActionSheet(title, cancel, destruction, buttons);
        public Task<string> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "Cancel", string placeholder = null, int maxLength = -1, Keyboard keyboard = default(Keyboard), string initialValue = "")
            => AlertHub.Ask(new AlertRequest(this, AlertKind.Prompt, title, message, accept, cancel, null, null) { Placeholder = placeholder, MaxLength = maxLength, Keyboard = keyboard ?? Keyboard.Default, InitialValue = initialValue });

        /// <summary>
        /// This stub only raises LayoutChanged. Xamarin.Forms also re-allocates the page's size and
        /// lays out its children again.
        /// </summary>
        public void ForceLayout() => LayoutChanged?.Invoke(this, EventArgs.Empty);
        protected virtual void LayoutChildren(double x, double y, double width, double height) { }
        protected virtual void OnChildMeasureInvalidated(object sender, EventArgs e) { }
        /// <summary>
        /// UpdateChildrenLayout has an empty body in this stub, so children are never laid out. In
        /// Xamarin.Forms it runs LayoutChildren over the container area.
        /// </summary>
        protected void UpdateChildrenLayout() { }

        public IPlatformElementConfiguration<T, Page> On<T>() where T : IConfigPlatform
        {
            if (!_platformConfigs.TryGetValue(typeof(T), out object c)) _platformConfigs[typeof(T)] = c = new PlatformConfigurationRegistry<T, Page>(this);
            return (IPlatformElementConfiguration<T, Page>)c;
        }
    }

    public class TemplatedPage : Page, ITemplatedHost
    {
        public static readonly BindableProperty ControlTemplateProperty = BindableProperty.Create(nameof(ControlTemplate), typeof(ControlTemplate), typeof(TemplatedPage), null,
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
    public class ContentPage : TemplatedPage
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage), null,
            propertyChanged: (b, o, n) => ((ContentPage)b).UpdateVisibleChildren());
        public View Content { get => Get<View>(ContentProperty); set => SetValue(ContentProperty, value); }
        internal override void UpdateVisibleChildren() => TemplateHost.SetChildren(this, TemplateRoot == null ? Content : null);
        protected override void OnBindingContextChanged() { base.OnBindingContextChanged(); if (TemplateRoot != null && Content != null) SetInheritedBindingContext(Content, BindingContext); }
    }

    public class NavigationPage : Page, IPageContainer<Page>
    {
        public static readonly BindableProperty BackButtonTitleProperty = BindableProperty.CreateAttached("BackButtonTitle", typeof(string), typeof(Page), null);
        public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(Page), true);
        public static readonly BindableProperty HasBackButtonProperty = BindableProperty.CreateAttached("HasBackButton", typeof(bool), typeof(NavigationPage), true);
        public static readonly BindableProperty TitleIconImageSourceProperty = BindableProperty.CreateAttached("TitleIconImageSource", typeof(ImageSource), typeof(NavigationPage), null);
        public static readonly BindableProperty TitleViewProperty = BindableProperty.CreateAttached("TitleView", typeof(View), typeof(NavigationPage), null);
        public static readonly BindableProperty IconColorProperty = BindableProperty.CreateAttached("IconColor", typeof(Color), typeof(Page), Color.Default);
        public static readonly BindableProperty BarBackgroundColorProperty = BP.Make<NavigationPage, Color>(nameof(BarBackgroundColor), Color.Default);
        public static readonly BindableProperty BarBackgroundProperty = BP.Make<NavigationPage, Brush>(nameof(BarBackground));
        public static readonly BindableProperty BarTextColorProperty = BP.Make<NavigationPage, Color>(nameof(BarTextColor), Color.Default);
        static readonly BindablePropertyKey CurrentPagePropertyKey = BP.ReadOnly<NavigationPage, Page>(nameof(CurrentPage));
        public static readonly BindableProperty CurrentPageProperty = CurrentPagePropertyKey.BindableProperty;
        static readonly BindablePropertyKey RootPagePropertyKey = BP.ReadOnly<NavigationPage, Page>(nameof(RootPage));
        public static readonly BindableProperty RootPageProperty = RootPagePropertyKey.BindableProperty;
        internal readonly List<Page> Stack = new List<Page>();

        public NavigationPage() { }
        public NavigationPage(Page root) { if (root == null) throw new ArgumentNullException(nameof(root)); Add(root); }

        public static string GetBackButtonTitle(BindableObject page) => (string)page.GetValue(BackButtonTitleProperty);
        public static void SetBackButtonTitle(BindableObject page, string value) => page.SetValue(BackButtonTitleProperty, value);
        public static bool GetHasNavigationBar(BindableObject page) => (bool)page.GetValue(HasNavigationBarProperty);
        public static void SetHasNavigationBar(BindableObject page, bool value) => page.SetValue(HasNavigationBarProperty, value);
        public static bool GetHasBackButton(Page page) => (bool)page.GetValue(HasBackButtonProperty);
        public static void SetHasBackButton(Page page, bool value) => page.SetValue(HasBackButtonProperty, value);
        public static ImageSource GetTitleIconImageSource(BindableObject b) => (ImageSource)b.GetValue(TitleIconImageSourceProperty);
        public static void SetTitleIconImageSource(BindableObject b, ImageSource value) => b.SetValue(TitleIconImageSourceProperty, value);
        public static View GetTitleView(BindableObject b) => (View)b.GetValue(TitleViewProperty);
        public static void SetTitleView(BindableObject b, View value) => b.SetValue(TitleViewProperty, value);
        public static Color GetIconColor(BindableObject b) => (Color)b.GetValue(IconColorProperty);
        public static void SetIconColor(BindableObject b, Color value) => b.SetValue(IconColorProperty, value);

        public Color BarBackgroundColor { get => Get<Color>(BarBackgroundColorProperty); set => SetValue(BarBackgroundColorProperty, value); }
        public Brush BarBackground { get => Get<Brush>(BarBackgroundProperty); set => SetValue(BarBackgroundProperty, value); }
        public Color BarTextColor { get => Get<Color>(BarTextColorProperty); set => SetValue(BarTextColorProperty, value); }
        public Page CurrentPage => Get<Page>(CurrentPageProperty);
        public Page RootPage => Get<Page>(RootPageProperty);
        public int StackDepth => Stack.Count;

        public event EventHandler<NavigationEventArgs> Pushed, Popped, PoppedToRoot;
        internal override IEnumerable<Page> ShownChildren() => CurrentPage == null ? Enumerable.Empty<Page>() : new[] { CurrentPage };

        void Add(Page page)
        {
            if (Stack.Contains(page)) throw new InvalidOperationException("Page must not already be in the navigation stack");
            Stack.Add(page);
            ShowTop(page);
        }
        // The top page is the one visible child; the others stay children (Parent, context, resources) in the background list.
        void ShowTop(Page page)
        {
            var old = CurrentPage;
            if (old != null && old != page && InternalChildren.Remove(old) && Stack.Contains(old)) Extras.Add(old);
            if (page != null)
            {
                Extras.Remove(page);
                if (page.Parent == this) { if (!InternalChildren.Contains(page)) InternalChildren.Add(page); }
                else AddLogicalChild(page);
            }
            SetValue(CurrentPagePropertyKey, page);
            SetValue(RootPagePropertyKey, Stack.FirstOrDefault());
        }
        void Drop(Page page)
        {
            Stack.Remove(page);
            Extras.Remove(page);
            if (InternalChildren.Contains(page)) RemoveLogicalChild(page);
            else if (page.Parent == this) page.Parent = null;
        }

        public Task PushAsync(Page page) => PushAsync(page, true);
        /// <summary>
        /// The animated flag is ignored, and the returned task is already complete. Disappearing
        /// and appearing happen synchronously inside the call, whereas in Xamarin.Forms the task
        /// completes only after the platform has carried out the push.
        /// </summary>
        public Task PushAsync(Page page, bool animated)
        {
            if (page == null) throw new ArgumentNullException(nameof(page));
            var old = CurrentPage;
            if (IsAppearing) old?.SendDisappearing();
            Add(page);
            if (IsAppearing) page.SendAppearing();
            Pushed?.Invoke(this, new NavigationEventArgs(page));
            return Task.CompletedTask;
        }
        public Task<Page> PopAsync() => PopAsync(true);
        /// <summary>
        /// As with PushAsync, animated is ignored and the result is available at once, instead of
        /// after the platform finishes the pop.
        /// </summary>
        public Task<Page> PopAsync(bool animated)
        {
            if (Stack.Count <= 1) return Task.FromResult<Page>(null);
            var top = Stack[Stack.Count - 1];
            if (IsAppearing) top.SendDisappearing();
            Drop(top);
            ShowTop(Stack[Stack.Count - 1]);
            if (IsAppearing) CurrentPage.SendAppearing();
            Popped?.Invoke(this, new NavigationEventArgs(top));
            return Task.FromResult(top);
        }
        public Task PopToRootAsync() => PopToRootAsync(true);
        public Task PopToRootAsync(bool animated)
        {
            if (Stack.Count <= 1) return Task.CompletedTask;
            if (IsAppearing) CurrentPage.SendDisappearing();
            foreach (var p in Stack.Skip(1).Reverse().ToList()) Drop(p);
            ShowTop(Stack[0]);
            if (IsAppearing) CurrentPage.SendAppearing();
            PoppedToRoot?.Invoke(this, new NavigationEventArgs(Stack[0]));
            return Task.CompletedTask;
        }
        public void InsertPageBefore(Page page, Page before)
        {
            int i = Stack.IndexOf(before);
            if (i < 0) throw new ArgumentException("before must be a child of the NavigationPage", nameof(before));
            if (Stack.Contains(page)) throw new ArgumentException("Cannot insert page which is already in the navigation stack");
            Stack.Insert(i, page);
            Extras.Add(page);
            page.Parent = this;
            SetValue(RootPagePropertyKey, Stack[0]);
        }
        public void RemovePage(Page page)
        {
            if (!Stack.Contains(page)) throw new ArgumentException("Page to remove must be contained on this Navigation Page");
            if (page == CurrentPage) { PopAsync(false); return; }
            if (Stack.Count <= 1) throw new InvalidOperationException("Cannot remove root page when it is also the currently displayed page.");
            Drop(page);
            SetValue(RootPagePropertyKey, Stack[0]);
        }
        protected override bool OnBackButtonPressed()
        {
            if (CurrentPage != null && CurrentPage.SendBackButtonPressed()) return true;
            if (Stack.Count > 1) { PopAsync(); return true; }
            return base.OnBackButtonPressed();
        }
    }

    public interface IPageContainer<out T> where T : Page { T CurrentPage { get; } }

    public class Application : Element, IResourcesProvider, IElementConfiguration<Application>
    {
        static Application s_current;
        ResourceDictionary _resources;
        Page _mainPage;
        bool _started;
        internal readonly List<Page> ModalPages = new List<Page>();
        readonly Dictionary<Type, object> _platformConfigs = new Dictionary<Type, object>();

        public Application() { Current = this; }
        public static Application Current { get => s_current; set => s_current = value; }
        public static void SetCurrentApplication(Application value) => Current = value;

        public Page MainPage
        {
            get => _mainPage;
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                if (_mainPage == value) return;
                OnPropertyChanging();
                var old = _mainPage;
                foreach (var m in ModalPages.ToList()) { m.SendDisappearing(); ModalPages.Remove(m); RemoveExtra(m); }
                old?.SendDisappearing();
                if (old != null) RemoveLogicalChild(old);
                _mainPage = value;
                AddLogicalChild(value);
                if (_started) value.SendAppearing();
                OnPropertyChanged();
            }
        }
        /// <summary>The page on screen: the top modal page, else MainPage.</summary>
        public Page TopPage => ModalPages.Count > 0 ? ModalPages[ModalPages.Count - 1] : _mainPage;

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
                OnPropertyChanging();
                if (_resources != null) _resources.ValuesChanged -= OnResourcesChanged;
                _resources = value;
                if (_resources != null) _resources.ValuesChanged += OnResourcesChanged;
                OnResourcesChanged(this, EventArgs.Empty);
                OnPropertyChanged();
            }
        }
        void OnResourcesChanged(object sender, EventArgs e) => ResourcesChanged();

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        /// <summary>
        /// This stub returns a completed task and saves nothing. Xamarin.Forms writes the
        /// Properties dictionary to the device's storage so it survives a restart.
        /// </summary>
        public Task SavePropertiesAsync() => Task.CompletedTask;
        public OSAppTheme UserAppTheme { get; set; }
        /// <summary>
        /// When UserAppTheme is Unspecified, this stub always reports Light. Xamarin.Forms reports
        /// the theme the operating system is using.
        /// </summary>
        public OSAppTheme RequestedTheme => UserAppTheme == OSAppTheme.Unspecified ? OSAppTheme.Light : UserAppTheme;
        public event EventHandler<AppThemeChangedEventArgs> RequestedThemeChanged;
        public event EventHandler<ModalPushedEventArgs> ModalPushed;
        public event EventHandler<ModalPoppedEventArgs> ModalPopped;
        public event EventHandler<ModalPushingEventArgs> ModalPushing;
        public event EventHandler<ModalPoppingEventArgs> ModalPopping;
        public event EventHandler<Page> PageAppearing, PageDisappearing;
        internal void RaisePageAppearing(Page p) => PageAppearing?.Invoke(this, p);
        internal void RaisePageDisappearing(Page p) => PageDisappearing?.Invoke(this, p);

        protected virtual void OnStart() { }
        protected virtual void OnSleep() { }
        protected virtual void OnResume() { }
        protected virtual void OnAppLinkRequestReceived(Uri uri) { }
        /// <summary>Host hooks (as the platform calls them): start shows the top page (OnAppearing), sleep/resume call OnSleep/OnResume.</summary>
        public void SendStart()
        {
            OnStart();
            _started = true;
            _mainPage?.SendAppearing();
            foreach (var m in ModalPages.ToList()) m.SendAppearing();
        }
        public void SendSleep() => OnSleep();
        public void SendResume() { Current = this; OnResume(); }
        public void SendOnAppLinkRequestReceived(Uri uri) => OnAppLinkRequestReceived(uri);
        public bool IsStarted => _started;

        internal void PushModal(Page page)
        {
            if (ModalPages.Contains(page)) throw new InvalidOperationException("The page is already in the modal stack");
            ModalPushing?.Invoke(this, new ModalPushingEventArgs(page));
            var prev = TopPage;
            if (_started) prev?.SendDisappearing();
            ModalPages.Add(page);
            AddExtra(page);
            if (_started) page.SendAppearing();
            ModalPushed?.Invoke(this, new ModalPushedEventArgs(page));
        }
        internal Page PopModal()
        {
            if (ModalPages.Count == 0) throw new InvalidOperationException("Can't pop modal without any modals pushed");
            var top = ModalPages[ModalPages.Count - 1];
            var args = new ModalPoppingEventArgs(top);
            ModalPopping?.Invoke(this, args);
            if (args.Cancel) return null;
            top.SendDisappearing();
            ModalPages.Remove(top);
            RemoveExtra(top);
            if (_started) TopPage?.SendAppearing();
            ModalPopped?.Invoke(this, new ModalPoppedEventArgs(top));
            return top;
        }

        public IPlatformElementConfiguration<T, Application> On<T>() where T : IConfigPlatform
        {
            if (!_platformConfigs.TryGetValue(typeof(T), out object c)) _platformConfigs[typeof(T)] = c = new PlatformConfigurationRegistry<T, Application>(this);
            return (IPlatformElementConfiguration<T, Application>)c;
        }
    }

    public class AppThemeChangedEventArgs : EventArgs
    {
        public AppThemeChangedEventArgs(OSAppTheme appTheme) { RequestedTheme = appTheme; }
        public OSAppTheme RequestedTheme { get; }
    }
}

namespace Xamarin.Forms.Internals
{
    public enum AlertKind { Alert, ActionSheet, Prompt }

    /// <summary>One question on screen (DisplayAlert / DisplayActionSheet / DisplayPromptAsync), waiting for Answer.</summary>
    public sealed class AlertRequest
    {
        readonly TaskCompletionSource<string> _tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        internal AlertRequest(Page page, AlertKind kind, string title, string message, string accept, string cancel, string destruction, string[] others)
        {
            Page = page; Kind = kind; Title = title; Message = message; Accept = accept; Cancel = cancel; Destruction = destruction;
            var b = new List<string>();
            if (accept != null) b.Add(accept);
            if (cancel != null) b.Add(cancel);
            if (destruction != null) b.Add(destruction);
            if (others != null) b.AddRange(others.Where(o => o != null));
            Buttons = b;
        }
        public Page Page { get; }
        public AlertKind Kind { get; }
        public string Title { get; }
        public string Message { get; }
        public string Accept { get; }
        public string Cancel { get; }
        public string Destruction { get; }
        /// <summary>accept, cancel, destruction, then the other buttons (those given).</summary>
        public IReadOnlyList<string> Buttons { get; }
        public string Placeholder { get; internal set; }
        public string InitialValue { get; internal set; }
        public int MaxLength { get; internal set; } = -1;
        public Keyboard Keyboard { get; internal set; }
        public Task<string> Task => _tcs.Task;
        public bool IsAnswered => _tcs.Task.IsCompleted;
        /// <summary>The person's answer: a button text (alert, action sheet), the typed text (prompt), or null (dismissed / prompt cancelled).</summary>
        public void Answer(string answer)
        {
            lock (AlertHub.Pending) AlertHub.Pending.Remove(this);
            _tcs.TrySetResult(answer);
        }
    }

    /// <summary>Questions the app asks the person; the device (or a test) reads Pending and calls AlertRequest.Answer.</summary>
    public static class AlertHub
    {
        public static ObservableCollection<AlertRequest> Pending { get; } = new ObservableCollection<AlertRequest>();
        internal static Task<string> Ask(AlertRequest request)
        {
            lock (Pending) Pending.Add(request);
            return request.Task;
        }
    }
}
