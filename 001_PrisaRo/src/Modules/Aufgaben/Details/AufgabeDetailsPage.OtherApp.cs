/*
 * Binds the task details page's switches, label and buttons to AufgabeDetailsViewModel. Each
 * control gets the view model as its BindingContext, then one or more SetBinding calls with string
 * paths that are resolved against it. Dotted paths such as "Aufgabe.Erledigt" reach properties of
 * nested objects.
 */
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.UiComponents;

using Xamarin.Forms;


namespace PrisaRo.Modules.Aufgaben
{
    public partial class AufgabeDetailsPage : ModulePage
    {
        void InitializeBindings()
        {
            ErledigtSwitch.BindingContext = AufgabeDetailsViewModel;
            ErledigtSwitch.SetBinding(Switch.IsEnabledProperty, "IsEditingAllowed");
            // IsToggled binds two-way by default in Xamarin.Forms, so flipping the switch writes
            // back into Aufgabe.Erledigt.
            ErledigtSwitch.SetBinding(Switch.IsToggledProperty, "Aufgabe.Erledigt");


            MailSwitch.BindingContext = AufgabeDetailsViewModel;
            MailSwitch.SetBinding(Switch.IsEnabledProperty, "IsEditingAllowed");
            MailSwitch.SetBinding(Switch.IsToggledProperty, "Aufgabe.EmailSenden");


            KalenderSwitch.BindingContext = AufgabeDetailsViewModel;
            // Only the enabled state of this switch is bound here.
            KalenderSwitch.SetBinding(Switch.IsEnabledProperty, "IsKalenderSwitchEnabled");

            ErfassInfo_TextLabel.BindingContext = AufgabeDetailsViewModel;
            // If ErfassInfo is a DateTime, "g" shows it as the current culture's short date plus
            // short time.
            ErfassInfo_TextLabel.SetBinding(Label.TextProperty, new Binding("ErfassInfo", stringFormat: "{0:g}"));

            ShowFotos.BindingContext = AufgabeDetailsViewModel;
            // The format is built from two localized strings around the count. With
            // LocalImagesCount 3, the text is the "show," string, then "3 ", then the "image"
            // string.
            ShowFotos.SetBinding(Button.TextProperty, new Binding("LocalImagesCount", stringFormat: LanguageControl.getUIString("show,", this) + "{0} " + LanguageControl.getUIString("image", this)));
            ShowFotos.SetBinding(Button.CommandProperty, "ShowFotosCommand");
            ShowFotos.SetBinding(Button.IsVisibleProperty, "IsNewGalleryFeatureSupported");

            ShowExisting.BindingContext = AufgabeDetailsViewModel;
            ShowExisting.SetBinding(Button.CommandProperty, "ShowExistingFotosCommand");
            // IsEnabled follows IsLoading, passed through InverseBoolConverter.
            ShowExisting.SetBinding(Button.IsEnabledProperty, new Binding("IsLoading", converter: new PrisaRo.Converters.InverseBoolConverter()));

            Fotos_Button.BindingContext = AufgabeDetailsViewModel;
            Fotos_Button.SetBinding(Button.TextProperty, "FotosText");

            Kalender_Button.BindingContext = AufgabeDetailsViewModel;
            Kalender_Button.SetBinding(Button.CommandProperty, "ShowKalender");
            Kalender_Button.SetBinding(Button.IsVisibleProperty, "IsKalenderButtonVisible");

            Objekt_Button.BindingContext = AufgabeDetailsViewModel;
            // The button receives Aufgabe.LabelId as its command parameter.
            Objekt_Button.SetBinding(Button.CommandParameterProperty, "Aufgabe.LabelId");

            NumberOfDocuments_Button.BindingContext = AufgabeDetailsViewModel;
            // The "{0}" format turns the document count into the button text.
            NumberOfDocuments_Button.SetBinding(Button.TextProperty, new Binding("DocumentCollector.NumberDocuments", stringFormat: "{0}"));
            NumberOfDocuments_Button.SetBinding(Button.CommandProperty, "ShowDokumenteCommand");
        }
    }
}
