/*
 * Displays an address in a reusable Xamarin.Forms tile and lets the user replace it. The bindable
 * Adresse property holds the shown address with two-way binding, so a new selection flows back to
 * the bound source. The command opens an address selection page and hands it this tile as the
 * IAdresseSelectable target, whose SelectAdresse writes the chosen address into Adresse. Each
 * change of Adresse passes through the OnPropertyChanged override, which recomputes
 * IsArrowTileEnabled and announces it to bindings.
 */
using System;
using System.Windows.Input;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PrisaRo.Data;
using PrisaRo.Interfaces;
using PrisaRo.Modules.AdresseAuswahl;
using PrisaRo.Modules.AddAddress;
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AdressenTile : ContentView, IAdresseSelectable
    {
        /// <summary>
        /// Because the default binding mode is TwoWay, an address set through SelectAdresse also
        /// updates the source this property is bound to.
        /// </summary>
        public static readonly BindableProperty AdresseProperty = BindableProperty.Create(propertyName: "Adresse",
                                                                                          returnType: typeof(Adresse),
                                                                                          declaringType: typeof(AdressenTile),
                                                                                          defaultValue: null,
                                                                            defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty IsAdresseEditableProperty = BindableProperty.Create(propertyName: "IsAdresseEditable",
                                                                                          returnType: typeof(bool),
                                                                                          declaringType: typeof(bool),
                                                                                          defaultValue: false,
                                                                                          defaultBindingMode: BindingMode.OneWay);


        public Adresse Adresse
        {
            get => (Adresse)GetValue(AdresseProperty);
            set => SetValue(AdresseProperty, value);
        }

        public bool IsAdresseEditable
        {
            get => (bool)GetValue(IsAdresseEditableProperty);
            set => SetValue(IsAdresseEditableProperty, value);
        }

        /// <summary>
        /// Derived state, not a bindable property: UpdateIsArrowTileEnabled sets it and raises its
        /// change notification itself.
        /// </summary>
        private bool _IsArrowTileEnabled;
        public bool IsArrowTileEnabled
        {
            get => _IsArrowTileEnabled;
            set => _IsArrowTileEnabled = value;
        }

        public AdressenTile()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The property is expression-bodied, so each read builds a new Command; no
        /// address-creation delegate is given to the selection page.
        /// </summary>
        public ICommand OpenAdresseAuswahlCommand => new Command(async obj =>
                                                      {
                                                          await ModulePage.PushAsync(new AdresseAuswahlPage(adresseSelectable: this,
                                                                                                            createAddressDelegate: null), true);
                                                      });


        private void UpdateIsArrowTileEnabled()
        {
            // Enabled only when an address is present and its LabelId is positive; a null address
            // or a LabelId of 0 gives false.
            if ((Adresse != null) && (Adresse.LabelId > 0))
                IsArrowTileEnabled = true;
            else
                IsArrowTileEnabled = false;

            // This call re-enters the override below, but with a name other than Adresse's, so it
            // does not recurse.
            OnPropertyChanged(nameof(IsArrowTileEnabled));
        }

        public void SelectAdresse(Adresse adresse)
        {
            Adresse = adresse;
        }

        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // SetValue on AdresseProperty raises this with "Adresse", so the arrow state follows
            // every assignment, including updates that come in through a binding.
            if (propertyName == AdresseProperty.PropertyName)
                UpdateIsArrowTileEnabled();
        }

        #region PropertyChanged
        public new event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        #endregion

    }
}
