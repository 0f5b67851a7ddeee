/*
 * Builds the project detail page in code: a back button, labels bound to the project fields, and
 * buttons bound by name to commands and visibility flags of ProjektDetailsViewModel, all stacked
 * inside a ScrollView.
 */
using Xamarin.Forms;

namespace PrisaRo.Modules.ProjektDetails
{
    public partial class ProjektDetailsPage
    {
        // no .xaml and no builder in any copy: the project's data sheet as labels, one button per command of ProjektDetailsViewModel
        private void InitializeComponent()
        {
            const string projekt = "ProjektDetailsModel.Projekt.";
            var inhalt = new StackLayout();
            var zurueck = new Controls.NavBarButton { HorizontalOptions = LayoutOptions.Start };
            zurueck.SetValue(Controls.NavBarButton.SourceProperty, "navigate_left_purple.png");
            zurueck.SetValue(Controls.NavBarButton.ImagePositionProperty, "Left");
            zurueck.SetBinding(Controls.NavBarButton.TextProperty, "ProjektDetailsModel.PreviousPageTitle");
            zurueck.SetBinding(Controls.NavBarButton.CommandProperty, nameof(ProjektDetailsViewModel.NavigateBackCommand));
            inhalt.Children.Add(new Controls.NavigationBar { Content = zurueck });
            foreach (var feld in new[] { "Projektnr", "Name", "Beschreibung", "Ort", "Status", "Bemerkung" })
            {
                var label = new Label();
                label.SetBinding(Label.TextProperty, projekt + feld);
                inhalt.Children.Add(label);
            }
            var verantwortlicher = new Label();
            verantwortlicher.SetBinding(Label.TextProperty, projekt + "Verantwortlicher.Name", stringFormat: "Verantwortlicher: {0}");
            verantwortlicher.SetBinding(VisualElement.IsVisibleProperty, nameof(ProjektDetailsViewModel.IsVerantwortlicherVisible));
            inhalt.Children.Add(verantwortlicher);
            inhalt.Children.Add(Knopf("Auftraggeber", nameof(ProjektDetailsViewModel.OpenAdresseDetailsCommand), nameof(ProjektDetailsViewModel.IsAuftraggeber),
                                      projekt + "AuftraggeberLabelId", projekt + "Auftraggeber.Suchwort"));
            inhalt.Children.Add(Knopf("Objektadresse", nameof(ProjektDetailsViewModel.OpenAdresseDetailsCommand), nameof(ProjektDetailsViewModel.IsObjektAdresseVisible),
                                      projekt + "ObjektAdresseLabelId", projekt + "ObjektAdresse.Name"));
            var objektAnschrift = new Label();
            objektAnschrift.SetBinding(Label.TextProperty, projekt + "ObjektAdresse.DetailanzeigeString");
            objektAnschrift.SetBinding(VisualElement.IsVisibleProperty, nameof(ProjektDetailsViewModel.IsObjektAdresseVisible));
            inhalt.Children.Add(objektAnschrift);
            inhalt.Children.Add(Knopf("Adressen", nameof(ProjektDetailsViewModel.OpenProjektAdressenCommand), nameof(ProjektDetailsViewModel.AreAdressenEnabled)));
            inhalt.Children.Add(Knopf("Neuer Auftrag", nameof(ProjektDetailsViewModel.OpenKDEditPageCommand), nameof(ProjektDetailsViewModel.IsAddOrderVisible)));
            inhalt.Children.Add(Knopf("Fotos", nameof(ProjektDetailsViewModel.ShowExistingFotosCommand), text: nameof(ProjektDetailsViewModel.FotoText)));
            var favorit = new ImageButton();
            favorit.SetBinding(ImageButton.SourceProperty, nameof(ProjektDetailsViewModel.FavoritenIcon));
            favorit.SetBinding(ImageButton.CommandProperty, nameof(ProjektDetailsViewModel.ToggleFavoritenCommand));
            favorit.SetBinding(VisualElement.IsVisibleProperty, nameof(ProjektDetailsViewModel.IsNurFoto), converter: new Converters.InverseBoolConverter());
            inhalt.Children.Add(favorit);
            inhalt.Children.Add(Knopf("Leistungen", nameof(ProjektDetailsViewModel.ShowLeistungenCommand), text: nameof(ProjektDetailsViewModel.LeistungCircleNumber)));
            foreach (var (text, command) in new[]
            {
                ("Dokumente", nameof(ProjektDetailsViewModel.OpenDokumenteForProjekteCommand)), ("Stempeluhr", nameof(ProjektDetailsViewModel.ShowStempeluhrCommand)),
                ("Logbuch", nameof(ProjektDetailsViewModel.LogbookCommand)), ("Abhol-Ident", nameof(ProjektDetailsViewModel.AbholIdentCommand)),
                ("QR-Code", nameof(ProjektDetailsViewModel.ProjektnrQrCodeCommand))
            })
                inhalt.Children.Add(Knopf(text, command));
            Content = new ScrollView { Content = inhalt };
        }

        private static Button Knopf(string caption, string command, string isVisible = null, string parameter = null, string text = null)
        {
            var button = new Button { Text = caption };
            button.SetBinding(Button.CommandProperty, command);
            if (isVisible != null) button.SetBinding(VisualElement.IsVisibleProperty, isVisible);
            if (parameter != null) button.SetBinding(Button.CommandParameterProperty, parameter);
            // A bound text replaces the caption through the format; for example, caption
            // "Leistungen" with value 2 shows "Leistungen 2".
            if (text != null) button.SetBinding(Button.TextProperty, text, stringFormat: caption + " {0}");
            return button;
        }
    }
}
