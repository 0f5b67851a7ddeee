/*
 * Shows a calendar page bound to a view model built from a shared KalenderModel, and keeps its
 * scroll view positioned as appointments change. On appearing and on each TermineUpdatedEvent it
 * animates to the model's stored scroll height. Without a stored height it jumps seven rows down.
 * Returning from a pushed page reloads appointments for the picked date.
 */
using PrisaRo.Controls;
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Kalender
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KalenderPage : ModulePage
    {
        private KalenderViewModel kvm = null;

        private KalenderModel KalenderModel { get; set; }

        public KalenderPage(KalenderModel kalenderModel, bool areEditingAndShortcutsEnabled = true)
        {
            InitializeComponent();

            this.KalenderModel = kalenderModel;
            this.KalenderModel.TermineUpdatedEvent += KalenderModel_TermineUpdatedEvent;

            kvm = new KalenderViewModel(this.KalenderModel, areEditingAndShortcutsEnabled);
            this.BindingContext = kvm;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (this.KalenderModel.TermineEventArg != null)
            {
                ScrollTo(this.KalenderModel.TermineEventArg.ScrollHeight);
            }
            else
            {
                // With no stored event argument it jumps without animation, e.g. a RowHeight of 60
                // gives 420.
                scrollview.ScrollToAsync(0, KalenderModel.RowHeight * 7, false);
            }
        }

        private void KalenderModel_TermineUpdatedEvent(object sender, KalenderModel.TermineEventArgs e)
        {
            // Reads the model's stored argument, not e.
            ScrollTo(this.KalenderModel.TermineEventArg.ScrollHeight);
        }

        private void ScrollTo(double targetPosition)
        {
            var animation = new Animation(y => scrollview.ScrollToAsync(0, y, false), scrollview.ScrollY, targetPosition);
            // Steps every 16 ms over 300 ms, about 19 frames.
            animation.Commit(this, "Scroll", 16, 300, Easing.CubicInOut, null, null);
        }

        public override void OnAppearingAfterPop()
        {
            kvm.UpdateTermine(datePickerButton.Date);
        }
    }
}
