/*
 * A ScrollView that reports its content height and scroll offset, and scrolls vertically to a
 * position either at once or as an eased animation. ScrollToBottom and ScrollTo share the same
 * upper limit on the target.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScrollView : Xamarin.Forms.ScrollView, IScrollable {

        public ScrollView() {
            InitializeComponent();
        }

        public double GetContentHeight() {
            return Content.Height;
        }

        public double GetScrollY() {
            return ScrollY;
        }

        public void ScrollToBottom(int duration = 300) {
            var target = GetContentHeight() - Height;
            ScrollTo(target, duration);
        }

        public void ScrollTo(double targetPosition, int duration = 300) {
            // The target is capped at the lowest reachable offset. For example, content 1000 tall
            // in a 400 tall view gives at most 600.
            targetPosition = Math.Min(targetPosition, GetContentHeight() - Height);
            if (duration <= 0) {
                ScrollToAsync(0, targetPosition, false);
                return;
            }
            // Each animation frame, about every 16 ms, jumps without native animation to the
            // interpolated offset. Committing under the same "Scroll" name lets a new call replace
            // one still running.
            new Animation(y => { ScrollToAsync(0, y, false); }, ScrollY, targetPosition)
                .Commit(this, "Scroll", 16, (uint)duration, Easing.CubicInOut);
        }
    }
}
