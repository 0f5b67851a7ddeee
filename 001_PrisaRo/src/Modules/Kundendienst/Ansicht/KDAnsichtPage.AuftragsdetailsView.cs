/*
 * Builds the detail view of a customer service order in code, as one vertical stack of labels and
 * buttons. Each element is bound by a path string either to a KDAnsichtViewModel member or to
 * nested values under Auftrag and DocumentCollector, resolved against the binding context the view
 * inherits. Labels that act as buttons get a TapGestureRecognizer with a bound command. The stack
 * sits in a ScrollView inside a RefreshView whose refreshing state follows IsLoading.
 * InitializeComponent in KDAnsichtPage.UI.cs casts the result back through RefreshView and
 * ScrollView to this StackLayout to append more rows, so that nesting has to stay.
 */
using PrisaRo.Modules.ModuleTemplate;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrisaRo.Modules.Kundendienst.Ansicht
{
    /// <summary>XAML zum Anzeigen aller Details eines Kundendienst-Auftrag</summary>
    public partial class KDAnsichtPage : ModulePage
    {
        /// <summary>Erstellt die Ansicht der Auftragsdetails mit ihren Bindungen an das KDAnsichtViewModel</summary>
        /// <returns>Ansicht der Auftragsdetails</returns>
        private View CreateAuftragsdetailsView()
        {
            // Kopfzeile mit Zurück-Navigation
            var zurueckLabel = new Label();
            // The header shows the previous page's title and goes back when tapped.
            zurueckLabel.SetBinding(Label.TextProperty, nameof(KDAnsichtViewModel.PreviousPageTitle));
            var zurueckTap = new TapGestureRecognizer();
            zurueckTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(KDAnsichtViewModel.NavigateBackCommand));
            zurueckLabel.GestureRecognizers.Add(zurueckTap);

            // Ausführung
            var ausfuehrenButton = new Button { Text = "Ausführen" };
            ausfuehrenButton.SetBinding(Button.CommandProperty, nameof(KDAnsichtViewModel.ShowAusfuehrungCommand));
            // The execute button is only shown while IsAusfuehrenButtonShown is true.
            ausfuehrenButton.SetBinding(VisualElement.IsVisibleProperty, nameof(KDAnsichtViewModel.IsAusfuehrenButtonShown));

            // Fotos
            var fotosButton = new Button();
            // The photo button exists only in the photo app, and its caption comes from FotosText.
            fotosButton.SetBinding(VisualElement.IsVisibleProperty, nameof(KDAnsichtViewModel.IsFotoApp));
            fotosButton.SetBinding(Button.CommandProperty, nameof(KDAnsichtViewModel.ShowExistingFotosCommand));
            fotosButton.SetBinding(Button.TextProperty, nameof(KDAnsichtViewModel.FotosText));

            // Material
            var materialButton = new Button { Text = "Material" };
            materialButton.SetBinding(Button.CommandProperty, nameof(KDAnsichtViewModel.ShowMaterialArtikelCommand));
            // Material stays visible but is only tappable while IsMaterialEnabled is true.
            materialButton.SetBinding(VisualElement.IsEnabledProperty, nameof(KDAnsichtViewModel.IsMaterialEnabled));

            // Dokumente
            var dokumenteButton = new Button();
            // The format "{0}" turns the document count into text, e.g. 3 becomes "3".
            dokumenteButton.SetBinding(Button.TextProperty, "DocumentCollector.NumberDocuments", stringFormat: "{0}");
            dokumenteButton.SetBinding(Button.CommandProperty, nameof(KDAnsichtViewModel.ShowDokumenteCommand));

            // Anlage
            var anlageButton = new Button();
            // The same LabelId is both the caption and the command parameter, so ShowAnlageCommand
            // receives the id that is shown.
            anlageButton.SetBinding(Button.CommandParameterProperty, "Auftrag.Anlage.LabelId");
            anlageButton.SetBinding(Button.CommandProperty, nameof(KDAnsichtViewModel.ShowAnlageCommand));
            anlageButton.SetBinding(Button.TextProperty, "Auftrag.Anlage.LabelId", stringFormat: "{0}");

            // Geänderte Werte hochladen
            var geaenderteWerteLabel = new Label();
            geaenderteWerteLabel.SetBinding(Label.TextProperty, nameof(KDAnsichtViewModel.ModifiedValuesText));
            var hochladenButton = new Button();
            // Label and upload button share ModifiedValuesText as their text.
            hochladenButton.SetBinding(Button.TextProperty, nameof(KDAnsichtViewModel.ModifiedValuesText));
            hochladenButton.SetBinding(Button.CommandProperty, nameof(KDAnsichtViewModel.UploadChangesCommand));

            // Auftragsnummer
            var auftragsnummerLabel = new Label();
            auftragsnummerLabel.SetBinding(Label.TextProperty, "Auftrag.Auftrnr");
            var auftragsnummerTap = new TapGestureRecognizer();
            // Tapping the order number runs KopiereAuftragsnummerCommand.
            auftragsnummerTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(KDAnsichtViewModel.KopiereAuftragsnummerCommand));
            auftragsnummerLabel.GestureRecognizers.Add(auftragsnummerTap);

            // Projekt
            var projektLabel = new Label();
            projektLabel.SetBinding(Label.TextProperty, "Auftrag.Projekt.Name");

            // Priorität
            var prioritaetLabel = new Label();
            var prioritaetTap = new TapGestureRecognizer();
            prioritaetTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(KDAnsichtViewModel.OpenPrioritaetPickerCommand));
            prioritaetLabel.GestureRecognizers.Add(prioritaetTap);
            // The tap command and the enabled state are bound separately; editability follows
            // IsPrioritaetEditable.
            prioritaetLabel.SetBinding(VisualElement.IsEnabledProperty, nameof(KDAnsichtViewModel.IsPrioritaetEditable));
            prioritaetLabel.SetBinding(Label.TextProperty, "Auftrag.Prioritaet.Text");
            // The priority colour arrives as a hex string and is turned into the background colour
            // by HexColorConverter.
            prioritaetLabel.SetBinding(VisualElement.BackgroundColorProperty, "Auftrag.Prioritaet.Color", converter: new HexColorConverter());
            // When the priority does not use its default colour, the text turns white; with the
            // default colour the label's normal text colour stays.
            var standardFarbeTrigger = new DataTrigger(typeof(Label))
            {
                Binding = new Binding("Auftrag.Prioritaet.IsDefaultColor"),
                Value = false
            };
            standardFarbeTrigger.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.White });
            prioritaetLabel.Triggers.Add(standardFarbeTrigger);

            // Status
            var statusLabel = new Label();
            statusLabel.SetBinding(Label.TextProperty, "Auftrag.Status.Statustext");
            var statusTap = new TapGestureRecognizer();
            statusTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(KDAnsichtViewModel.OpenStatusPickerCommand));
            statusLabel.GestureRecognizers.Add(statusTap);
            // Status follows the same pattern as priority: a tap opens the picker, and
            // IsStatusEditable controls the enabled state.
            statusLabel.SetBinding(VisualElement.IsEnabledProperty, nameof(KDAnsichtViewModel.IsStatusEditable));

            // Monteur
            var monteurLabel = new Label();
            monteurLabel.SetBinding(Label.TextProperty, "Auftrag.Monteur.Name");
            var monteurButton = new Button { Text = "Monteur ändern" };
            // Changing the technician is enabled only through IsChangeMitarbeiterButtonEnabled.
            monteurButton.SetBinding(VisualElement.IsEnabledProperty, nameof(KDAnsichtViewModel.IsChangeMitarbeiterButtonEnabled));
            monteurButton.SetBinding(Button.CommandProperty, nameof(KDAnsichtViewModel.ShowPersonalPickerCommand));

            // Beteiligte Monteure, ausgeblendet solange keine vorhanden sind
            var beteiligteMonteureLabel = new Label();
            // The label is hidden only while BeteiligteMonteure equals the empty string.
            var keineMonteureTrigger = new DataTrigger(typeof(Label))
            {
                Binding = new Binding(nameof(KDAnsichtViewModel.BeteiligteMonteure)),
                Value = string.Empty
            };
            keineMonteureTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
            beteiligteMonteureLabel.Triggers.Add(keineMonteureTrigger);
            beteiligteMonteureLabel.SetBinding(Label.TextProperty, nameof(KDAnsichtViewModel.BeteiligteMonteure));

            // Termineingrenzung
            var termineingrenzungLabel = new Label();
            termineingrenzungLabel.SetBinding(Label.TextProperty, "Auftrag.Termineingrenzung", stringFormat: "{0}");

            // The order of the children is the order on screen from top to bottom; further rows
            // are appended after the last one.
            var inhalt = new StackLayout
            {
                Children =
                {
                    zurueckLabel,
                    ausfuehrenButton,
                    fotosButton,
                    materialButton,
                    dokumenteButton,
                    anlageButton,
                    geaenderteWerteLabel,
                    hochladenButton,
                    auftragsnummerLabel,
                    projektLabel,
                    prioritaetLabel,
                    statusLabel,
                    monteurLabel,
                    monteurButton,
                    beteiligteMonteureLabel,
                    termineingrenzungLabel
                }
            };

            // Ladeanzeige
            var refreshView = new RefreshView { Content = new ScrollView { Content = inhalt } };
            // The pull-to-refresh indicator follows IsLoading.
            refreshView.SetBinding(RefreshView.IsRefreshingProperty, nameof(KDAnsichtViewModel.IsLoading));
            return refreshView;
        }

        /// <summary>Wandelt einen Hex-Farbwert in eine Farbe um</summary>
        private class HexColorConverter : IValueConverter
        {
            /// <summary>
            /// A non-empty string is parsed with Color.FromHex, e.g. "#FF0000" gives red; null,
            /// empty or non-string values give Color.Default.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
                => value is string hex && !string.IsNullOrEmpty(hex) ? Color.FromHex(hex) : Color.Default;

            /// <summary>
            /// Returning Binding.DoNothing leaves the source unchanged, so the conversion works in
            /// one direction only.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
                => Binding.DoNothing;
        }
    }
}
