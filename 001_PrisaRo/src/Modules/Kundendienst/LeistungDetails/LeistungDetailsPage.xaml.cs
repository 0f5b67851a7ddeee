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
        private LeistungDetailsPage LeistungDetailsPageView;
        private PrisaRo.Controls.ScrollView scrollview;

        private void InitializeComponent()
        {
            LeistungDetailsPageView = this;

            // Kopfzeile mit Bearbeiten, Abbrechen und Fertig
            var bearbeitenButton = new Button();
            bearbeitenButton.SetBinding(VisualElement.IsVisibleProperty, "IsBearbeitenButtonVisible");
            bearbeitenButton.SetBinding(Button.CommandProperty, "BearbeitenCommand");

            var abbrechenButton = new Button();
            abbrechenButton.SetBinding(VisualElement.IsVisibleProperty, "IsInBearbeitung");
            abbrechenButton.SetBinding(Button.CommandProperty, "NavigateBackCommand");

            var fertigButton = new Button();
            fertigButton.SetBinding(VisualElement.IsVisibleProperty, "IsInBearbeitung");
            fertigButton.SetBinding(Button.CommandProperty, "FertigCommand");

            var kopfzeile = new StackLayout { Orientation = StackOrientation.Horizontal };
            kopfzeile.Children.Add(bearbeitenButton);
            kopfzeile.Children.Add(abbrechenButton);
            kopfzeile.Children.Add(fertigButton);

            // Datum
            var datumZeile = new StackLayout();
            datumZeile.SetBinding(VisualElement.IsEnabledProperty, "IsInBearbeitung");
            var datumLabel = new Label();
            datumLabel.SetBinding(Label.TextProperty, "Leistung.Datum");
            datumZeile.Children.Add(datumLabel);
            datumZeile.GestureRecognizers.Add(CreateTapGesture("ShowDatumDatepickerCommand"));

            // Mitarbeiter oder Team
            var monteurLabel = new Label { IsVisible = false };
            monteurLabel.Triggers.Add(CreateTeamListeTrigger(true));
            monteurLabel.SetBinding(Label.TextProperty, "Leistung.Monteur.Name");

            var mitarbeiterButton = new Button();
            mitarbeiterButton.SetBinding(VisualElement.IsEnabledProperty, "IsMitarbeiterButtonEnabled");
            mitarbeiterButton.SetBinding(Button.CommandProperty, "SelectMitarbeiterOrTeamCommand");

            var teamLabel = new Label();
            teamLabel.Triggers.Add(CreateTeamListeTrigger(false));
            teamLabel.SetBinding(Label.TextProperty, "Leistung.TeamNamenString");

            var teamBearbeitenButton = new Button();
            teamBearbeitenButton.SetBinding(VisualElement.IsVisibleProperty, "IsInBearbeitung");
            teamBearbeitenButton.SetBinding(Button.CommandProperty, "SelectMitarbeiterOrTeamCommand");

            var mitarbeiterZeile = new StackLayout();
            mitarbeiterZeile.Children.Add(monteurLabel);
            mitarbeiterZeile.Children.Add(mitarbeiterButton);
            mitarbeiterZeile.Children.Add(teamLabel);
            mitarbeiterZeile.Children.Add(teamBearbeitenButton);

            // Arbeitsbereich
            var arbeitsbereichZeile = new StackLayout();
            arbeitsbereichZeile.SetBinding(VisualElement.IsVisibleProperty, "IsArbeitsbereicheVisible");
            var bereichLabel = new Label();
            bereichLabel.SetBinding(Label.TextProperty, "Leistung.Arbeitsbereich.Bereich");
            var bereichButton = new Button();
            bereichButton.SetBinding(VisualElement.IsVisibleProperty, "IsInBearbeitung");
            bereichButton.SetBinding(Button.CommandProperty, "ShowArbeitsbereicheCommand");
            arbeitsbereichZeile.Children.Add(bereichLabel);
            arbeitsbereichZeile.Children.Add(bereichButton);

            // Ort
            var ortZeile = new StackLayout();
            ortZeile.SetBinding(VisualElement.IsVisibleProperty, "IsOrtVisible");
            var ortLabel = new Label();
            ortLabel.SetBinding(Label.TextProperty, "Leistung.Ort");
            var ortButton = new Button();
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
            var arbeitstextButton = new Button();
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
