/*
 * Scrolling contract for a control: scroll to a position or the bottom, with duration 300 by
 * default, plus content height and offset queries.
 */
namespace PrisaRo.Controls
{
    public interface IScrollable
    {
        void ScrollTo(double targetPosition, int duration = 300);
        void ScrollToBottom(int duration = 300);
        double GetContentHeight();
        double GetScrollY();
    }
}
