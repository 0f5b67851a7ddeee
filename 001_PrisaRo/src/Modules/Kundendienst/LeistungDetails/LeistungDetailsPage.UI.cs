/*
 * Builds the whole page in code: a header row of edit, cancel, done and delete buttons above a
 * scrollable stack of rows for date, employee or team, hour type and times, allowances, work area,
 * location, work text and a booking note. Every value and command is bound by path string to the
 * inherited binding context. Most rows switch between display and editing through IsInBearbeitung.
 * Small helpers create tap gestures, time buttons, time-mode buttons and the team-list triggers.
 */
using PrisaRo.Controls;
using PrisaRo.Modules.ModuleTemplate;
using System.Threading;

using Xamarin.Forms;
using Button = Xamarin.Forms.Button;
using Xamarin.Forms.Xaml;


#nullable enable
namespace PrisaRo.Modules.Kundendienst.LeistungDetails
{
    public partial class LeistungDetailsPage : ModulePage
    {
        /// <summary>
        /// Set to this page at the start of InitializeComponent.
        /// </summary>
        private LeistungDetailsPage LeistungDetailsPageView;
        /// <summary>
        /// Holds the scroll view that InitializeComponent creates around the content.
        /// </summary>
        private PrisaRo.Controls.ScrollView scrollview;

