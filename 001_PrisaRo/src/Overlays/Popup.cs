/*
 * Shows message dialogs and a loading overlay as modal pages pushed onto the app's main page
 * navigation, without animation. Several methods look at the top of the modal stack first. A
 * message popup is skipped when the top page is a PopupPage with the same message. Ending loading
 * pops a LoadingOverlay only if it is on top. Updating loading reuses an overlay on top or shows a
 * new one. The OnMainThread variants run these steps on the UI thread through Device, and the
 * awaitable ones let callers wait until that work has finished.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace PrisaRo.Overlays
{
    public static class Popup
    {
        public static void Show(
            string message = "",
            string title = "",
            bool isMessageCentered = false,
            string confirmText = "Ok",
            Func<Task> confirmTask = null,
            Action confirmAction = null,
            string cancelText = "",
            Action cancelAction = null,
            bool cancelOnBackgroundClick = true,

            bool showEntry = false,
            string entryText = "",
            bool entryIsPassword = false,
            string entryPlaceholderText = "",
            Action<string> entryAction = null,

            bool showEditor = false,
            string editorText = "",
            double editorHeight = 200,
            string editorPlaceholderText = "",
            int maxLength = -1,
            Action<string> editorAction = null,
            bool showTextVerbessernButton = false
        )
        {
            // don't show a popup with the same message multiple times
            var popupStackSize = Application.Current.MainPage.Navigation.ModalStack.Count;
            // Only the topmost modal is compared. A matching popup lower in the stack, or any
            // other page on top, does not block a new one: with a stack of PopupPage "A" then
            // PopupPage "B", Show("A") still pushes.
            if (popupStackSize > 0)
            {
                var popup = Application.Current.MainPage.Navigation.ModalStack[popupStackSize - 1] as PopupPage;
                if (popup != null)
                {
                    if (popup.Message == message)
                    {
                        return;
                    }
                }
            }

            // The push is not awaited, so this returns before the page is on the stack.
            Application.Current.MainPage.Navigation.PushModalAsync(
                new PopupPage(
                    message: message,
                    title: title,
                    isMessageCentered: isMessageCentered,
                    confirmText: confirmText,
                    confirmTask: confirmTask,
                    confirmAction: confirmAction,
                    cancelText: cancelText,
                    cancelAction: cancelAction,
                    cancelOnBackground: cancelOnBackgroundClick,
                    showEntry: showEntry,
                    entryText: entryText,
                    entryIsPassword: entryIsPassword,
                    entryPlaceholderText: entryPlaceholderText,
                    entryAction: entryAction,
                    showEditor: showEditor,
                    editorText: editorText,
                    editorHeight: editorHeight,
                    editorPlaceholderText: editorPlaceholderText,
                    editorMaxLength: maxLength,
                    editorAction: editorAction,
                    showTextVerbessernButton: showTextVerbessernButton),
                false
            );
        }

        // the older form (text:, buttonText:, action:, hasEntry:/hasEditor: ...): action is an Action, a Func<Task> or, with an entry/editor, an Action<string>
        public static void Show(Delegate action = null, string text = "", string title = "", string buttonText = null, string cancelText = "",
                                bool hasEntry = false, string entryText = "", bool hasEditor = false, string longText = "", string cancelButtonText = null)
            => Show(text, title, false, buttonText ?? cancelButtonText ?? "Ok", action as Func<Task>, action as Action, cancelText, showEntry: hasEntry, entryText: entryText,
                    entryAction: action as Action<string>, showEditor: hasEditor, editorText: longText, editorAction: action as Action<string>);

        /// <summary>
        /// Pushes the given popup as is, with no duplicate-message check and without awaiting.
        /// ShowAsync below is the awaitable form of the same push.
        /// </summary>
        public static void Show(BasePopup basePopup)
        {
            Application.Current.MainPage.Navigation.PushModalAsync(basePopup, false);
        }

        public static async Task ShowAsync(BasePopup basePopup)
        {
            await Application.Current.MainPage.Navigation.PushModalAsync(basePopup, false);
        }

        /// <summary>
        /// Queues the default one-button popup on the main thread, so callers off the UI thread can
        /// use it. It returns before the popup appears.
        /// </summary>
        public static void ShowOnMainThread(string message, string title = "")
        {
            Device.BeginInvokeOnMainThread(() => {
                Show(message: message, title: title);
            });
        }

        public static void EndLoadingAndShowMessage(string message)
        {
            // Ending loading is awaited first, so a topmost LoadingOverlay is removed before the
            // message goes on. The message then sits on top rather than under the overlay. This
            // path pushes directly and skips the same-message check that Show does.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await EndLoadingAsync();
                await Application.Current.MainPage.Navigation.PushModalAsync(
                    new PopupPage(message: message),
                    false
                );
            });
        }

        static async Task EndLoadingAsync()
        {
            int popupStackSize = Application.Current.MainPage.Navigation.ModalStack.Count;
            // If some other page sits above the overlay, nothing is popped and the overlay stays
            // in the stack.
            if (popupStackSize > 0 && Application.Current.MainPage.Navigation.ModalStack[popupStackSize - 1] is LoadingOverlay)
            {
                await Application.Current.MainPage.Navigation.PopModalAsync(false);
            }
        }

        public static void EndLoadingOnMainThread()
        {
            Device.BeginInvokeOnMainThread(async () => {
                await EndLoadingAsync();
            });
        }

        public static async Task EndLoadingOnMainThreadAsync()
        {
            await Device.InvokeOnMainThreadAsync(async () =>
            {
                await EndLoadingAsync();
            });
        }

        /// <summary>
        /// Returns true only when a new overlay had to be created and shown. An overlay already on
        /// top is left untouched and false comes back, which tells the caller whether it started
        /// loading.
        /// </summary>
        static async Task<bool> UpdateLoadingAsync()
        {
            int popupStackSize = Application.Current.MainPage.Navigation.ModalStack.Count;

            if (
                popupStackSize == 0 ||
                !(Application.Current.MainPage.Navigation.ModalStack[popupStackSize - 1] is LoadingOverlay)
            ) {
                var loadingOverlay = new LoadingOverlay();
                await loadingOverlay.Show();
                return true;
            }
            else
            {
                return false;
            }
        }

        public static async Task<bool> UpdateLoadingOnMainThread()
        {
            // The lambda assigns this captured flag on the main thread. It is read only after
            // InvokeOnMainThreadAsync completes, so it holds that result.
            bool loadingStarted = false;

            await Device.InvokeOnMainThreadAsync(async () =>
            {
                loadingStarted = await UpdateLoadingAsync();
            });

            return loadingStarted;
        }

        /// <summary>
        /// Unlike the overload without a parameter, an overlay already on top gets its Progress
        /// overwritten. A null progress is stored the same way. Example: if a LoadingOverlay is on
        /// top and progress is 0.5, Progress becomes 0.5 and the method returns false.
        /// </summary>
        static async Task<bool> UpdateLoadingAsync(double? progress)
        {
            bool loadingStarted = false;
            int popupStackSize = Application.Current.MainPage.Navigation.ModalStack.Count;
            LoadingOverlay loadingOverlay;
            if (popupStackSize > 0 && Application.Current.MainPage.Navigation.ModalStack[popupStackSize - 1] is LoadingOverlay)
            {
                loadingOverlay = Application.Current.MainPage.Navigation.ModalStack[popupStackSize - 1] as LoadingOverlay;
                loadingOverlay.Progress = progress;
            }
            else
            {
                loadingOverlay = new LoadingOverlay();
                // Progress is set before Show is awaited, so the new overlay starts with the given
                // value.
                loadingOverlay.Progress = progress;
                await loadingOverlay.Show();
                loadingStarted = true;
            }

            return loadingStarted;
        }

        public static async Task<bool> UpdateLoadingOnMainThread(double? progress)
        {
            bool loadingStarted = false;

            // Same pattern as the overload without progress: the result set on the main thread is
            // returned once the invoke has finished.
            await Device.InvokeOnMainThreadAsync(async () =>
            {
                loadingStarted = await UpdateLoadingAsync(progress);
            });

            return loadingStarted;
        }
    }
}
