/*
 * On each appearance, reads the ZusammenfassungViewModel from the binding context, passes its
 * signature file name to AttempToLoadImage, and points the back title and back command at the
 * Leistung page.
 */
using I;
using LabelMobile.Helper;
using PrisaRo.Modules.ModuleTemplate;
using N;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Leistung.Zusammenfassung
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ZusammenfassungPage : ModulePage
    {
        public ZusammenfassungPage()
        {
			InitializeComponent();
		}

		protected override void OnAppearing()
		{
            base.OnAppearing();
			Initialize();
		}

		private void Initialize()
		{
			if (this.BindingContext != null)
            {
				// A binding context of any other type makes this cast throw; a null context skips
				// all setup.
				ZusammenfassungViewModel viewModel = (ZusammenfassungViewModel)this.BindingContext;
				viewModel.AttempToLoadImage(viewModel?.FilenameSignature);


				viewModel.PreviousPageTitle = Translator.Instance.L(Anchor.LeistungPage);
				viewModel.NavigateBackCommand = new NavigateCommand(this, new Uri(Anchor.LeistungPage, UriKind.Relative));
			}

		}
	}
}
