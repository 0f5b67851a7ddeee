using System.Diagnostics.CodeAnalysis;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
    /// <summary>
    /// Popup zur Anzeige eines Langtexts.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LongtextOverlay : BasePopup
    {
        /// <summary>Langtext</summary>
        public string Longtext { get; set; }
        /// <summary>Titel</summary>
        public string Title { get; set; }

        /// <summary>
        /// Popup zur Anzeige eines Langtexts
        /// </summary>
        /// <param name="longtext">Langtext</param>
        /// <param name="title">Titel</param>
        public LongtextOverlay(string longtext, string title = "")
        {
            InitializeComponent();

            Longtext = longtext;
            Title = title;
            // Set after both properties so the XAML bindings read their values when the context is
            // assigned, because the auto-properties raise no change notification themselves.
            BindingContext = this;
        }

        /// <summary>
        /// Anzeige des Popups
        /// </summary>
        /// <param name="longtext">Langtext</param>
        /// <param name="title">Titel</param>
        public static void Show(string longtext, string title = "")
        {
            // Each call builds a fresh overlay instance.
            Popup.Show(new LongtextOverlay(longtext, title));
        }
    }
}