        private void InitializeComponent()
        {
            LeistungDetailsPageView = this;

            // Kopfzeile mit Bearbeiten, Abbrechen und Fertig
            var bearbeitenButton = new Button { Text = "Bearbeiten" };
            bearbeitenButton.SetBinding(VisualElement.IsVisibleProperty, "IsBearbeitenButtonVisible");
            bearbeitenButton.SetBinding(Button.CommandProperty, "BearbeitenCommand");

            var abbrechenButton = new Button { Text = "Abbrechen" };
            abbrechenButton.SetBinding(VisualElement.IsVisibleProperty, "IsInBearbeitung");
            abbrechenButton.SetBinding(Button.CommandProperty, "NavigateBackCommand");

            var fertigButton = new Button { Text = "Fertig" };
            fertigButton.SetBinding(VisualElement.IsVisibleProperty, "IsInBearbeitung");
            fertigButton.SetBinding(Button.CommandProperty, "FertigCommand");

            var loeschenButton = new Button { Text = "Löschen" };
            loeschenButton.SetBinding(VisualElement.IsVisibleProperty, "IsLoeschenButtonVisible");
            loeschenButton.SetBinding(Button.CommandProperty, "LoeschenCommand");

            var kopfzeile = new StackLayout { Orientation = StackOrientation.Horizontal };
            kopfzeile.Children.Add(bearbeitenButton);
            kopfzeile.Children.Add(abbrechenButton);
            kopfzeile.Children.Add(fertigButton);
            kopfzeile.Children.Add(loeschenButton);

            // Datum
            var datumZeile = new StackLayout();
            datumZeile.SetBinding(VisualElement.IsEnabledProperty, "IsInBearbeitung");
            var datumLabel = new Label();
            datumLabel.SetBinding(Label.TextProperty, "Leistung.Datum", stringFormat: "Datum: {0:dd.MM.yyyy}");
            datumZeile.Children.Add(datumLabel);
            datumZeile.GestureRecognizers.Add(CreateTapGesture("ShowDatumDatepickerCommand"));

            // Mitarbeiter oder Team
            var monteurLabel = new Label { IsVisible = false };
            monteurLabel.Triggers.Add(CreateTeamListeTrigger(true));
            monteurLabel.SetBinding(Label.TextProperty, "Leistung.Monteur.Name");

            var mitarbeiterButton = new Button();
            mitarbeiterButton.SetBinding(Button.TextProperty, "Leistung.Monteur.Name");
            mitarbeiterButton.SetBinding(VisualElement.IsEnabledProperty, "IsMitarbeiterButtonEnabled");
            mitarbeiterButton.SetBinding(Button.CommandProperty, "SelectMitarbeiterOrTeamCommand");

            var teamLabel = new Label();
            teamLabel.Triggers.Add(CreateTeamListeTrigger(false));
            teamLabel.SetBinding(Label.TextProperty, "Leistung.TeamNamenString");

            var teamBearbeitenButton = new Button { Text = "Team" };
            teamBearbeitenButton.SetBinding(VisualElement.IsVisibleProperty, "IsInBearbeitung");
            teamBearbeitenButton.SetBinding(Button.CommandProperty, "SelectMitarbeiterOrTeamCommand");

            var mitarbeiterZeile = new StackLayout();
            mitarbeiterZeile.Children.Add(monteurLabel);
            mitarbeiterZeile.Children.Add(mitarbeiterButton);
            mitarbeiterZeile.Children.Add(teamLabel);
            mitarbeiterZeile.Children.Add(teamBearbeitenButton);

            // Stundenart, Art der Zeiterfassung und Zeiten
            var stundenartButton = new Button();
            stundenartButton.SetBinding(Button.TextProperty, "Leistung.Stundenart.Name", stringFormat: "Stundenart: {0}");
            stundenartButton.SetBinding(VisualElement.IsEnabledProperty, "IsStundenartPickerEnabled");
            stundenartButton.SetBinding(Button.CommandProperty, "ShowStundenartPickerCommand");
            var zeitauswahl = new StackLayout { Orientation = StackOrientation.Horizontal };
            zeitauswahl.SetBinding(VisualElement.IsVisibleProperty, "IsZeitauswahlVisible");
            zeitauswahl.Children.Add(CreateZeitModusButton("Dauer", Data.Leistung.ZeitModus.Dauer, "IsDauerVisible", "IsDauerAuswahlEnabled"));
            zeitauswahl.Children.Add(CreateZeitModusButton("Uhrzeit", Data.Leistung.ZeitModus.VonBisZeit, "IsUhrzeitVisible", "IsUhrzeitAuswahlEnabled"));
            zeitauswahl.Children.Add(CreateZeitModusButton("Arbeitswerte", Data.Leistung.ZeitModus.Arbeitswerte, "IsArbeitswertVisible", "IsArbeitswertAuswahlEnabled"));
            var zeitZeilen = new StackLayout();
            zeitZeilen.Children.Add(stundenartButton);
            zeitZeilen.Children.Add(zeitauswahl);
            zeitZeilen.Children.Add(CreateZeitButton("Dauer: {0:hh\\:mm}", "Leistung.Dauer", "IsDauerChecked", "ShowDauerTimepickerCommand"));
            zeitZeilen.Children.Add(CreateZeitButton("Von: {0:hh\\:mm}", "Leistung.VonZeit", "IsUhrzeitChecked", "ShowVonZeitTimepickerCommand"));
            zeitZeilen.Children.Add(CreateZeitButton("Bis: {0:hh\\:mm}", "Leistung.BisZeit", "IsUhrzeitChecked", "ShowBisZeitTimepickerCommand"));
            zeitZeilen.Children.Add(CreateZeitButton("Pause: {0:hh\\:mm}", "Leistung.Pause", "IsPausePickerShown", "ShowPauseTimepickerCommand"));
            zeitZeilen.Children.Add(CreateZeitButton("Arbeitswerte: {0}", "Leistung.Arbeitswerte", "IsArbeitswertChecked", "ChangeArbeitswerteCommand"));
            zeitZeilen.Children.Add(CreateZeitButton("In Rechnung: {0:hh\\:mm}", "Leistung.InRechnungZeit", "IsInRechnungZeitVisible", "ShowInRechnungZeitTimepickerCommand"));
            zeitZeilen.Children.Add(CreateZeitButton("Fahrtzeit: {0:hh\\:mm}", "Leistung.FahrtZeit", "IsFahrtZeitVisible", "ShowFahrtZeitTimepickerCommand"));
            zeitZeilen.Children.Add(CreateZeitButton("Fahrtstrecke: {0} km", "Leistung.AnfahrtKm", "FahrtstreckeErfassbar", "ShowAnfahrtKmOverlayCommand"));
            zeitZeilen.Children.Add(CreateZeitButton("Zeit aus Stempeluhr übernehmen", null, "IsInBearbeitung", "ZeitAusStempeluhrUebernehmenCommand"));
            var zulagenListe = new StackLayout();
            zulagenListe.SetBinding(VisualElement.IsVisibleProperty, "AreZulagenVisible");
            zulagenListe.SetBinding(BindableLayout.ItemsSourceProperty, "Leistung.ZulagenCollection");
            BindableLayout.SetItemTemplate(zulagenListe, new DataTemplate(() =>
            {
                var mengeButton = new Button();
                mengeButton.SetBinding(Button.TextProperty, "Menge");
                var zulageButton = new Button();
                zulageButton.SetBinding(Button.TextProperty, "Zulage.AnzeigeText");
                var loeschen = new Button { Text = "Zulage löschen" };
                loeschen.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.IsInBearbeitung", source: this));
                var zeile = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { mengeButton, zulageButton, loeschen } };
                foreach (var (button, command) in new[] { (mengeButton, "ChangeZulageMengeCommand"), (zulageButton, "ShowZulagenPickerCommand"), (loeschen, "DeleteZulageCommand") })
                {
                    button.SetBinding(Button.CommandProperty, new Binding("BindingContext." + command, source: this));
                    button.SetBinding(Button.CommandParameterProperty, ".");
                }
                return zeile;
            }));
            zeitZeilen.Children.Add(zulagenListe);
            zeitZeilen.Children.Add(CreateZeitButton("Zulage hinzufügen", null, "IsAddingZulageAllowed", "ShowZulagenPickerCommand"));

