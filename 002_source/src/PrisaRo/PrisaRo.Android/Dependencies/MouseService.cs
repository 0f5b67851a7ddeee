using PrisaRo.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(PrisaRo.Droid.MouseService))]
namespace PrisaRo.Droid
{
    /// <summary>
    /// Android kennt keine gedrückt gehaltene linke Maustaste (nur UWP fragt sie ab): sie gilt stets als losgelassen
    /// </summary>
    public class MouseService : IMouseService
    {
        public bool IsLeftMouseButtonReleased()
        {
            return true;
        }

        /// <summary>
        /// Nothing to record: IsLeftMouseButtonReleased stays true.
        /// </summary>
        public void SetIsLeftMouseButtonReleasedToFalse()
        {
        }
    }
}
