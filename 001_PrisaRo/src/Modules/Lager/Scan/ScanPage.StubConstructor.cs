/*
 * Gives the compiled-XAML scan page a parameterless constructor that does nothing but build the
 * page's XAML-defined controls.
 */
using PrisaRo.Controls;
using LabelMobile.Core;
using LabelMobile.Core.Exceptions;
using PrisaRo.Data;
using PrisaRo.Helpers;
using PrisaRo.Modules.ModuleTemplate;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Net.Mobile.Forms;

namespace PrisaRo.Modules.Lager.Scan
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ScanPage : ModulePage
	{
		public ScanPage()
		{
			// Builds the controls declared in XAML; named elements exist only after this call
			// returns.
			InitializeComponent();
		}
	}
}