            // Arbeitsbereich
            var arbeitsbereichZeile = new StackLayout();
            arbeitsbereichZeile.SetBinding(VisualElement.IsVisibleProperty, "IsArbeitsbereicheVisible");
            var bereichLabel = new Label();
            bereichLabel.SetBinding(Label.TextProperty, "Leistung.Arbeitsbereich.Bereich");
            var bereichButton = new Button { Text = "Arbeitsbereich" };
            bereichButton.SetBinding(VisualElement.IsVisibleProperty, "IsInBearbeitung");
            bereichButton.SetBinding(Button.CommandProperty, "ShowArbeitsbereicheCommand");
            arbeitsbereichZeile.Children.Add(bereichLabel);
            arbeitsbereichZeile.Children.Add(bereichButton);

            // Ort
            var ortZeile = new StackLayout();
            ortZeile.SetBinding(VisualElement.IsVisibleProperty, "IsOrtVisible");
            var ortLabel = new Label();
            ortLabel.SetBinding(Label.TextProperty, "Leistung.Ort");
            var ortButton = new Button { Text = "Ort/Lage" };
            ortButton.SetBinding(VisualElement.IsEnabledProperty, "IsBearbeitungPossible");
            ortButton.SetBinding(VisualElement.IsVisibleProperty, "IsInBearbeitung");
            ortButton.SetBinding(Button.CommandProperty, "ShowOrtLageOverlayCommand");
            var ortEntry = new Entry();
            ortEntry.SetBinding(VisualElement.IsEnabledProperty, "IsBearbeitungPossible");
            ortEntry.SetBinding(Entry.TextProperty, "Leistung.Ort");
            ortEntry.SetBinding(VisualElement.IsVisibleProperty, "IsInBearbeitung");
            ortZeile.Children.Add(ortLabel);
            ortZeile.Children.Add(ortButton);
            ortZeile.Children.Add(ortEntry);

