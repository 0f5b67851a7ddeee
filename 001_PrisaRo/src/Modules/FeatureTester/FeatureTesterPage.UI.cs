namespace PrisaRo.Modules.FeatureTester
{
    public partial class FeatureTesterPage
    {
        // no .xaml: the page is the layout its BuildLayout part makes
        private void InitializeComponent() => Content = BuildLayout();
    }
}
