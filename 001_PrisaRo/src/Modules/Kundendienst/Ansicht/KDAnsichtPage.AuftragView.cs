/*
 * Builds the order view of the customer-service page in code, as a vertical stack of entries,
 * editors, a picker and buttons whose values and commands are all bound by string path. The static
 * method takes no arguments and sets no binding context, so every path resolves against the
 * BindingContext the returned view inherits from wherever it is placed. The order is reached
 * through the Auftrag property, while flags and commands are read from the context itself. Edits
 * flow back to the order through two-way bindings, and flags such as IsAdresseEditable and
 * IsKIUebersetzenEnabled switch whole groups on or off.
 */
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Kundendienst.Ansicht
{
    [XamlFilePath("Modules/Kundendienst/Ansicht/KDAnsichtPage.xaml")]
    public partial class KDAnsichtPage : ModulePage
    {
        /// <summary>
        /// Creates a new control tree on each call and caches nothing, so two calls yield two
        /// independent views bound to the same context. Binding paths are plain strings, so
        /// renaming a property on the context or the order breaks its binding only at run time,
        /// never at compile time.
        /// </summary>
        private static View CreateAuftragView()
        {
            var marketingSchluesselEntry = new Entry();
            // If any link of this five-step path, such as AdrBau or MarketingSchluesselCollection,
            // is null, the entry shows its default text instead of throwing.
            marketingSchluesselEntry.SetBinding(Entry.TextProperty, "Auftrag.AdrBau.MarketingSchluesselCollection.KdMarketingSchluessel.Wert", BindingMode.TwoWay);

            // Numeric only chooses the on-screen keyboard and does not stop other characters being
            // typed or pasted.
            var kundenNrEntry = new Entry { Keyboard = Keyboard.Numeric };
            kundenNrEntry.SetBinding(Entry.TextProperty, "Auftrag.AdrRg.LabelId", BindingMode.TwoWay);

            var anredeEntry = new Entry();
            anredeEntry.SetBinding(Entry.TextProperty, "Auftrag.AdrRg.Anrede", BindingMode.TwoWay);

            var nameEntry = new Entry();
            nameEntry.SetBinding(Entry.TextProperty, "Auftrag.AdrRg.Name", BindingMode.TwoWay);

            var strasseEntry = new Entry();
            strasseEntry.SetBinding(Entry.TextProperty, "Auftrag.AdrRg.Strasse", BindingMode.TwoWay);

            var plzEntry = new Entry();
            plzEntry.SetBinding(Entry.TextProperty, "Auftrag.AdrRg.PLZ", BindingMode.TwoWay);

            var ortEntry = new Entry();
            ortEntry.SetBinding(Entry.TextProperty, "Auftrag.AdrRg.Ort", BindingMode.TwoWay);

            var name2Entry = new Entry();
            name2Entry.SetBinding(Entry.TextProperty, "Auftrag.AdrRg.Name2", BindingMode.TwoWay);

            var name2SecondEntry = new Entry();
            name2SecondEntry.SetBinding(Entry.TextProperty, "Auftrag.AdrRg.Name2", BindingMode.TwoWay);

            // Grouping the billing-address fields in one layout lets the single flag below govern
            // all eight fields at once.
            var adresseLayout = new StackLayout
            {
                Children =
                {
                    kundenNrEntry, anredeEntry, nameEntry, strasseEntry,
                    plzEntry, ortEntry, name2Entry, name2SecondEntry
                }
            };
            // This binding is one-way by default, so the layout follows IsAdresseEditable but
            // never writes it back.
            adresseLayout.SetBinding(VisualElement.IsEnabledProperty, "IsAdresseEditable");

            var ansprechpartnerPicker = new Picker();
            ansprechpartnerPicker.SetBinding(Picker.SelectedItemProperty, "Auftrag.Ansprechpartner", BindingMode.TwoWay);

            var phonePickerButton = new Button { Text = "Telefon" };
            // No command parameter is bound, so ShowPhonePickerCommand is executed with a null
            // parameter.
            phonePickerButton.SetBinding(Button.CommandProperty, "ShowPhonePickerCommand");

            var ansprechpartnerNameEntry = new Entry();
            ansprechpartnerNameEntry.SetBinding(Entry.TextProperty, "Auftrag.Ansprechpartner.Name", BindingMode.TwoWay);

            var ansprechpartnerName2Entry = new Entry();
            ansprechpartnerName2Entry.SetBinding(Entry.TextProperty, "Auftrag.Ansprechpartner.Name2", BindingMode.TwoWay);

            var ansprechpartnerName2SecondEntry = new Entry();
            ansprechpartnerName2SecondEntry.SetBinding(Entry.TextProperty, "Auftrag.Ansprechpartner.Name2", BindingMode.TwoWay);

            var auftragstextEditorButton = new Button { Text = "Auftragstext bearbeiten" };
            auftragstextEditorButton.SetBinding(Button.CommandProperty, "OpenAuftragtextEditorCommand");
            // Command and enabled state are bound separately, so the button depends both on
            // IsAuftragstextEditable and on whatever CanExecute the command reports.
            auftragstextEditorButton.SetBinding(VisualElement.IsEnabledProperty, "IsAuftragstextEditable");

            var auftragstextEditor = new Editor();
            auftragstextEditor.SetBinding(Editor.TextProperty, "Auftrag.Auftragtext", BindingMode.TwoWay);

            var uebersetzenTextEditor = new Editor();
            uebersetzenTextEditor.SetBinding(Editor.TextProperty, "Auftrag.Auftragtext", BindingMode.TwoWay);

            var translateButton = new Button { Text = "Übersetzen" };
            translateButton.SetBinding(Button.CommandProperty, "TranslateCommand");

            var uebersetzenLayout = new StackLayout
            {
                Children = { uebersetzenTextEditor, translateButton }
            };
            // Hiding this layout hides its editor and the translate button together, and the
            // hidden layout takes no space in the outer stack.
            uebersetzenLayout.SetBinding(VisualElement.IsVisibleProperty, "IsKIUebersetzenEnabled");

            var anmerkungEditorButton = new Button { Text = "Anmerkung bearbeiten" };
            anmerkungEditorButton.SetBinding(Button.CommandProperty, "OpenAnmerkungEditorCommand");
            anmerkungEditorButton.SetBinding(VisualElement.IsEnabledProperty, "IsAnmerkungEditable");

            var anmerkungEditor = new Editor();
            anmerkungEditor.SetBinding(Editor.TextProperty, "Auftrag.Anmerkung", BindingMode.TwoWay);

            var verantwortlicherEntry = new Entry();
            verantwortlicherEntry.SetBinding(Entry.TextProperty, "Auftrag.Verantwortlicher.Name", BindingMode.TwoWay);

            var verantwortlicherLayout = new StackLayout
            {
                Children = { verantwortlicherEntry }
            };
            // The responsible-person entry is wrapped in its own layout so
            // IsVerantwortlicherVisible can hide it without touching the other children.
            verantwortlicherLayout.SetBinding(VisualElement.IsVisibleProperty, "IsVerantwortlicherVisible");

            // The outer stack is vertical, so children appear top to bottom in this list's order
            // and reordering the list reorders the screen.
            return new StackLayout
            {
                Children =
                {
                    marketingSchluesselEntry,
                    adresseLayout,
                    ansprechpartnerPicker,
                    phonePickerButton,
                    ansprechpartnerNameEntry,
                    ansprechpartnerName2Entry,
                    ansprechpartnerName2SecondEntry,
                    auftragstextEditorButton,
                    auftragstextEditor,
                    uebersetzenLayout,
                    anmerkungEditorButton,
                    anmerkungEditor,
                    verantwortlicherLayout
                }
            };
        }
    }
}
