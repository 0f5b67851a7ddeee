/*
 * Whether the on-screen keyboard resizes the view or overlays it.
 */
namespace PrisaRo.Enums
{
    public enum KeyboardViewMode
    {
        Resize,
        Overlay
    }
}
