/*
 * Builds the order-editing form in code and returns it inside a scroll view. Each control is bound
 * by path to `Auftrag.*` properties or to commands on whatever binding context the view gets, so
 * the form shows data and reacts to input only once that context has those members. Read-only
 * fields that open an editor when tapped all come from `CreateCommandLabel`. The priority frame's
 * background goes through `HexColorConverter`, and a data trigger falls back to the default color.
 */
using System;
using System.Globalization;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;

namespace PrisaRo.Modules.KDEdit
{
    public partial class KDEditPage : ModulePage
    {
        /// <summary>
        /// Only builds and returns the view tree and keeps no fields. Each call creates a fresh set
        /// of controls.
        /// </summary>
        private View CreateAuftragLayout()
        {
            var cancelButton = new Button { Text = "Abbrechen" };
            cancelButton.SetBinding(Button.CommandProperty, "CancelPressedCommand");

            var finishButton = new Button { Text = "Fertig" };
            finishButton.SetBinding(Button.CommandProperty, "FinishPressedCommand");

            var projektPicker = new Picker();
            // `SelectedItem` is bound to the order's project object, and `projektnrEntry` edits a
            // property of that same object, so changing the selection changes which project number
            // the entry shows.
            projektPicker.SetBinding(Picker.SelectedItemProperty, "Auftrag.Projekt");

            var projektnrEntry = new Entry();
            projektnrEntry.SetBinding(Entry.TextProperty, "Auftrag.Projekt.Projektnr");

            var mainOrderNumberEntry = new Entry();
            mainOrderNumberEntry.SetBinding(Entry.TextProperty, "Auftrag.MainOrderNumber");

            // Bound to the same path as the entry above, so the label shows the main order number
            // the entry edits, provided the source raises change notifications.
            var mainOrderNumberLabel = new Label();
            mainOrderNumberLabel.SetBinding(Label.TextProperty, "Auftrag.MainOrderNumber");

            var adrBauLabel = CreateCommandLabel("Auftrag.AdrBau.Suchwort", "OpenAdresseAuswahlCommand");

            var deviceIdEntry = new Entry();
            deviceIdEntry.SetBinding(Entry.TextProperty, "DeviceId");
            // `ReturnCommand` runs when the user confirms the entry with the return key, and it
            // runs without a command parameter.
            deviceIdEntry.SetBinding(Entry.ReturnCommandProperty, "FetchAnlageDataByDeviceIdCommand");

            var selectAnlageButton = new Button { Text = "Anlage wählen" };
            selectAnlageButton.SetBinding(Button.CommandProperty, "SelectAnlageCommand");
            // The command receives the current `Auftrag.AdrBauLabelId` value as its parameter when
            // the button is pressed.
            selectAnlageButton.SetBinding(Button.CommandParameterProperty, "Auftrag.AdrBauLabelId");

            var anlageLabel = new Label();
            anlageLabel.SetBinding(Label.TextProperty, "Auftrag.Anlage.Anzeigename");

            var deleteDeviceButton = new Button { Text = "Löschen" };
            deleteDeviceButton.SetBinding(Button.CommandProperty, "DeleteDeviceCommand");
            // Passes the currently assigned `Anlage` object itself to the delete command, so the
            // command acts on whichever device is shown beside the button.
            deleteDeviceButton.SetBinding(Button.CommandParameterProperty, "Auftrag.Anlage");

            var termineingrenzungLabel = CreateCommandLabel("Auftrag.Termineingrenzung", "ShowTermineingrenzungOverlay");

            var prioritaetLabel = new Label();
            prioritaetLabel.SetBinding(Label.TextProperty, "Auftrag.Prioritaet.Text");
            var prioritaetFrame = new Frame { Content = prioritaetLabel };
            // The color arrives as a hex string. For example, "#FF0000" becomes red, and null or
            // "" becomes `Color.Default`.
            prioritaetFrame.SetBinding(VisualElement.BackgroundColorProperty, "Auftrag.Prioritaet.Color", converter: new HexColorConverter());
            // While `Auftrag.Prioritaet.IsDefaultColor` is true, this trigger sets the frame
            // background to `Color.Default` instead of the converted hex color.
            var defaultColorTrigger = new DataTrigger(typeof(Frame))
            {
                Binding = new Binding("Auftrag.Prioritaet.IsDefaultColor"),
                Value = true
            };
            defaultColorTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Default });
            prioritaetFrame.Triggers.Add(defaultColorTrigger);
            // The tap is on the frame, not the label, so the whole colored area opens the priority
            // picker.
            var prioritaetTap = new TapGestureRecognizer();
            prioritaetTap.SetBinding(TapGestureRecognizer.CommandProperty, "OpenPrioritaetPickerCommand");
            prioritaetFrame.GestureRecognizers.Add(prioritaetTap);

