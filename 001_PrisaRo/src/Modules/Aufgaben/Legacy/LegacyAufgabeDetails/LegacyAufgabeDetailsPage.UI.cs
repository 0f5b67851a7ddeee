/*
 * Builds the task details page in code: bound entries, picker buttons and command buttons, with
 * edit-mode bindings enabling the fields and swapping Bearbeiten for Fertig.
 */
using PrisaRo.Converters;
using Xamarin.Forms;

namespace PrisaRo.Modules.Aufgaben.Legacy
{
    public partial class LegacyAufgabeDetailsPage
    {
        // no .xaml in any copy: the task's fields (editable in edit mode), one button per picker/command of
        // LegacyAufgabeDetailsViewModel, then the contact and site-address section of CreateKontaktUndObjektAdresseView
        private void InitializeComponent()
        {
            const string editMode = "LegacyAufgabeDetailsModel.EditMode";
            var inhalt = new StackLayout();
            inhalt.Children.Add(Knopf("<", "NavigateBackCommand", text: "PreviousPageTitle"));
            var thema = new Entry { Placeholder = "Thema" };
            thema.SetBinding(Entry.TextProperty, AufgabePath + ".Thema", BindingMode.TwoWay);
            var text = new Editor { Placeholder = "Text" };
            text.SetBinding(Editor.TextProperty, AufgabePath + ".Text", BindingMode.TwoWay);
            var kalendereintrag = new Switch();
            kalendereintrag.SetBinding(Switch.IsToggledProperty, "LegacyAufgabeDetailsModel.KalendereintragErstellen", BindingMode.TwoWay);
            kalendereintrag.SetBinding(IsVisibleProperty, nameof(LegacyAufgabeDetailsViewModel.IsKalendereintragSwitchVisible));
            kalendereintrag.SetBinding(IsEnabledProperty, nameof(LegacyAufgabeDetailsViewModel.IsKalenderSwitchEnabled));
            thema.SetBinding(IsEnabledProperty, editMode);
            text.SetBinding(IsEnabledProperty, editMode);
            foreach (var view in new View[] { thema, text, kalendereintrag })
                inhalt.Children.Add(view);
            foreach (var (caption, command, wert) in new[]
            {
                ("Mitarbeiter", nameof(LegacyAufgabeDetailsViewModel.ShowPersonalPickerCommand), "Personal.Name"),
                ("Tätigkeit", nameof(LegacyAufgabeDetailsViewModel.ShowTaetigkeitPickerCommand), "Taetigkeit.Name"),
                ("Fällig", nameof(LegacyAufgabeDetailsViewModel.ShowDatepickerCommand), nameof(LegacyAufgabeDetailsViewModel.FaelligDatum)),
                ("Von", nameof(LegacyAufgabeDetailsViewModel.ShowVonZeitTimepickerCommand), nameof(LegacyAufgabeDetailsViewModel.VonZeit)),
                ("Bis", nameof(LegacyAufgabeDetailsViewModel.ShowBisZeitTimepickerCommand), nameof(LegacyAufgabeDetailsViewModel.BisZeit)),
                ("Farbe", nameof(LegacyAufgabeDetailsViewModel.ShowColorPickerCommand), null),
                ("Textergänzung", nameof(LegacyAufgabeDetailsViewModel.ShowTextergaenzungOverlayCommand), null)
            })
                inhalt.Children.Add(Knopf(caption, command, isEnabled: editMode, text: wert));
            inhalt.Children.Add(Knopf("Adresse", nameof(LegacyAufgabeDetailsViewModel.OpenAdresseAuswahlCommand), "Adresse", editMode, AufgabePath + ".Adresse.Name"));
            inhalt.Children.Add(Knopf("Objektadresse", nameof(LegacyAufgabeDetailsViewModel.OpenAdresseAuswahlCommand), "Objektadresse", editMode, ObjektAdressePath + ".Name"));
            inhalt.Children.Add(Knopf("Fotos", nameof(LegacyAufgabeDetailsViewModel.ShowExistingFotosCommand), text: nameof(LegacyAufgabeDetailsViewModel.FotosText)));
            inhalt.Children.Add(Knopf("Lokale Fotos", nameof(LegacyAufgabeDetailsViewModel.ShowFotosCommand)));
            inhalt.Children.Add(Knopf("Dokumente", nameof(LegacyAufgabeDetailsViewModel.ShowDokumenteCommand)));
            var kalender = Knopf("Kalender", nameof(LegacyAufgabeDetailsViewModel.ShowKalender));
            kalender.SetBinding(IsVisibleProperty, nameof(LegacyAufgabeDetailsViewModel.IsKalenderButtonVisible));
            var bearbeiten = Knopf("Bearbeiten", nameof(LegacyAufgabeDetailsViewModel.SwitchToEditModeCommand));
            bearbeiten.SetBinding(IsVisibleProperty, editMode, converter: new InverseBoolConverter());
            var fertig = Knopf("Fertig", nameof(LegacyAufgabeDetailsViewModel.FinishEditModeCommand));
            fertig.SetBinding(IsVisibleProperty, editMode);
            foreach (var view in new View[] { kalender, bearbeiten, fertig, CreateKontaktUndObjektAdresseView() })
                inhalt.Children.Add(view);
            Content = new ScrollView { Content = inhalt };
        }

        private static Button Knopf(string caption, string command, string parameter = null, string isEnabled = null, string text = null)
        {
            var button = new Button { Text = caption };
            button.SetBinding(Button.CommandProperty, command);
            if (parameter != null) button.CommandParameter = parameter;
            if (isEnabled != null) button.SetBinding(IsEnabledProperty, isEnabled);
            // The bound value replaces the plain caption, formatted as the caption followed by the
            // value, e.g. "Mitarbeiter " and the name.
            if (text != null) button.SetBinding(Button.TextProperty, text, stringFormat: caption + " {0}");
            return button;
        }
    }
}
