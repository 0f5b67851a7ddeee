/*
 * Reports whether the left mouse button was released, and lets callers reset that flag to false.
 */
namespace PrisaRo.Interfaces
{
    public interface IMouseService
    {
        bool IsLeftMouseButtonReleased();
        void SetIsLeftMouseButtonReleasedToFalse();
    }
}
