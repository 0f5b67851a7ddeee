/*
 * Base page for module screens: it hides the navigation bar, pads the top by the device's dead
 * screen space, sets the keyboard mode, and routes the native back button to view model commands.
 * Static helpers push and pop pages on the application's main navigation stack. They share one
 * static flag, IsAlreadyPushing, so overlapping navigation calls are refused or delayed. After
 * each push or pop, the helpers call virtual lifecycle hooks on whichever ModulePage is then on
 * top, and subclasses override those hooks.
 */
using PrisaRo.Dependencies;
using PrisaRo.Modules.AnlageDetails;
using PrisaRo.Modules.KarteikarteEdit;
using PrisaRo.Modules.ModuleSelection;
using PrisaRo.Modules.Login;
using PrisaRo.Modules.TeamSelection;
using PrisaRo.Overlays;
using PrisaRo.Selectables;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using System.Diagnostics;
using Xamarin.Forms.Xaml;
using Application = Xamarin.Forms.Application;
namespace PrisaRo.Modules.ModuleTemplate
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ModulePage : ContentPage, IOverlayDelegate
    {
        public bool NativeBackAllowed { get; set; } = true;
        /// <summary>
        /// Changing this value runs KeyboardViewModeChanged, which sets the Android soft input mode
        /// on Application.Current, so the mode applies app-wide rather than only to this page.
        /// </summary>
        readonly BindableProperty KeyboardViewModeProperty = BindableProperty.Create(nameof(KeyboardViewMode),
                                                                                     typeof(Enums.KeyboardViewMode),
                                                                                     typeof(ModulePage),
                                                                                     propertyChanged: KeyboardViewModeChanged);
        /// <summary>
        /// Backing store for iOSKeyboardMargin; it has no change callback, so setting it only
        /// updates the value seen by bindings.
        /// </summary>
        private readonly BindableProperty iOSKeyboardMarginProperty = BindableProperty.Create(nameof(iOSKeyboardMargin),
                                                                                              typeof(Thickness),
                                                                                              typeof(ModulePage));
        public ModulePage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            KeyboardViewMode = Enums.KeyboardViewMode.Overlay;
            // The callback is called explicitly so the Android input mode is applied even when
            // setting Overlay above did not count as a value change; null arguments are fine
            // because the callback reads the page's own property.
            KeyboardViewModeChanged(this, null, null);
            // The navigation bar is hidden, so the page's top padding is set to the space the
            // device reports as unusable, keeping content below it.
            var deadScreenSpace = DependencyService.Get<IDeviceSpecificProperties>().GetTopDeadScreenSpace();
            this.Padding = new Thickness(0, deadScreenSpace, 0, 0);
            InitializeComponent();
            Tools.OnlineLog(GetType().Name);
        }

        public Enums.KeyboardViewMode KeyboardViewMode
        {
            get => (Enums.KeyboardViewMode)GetValue(KeyboardViewModeProperty);
            set => SetValue(KeyboardViewModeProperty, value);
        }

        /// <summary>
        /// Overlay maps to Pan and every other mode maps to Resize.
        /// </summary>
        private static void KeyboardViewModeChanged(BindableObject bindable,
                                                    object oldValue,
                                                    object newValue)
        {
            Xamarin.Forms.Application.Current.On<Xamarin.Forms.PlatformConfiguration.Android>().UseWindowSoftInputModeAdjust(
                ((ModulePage)bindable).KeyboardViewMode == Enums.KeyboardViewMode.Overlay ? WindowSoftInputModeAdjust.Pan : WindowSoftInputModeAdjust.Resize
            );
        }
        public Thickness iOSKeyboardMargin
        {
            get => (Thickness)GetValue(iOSKeyboardMarginProperty);
            set => SetValue(iOSKeyboardMarginProperty, value);
        }

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(ModulePage), propertyChanged: null);
        public event EventHandler<EventArgs> Tapped;

        //PushAsync nur EINMAL (animiert) ausfuehren!
        public static bool IsAlreadyPushing { get; private set; }

        /// <summary>
        /// Returns false without navigating while the flag is held. Otherwise it pushes the page,
        /// runs OnPush and then OnAppearingAfterPushOrPop on the new top page, and returns true. On
        /// an exception the flag is cleared at once and the exception is rethrown, so a failed push
        /// does not block later navigation.
        /// </summary>
        public static async Task<bool> PushAsync(Page page, bool animated = true)
        {
            if (IsAlreadyPushing)
                return false;

            IsAlreadyPushing = true;

            try
            {
                await Application.Current.MainPage.Navigation.PushAsync(page, animated);
            
                // The hooks run on the top of the stack after the push, so they do not run when
                // the pushed page is not a ModulePage.
                if (Application.Current.MainPage.Navigation.NavigationStack.Last() is ModulePage modulePage)
                {
                    modulePage.OnPush();
                    modulePage.OnAppearingAfterPushOrPop();
                }

                //Delayed reset of IsAlreadyPushing
                Tools.AsyncAfter(500, () =>
                {
                    // The flag stays set until this delayed action runs, so a second push within
                    // 500 ms returns false, for example from a double tap.
                    IsAlreadyPushing = false;
                });

                return true;
            }
            catch
            {
                IsAlreadyPushing = false;
                throw;
            }
        }

        /// <summary>
        /// The factory is invoked only after the flag is taken, so a rejected call never builds a
        /// page. An exception thrown by the factory also clears the flag. The reset delay here is
        /// 200 ms.
        /// </summary>
        public static async Task<bool> PushAsync(Func<ContentPage> action, bool animated = true)
        {
            if (IsAlreadyPushing)
                return false;

            IsAlreadyPushing = true;

            try
            {
                var page = action.Invoke();

                await Application.Current.MainPage.Navigation.PushAsync(page, animated);
            
                if (Application.Current.MainPage.Navigation.NavigationStack.Last() is ModulePage modulePage)
                {
                    modulePage.OnPush();
                    modulePage.OnAppearingAfterPushOrPop();
                }

                //Delayed reset of IsAlreadyPushing
                Tools.AsyncAfter(200, () =>
                {
                    IsAlreadyPushing = false;
                });

                return true;
            }
            catch
            {
                IsAlreadyPushing = false;
                throw;
            }
        }

        /// <summary>
        /// Same flow with an asynchronous factory; a null page means there is nothing to push, so
        /// the flag is cleared immediately and false is returned.
        /// </summary>
        public static async Task<bool> PushAsync(Func<Task<ContentPage>> task, bool animated = true)
        {
            if (IsAlreadyPushing)
                return false;

            IsAlreadyPushing = true;

            try
            {
                var page = await task.Invoke();
                if (page != null)
                {
                    await Application.Current.MainPage.Navigation.PushAsync(page, animated);

                    if (Application.Current.MainPage.Navigation.NavigationStack.Last() is ModulePage modulePage)
                    {
                        modulePage.OnPush();
                        modulePage.OnAppearingAfterPushOrPop();
                    }

                    //Delayed reset of IsAlreadyPushing
                    Tools.AsyncAfter(200, () =>
                    {
                        IsAlreadyPushing = false;
                    });

                    return true;
                }
                IsAlreadyPushing = false;
                return false;
            }
            catch
            {
                IsAlreadyPushing = false;
                throw;
            }
        }

        public static async Task<bool> PopAsync(bool animated = true, int count = 1, bool animateEverything = false, bool force = false)
        {
            // Every call replaces the theme delegate list with an empty one, including calls that
            // later return false.
            App.ThemeChangedDelegates = new List<IThemeChangedDelegate>();

            if (IsAlreadyPushing)
            {
                //Max waiting time
                var timeToWaitInMs = 500;
                //How often do we want to check whether we can push?
                var amountOfChecksPerSecond = 5;
                // With 500 ms and 5 checks per second the sleep is 200 ms: after 200 ms 300
                // remain, after 400 ms 100 remain and the sleep shrinks to 100, and after 500 ms
                // the budget reaches 0 and the loop ends.
                var sleepTimeInMs = Math.Min(1000 / amountOfChecksPerSecond, timeToWaitInMs);
                while (true)
                {
                    await Task.Delay(sleepTimeInMs);

                    if (!IsAlreadyPushing)
                        break;
                    else
                        timeToWaitInMs -= sleepTimeInMs;

                    if (timeToWaitInMs <= 0)
                        break;
                    else if (timeToWaitInMs < sleepTimeInMs)
                        sleepTimeInMs = timeToWaitInMs;
                    // Wird dieser Aufruf immer noch blockiert (z.B. durch mehrfache Aufrufe?), so wird
                    // dieses Problem hier einfach getunnelt.
                }
                // If navigation is still busy after the wait, only force lets the pop continue; it
                // then takes the flag anyway.
                if (IsAlreadyPushing && !force)
                    return false;
            }
            IsAlreadyPushing = true;

            // Pops count pages one by one. If a page's OnDisappearingBeforePop returns false, the
            // method stops, clears the flag at once and returns false, and pages popped in earlier
            // iterations stay popped.
            for (int i = 1; i <= count; i++)
            {
                var modulePageToPop = Application.Current.MainPage.Navigation.NavigationStack.Last() as ModulePage;

                if (modulePageToPop != null)
                {
                    var canPop = modulePageToPop.OnDisappearingBeforePop();

                    if (!canPop)
                    {
                        IsAlreadyPushing = false;
                        return false;
                    }
                    if (animateEverything)
                    {
                        await Application.Current.MainPage.Navigation.PopAsync(true);
                    }
                    else
                    {
                        // For example, with count 3 and animated true, the first two pops are
                        // instant and only the third is animated.
                        await Application.Current.MainPage.Navigation.PopAsync(i == count ? animated : false);
                    }
                    modulePageToPop.OnDisappearingAfterPop();
                }

                // The page revealed after each pop gets OnAppearingAfterPop and then
                // OnAppearingAfterPushOrPop, so with count greater than 1 the intermediate pages
                // also receive these hooks.
                if (Application.Current.MainPage.Navigation.NavigationStack.Last() is ModulePage modulePageToPeek)
                {
                    modulePageToPeek.OnAppearingAfterPop();
                    modulePageToPeek.OnAppearingAfterPushOrPop();
                }
            }

            //Delayed reset of IsAlreadyPushing
            Tools.AsyncAfter(200, () =>
            {
                // Reset after 200 ms, which keeps pushes issued right after a pop from overlapping
                // it.
                IsAlreadyPushing = false;
            });

            return true;
        }

        public static ModulePageViewModel GetCurrentViewModel()
        {
            // The count check is needed because Last() throws on an empty stack; a top page that
            // is not a ModulePage, or one bound to another context type, also yields null.
            if (Application.Current.MainPage.Navigation.NavigationStack.Count == 0)
                return null;

            if (Application.Current.MainPage.Navigation.NavigationStack.Last() is ModulePage modulePage)
            {
                if (modulePage.BindingContext is ModulePageViewModel viewModel)
                {
                    return viewModel;
                }
            }

            return null;
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
            
        }

        /// <summary>
        /// Uses the same flag as navigation, so the sidebar cannot open during a push or pop and
        /// navigation cannot start while it opens. The flag is cleared as soon as overlay.Push
        /// completes, with no delay. Nothing opens when the binding context is not an ISidebar.
        /// </summary>
        async void FloatActionButtonTapped(object sender, EventArgs e)
        {
            if (IsAlreadyPushing)
                return;

            IsAlreadyPushing = true;

            var viewModel = this.BindingContext as ISidebar;

            if (viewModel != null)
            {
                var overlay = new SideBarOverlay(viewModel);
                await overlay.Push();
            }

            IsAlreadyPushing = false;
        }

        /// <summary>
        /// Returns true, if the native back button was handled
        /// </summary>
        /// <returns></returns>
        public bool ExecuteTopLeftICommand()
        {
            // The direct cast requires the binding context to be a ModulePageViewModel. The checks
            // below run in order and the first match handles the back press.
            var viewModel = (ModulePageViewModel)this.BindingContext;

            //AnlageDetails im Editmode
            if (viewModel is AnlageDetailsViewModel anlageDetailsViewModel && anlageDetailsViewModel.IsEditMode
                && anlageDetailsViewModel.CancelCommand.CanExecute(null))
            {
                anlageDetailsViewModel.CancelCommand.Execute(null);
                return true;
            }
            //Karteikarte im Editmode
            if (viewModel is KarteikarteEditViewModel karteikarteEditViewModel
                && karteikarteEditViewModel.CancelCommand.CanExecute(null))
            {
                karteikarteEditViewModel.CancelCommand.Execute(null);
                return true;
            }
            //TeamSelection ist modal noch nicht abgeschlossen
            else if (viewModel is TeamSelectionViewModel teamSelectionViewModel
                && teamSelectionViewModel.AbbruchCommand.CanExecute(null))
            {
                teamSelectionViewModel.AbbruchCommand.Execute(null);
                return true;
            }
            //Auf der Modulauswahl oder dem Login wird vor dem Beenden nachgefragt
            else if (viewModel is ModuleSelectionViewModel
                || viewModel is LoginViewModel)
            {
                // Always reports the press as handled so the platform does not close the app; only
                // confirming the popup ends the process.
                Popup.Show(
                    "Möchten Sie Label Mobile wirklich beenden?",
                    confirmAction: () => 
                    { 
                        Process.GetCurrentProcess().Kill();
                    }, 
                    confirmText: "Ja", 
                    cancelText: "Nein"
                    );
                return true;
            }
            //Es kann einfach zurück navigiert werden
            else if (viewModel.NavigateBackCommand.CanExecute(null))
            {
                viewModel.NavigateBackCommand.Execute(null);
                return true;
            }

            // False means nothing handled the press, so OnBackButtonPressed lets the platform's
            // default back behaviour run.
            return false;
        }

        /// <summary>
        /// Returning true suppresses the platform's default back navigation.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return ExecuteTopLeftICommand();
        }

        /// <summary>
        /// Is called directly after the page is constructed and pushed to the navigation stack
        /// </summary>
        public virtual void OnPush()
        { }

        /// <summary>
        /// Is being called, when somebody tries to navigate to the previous page.
        /// Returns false if cancelled.
        /// </summary>
        /// <returns></returns>
        public virtual bool OnDisappearingBeforePop()
        {
            // The default allows the pop; an override returning false makes PopAsync stop and
            // return false.
            return true;
        }

        /// <summary>
        /// Is being called after the page disappeared, i.e. after it was popped.
        /// It is highly likely, that the next page is already therefore OnAppearingAfterPop is called right after this method.
        /// </summary>
        public virtual void OnDisappearingAfterPop()
        { }

        /// <summary>
        /// Called by PopAsync on the page revealed by a pop, before OnAppearingAfterPushOrPop.
        /// </summary>
        public virtual void OnAppearingAfterPop()
        { }

        /// <summary>
        /// Called by every PushAsync overload after OnPush, and by PopAsync after
        /// OnAppearingAfterPop.
        /// </summary>
        public virtual void OnAppearingAfterPushOrPop()
        { }

        /// <summary>
        /// Empty by default; subclasses can override it to react when an overlay closes.
        /// </summary>
        public virtual void OnOverlayClosed()
        {}
    }
}
