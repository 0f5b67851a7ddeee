/*
 * Adds signing to the summary page. The sign command builds a fresh signature-pad page, titles it
 * after the signer, records that signer in NotwendigeUnterschriften and pushes the pad onto the
 * navigation stack. The delete command clears the matching signature on Leistung and removes the
 * signer from that list. The pad uses this page as its binding context, so it shares the page's
 * state.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Windows.Input;
using Command = PrisaRo.Modules.ModuleTemplate.Command;
using PrisaRo.Data;
using System.Collections.Generic;
using PrisaRo.Interfaces;
using System.Linq;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using Newtonsoft.Json.Linq;
using SignaturePad.Forms;
using PrisaRo.Converters;
using PrisaRo.Api;

namespace PrisaRo.Modules.Leistung.Zusammenfassung
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZusammenfassungPage : ModulePage
    {
        public ZusammenfassungPage(PrisaRo.Data.Auftrag auftrag, Templates.TemplateAuftrag template, HistoryModel history) : base(template, history)
        {
            InitializeComponent();
            this.Auftrag = auftrag;
            // The page binds to itself so its XAML can reach the command properties below.
            BindingContext = this;
        }

        public override bool IsCompleted()
        {
            // Reports the page as complete without checking whether any signature is present.
            return true;
        }

        public ICommand SignCustomerCommand
        {
            get
            {
                // Each read of this property builds a new Command instance.
                return new Command((parameter) =>
                {
                    var signPad = SignPad as Xamarin.Forms.Page;

                    // Only "Customer" and "Monteur" are recorded and set as the title; any other
                    // value, including null, still opens an untitled pad.
                    if (parameter as string == "Customer")
                    {
                        NotwendigeUnterschriften.Add(parameter.ToString());
                        signPad.Title = parameter.ToString();
                    }
                    if (parameter as string == "Monteur")
                    {
                        NotwendigeUnterschriften.Add(parameter.ToString());
                        signPad.Title = parameter.ToString();
                    }

                    // Lets the pad bind against this page's properties.
                    signPad.BindingContext = this;

                    this.Navigation.PushAsync(signPad);

                });
            }
        }

        public object SignPad
        {
            get
            {
                // Every access builds a new page, so each sign action opens an empty pad.
                return new ContentPage { Content = new SignaturePadView() };
            }
        }
        public ICommand DeleteSignatureCommand
        {
            get
            {
                return new Command((parameter) =>
                {
                    // Values other than the two signer names, including null, match no case and
                    // change nothing.
                    switch (parameter as string)
                    {
                        case "Customer":
                            base.Leistung.SignatureCustomer = null;
                            // Remove drops only one entry, so a signer added by two sign taps
                            // stays listed once.
                            if (NotwendigeUnterschriften.Contains(parameter.ToString()))
                                NotwendigeUnterschriften.Remove(parameter.ToString());
                            break;
                        case "Monteur":
                            base.Leistung.SignatureMonteur = null;
                            if (NotwendigeUnterschriften.Contains(parameter.ToString()))
                                NotwendigeUnterschriften.Remove(parameter.ToString());
                            break;
                    }
                });
            }
        }
    }
}
