/*
 * Builds the task details page in code: a header with back and finish buttons above a scrolling
 * stack of fields, all bound by property name to the view model. The loading indicator sits in the
 * same grid cell as the scroll view, so it overlays the fields.
 */
using PrisaRo.Views;
using PrisaRo.Resources;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Options;
using PrisaRo.Services.Authentication;
using PrisaRo.Services.Persistence;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading.Forms;

using Plugin.Media;
using Plugin.Media.Abstractions;

using SignaturePad.Forms;
using System.Xml.Serialization;
using PrisaRo.Modules.Picker;
using PrisaRo.Modules.ColorPicker;
using PrisaRo.Modules.TextEditor;
using PrisaRo.Modules.Timepicker;
using PrisaRo.Extensions;

namespace PrisaRo.Modules.Aufgaben
{
    public partial class AufgabeDetailsPage : ModulePage
    {

        #region Fields & Properties

        AufgabeDetailsViewModel AufgabeDetailsViewModel { get; set; }

        #endregion

        #region Layout

        /// <summary>
        /// Binding paths resolve against the page's BindingContext, which this method does not set.
        /// </summary>
        private void InitializeComponent()
        {
            var loadingIndicator = new ActivityIndicator();
            loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsLoading");

            var backButton = new Button();
            backButton.SetBinding(Button.TextProperty, "PreviousPageTitle");
            backButton.SetBinding(Button.CommandProperty, "NavigateBackCommand");

            var finishButton = new Button();
            finishButton.SetBinding(IsVisibleProperty, "IsEditingAllowed");
            finishButton.SetBinding(Button.CommandProperty, "FinishEditModeCommand");

            var personLabel = new Label();
            var personRow = CreateTappableRow(personLabel, "ShowPersonalPickerCommand");
            personRow.SetBinding(IsEnabledProperty, "IsEditingAllowed");
            personLabel.SetBinding(Label.TextProperty, "CurrentPersonOrTeam");

            var taetigkeitLabel = new Label();
            var taetigkeitRow = CreateTappableRow(taetigkeitLabel, "ShowTaetigkeitPickerCommand");
            taetigkeitRow.SetBinding(IsEnabledProperty, "IsEditingAllowed");
            taetigkeitLabel.SetBinding(Label.TextProperty, "Aufgabe.Taetigkeit.Name");

            var farbeFrame = new Frame { HasShadow = false };
            farbeFrame.SetBinding(Frame.BorderColorProperty, "FarbPickerBorderColor");
            farbeFrame.SetBinding(BackgroundColorProperty, "Aufgabe.Farbe.Wert");
            var farbeRow = CreateTappableRow(farbeFrame, "ShowColorPickerCommand");
            farbeRow.SetBinding(IsEnabledProperty, "IsEditingAllowed");

            var themaEntry = new Entry();
            themaEntry.SetBinding(IsEnabledProperty, "IsEditingAllowed");
            themaEntry.SetBinding(Entry.TextProperty, "Aufgabe.Thema");

            var adresseLabel = new Label();
            adresseLabel.SetBinding(IsEnabledProperty, "IsEditingAllowed");
            adresseLabel.SetBinding(Label.TextProperty, "Aufgabe.Adresse");

            var objektAdresseLabel = new Label();
            objektAdresseLabel.SetBinding(IsEnabledProperty, "IsEditingAllowed");
            objektAdresseLabel.SetBinding(Label.TextProperty, "Aufgabe.ObjektAdresse");

            var textEditor = new Editor { AutoSize = EditorAutoSizeOption.TextChanges };
            var textExtensionLabel = new Label();
            var textLayout = new StackLayout { Children = { textExtensionLabel, textEditor } };
            var textRow = CreateTappableRow(textLayout, "ShowTextOverlayCommand");
            textEditor.SetBinding(IsEnabledProperty, "IsEditingAllowed");
            textExtensionLabel.SetBinding(Label.TextProperty, "TextExtension");
            textEditor.SetBinding(Editor.PlaceholderProperty, "TextExtension");
            textEditor.SetBinding(Editor.TextProperty, "Aufgabe.Text");

            var faelligDatumLabel = new Label();
            var faelligDatumRow = CreateTappableRow(faelligDatumLabel, "ShowTerminDatepickerCommand");
            faelligDatumRow.SetBinding(IsEnabledProperty, "IsEditingAllowed");
            faelligDatumLabel.SetBinding(Label.TextProperty, "Aufgabe.FaelligDatum");

            var vonZeitLabel = new Label();
            vonZeitLabel.SetBinding(Label.TextProperty, "Aufgabe.VonZeit");
            var vonZeitRow = CreateTappableRow(vonZeitLabel, "ShowTerminVonZeitTimepickerCommand");
            vonZeitRow.SetBinding(IsEnabledProperty, "IsTimeEditable");

            var bisZeitLabel = new Label();
            bisZeitLabel.SetBinding(Label.TextProperty, "Aufgabe.BisZeit");
            var bisZeitRow = CreateTappableRow(bisZeitLabel, "ShowTerminBisZeitTimepickerCommand");
            bisZeitRow.SetBinding(IsEnabledProperty, "IsTimeEditable");

            var kalendereintragSwitch = new Switch();
            kalendereintragSwitch.SetBinding(IsVisibleProperty, "IsKalendereintragSwitchVisible");
            kalendereintragSwitch.SetBinding(Switch.IsToggledProperty, "KalendereintragErstellen");

            var header = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };
            header.Children.Add(backButton, 0, 0);
            header.Children.Add(finishButton, 1, 0);

            var detailsLayout = new StackLayout
            {
                Children =
                {
                    personRow,
                    taetigkeitRow,
                    farbeRow,
                    themaEntry,
                    adresseLabel,
                    objektAdresseLabel,
                    textRow,
                    faelligDatumRow,
                    vonZeitRow,
                    bisZeitRow,
                    kalendereintragSwitch
                }
            };

            var pageLayout = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                }
            };
            pageLayout.Children.Add(header, 0, 0);
            pageLayout.Children.Add(new ScrollView { Content = detailsLayout }, 0, 1);
            pageLayout.Children.Add(loadingIndicator, 0, 1);

            Content = pageLayout;
        }

        /// <summary>
        /// Tapping anywhere on the wrapping ContentView runs the command at commandPath.
        /// </summary>
        private static View CreateTappableRow(View child, string commandPath)
        {
            var row = new ContentView { Content = child };
            var tapGesture = new TapGestureRecognizer();
            tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
            row.GestureRecognizers.Add(tapGesture);
            return row;
        }

        #endregion

    }
}
