/*
 * Clears a ListView's selection right after each tap, so rows act like buttons and never stay
 * highlighted. The tap handler is hooked on attach and unhooked on detach.
 */
using Xamarin.Forms;

namespace PrisaRo.Controls
{
    /// <summary>
    /// Hebt die Auswahl einer ListView nach dem Antippen wieder auf
    /// </summary>
    public class DeselectItemBehavior : Behavior<ListView>
    {
        protected override void OnAttachedTo(ListView listView)
        {
            base.OnAttachedTo(listView);
            listView.ItemTapped += OnItemTapped;
        }

        protected override void OnDetachingFrom(ListView listView)
        {
            listView.ItemTapped -= OnItemTapped;
            base.OnDetachingFrom(listView);
        }

        /// <summary>
        /// Static and stateless, so one behavior instance can serve several lists.
        /// </summary>
        static void OnItemTapped(object sender, ItemTappedEventArgs e) => ((ListView)sender).SelectedItem = null;
    }
}
