/*
 * Builds a page for editing an order and binds it to a new view model. Two static factories choose
 * between private constructors, one for a new order and one for an existing order. Each
 * constructor loads the XAML, then makes the view model the binding context. On push, the page
 * awaits the view model's address setup before running the base push logic.
 */
using System;
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.KDEdit
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KDEditPage : ModulePage
    {
        public KDEditViewModel ViewModel { get; set; }

        /// <summary>
        /// Starts a new order; mainOrder and kdProject go to the view model unchanged, even when
        /// null.
        /// </summary>
        public static KDEditPage CreateEditPageFromNewOrder(string previousPageTitle, KDAuftr mainOrder = null, IKDEditDelegate kDEditDelegate = null, bool uploadIfOrderEntryIsComplete = false, Projekt kdProject = null)
        {
            return new KDEditPage(previousPageTitle, mainOrder, kDEditDelegate, uploadIfOrderEntryIsComplete, kdProject);
        }

        public static KDEditPage CreateEditPageFromExistingOrder(string previousPageTitle, KDAuftr order, IKDEditDelegate kDEditDelegate = null, bool uploadIfOrderEntryIsComplete = false)
        {
            return new KDEditPage(order, previousPageTitle, kDEditDelegate, uploadIfOrderEntryIsComplete);
        }


        KDEditPage(string previousPageTitle, KDAuftr mainOrder = null, IKDEditDelegate kDEditDelegate = null, bool uploadIfOrderEntryIsComplete = false, Projekt kdProject = null)
        {
            InitializeComponent();

            ViewModel = new KDEditViewModel(previousPageTitle, mainOrder, kDEditDelegate, uploadIfOrderEntryIsComplete, kdProject);
            BindingContext = ViewModel;
        }

        /// <summary>
        /// The order parameter comes first here, which keeps the two constructor signatures
        /// distinct.
        /// </summary>
        KDEditPage(KDAuftr order, string previousPageTitle, IKDEditDelegate kDEditDelegate=null, bool uploadIfOrderEntryIsComplete = false)
        {
            InitializeComponent();

            ViewModel = new KDEditViewModel(order, previousPageTitle, kDEditDelegate, uploadIfOrderEntryIsComplete);
            BindingContext = ViewModel;
        }

        /// <summary>
        /// The base push runs only after SetAddress finishes, but callers do not wait for it
        /// because the method returns void.
        /// </summary>
        public override async void OnPush()
        {
            await ViewModel.SetAddress();

            base.OnPush();
        }
    }
}
