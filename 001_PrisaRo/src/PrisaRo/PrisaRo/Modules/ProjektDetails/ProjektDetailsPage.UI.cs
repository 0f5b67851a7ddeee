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
            inhalt.Children.Add(Knopf("<", nameof(ProjektDetailsViewModel.NavigateBackCommand), text: nameof(ProjektDetailsViewModel.PreviousPageTitle)));
            foreach (var feld in new[] { "Projektnr", "Name", "Beschreibung", "Ort", "Status", "Bemerkung" })
            {
                var label = new Label();
                label.SetBinding(Label.TextProperty, projekt + feld);
                inhalt.Children.Add(label);
            }
            inhalt.Children.Add(Knopf("Auftraggeber", nameof(ProjektDetailsViewModel.OpenAdresseDetailsCommand), nameof(ProjektDetailsViewModel.IsAuftraggeber),
                                      projekt + "AuftraggeberLabelId", projekt + "Auftraggeber.Name"));
            inhalt.Children.Add(Knopf("Objektadresse", nameof(ProjektDetailsViewModel.OpenAdresseDetailsCommand), nameof(ProjektDetailsViewModel.IsObjektAdresseVisible),
                                      projekt + "ObjektAdresseLabelId", projekt + "ObjektAdresse.Name"));
            inhalt.Children.Add(Knopf("Adressen", nameof(ProjektDetailsViewModel.OpenProjektAdressenCommand), nameof(ProjektDetailsViewModel.AreAdressenEnabled)));
            inhalt.Children.Add(Knopf("Neuer Auftrag", nameof(ProjektDetailsViewModel.OpenKDEditPageCommand), nameof(ProjektDetailsViewModel.IsAddOrderVisible)));
            inhalt.Children.Add(Knopf("Fotos", nameof(ProjektDetailsViewModel.ShowExistingFotosCommand), text: nameof(ProjektDetailsViewModel.FotoText)));
            foreach (var (text, command) in new[]
            {
                ("Favorit", nameof(ProjektDetailsViewModel.ToggleFavoritenCommand)), ("Dokumente", nameof(ProjektDetailsViewModel.OpenDokumenteForProjekteCommand)),
                ("Leistungen", nameof(ProjektDetailsViewModel.ShowLeistungenCommand)), ("Stempeluhr", nameof(ProjektDetailsViewModel.ShowStempeluhrCommand)),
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
            if (text != null) button.SetBinding(Button.TextProperty, text, stringFormat: caption + " {0}");
            return button;
        }
    }
}
