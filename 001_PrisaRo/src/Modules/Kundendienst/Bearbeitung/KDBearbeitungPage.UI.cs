using Xamarin.Forms;

namespace PrisaRo.Modules.Kundendienst.Bearbeitung
{
    public partial class KDBearbeitungPage
    {
        // no .xaml and no builder in any copy: one button per command of the view model (nothing opens this page yet)
        private void InitializeComponent()
        {
            var inhalt = new StackLayout();
            foreach (var (text, command) in new[]
            {
                ("Adresse", nameof(KDBearbeitungViewModel.OpenAdresseAuswahlCommand)), ("Anlage", nameof(KDBearbeitungViewModel.OpenAnlageAuswahlCommand)),
                ("Monteur", nameof(KDBearbeitungViewModel.ShowPersonalPickerCommand)), ("Kalender", nameof(KDBearbeitungViewModel.ShowCalendarCommand)),
                ("Termin von", nameof(KDBearbeitungViewModel.ShowTerminVonDatepickerCommand)), ("Termin bis", nameof(KDBearbeitungViewModel.ShowTerminBisDatepickerCommand)),
                ("Arbeit", nameof(KDBearbeitungViewModel.ChangeAuftragstextCommand)), ("Anmerkung", nameof(KDBearbeitungViewModel.ChangeAnmerkungCommand)),
                ("Fertig", nameof(KDBearbeitungViewModel.FertigCommand))
            })
            {
                var button = new Button { Text = text };
                button.SetBinding(Button.CommandProperty, command);
                inhalt.Children.Add(button);
            }
            Content = new ScrollView { Content = inhalt };
        }
    }
}
