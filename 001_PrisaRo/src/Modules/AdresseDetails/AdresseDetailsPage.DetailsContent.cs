/*
 * Builds the address details view in code rather than markup, returning a vertical stack of labels
 * and buttons. Labels read the address fields through dotted binding paths that start with
 * AdressePath. Buttons and the tap gesture bind to commands and flags on AdresseDetailsViewModel.
 * No BindingContext is set here, so every path resolves against the context the returned view
 * inherits from the page.
 */
using PrisaRo.Data;
using Xamarin.Forms;

namespace PrisaRo.Modules.AdresseDetails
{
    public partial class AdresseDetailsPage : IThemeChangedDelegate
    {
        #region Constructors

        #endregion

        #region Props

        /// <summary>
        /// Prefix joined with nameof to form a full binding path, e.g.
        /// "AdresseDetailsModel.Adresse." + "Email" gives "AdresseDetailsModel.Adresse.Email"; the
        /// trailing dot is what separates the property name.
        /// </summary>
        private const string AdressePath = "AdresseDetailsModel.Adresse.";

        #endregion

        #region Private Methods

        /// <summary>
        /// Each control gets its bindings before it is added, and the order of Children below sets
        /// the top-to-bottom order on screen.
        /// </summary>
        private View CreateDetailsContent()
        {
            var emailLabel = new Label();
            emailLabel.SetBinding(Label.TextProperty, AdressePath + nameof(Adresse.Email), BindingMode.TwoWay);
            // Tapping the email label runs SendMailCommand with the bound Email value as its
            // parameter, so the command receives the text currently shown.
            var emailTap = new TapGestureRecognizer();
            emailTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(AdresseDetailsViewModel.SendMailCommand));
            emailTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, AdressePath + nameof(Adresse.Email), BindingMode.TwoWay);
            emailLabel.GestureRecognizers.Add(emailTap);

            var debitorenNummerHeader = new Label();
            debitorenNummerHeader.SetBinding(Label.TextProperty, AdressePath + nameof(Adresse.DebitorenNummer), BindingMode.TwoWay);

            var debitorenNummerLabel = new Label();
            debitorenNummerLabel.SetBinding(Label.TextProperty, AdressePath + nameof(Adresse.DebitorenNummer), BindingMode.TwoWay);

            var eigeneKundennummerLabel = new Label();
            eigeneKundennummerLabel.SetBinding(Label.TextProperty, AdressePath + nameof(Adresse.EigeneKundennummer), BindingMode.TwoWay);

            var infoLabel = new Label();
            // Visibility comes from a view-model flag, independent of whether Info has text.
            infoLabel.SetBinding(IsVisibleProperty, nameof(AdresseDetailsViewModel.IsInfoVisible));
            infoLabel.SetBinding(Label.TextProperty, AdressePath + nameof(Adresse.Info), BindingMode.TwoWay);

            var contactsLayout = new StackLayout();
            // BindableLayout makes this StackLayout render one child per item in Contacts.
            contactsLayout.SetBinding(BindableLayout.ItemsSourceProperty, AdressePath + nameof(Adresse.Contacts), BindingMode.TwoWay);

            var ansprechpartnerButton = new Button();
            ansprechpartnerButton.SetBinding(Button.CommandProperty, nameof(AdresseDetailsViewModel.ShowAnsprechpartnerCommand));

            var hinweiseButton = new Button();
            // This button and the Logbuch button below appear only while their flags are true.
            hinweiseButton.SetBinding(IsVisibleProperty, nameof(AdresseDetailsViewModel.IsAdresseFeatureSet));
            hinweiseButton.SetBinding(Button.CommandProperty, nameof(AdresseDetailsViewModel.ShowHinweiseCommand));

            var logbuchButton = new Button();
            logbuchButton.SetBinding(IsVisibleProperty, nameof(AdresseDetailsViewModel.IsLogbuchEnabled));
            logbuchButton.SetBinding(Button.CommandProperty, nameof(AdresseDetailsViewModel.ShowLogbuchCommand));

            var favoritenButton = new ImageButton();
            // The icon is bound rather than fixed, so a change to FavoritenIcon, for example after
            // the toggle command runs, updates the image.
            favoritenButton.SetBinding(ImageButton.SourceProperty, nameof(AdresseDetailsViewModel.FavoritenIcon));
            favoritenButton.SetBinding(ImageButton.CommandProperty, nameof(AdresseDetailsViewModel.ToggleFavoritenCommand));

            var qrCodeZuweisenButton = new Button();
            qrCodeZuweisenButton.SetBinding(Button.CommandProperty, nameof(AdresseDetailsViewModel.QrCodeZuweisenCommand));

            var fotosButton = new Button();
            fotosButton.SetBinding(Button.CommandProperty, nameof(AdresseDetailsViewModel.ShowExistingFotosCommand));

            // The two buttons are grouped so a single visibility binding shows or hides both
            // together.
            var dropMenu = new StackLayout
            {
                Children = { qrCodeZuweisenButton, fotosButton }
            };
            dropMenu.SetBinding(IsVisibleProperty, nameof(AdresseDetailsViewModel.IsDropMenuVisible), BindingMode.TwoWay);

            return new StackLayout
            {
                Children =
                {
                    emailLabel,
                    debitorenNummerHeader,
                    debitorenNummerLabel,
                    eigeneKundennummerLabel,
                    infoLabel,
                    contactsLayout,
                    ansprechpartnerButton,
                    hinweiseButton,
                    logbuchButton,
                    favoritenButton,
                    dropMenu
                }
            };
        }

        #endregion
    }
}
