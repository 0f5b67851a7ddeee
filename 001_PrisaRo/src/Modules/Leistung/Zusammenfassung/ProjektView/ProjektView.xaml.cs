/*
 * A Xamarin.Forms content view that shows one project handed to its constructor, stored in a
 * bindable property for its XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Leistung.Zusammenfassung.ProjektView
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProjektView : ContentView
    {
        /// <summary>
        /// Defaults to null until the constructor assigns it; being bindable, later changes notify
        /// bindings.
        /// </summary>
        public static readonly BindableProperty ProjektProperty = BindableProperty.Create(nameof(Projekt), typeof(Data.Projekt), typeof(ProjektView), null);
        public Data.Projekt Projekt { get => (Data.Projekt)GetValue(ProjektProperty); set => SetValue(ProjektProperty, value); }

        public ProjektView(Data.Projekt projekt)
        {
            // Assigned before InitializeComponent, so the project is already set when the XAML
            // elements are built.
            Projekt = projekt;
            
            InitializeComponent();
        }
    }
}
