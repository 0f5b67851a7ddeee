/*
 * Exposes the checklist editing view's inputs and state as bindable properties, so XAML or a
 * parent page can supply the service text, remark, resource, category list, selected category,
 * selected staff planning entry, the check being edited, the package list and the entry text. Each
 * CLR property only forwards to GetValue and SetValue on its static BindableProperty field, so
 * bindings and code share one stored value per instance. Two properties react to changes: a new
 * category list triggers SetKategorieListe, and a new selected category triggers
 * ChanegSelektierteKategorie.
 */
using PrisaRo.Data;
using System;
using System.Collections;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Checkliste
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BearbeitungListe : ContentView
    {
        /// <summary>
        /// Created without a default value or binding mode, so Leistungstext reads null until
        /// something sets it and bindings default to OneWay; the other properties in this class are
        /// registered the same way.
        /// </summary>
        public static readonly BindableProperty LeistungstextProperty =
            BindableProperty.Create(nameof(Leistungstext), typeof(string), typeof(BearbeitungListe));
        public string Leistungstext
        {
            get { return (string)GetValue(LeistungstextProperty); }
            set { SetValue(LeistungstextProperty, value); }
        }

        public static readonly BindableProperty BemerkungProperty =
            BindableProperty.Create(nameof(Bemerkung), typeof(string), typeof(BearbeitungListe));
        public string Bemerkung
        {
            get { return (string)GetValue(BemerkungProperty); }
            set { SetValue(BemerkungProperty, value); }
        }

        public static readonly BindableProperty RessourceProperty =
            BindableProperty.Create(nameof(Ressource), typeof(KDCheckRessource), typeof(BearbeitungListe));
        public KDCheckRessource Ressource
        {
            get { return (KDCheckRessource)GetValue(RessourceProperty); }
            set { SetValue(RessourceProperty, value); }
        }

        /// <summary>
        /// Every new KategorieListe value is passed to SetKategorieListe. The change callback is a
        /// void delegate, so the setter returns before the awaited work has finished.
        /// </summary>
        public static readonly BindableProperty KategorieListeProperty =
            BindableProperty.Create(nameof(KategorieListe), typeof(IEnumerable), typeof(BearbeitungListe),
                propertyChanged: async (b, o, n) => await (b as BearbeitungListe).SetKategorieListe((IEnumerable)n));
        public IEnumerable KategorieListe
        {
            get { return (IEnumerable)GetValue(KategorieListeProperty); }
            set { SetValue(KategorieListeProperty, value); }
        }

        /// <summary>
        /// ChanegSelektierteKategorie runs on each change of the selection, including a change to
        /// null.
        /// </summary>
        public static readonly BindableProperty SelektierteKategorieProperty =
            BindableProperty.Create(nameof(SelektierteKategorie), typeof(KDCheckKategorie), typeof(BearbeitungListe), propertyChanged: ChanegSelektierteKategorie);
        public KDCheckKategorie SelektierteKategorie
        {
            get { return (KDCheckKategorie)GetValue(SelektierteKategorieProperty); }
            set { SetValue(SelektierteKategorieProperty, value); }
        }

        public static readonly BindableProperty MA_SelektiertProperty =
            BindableProperty.Create(nameof(MA_Selektiert), typeof(MAArbeitsplanung), typeof(BearbeitungListe));
        public MAArbeitsplanung MA_Selektiert
        {
            get { return (MAArbeitsplanung)GetValue(MA_SelektiertProperty); }
            set { SetValue(MA_SelektiertProperty, value); }
        }

        public static readonly BindableProperty BearbeitungProperty =
            BindableProperty.Create(nameof(Bearbeitung), typeof(KDCheck), typeof(BearbeitungListe));
        public KDCheck Bearbeitung
        {
            get { return (KDCheck)GetValue(BearbeitungProperty); }
            set { SetValue(BearbeitungProperty, value); }
        }

        /// <summary>
        /// The registered name comes from nameof(PaketBearbeitungsListe), so bindings address it by
        /// the property name, not by the field's spelling.
        /// </summary>
        public static readonly BindableProperty PaketBearbeiungsListeProperty =
            BindableProperty.Create(nameof(PaketBearbeitungsListe), typeof(IList), typeof(BearbeitungListe));
        public IList PaketBearbeitungsListe
        {
            get { return (IList)GetValue(PaketBearbeiungsListeProperty); }
            set { SetValue(PaketBearbeiungsListeProperty, value); }
        }

        /// <summary>
        /// With the default OneWay mode, values set here inside the view reach a bound source only
        /// if the binding declares TwoWay.
        /// </summary>
        public static readonly BindableProperty EingabetextProperty =
            BindableProperty.Create(nameof(Eingabetext), typeof(string), typeof(BearbeitungListe));
        public string Eingabetext
        {
            get { return (string)GetValue(EingabetextProperty); }
            set { SetValue(EingabetextProperty, value); }
        }
    }
}
