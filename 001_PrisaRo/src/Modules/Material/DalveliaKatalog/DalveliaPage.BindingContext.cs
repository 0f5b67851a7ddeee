/*
 * Runs the base binding-context handling, then returns when the context is null; nothing else
 * follows.
 */
namespace PrisaRo.Modules.Material.DalveliaKatalog
{
  using Xamarin.Forms;
  using Xamarin.Forms.Xaml;

  using PrisaRo.Modules.ModuleTemplate;

  public partial class DalveliaPage : ModulePage
  {
    protected override async void OnBindingContextChanged()
    {
      base.OnBindingContextChanged();
      if (BindingContext == null) return;
    }
  }
}
