/*
 * Holds the bindable state shared by module pages: titles, loading text and spinner, sidebar
 * flags, a message box and back navigation, with every notifying setter raising PropertyChanged
 * under its own name. Each constructor reads the page currently on top of the navigation stack to
 * take over its title as the previous title. All UpdateModel overloads end in one protected
 * virtual method that runs the model's Update and uses IsLoadingSpinnerRunning as a busy flag, so
 * overlapping updates are refused. A nonempty result text opens the message box, and that setter
 * also stops the spinner.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using PrisaRo.Data;
using PrisaRo.Models;
using static PrisaRo.Models.Feature;
using PrisaRo.Selectables;
using Newtonsoft.Json.Linq;
using Plugin.Media.Abstractions;
using Xamarin.Forms;

namespace PrisaRo.Modules.ModuleTemplate
{
    public class ModulePageViewModel : INotifyPropertyChanged, ISidebar
    {
        private string _PageTitle;
        private string _PreviousPageTitle;
        private string _LoadingText;
        private bool _IsLoading;
        private bool _IsSidebarVisible;
        private bool _IsSidebarButtonIndicatorVisible;
        private Action _HomeButtonAction;
        private bool _ShowMessageBox;
        private ICommand _CloseMessageBoxCommand;
        private string _MessageBoxText;
        private ICommand _NavigateBackCommand;
        private bool _IsLoadingSpinnerRunning;

        public BaseModel Model { get; set; }

        public string PageTitle
        {
            get { return _PageTitle; }
            set
            {
                _PageTitle = value;
                NotifyPropertyChanged();
            }
        }
        public string PreviousPageTitle
        {
            get { return _PreviousPageTitle; }
            set
            {
                _PreviousPageTitle = value;
                NotifyPropertyChanged();
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter can call this
        /// without arguments; being virtual, subclasses can extend the notification.
        /// </summary>
        public virtual void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }



        public string LoadingText
        {
            get { return _LoadingText; }
            set
            {
                _LoadingText = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsLoading
        {
            get { return _IsLoading; }
            set
            {
                _IsLoading = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsSidebarVisible
        {
            get { return _IsSidebarVisible; }
            set
            {
                _IsSidebarVisible = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsSidebarButtonIndicatorVisible
        {
            get { return _IsSidebarButtonIndicatorVisible; }
            set
            {
                _IsSidebarButtonIndicatorVisible = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Subscribed to the model's ChangeLoadingText event by the BaseModel constructor, so the
        /// model can push progress messages into LoadingText while an update runs.
        /// </summary>
        public void HandleLoadingTextChanged(object sender, string e)
        {
            LoadingText = e;
        }

        public bool IsDeveloper => CustomFeatures.IsDeveloper.IsSet();

        /// <summary>
        /// Only the exact stored value "0" disables the feature; any other value returned by
        /// Einstellung.Lesen counts as enabled.
        /// </summary>
        public bool IsKIEnabled => Einstellung.Lesen(Einstellung.Keys.KIVerfuegbar) != "0";

        /// <summary>
        /// The flags below form a chain: each requires the one above it plus its own switch, so
        /// IsKIUebersetzenEnabled needs IsKIEnabled, the KIHilfsfunktionen feature and its own
        /// setting not being "0".
        /// </summary>
        public bool IsKIHilfsfunktionenEnabled => IsKIEnabled && CustomFeatures.KIHilfsfunktionen.IsSet();
        public bool IsKIChatEnabled => IsKIEnabled && CustomFeatures.KIChat.IsSet();

        public bool IsKIUebersetzenEnabled => IsKIHilfsfunktionenEnabled && Einstellung.Lesen(Einstellung.Keys.KIUebersetzenVerfuegbar) != "0";
        public bool IsKIVerbessernEnabled => IsKIHilfsfunktionenEnabled && Einstellung.Lesen(Einstellung.Keys.KIVerbessernVerfuegbar) != "0";
        public bool IsKIVorschlagEnabled => IsKIHilfsfunktionenEnabled && Einstellung.Lesen(Einstellung.Keys.KIVorschlagVerfuegbar) != "0";

        public bool HideStampBar { get; set; }


        /// <summary>
        /// Reports false while the spinner flag is set, which is the same flag that makes
        /// non-forced UpdateModel calls return false.
        /// </summary>
        public bool IsExecutable()
        {
            return !IsLoadingSpinnerRunning;
        }


        /// <summary>
        /// Starts with the same bounds the spinner setter assigns when it stops, so a new page
        /// begins in the resting layout.
        /// </summary>
        Rectangle _LoadingSpinnerLayoutBounds = new Rectangle(-1, -1, 1, 5);
        public ModulePageViewModel()
        {
            IsSidebarVisible = true;
            // Reads the current top of the navigation stack; when the view model is built before
            // its own page is pushed, that is the page being left.
            InitializePreviousPageTitle();
        }

        public ModulePageViewModel(BaseModel model)
        {
            IsSidebarVisible = true;
            InitializePreviousPageTitle();
            Model = model;
            // Forwards the model's loading-text messages to this view model's LoadingText.
            model.ChangeLoadingText += HandleLoadingTextChanged;
        }

        public ModulePageViewModel(String pageTitle)
        {
            IsSidebarVisible = true;
            InitializePreviousPageTitle();
            PageTitle = pageTitle;
        }

        public ModulePageViewModel(String previousPageTitle, String pageTitle)
        {
            IsSidebarVisible = true;
            PreviousPageTitle = previousPageTitle;
            // An explicit previous title wins; only null falls back to the stack lookup, so an
            // empty string is kept as given.
            if (PreviousPageTitle == null)
            {
                InitializePreviousPageTitle();
            }
            PageTitle = pageTitle;
        }

        public static ModulePageViewModel? GetCurrentViewModel()
        {
            // The null-conditional chain yields 0 when MainPage, Navigation or the stack is
            // missing, which returns null below.
            var navigationStackSize = Application.Current.MainPage?.Navigation?.NavigationStack?.Count ?? 0;
            if (navigationStackSize == 0)
            {
                return null;
            }
            // Only a ModulePage on top whose BindingContext is a ModulePageViewModel yields a
            // result; any other page gives null.
            if (Application.Current.MainPage.Navigation.NavigationStack[navigationStackSize - 1] is ModulePage modulePage)
            {
                if (modulePage.BindingContext is ModulePageViewModel modulePageViewModel)
                {
                    return modulePageViewModel;
                }
            }
            return null;
        }

        private void InitializePreviousPageTitle()
        {
            var viewModel = GetCurrentViewModel();
            if (viewModel != null)
            {
                PreviousPageTitle = viewModel.PageTitle;
            }
        }

        public async Task<bool> UpdateModel(BaseModel model, BaseModel.UpdateParameters updateParameter, Func<Task<bool>> onSuccessAsync = null)
        {
            // Passes a null Action so the call reaches the protected core method, with only the
            // async callback set.
            return await UpdateModel(model, updateParameter, onSuccessAsync, null);
        }
        public async Task<bool> UpdateModel(BaseModel model, BaseModel.UpdateParameters updateParameter, Action onSuccess, bool forceUpdate = false)
        {
            return await UpdateModel(model, updateParameter, null, onSuccess, forceUpdate);
        }
        public async Task<bool> UpdateModel(BaseModel.UpdateParameters updateParameter, Action onSuccess)
        {
            return await UpdateModel(Model, updateParameter, null, onSuccess);
        }
        /// <summary>
        /// A null model argument falls back to the Model property.
        /// </summary>
        public async Task<bool> UpdateModel(BaseModel.UpdateParameters updateParameter, Func<Task<bool>>? onSuccessAsync, BaseModel? model = null)
        {
            return await UpdateModel(model ?? Model, updateParameter, onSuccessAsync);
        }
        public async Task<bool> UpdateModel(BaseModel.UpdateParameters updateParameter)
        {
            return await UpdateModel(Model, updateParameter, null);
        }
        /// <summary>
        /// Runs Model's update with null update parameters and no callbacks.
        /// </summary>
        public async Task<bool> UpdateModel()
        {
            return await UpdateModel(Model, null, null);
        }
        public async Task<bool> UpdateModel(Func<Task<bool>> onSuccessAsync)
        {
            return await UpdateModel(Model, null, onSuccessAsync);
        }
        public async Task<bool> UpdateModel(Action onSuccess)
        {
            return await UpdateModel(Model, null, null, onSuccess);
        }
        /// <summary>
        /// Core of every overload: the sync callback runs before the async one, and true is
        /// returned only when Update returned an empty string and both callbacks finished.
        /// </summary>
        protected virtual async Task<bool> UpdateModel(BaseModel model, BaseModel.UpdateParameters? updateParameter, Func<Task<bool>> onSuccessAsync, Action onSuccess = null, bool forceUpdate = false)
        {
            // forceUpdate lets a call through while the flag is held, for example an update
            // started from inside a success callback, since the flag is only cleared after the
            // callbacks.
            if (IsLoadingSpinnerRunning && !forceUpdate)
            {
                return false;
            }
            IsLoadingSpinnerRunning = true;
            // A null model produces an already-completed empty result, which counts as success.
            string resultText = await (model?.Update(updateParameter) ?? Task.FromResult(""));
            // A nonempty string is shown as the error text; the ShowMessageBox setter clears the
            // spinner, so this early return leaves it stopped.
            if (resultText != "")
            {
                MessageBoxText = resultText;
                ShowMessageBox = true;
                return false;
            }
            if (onSuccess != null)
            {
                onSuccess();
            }
            if (onSuccessAsync != null)
            {
                await onSuccessAsync();
            }
            // Cleared only after both callbacks, so the callbacks run while the page still counts
            // as busy.
            IsLoadingSpinnerRunning = false;
            return true;
        }


        /// <summary>
        /// Defaults for the sidebar and page chrome; subclasses override them to show the home
        /// button, hide the stamp button, supply a message object or add sidebar groups.
        /// </summary>
        public virtual bool IsHomebuttonVisible()
        {
            return false;
        }

        public virtual bool IsStampButtonVisible()
        {
            return true;
        }

        public virtual object GetNachrichtObjekt()
        {
            return null;
        }

        public virtual bool IsKIChatVisible()
        {
            return CustomFeatures.KIChat.IsSet();
        }

        public virtual List<SidebarContentGroup> GetAdditionalSidebarContent()
        {
            return new List<SidebarContentGroup>();
        }

        public Action HomebuttonAction
        {
            get { return _HomeButtonAction; }
            set { _HomeButtonAction = value; }
        }

        public bool ShowMessageBox
        {
            get { return _ShowMessageBox; }
            set
            {
                // Any assignment, opening or closing, stops the spinner, which ends a failed
                // UpdateModel cleanly.
                IsLoadingSpinnerRunning = false;
                _ShowMessageBox = value;
                NotifyPropertyChanged();
            }
        }

        public ICommand CloseMessageBoxCommand
        {
            // Built lazily on first read and then reused; closing the box goes through the
            // ShowMessageBox setter, so it also clears the spinner.
            get { return _CloseMessageBoxCommand ?? (_CloseMessageBoxCommand = new Command(obj => { ShowMessageBox = false; })); }
        }

        public string MessageBoxText
        {
            get { return _MessageBoxText; }
            set
            {
                _MessageBoxText = value;
                NotifyPropertyChanged();
            }
        }

        public ICommand NavigateBackCommand
        {
            get
            {
                return _NavigateBackCommand ?? (_NavigateBackCommand = new Command(async obj =>
                {
                    // The suppress flag is consumed by a single back command: one skipped pop,
                    // then it resets to false.
                    if (IsNextNavigateBackCommandSuppressed)
                    {
                        IsNextNavigateBackCommandSuppressed = false;
                    }
                    else
                    {
                        await ModulePage.PopAsync(true, 1, false, false);
                    }
                }));
            }
            // A replacement command assigned here bypasses the suppress flag logic above.
            set { _NavigateBackCommand = value; }
        }
        public bool IsNextNavigateBackCommandSuppressed { get; set; } = false;

        public bool IsLoadingSpinnerRunning
        {
            get { return _IsLoadingSpinnerRunning; }
            set
            {
                // Stopping also clears LoadingText, so the next run does not show a stale message;
                // bounds are set before the flag so bindings see the new layout first.
                if (!value)
                {
                    LoadingText = "";
                    LoadingSpinnerLayoutBounds = new Rectangle(-1, -1, 1, 5);
                }
                else
                {
                    LoadingSpinnerLayoutBounds = new Rectangle(0.5, 0.5, 1, 5);
                }
                _IsLoadingSpinnerRunning = value;
                NotifyPropertyChanged();
            }
        }
        public Rectangle LoadingSpinnerLayoutBounds
        {
            get { return _LoadingSpinnerLayoutBounds; }
            set
            {
                _LoadingSpinnerLayoutBounds = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsNewGalleryFeatureSupported
        {
            // Computed on every read by delegating to LabelVersion with a fixed minimum version
            // and a fixed date.
            get { return LabelVersion.IsSolriraVersionRequirementFulfilled(5, 99, new DateTime(2023, 2, 8)); }
        }
    }
}
