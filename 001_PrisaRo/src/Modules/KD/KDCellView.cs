using Xamarin.Forms;

namespace PrisaRo.Modules.KD
{
    /// <summary>
    /// Auftragskachel der KD-Liste als View (Inhalt wie KDPage.KdListItemViewCell); IsBusy ist der Zustand für die Trigger
    /// </summary>
    public class KDCellView : ContentView
    {
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(KDCellView), false);

        public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }

        /// <summary>
        /// The tile view is taken out of a KdListItemViewCell and detached from the cell first,
        /// because a view can have only one parent.
        /// </summary>
        public KDCellView()
        {
            var cell = new KDPage.KdListItemViewCell();
            View kachel = cell.View;
            cell.View = null;
            Content = kachel;
        }
    }
}
