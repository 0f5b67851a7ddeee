#pragma warning disable 1591

namespace PrisaRo.Droid {
    
    
    /// <summary>
    ///  Fake class needed to produce a hook into the Android.Resource symbol map
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.2.120")]
    public partial class Resource {
        static Resource() {
            global::Android.Runtime.ResourceIdManager.UpdateIdValues();
        }
    }
}
