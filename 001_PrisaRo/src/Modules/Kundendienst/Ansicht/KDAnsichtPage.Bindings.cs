/*
 * Defines the data-binding paths that the KDAnsichtPage partial class uses for appointment, site
 * address, installation, travel and marketing fields. The paths resolve against the page's binding
 * context, either through its Auftrag object or directly on the context for flags and commands.
 * Each property is static and expression-bodied, so every read builds a new Binding and no
 * instance is shared between views.
 */
using Xamarin.Forms;

using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.Kundendienst.Ansicht
{
    public partial class KDAnsichtPage : ModulePage
    {
        // Termin
        private static Binding TermineingrenzungBinding => new Binding("Auftrag.Termineingrenzung");
        /// <summary>
        /// Unlike the Auftrag paths, this flag and the following edit flag and command are read
        /// directly from the binding context.
        /// </summary>
        private static Binding ShowTermineingrenzungOverlayBinding => new Binding("ShowTermineingrenzungOverlay");
        private static Binding IsAppointmentEditableBinding => new Binding("IsAppointmentEditable");
        private static Binding TerminanmerkungBinding => new Binding("Auftrag.Terminanmerkung");
        private static Binding OpenTerminanmerkungEditorCommandBinding => new Binding("OpenTerminanmerkungEditorCommand");

        // Bauadresse
        private static Binding AdrBauLabelIdBinding => new Binding("Auftrag.AdrBau.LabelId");
        /// <summary>
        /// Each segment of the Auftrag.AdrBau path is resolved in turn, so a null Auftrag or AdrBau
        /// leaves these targets at their default values.
        /// </summary>
        private static Binding AdrBauAnredeBinding => new Binding("Auftrag.AdrBau.Anrede");
        private static Binding AdrBauNameBinding => new Binding("Auftrag.AdrBau.Name");
        private static Binding AdrBauStrasseBinding => new Binding("Auftrag.AdrBau.Strasse");
        private static Binding AdrBauPlzBinding => new Binding("Auftrag.AdrBau.PLZ");
        private static Binding AdrBauOrtBinding => new Binding("Auftrag.AdrBau.Ort");
        private static Binding AdrBauName2Binding => new Binding("Auftrag.AdrBau.Name2");
        private static Binding OpenAdresseAuswahlCommandBinding => new Binding("OpenAdresseAuswahlCommand");
        private static Binding IsAdresseEditableBinding => new Binding("IsAdresseEditable");

        // Anlage
        private static Binding AnlageBinding => new Binding("Auftrag.Anlage");
        private static Binding ShowAnlageCommandBinding => new Binding("ShowAnlageCommand");
        /// <summary>
        /// These paths go one level below Auftrag.Anlage, which the entry above binds as a whole
        /// object.
        /// </summary>
        private static Binding AnlageLabelIdBinding => new Binding("Auftrag.Anlage.LabelId");
        private static Binding AnlageAnzeigenameBinding => new Binding("Auftrag.Anlage.Anzeigename");
        private static Binding ShowSchluesselQrCommandBinding => new Binding("ShowSchluesselQrCommand");
        private static Binding OpenAnlagePickerCommandBinding => new Binding("OpenAnlagePickerCommand");
        private static Binding IsAnlageEditableBinding => new Binding("IsAnlageEditable");

        // Anfahrt
        private static Binding AnfahrtBinding => new Binding("Auftrag.Anfahrt");

        // Marketing
        private static Binding KdMarketingSchluesselBinding => new Binding("Auftrag.AdrBau.MarketingSchluesselCollection.KdMarketingSchluessel");
        /// <summary>
        /// This path goes one level deeper than the binding above, through the same collection
        /// property, to read the key's Name.
        /// </summary>
        private static Binding KdMarketingSchluesselNameBinding => new Binding("Auftrag.AdrBau.MarketingSchluesselCollection.KdMarketingSchluessel.Name");
    }
}
