using PrisaRo.Interfaces;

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

        public void SetIsLeftMouseButtonReleasedToFalse()
        {
        }
    }
}