            // Arbeitstext
            var arbeitstextLabel = new Label();
            arbeitstextLabel.SetBinding(Label.TextProperty, "Leistung.Arbeitstext");
            var arbeitstextEditor = new Editor();
            arbeitstextEditor.SetBinding(Editor.TextProperty, "Leistung.Arbeitstext");
            arbeitstextEditor.SetBinding(VisualElement.IsVisibleProperty, "IsInBearbeitung");
            var arbeitstextButton = new Button { Text = "Ausgeführte Arbeit" };
            arbeitstextButton.SetBinding(VisualElement.IsVisibleProperty, "IsInBearbeitung");
            arbeitstextButton.SetBinding(Button.CommandProperty, "ShowArbeitstextOverlayCommand");
            var arbeitstextZeile = new StackLayout();
            arbeitstextZeile.Children.Add(arbeitstextLabel);
            arbeitstextZeile.Children.Add(arbeitstextEditor);
            arbeitstextZeile.Children.Add(arbeitstextButton);

            // Buchungshinweis
            var buchungshinweisLabel = new Label();
            buchungshinweisLabel.SetBinding(VisualElement.IsVisibleProperty, "IsBuchungshinweisVisible");
            buchungshinweisLabel.SetBinding(VisualElement.IsEnabledProperty, "IsInBearbeitung");

            var inhalt = new StackLayout();
            inhalt.Children.Add(datumZeile);
            inhalt.Children.Add(mitarbeiterZeile);
            inhalt.Children.Add(zeitZeilen);
            inhalt.Children.Add(arbeitsbereichZeile);
            inhalt.Children.Add(ortZeile);
            inhalt.Children.Add(arbeitstextZeile);
            inhalt.Children.Add(buchungshinweisLabel);

            scrollview = new PrisaRo.Controls.ScrollView { Content = inhalt };

            var seite = new StackLayout();
            seite.Children.Add(kopfzeile);
            seite.Children.Add(scrollview);

            Content = seite;
        }

        private static TapGestureRecognizer CreateTapGesture(string commandPath)
        {
            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
            return tap;
        }

        /// <summary>
        /// The text serves both as the caption and as the binding's StringFormat, e.g. "Dauer:
        /// {0:hh\\:mm}" with a TimeSpan of 1 h 30 min shows "Dauer: 01:30"; with no textPfad the
        /// text is shown as it stands.
        /// </summary>
        private static Button CreateZeitButton(string text, string textPfad, string sichtbarPfad, string commandPfad)
        {
            var button = new Button { Text = text };
            if (textPfad != null)
                button.SetBinding(Button.TextProperty, textPfad, stringFormat: text);
            button.SetBinding(VisualElement.IsVisibleProperty, sichtbarPfad);
            button.SetBinding(Button.CommandProperty, commandPfad);
            return button;
        }

        /// <summary>
        /// All mode buttons share ChangeZeiterfassungModusCommand and pass their ZeitModus as the
        /// parameter.
        /// </summary>
        private static Button CreateZeitModusButton(string text, Data.Leistung.ZeitModus modus, string sichtbarPfad, string enabledPfad)
        {
            var button = CreateZeitButton(text, null, sichtbarPfad, "ChangeZeiterfassungModusCommand");
            button.CommandParameter = modus;
            button.SetBinding(VisualElement.IsEnabledProperty, enabledPfad);
            return button;
        }

        /// <summary>
        /// While TeamListe is null, visibility is set to sichtbarOhneTeam: the technician label,
        /// which starts hidden, appears, and the team label is hidden.
        /// </summary>
        private static DataTrigger CreateTeamListeTrigger(bool sichtbarOhneTeam)
        {
            var trigger = new DataTrigger(typeof(Label))
            {
                Binding = new Binding("Leistung.TeamListe"),
                Value = null
            };
            trigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = sichtbarOhneTeam });
            return trigger;
        }
    }
}
