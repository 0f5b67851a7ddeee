/*
 * Builds the task's contact and object-address section in code, with Xamarin.Forms bindings given
 * as string paths. Each label reads a property under LegacyAufgabeDetailsModel.Aufgabe from the
 * page's inherited binding context. Tapping the phone label runs ShowTelefonOverlayCommand with
 * the number. Tapping the object-address block runs ShowAdresseCommand with its LabelId. Because
 * the paths are plain strings, renaming a model property leaves the label empty instead of failing
 * at compile time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.Aufgaben.Legacy
{
    public partial class LegacyAufgabeDetailsPage : ModulePage
    {
        /// <summary>
        /// Root of every data binding below, so the binding context must expose a
        /// LegacyAufgabeDetailsModel property holding Aufgabe.
        /// </summary>
        private const string AufgabePath = "LegacyAufgabeDetailsModel.Aufgabe";
        /// <summary>
        /// Resolves to "LegacyAufgabeDetailsModel.Aufgabe.ObjektAdresse".
        /// </summary>
        private const string ObjektAdressePath = AufgabePath + ".ObjektAdresse";

        /// <summary>
        /// Baut den Bereich mit Kontakt- und Objektadressdaten der Aufgabe.
        /// </summary>
        private View CreateKontaktUndObjektAdresseView()
        {
            var adresseOrtLabel = new Label();
            // Adresse.Ort is the task's own address; the object address further down is a separate
            // object.
            adresseOrtLabel.SetBinding(Label.TextProperty, AufgabePath + ".Adresse.Ort");

            var ansprechpartnerLabel = new Label();
            ansprechpartnerLabel.SetBinding(Label.TextProperty, AufgabePath + ".Ansprechpartner.Name");

            var anruferLabel = new Label();
            anruferLabel.SetBinding(Label.TextProperty, AufgabePath + ".Anrufer");

            var telefonLabel = new Label();
            var telefonTap = new TapGestureRecognizer();
            telefonLabel.SetBinding(Label.TextProperty, AufgabePath + ".Telefonnummer");
            // The same number serves as text, command parameter and accessible name, so the tap
            // passes exactly what is displayed.
            telefonTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, AufgabePath + ".Telefonnummer");
            telefonLabel.SetBinding(AutomationProperties.NameProperty, AufgabePath + ".Telefonnummer");
            // This path has no AufgabePath prefix, so the command is looked up on the binding
            // context itself, not on Aufgabe.
            telefonTap.SetBinding(TapGestureRecognizer.CommandProperty, "ShowTelefonOverlayCommand");
            telefonLabel.GestureRecognizers.Add(telefonTap);

            var objektAdresseTap = new TapGestureRecognizer();
            objektAdresseTap.SetBinding(TapGestureRecognizer.CommandProperty, "ShowAdresseCommand");
            // Only the LabelId is passed to the command, not the whole address object.
            objektAdresseTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ObjektAdressePath + ".LabelId");

            var labelIdLabel = new Label();
            labelIdLabel.SetBinding(Label.TextProperty, ObjektAdressePath + ".LabelId");

            var suchwortLabel = new Label();
            suchwortLabel.SetBinding(Label.TextProperty, ObjektAdressePath + ".Suchwort");

            var anredeNameLabel = new Label();
            anredeNameLabel.SetBinding(Label.TextProperty, ObjektAdressePath + ".AnredeName");

            var name2Label = new Label();
            name2Label.SetBinding(Label.TextProperty, ObjektAdressePath + ".Name2");
            name2Label.SetBinding(AutomationProperties.NameProperty, ObjektAdressePath + ".Name2");

            var strasseLabel = new Label();
            strasseLabel.SetBinding(Label.TextProperty, ObjektAdressePath + ".Strasse");

            var plzLabel = new Label();
            plzLabel.SetBinding(Label.TextProperty, ObjektAdressePath + ".PLZ");

            var ortLabel = new Label();
            ortLabel.SetBinding(Label.TextProperty, ObjektAdressePath + ".Ort");

            var objektAdresseLayout = new StackLayout
            {
                Children =
                {
                    labelIdLabel,
                    suchwortLabel,
                    anredeNameLabel,
                    name2Label,
                    strasseLabel,
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children = { plzLabel, ortLabel }
                    }
                }
            };
            // The recognizer sits on the whole address block rather than on each label.
            objektAdresseLayout.GestureRecognizers.Add(objektAdresseTap);

            // Children render top to bottom in this order, with the tappable address block last.
            return new StackLayout
            {
                Children =
                {
                    adresseOrtLabel,
                    ansprechpartnerLabel,
                    anruferLabel,
                    telefonLabel,
                    objektAdresseLayout
                }
            };
        }
    }
}
