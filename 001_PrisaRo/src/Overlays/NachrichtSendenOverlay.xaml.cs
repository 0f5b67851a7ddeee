/*
 * A popup that sends a message to a chosen staff member, optionally referring to a task, order or
 * project given to the constructor. The constructor sets the title and reference fields from the
 * object's runtime type. The Personal and Nachricht properties each re-check whether sending is
 * allowed whenever either changes. The picker command fills Personal, and the send command posts
 * the collected fields through the shared RequestHandler and then shows the error or awaits Pop()
 * and confirms. The popup is its own binding context, so the XAML binds to these properties
 * directly.
 */
using PrisaRo.Data;
using PrisaRo.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NachrichtSendenOverlay : BasePopup
    {
        #region Private Properties

        /// <summary>
        /// Read only in the constructor, where its runtime type decides the title and the three
        /// reference values sent with the message.
        /// </summary>
        object NachrichtObjekt { get; set; }
        string ReferenceTyp { get; set; }
        int ReferenceLabelId { get; set; }
        string ReferenceText { get; set; }

        #endregion

        #region Public Properties

        public Personal Personal
        {
            get => (Personal)GetValue(PersonalProperty);
            set => SetValue(PersonalProperty, value);
        }

        public static readonly BindableProperty PersonalProperty =
            BindableProperty.Create("Personal", typeof(Personal), typeof(NachrichtSendenOverlay), null, BindingMode.TwoWay, propertyChanged: OnPersonalPropertyChanged);
        /// <summary>
        /// Uses the same rule as the Nachricht callback, so the button turns on only once both a
        /// recipient and a non-empty text exist, in whatever order the user sets them.
        /// </summary>
        static void OnPersonalPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (NachrichtSendenOverlay)bindable;
            control.IsSendenButtonEnabled = control.Personal != null && !String.IsNullOrEmpty(control.Nachricht);
        }

        public bool IsLoading
        {
            get => (bool)GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        public static readonly BindableProperty IsLoadingProperty =
            BindableProperty.Create("IsLoading", typeof(bool), typeof(NachrichtSendenOverlay), false);

        public bool IsSendenButtonEnabled
        {
            get => (bool)GetValue(IsSendenButtonEnabledProperty);
            set => SetValue(IsSendenButtonEnabledProperty, value);
        }

        public static readonly BindableProperty IsSendenButtonEnabledProperty =
            BindableProperty.Create("IsSendenButtonEnabled", typeof(bool), typeof(NachrichtSendenOverlay), false);

        public string Nachricht
        {
            get => (string)GetValue(NachrichtProperty);
            set => SetValue(NachrichtProperty, value);
        }

        public static readonly BindableProperty NachrichtProperty =
            BindableProperty.Create("Nachricht", typeof(string), typeof(NachrichtSendenOverlay), null, BindingMode.TwoWay, propertyChanged: OnNachrichtPropertyChanged);
        static void OnNachrichtPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (NachrichtSendenOverlay)bindable;
            control.IsSendenButtonEnabled = control.Personal != null && !String.IsNullOrEmpty(control.Nachricht);
        }

        public ICommand ShowPersonalPickerCommand => new Command(() =>
        {
            // 0 is passed as the preselected id unless a person with a positive LabelId is already
            // chosen, e.g. LabelId 17 preselects 17.
            var LabelId = 0;
            if (Personal != null && Personal.LabelId > 0)
            {
                LabelId = Personal.LabelId;
            }
            PickerPage.Show(Personal.GetPersonalliste(), LabelId,
                result =>
                {
                    // Setting Personal fires OnPersonalPropertyChanged, which re-evaluates the
                    // send button.
                    Personal = (Personal)result;
                },
                null
            );
        });

        public ICommand SendenCommand => new Command(async () =>
        {
            IsLoading = true;
            // Without a reference object this sends reftyp "" and reftext "" with ref "0"; the
            // recipient is sent by its LabelId as persnr.
            var requestInput = new Dictionary<string, string>()
            {
                { "persnr", Personal.LabelId.ToString() },
                { "nachricht", Nachricht },
                { "reftyp", ReferenceTyp },
                { "ref", ReferenceLabelId.ToString() },
                { "reftext", ReferenceText }
            };
            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.NachrichtSenden, requestInput);
            var errormessage = await RequestHandler.Instance.SendRequestAndValidateResponse();
            // An empty string from SendRequestAndValidateResponse means success; any other text is
            // the error to show.
            if (errormessage != "")
            {
                // Loading is cleared before the error popup so the indicator does not stay on
                // while the form remains open for another try.
                IsLoading = false;
                Popup.Show(errormessage);
                return;
            }
            IsLoading = false;
            // Pop() is awaited before the confirmation, so the confirmation appears after this
            // popup's Pop() has finished.
            await Pop();
            Popup.Show("Die Nachricht wurde versendet.");
        });

        #endregion

        #region Constructor

        public NachrichtSendenOverlay(object nachrichtObjekt)
        {
            InitializeComponent();
            NachrichtObjekt = nachrichtObjekt;
            // Starts disabled because neither a recipient nor a text is set yet.
            IsSendenButtonEnabled = false;
            if (NachrichtObjekt == null)
            {
                Title = "E-Mail senden";
                ReferenceTyp = "";
                ReferenceLabelId = 0;
                ReferenceText = "";
            }
            else
            {
                if (NachrichtObjekt is Aufgabe aufgabe)
                {
                    Title = "E-Mail zur Aufgabe senden";
                    ReferenceTyp = "Aufgabe";
                    ReferenceLabelId = aufgabe.LabelId;
                    // The task topic is wrapped in double quotes, so Thema Wartung becomes
                    // "Wartung" with the quotes included in reftext.
                    ReferenceText = "\"" + aufgabe.Thema + "\"";
                }
                else
                {
                    if (NachrichtObjekt is KDAuftr auftrag)
                    {
                        Title = "E-Mail zum Auftrag senden";
                        ReferenceTyp = "Auftrag";
                        ReferenceLabelId = auftrag.LabelId;
                        ReferenceText = auftrag.Auftrnr;
                    }
                    else
                    {
                        // An object of any other type keeps the default title, leaves ReferenceTyp
                        // and ReferenceText null and ReferenceLabelId 0.
                        if (NachrichtObjekt is Projekt projekt)
                        {
                            Title = "E-Mail zum Projekt senden";
                            ReferenceTyp = "Projekt";
                            ReferenceLabelId = projekt.LabelId;
                            ReferenceText = projekt.Projektnr;
                        }
                    }
                }
            }
            FrameHorizontalLayoutOptions = new LayoutOptions(LayoutAlignment.Fill, true);
            FrameMargin = new Thickness(20, 20, 20, 50);
            // An empty command, so a tap on the background runs no action.
            BackgroundClickCommand = new Command(() => { });
            BindingContext = this;
        }

        #endregion
    }
}