            var statusLabel = CreateCommandLabel("Auftrag.Status.Statustext", "OpenStatusPickerCommand");

            var anruferEntry = new Entry();
            anruferEntry.SetBinding(Entry.TextProperty, "Auftrag.Anrufer");

            var zusatzfeldButton = new Button { Text = "Zusatzfelder" };
            zusatzfeldButton.SetBinding(Button.CommandProperty, "OpenZusatzfeldEditorCommand");

            var adrRgLabel = CreateCommandLabel("Auftrag.AdrRg.Suchwort", "OpenAdresseAuswahlCommand");

            var monteurLabel = CreateCommandLabel("Auftrag.Monteur.Name", "PickTechnikerCommand");
            // Ties the label's enabled state to `IsTechnicianPickerEnabled`, separately from its
            // text and tap bindings.
            monteurLabel.SetBinding(VisualElement.IsEnabledProperty, "IsTechnicianPickerEnabled");

            var auftragtextLabel = CreateCommandLabel("Auftrag.Auftragtext", "OpenArbeitEditorCommand");

            var anmerkungLabel = CreateCommandLabel("Auftrag.Anmerkung", "OpenAnmerkungEditorCommand");

            var layout = new StackLayout
            {
                Children =
                {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children = { cancelButton, finishButton }
                    },
                    projektPicker,
                    projektnrEntry,
                    mainOrderNumberEntry,
                    mainOrderNumberLabel,
                    adrBauLabel,
                    deviceIdEntry,
                    selectAnlageButton,
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children = { anlageLabel, deleteDeviceButton }
                    },
                    termineingrenzungLabel,
                    prioritaetFrame,
                    statusLabel,
                    anruferEntry,
                    zusatzfeldButton,
                    adrRgLabel,
                    monteurLabel,
                    auftragtextLabel,
                    anmerkungLabel
                }
            };

            // The stack holds about twenty rows, so wrapping it in a scroll view keeps the lower
            // fields reachable on short screens.
            return new ScrollView { Content = layout };
        }

        /// <summary>
        /// Creates a label whose text follows `textPath` and whose tap runs the command at
        /// `commandPath`. Both paths resolve against the label's inherited binding context, and the
        /// command gets no parameter.
        /// </summary>
        private static Label CreateCommandLabel(string textPath, string commandPath)
        {
            var label = new Label();
            label.SetBinding(Label.TextProperty, textPath);
            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
            label.GestureRecognizers.Add(tap);
            return label;
        }

        /// <summary>
        /// Turns a hex color string into a `Color` for one-way bindings, using `Color.Default` when
        /// the value is not a string, is null or is empty.
        /// </summary>
        private sealed class HexColorConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return value is string hex && !string.IsNullOrEmpty(hex) ? Color.FromHex(hex) : Color.Default;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Only used by the background-color binding, which is one-way by default, so no
                // value is ever converted back.
                throw new NotSupportedException();
            }
        }
    }
}
