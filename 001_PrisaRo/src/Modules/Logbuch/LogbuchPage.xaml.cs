/*
 * Wraps the given LogbuchModel in a LogbuchViewModel, builds the page from its compiled XAML, then
 * binds the page to that view model.
 */
using PrisaRo.Data;

using PrisaRo.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Logbuch
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LogbuchPage : Modules.ModuleTemplate.ModulePage
    {
        public LogbuchPage(LogbuchModel logbuchModel)
        {
            LogbuchViewModel vm = new LogbuchViewModel(logbuchModel);
            
            InitializeComponent();

            // Elements created by InitializeComponent inherit this context, so their XAML bindings
            // resolve against the view model.
            BindingContext = vm;
        }
    }
}
