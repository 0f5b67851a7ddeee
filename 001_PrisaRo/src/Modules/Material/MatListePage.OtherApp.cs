/*
 * Sets the material list page's title and add-button text from translation keys, then binds a
 * label's text to the view model's IsKdMat flag through a converter that turns the flag into one
 * of two translated texts.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LabelMobile.Classes.Helpers;
using LabelMobile.Core.ViewModels;
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.Material
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [XamlFilePath("Modules/Material/Liste/MatListePage.xaml")]
    public partial class MatListePage : ModulePage
    {
        public MatListePage()
        {
            // Required when using XamlC
            InitializeComponent();

            Title = TU("MATERIALS");
            EBtnMaterialAjouter.Text = TU("MATERIALS_ADD_BUTTON");

            // The lambda unboxes the value as bool, so IsKdMat must give a bool: true shows
            // SELECTED_X_KD, false shows SELECTED_X_FAMILY.
            lblSelectedXFamily.SetBinding(Label.TextProperty, new Binding(nameof(MatListeViewModel.IsKdMat), source: BindingContext,
                converter: new FuncConverter((isKd) => TU((bool)isKd ? "SELECTED_X_KD" : "SELECTED_X_FAMILY"))));
        }

        /// <summary>
        /// Wraps a delegate so a one-way conversion can be written inline.
        /// </summary>
        private sealed class FuncConverter : IValueConverter
        {
            private readonly Func<object, object> convert;

            public FuncConverter(Func<object, object> convert)
            {
                this.convert = convert;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return convert(value);
            }

            /// <summary>
            /// Hands the value back unchanged.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return value;
            }
        }
    }
}
