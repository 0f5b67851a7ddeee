/*
 * Popup that lists allowances in an hourly and a daily group and lets the user pick one. The
 * constructor preselects by LabelId and binds the page to itself; confirming hands the current
 * selection to the callback.
 */
using PrisaRo.Controls;
using PrisaRo.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZulagenPicker : BasePopup
    {
        /// <summary>
        /// Entries whose Art is neither value appear in no group.
        /// </summary>
        private const int StundenzulagenArt = 1;
        private const int TageszulagenArt = 2;

        /// <summary>
        /// Two-way, so a pick in the view updates SelectedZulage.
        /// </summary>
        public static readonly BindableProperty SelectedZulageProperty = BindableProperty.Create(
            "SelectedZulage", typeof(object), typeof(ZulagenPicker), default(object), BindingMode.TwoWay);

        public IEnumerable<Zulage> Zulagen { get; set; }

        public Action<Zulage> ConfirmAction { get; set; }

        public Zulage SelectedZulage
        {
            get { return (Zulage)GetValue(SelectedZulageProperty); }
            set { SetValue(SelectedZulageProperty, value); }
        }

        public List<ObjectGroup> GroupedZulagen { get; set; }


        public ZulagenPicker(IEnumerable<Zulage> zulagen, int selectedZulageLabelId = 0, Action<Zulage> confirmAction = null)
        {
            InitializeComponent();
            Title = "Zulage wählen";
            Zulagen = zulagen;
            // With no matching LabelId, such as the default 0, the selection stays default.
            SelectedZulage = Zulagen.FirstOrDefault(z => z.LabelId == selectedZulageLabelId);

            var stundenzulagen = new ObjectGroup("Stundenzulagen", "S");
            foreach (var zulage in zulagen.Where(z => z.Art == StundenzulagenArt))
            {
                stundenzulagen.Add(zulage);
            }

            var tageszulagen = new ObjectGroup("Tageszulagen", "T");
            foreach (var zulage in zulagen.Where(z => z.Art == TageszulagenArt))
            {
                tageszulagen.Add(zulage);
            }
            GroupedZulagen = new List<ObjectGroup>() { stundenzulagen, tageszulagen };
            ConfirmAction = confirmAction;
            // Set last, since these plain properties raise no change notice and bindings must see
            // them filled.
            BindingContext = this;
        }

        /// <summary>
        /// Reads SelectedZulage when run, not when built.
        /// </summary>
        public ICommand ConfirmCommand => new Command(async () => await PopAndInvokeAction(ConfirmAction, SelectedZulage));

    }

}
