/*
 * Fills the page without XAML: InitializeComponent extends the stack from
 * CreateAuftragsdetailsView using two helpers, Text for bound labels and Knopf for command
 * buttons.
 */
using PrisaRo.Models;
using Xamarin.Forms;

namespace PrisaRo.Modules.Kundendienst.Ansicht
{
    public partial class KDAnsichtPage
    {
        // no .xaml: the order details of CreateAuftragsdetailsView (in its RefreshView/ScrollView), then the rows of the
        // Binding helpers (appointment, site address, installation, journey, marketing key), then CreateAuftragView
        private void InitializeComponent()
        {
            var details = (RefreshView)CreateAuftragsdetailsView();
            var inhalt = (StackLayout)((ScrollView)details.Content).Content;
            var anlage = Knopf("Anlage anzeigen", ShowAnlageCommandBinding, null);
            anlage.SetBinding(Button.CommandParameterProperty, AnlageLabelIdBinding);
            foreach (var view in new View[]
            {
                Knopf("Termin ändern", ShowTermineingrenzungOverlayBinding, IsAppointmentEditableBinding),
                Text(TerminanmerkungBinding), Knopf("Terminanmerkung", OpenTerminanmerkungEditorCommandBinding, IsAppointmentEditableBinding),
                Text(AdrBauLabelIdBinding), Text(AdrBauAnredeBinding), Text(AdrBauNameBinding), Text(AdrBauName2Binding),
                Text(AdrBauStrasseBinding), Text(AdrBauPlzBinding), Text(AdrBauOrtBinding),
                Knopf("Adresse wählen", OpenAdresseAuswahlCommandBinding, IsAdresseEditableBinding),
                Text(AnlageAnzeigenameBinding), anlage,
                Knopf("Anlage wählen", OpenAnlagePickerCommandBinding, IsAnlageEditableBinding),
                Knopf("Schlüssel-Nr.", ShowSchluesselQrCommandBinding, null),
                Text(AnfahrtBinding), Text(KdMarketingSchluesselNameBinding),
                CreateAuftragView()
            })
                inhalt.Children.Add(view);
            // the additional fields (Anrufer, Fremdnummer 1-3) with their names from Grunddaten, each edited by OpenZusatzfeldEditorCommand
            foreach (var (feld, name) in new[] { ("Anrufer", KDZusatzfelder.AnruferBezeichner), ("Fremdnummer1", KDZusatzfelder.Fremdnummer1Bezeichner),
                ("Fremdnummer2", KDZusatzfelder.Fremdnummer2Bezeichner), ("Fremdnummer3", KDZusatzfelder.Fremdnummer3Bezeichner) })
                if (!string.IsNullOrEmpty(name))
                {
                    var knopf = Knopf(name, new Binding("OpenZusatzfeldEditorCommand"), new Binding(feld == "Anrufer" ? "IsAnruferEditable" : "IsZusatzfeldEditable"));
                    knopf.CommandParameter = feld;
                    inhalt.Children.Add(Text(new Binding("Auftrag." + feld)));
                    inhalt.Children.Add(knopf);
                }
            Content = details;
        }

        /// <summary>
        /// Sets StringFormat on the Binding object it is given, so the caller's Binding is changed.
        /// </summary>
        private static Label Text(Binding text)
        {
            var label = new Label();
            text.StringFormat = "{0}";
            label.SetBinding(Label.TextProperty, text);
            return label;
        }

        /// <summary>
        /// A null isEnabled leaves the button at its default enabled state.
        /// </summary>
        private static Button Knopf(string text, Binding command, Binding isEnabled)
        {
            var button = new Button { Text = text };
            button.SetBinding(Button.CommandProperty, command);
            if (isEnabled != null)
                button.SetBinding(VisualElement.IsEnabledProperty, isEnabled);
            return button;
        }
    }
}
