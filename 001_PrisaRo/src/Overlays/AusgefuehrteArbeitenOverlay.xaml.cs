/*
 * A popup for editing the text of performed work: the user can append the order text, or ask an AI
 * helper to improve the current text or to suggest a text based on the order text. The constructor
 * sets up the bindable text and the plain properties, then makes the popup its own binding
 * context, so the XAML binds directly to these members. The commands change AusgefuehrteArbeiten,
 * and confirming passes the current text to the caller's callback before the popup closes. An AI
 * result fills an empty field directly; otherwise it is offered in a second popup and replaces the
 * text only if the user accepts it.
 */
using System;
using System.Threading.Tasks;
using PrisaRo.Controls;
using PrisaRo.Converters;
using PrisaRo.Data;
using PrisaRo.Models;
using static PrisaRo.Models.Feature;
using static PrisaRo.Models.OpenAI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AusgefuehrteArbeitenOverlay : BasePopup
    {
        /// <summary>
        /// Binds two-way by default, so an editor bound here writes user edits back into the
        /// property that the confirm and AI commands read.
        /// </summary>
        public static readonly BindableProperty AusgefuehrteArbeitenProperty = BindableProperty.Create("AusgefuehrteArbeiten", typeof(string), typeof(AusgefuehrteArbeitenOverlay), null, BindingMode.TwoWay);

        public string AusgefuehrteArbeiten
        {
            get => (string)GetValue(AusgefuehrteArbeitenProperty);
            set => SetValue(AusgefuehrteArbeitenProperty, value);
        }

        public Action<string> ConfirmAction { get; set; }

        public string Auftragstext { get; set; }

        public bool IsAuftragstextKopierbar { get; set; }

        public AusgefuehrteArbeitenOverlay(string ausgefuehrteArbeiten, string auftragstext, Action<string> confirmAction)
        {
            InitializeComponent();
            
            AusgefuehrteArbeiten = ausgefuehrteArbeiten;
            // The command does nothing, so a background tap triggers no action of its own.
            BackgroundClickCommand = new Command(() =>
            {
                return;
            });

            Auftragstext = auftragstext;
            ConfirmAction = confirmAction;

            // The feature flag is read once, at construction.
            IsAuftragstextKopierbar = KundendienstFeatures.AuftragstextKopierbar.IsSet();

            FrameHorizontalLayoutOptions = new LayoutOptions(LayoutAlignment.Fill, true);

            // Set the BindingContext to the page itself
            BindingContext = this;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Environment.NewLine is a single character on iOS, so the substring restores the text
            // and bound views get two change notifications for the same final value. A null text
            // turns into an empty string: null plus "\n" gives "\n", and cutting one character
            // leaves "".
            if (Device.RuntimePlatform == Device.iOS)
            {
                AusgefuehrteArbeiten += Environment.NewLine;
                OnPropertyChanged("AusgefuehrteArbeiten");
                AusgefuehrteArbeiten = AusgefuehrteArbeiten.Substring(0, AusgefuehrteArbeiten.Length - 1);
                OnPropertyChanged("AusgefuehrteArbeiten");
            }
        }

        public static void Show(string ausgefuehrteArbeiten, string auftragstext, Action<string> confirmAction)
        {
            Popup.Show(new AusgefuehrteArbeitenOverlay(ausgefuehrteArbeiten, auftragstext, confirmAction));
        }

        /// <summary>
        /// Each read of this property creates a new Command. The callback runs before Pop, so it
        /// gets the final text; a null callback is skipped.
        /// </summary>
        public System.Windows.Input.ICommand ConfirmCommand => new Command(async () =>
        {
            ConfirmAction?.Invoke(AusgefuehrteArbeiten);
            await Pop();
        });

        public System.Windows.Input.ICommand CopyIntoEditorCommand => new Command(() =>
        {
            // Without order text nothing changes. An empty field takes the order text as it is;
            // otherwise the order text is appended on a new line, so "A" and "B" become "A",
            // newline, "B".
            if (string.IsNullOrEmpty(Auftragstext))
            {
                return;
            }

            if (string.IsNullOrEmpty(AusgefuehrteArbeiten))
            {
                AusgefuehrteArbeiten = Auftragstext;
                return;
            }

            AusgefuehrteArbeiten = $"{AusgefuehrteArbeiten}{Environment.NewLine}{Auftragstext}";
        });

        public bool IsKIVerbessernEnabled
        {
            get
            {
                // Needs the feature flag and both settings. Any stored value other than "0" counts
                // as available.
                return CustomFeatures.KIHilfsfunktionen.IsSet() && Einstellung.Lesen(Einstellung.Keys.KIVerfuegbar) != "0" && Einstellung.Lesen(Einstellung.Keys.KIVerbessernVerfuegbar) != "0";
            }
        }

        public bool IsKIVorschlagEnabled
        {
            get
            {
                return CustomFeatures.KIHilfsfunktionen.IsSet() && Einstellung.Lesen(Einstellung.Keys.KIVerfuegbar) != "0" && Einstellung.Lesen(Einstellung.Keys.KIVorschlagVerfuegbar) != "0";
            }
        }

        public System.Windows.Input.ICommand KIVerbessereTextCommand => new Command(async () =>
        {
            // Improving works on the existing text, while a suggestion uses the order text as its
            // input.
            if (string.IsNullOrEmpty(AusgefuehrteArbeiten))
            {
                Popup.Show("Geben Sie einen Text zum verbessern ein.");
                return;
            }
            await SendKi(AusgefuehrteArbeiten, BausteinTyp.Verbessern);
        });

        public System.Windows.Input.ICommand KITextVorschlagCommand => new Command(async () =>
        {
            if (string.IsNullOrEmpty(Auftragstext))
            {
                Popup.Show("Für ein Vorschlag ist ein Auftragstext erforderlich.");
                return;
            }
            await SendKi(Auftragstext, BausteinTyp.Vorschlag);
        });

        private async Task SendKi(string input, BausteinTyp bausteinTyp)
        {
            var result = await OpenAI.SendKi(input, bausteinTyp);
            // An error message is shown and ends the call. An empty response is ignored without
            // telling the user.
            if (!string.IsNullOrEmpty(result.ErrorMessage))
            {
                Popup.Show(result.ErrorMessage);
                return;
            }
            if (string.IsNullOrEmpty(result.Response))
            {
                return;
            }

            // An empty field is filled directly, without asking.
            if (string.IsNullOrEmpty(AusgefuehrteArbeiten))
            {
                AusgefuehrteArbeiten = result.Response;
                return;
            }

            var overlayTitle = "";
            if (bausteinTyp == BausteinTyp.Verbessern)
            {
                overlayTitle = "Text verbessern";
            }
            else if (bausteinTyp == BausteinTyp.Vorschlag)
            {
                overlayTitle = "Vorschlag";
            }

            // Accepting overwrites the whole text with the response instead of appending it;
            // cancelling leaves the text unchanged.
            Popup.Show(result.Response, overlayTitle, false, "Übernehmen", null, () => AusgefuehrteArbeiten = result.Response, "Abbrechen");
        }
    }
}
