// Stand-in for the phone's screen: shows the top page (modal stack first, then the navigation stack) and any question
// on it as numbered lines of what is visible, and carries a person's tap, typing, pick, toggle and swipe to the element
// behind a number.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace DeviceStandIn
{
    public class Screen
    {
        readonly List<object> items = new List<object>();
        StringBuilder text;
        int depth;
        string shown; // the text of the tappable view around, not repeated inside it

        public Page TopPage()
        {
            var root = Application.Current?.MainPage;
            if (root == null) return null;
            Page page = root.Navigation.ModalStack.LastOrDefault() ?? root;
            while (true)
            {
                if (page is NavigationPage nav && nav.CurrentPage != null) page = nav.CurrentPage;
                else return page;
            }
        }

        /// <summary>The screen as numbered lines; the numbers stay valid until the next Render.</summary>
        public string Render()
        {
            items.Clear();
            text = new StringBuilder();
            depth = 0;
            var page = TopPage();
            if (page == null) return "(no page)\n";
            Line("== " + (string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title) + " ==");
            Walk(page);
            // Every toolbar item gets a number and is shown as if on the bar, including items with
            // Order set to Secondary, which Android keeps in the overflow menu instead of on the
            // bar.
            foreach (var tool in page.ToolbarItems) Item(tool, "[" + tool.Text + "]"); // the navigation bar's items
            foreach (var dialog in Android.App.AlertDialog.Showing.ToArray())
            {
                Line("-- dialog --");
                foreach (var view in Flatten(dialog.View).Where(v => v.Visibility == Android.Views.ViewStates.Visible))
                    if (view is Android.Widget.TextView tv && !string.IsNullOrEmpty(tv.Text)) Line(tv.Text);
            }
            foreach (var alert in AlertHub.Pending.ToArray())
            {
                Line("-- " + (alert.Title ?? "") + " --");
                if (!string.IsNullOrEmpty(alert.Message)) Line(alert.Message);
                foreach (var button in alert.Buttons.Where(b => b != null))
                    Item(new AlertButton { Alert = alert, Text = button }, "[" + button + "]");
            }
            return text.ToString();
        }

        static IEnumerable<Android.Views.View> Flatten(Android.Views.View view) =>
            view == null ? Enumerable.Empty<Android.Views.View>() : new[] { view }.Concat(view.Children.SelectMany(Flatten));

        class AlertButton { public AlertRequest Alert; public string Text; }
        class Row { public ListView List; public object Item; }

        void Line(string s) => text.Append(new string(' ', depth * 2)).Append(s).Append('\n');
        void Item(object target, string s) { items.Add(target); Line(items.Count + ") " + s); }

        /// <summary>
        /// Everything visible is listed, whatever the scroll position and screen size; a phone
        /// shows only what fits on the screen and the rest after scrolling.
        /// </summary>
        void Walk(Element element)
        {
            if (element is VisualElement ve && !ve.IsVisible) return;
            int before = depth;
            string outer = shown;
            switch (element)
            {
                case Label label:
                    var s = Text(label);
                    if (Tappable(label)) Item(label, "[" + s + "]");
                    else if (!string.IsNullOrWhiteSpace(s) && s != shown) Line(s);
                    return;
                case Button button:
                    Item(button, "[" + (button.Text ?? Describe(button)) + "]" + (button.IsEnabled ? "" : " (disabled)"));
                    return;
                case ImageButton imageButton:
                    Item(imageButton, "[" + Describe(imageButton) + "]" + (imageButton.IsEnabled ? "" : " (disabled)"));
                    return;
                case Entry entry:
                    Item(entry, "entry: " + (string.IsNullOrEmpty(entry.Text) ? "(" + entry.Placeholder + ")" : entry.IsPassword ? new string('*', entry.Text.Length) : entry.Text));
                    return;
                case Editor editor:
                    Item(editor, "text: " + (string.IsNullOrEmpty(editor.Text) ? "(" + editor.Placeholder + ")" : editor.Text));
                    return;
                case SearchBar search:
                    Item(search, "search: " + (string.IsNullOrEmpty(search.Text) ? "(" + search.Placeholder + ")" : search.Text));
                    return;
                case Switch sw:
                    Item(sw, "switch: " + (sw.IsToggled ? "on" : "off"));
                    return;
                case CheckBox box:
                    Item(box, "checkbox: " + (box.IsChecked ? "[x]" : "[ ]"));
                    return;
                case Picker picker:
                    Item(picker, "picker " + (picker.Title ?? "") + ": " + (picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "-")
                        + "  {" + string.Join(" | ", picker.Items) + "}");
                    return;
                case DatePicker date:
                    // The date is always shown as dd.MM.yyyy and the time as hh:mm, whatever the
                    // picker's Format; a phone shows them in that Format, which by default is the
                    // culture's short date or short time.
                    Item(date, "date: " + date.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));
                    return;
                case TimePicker time:
                    Item(time, "time: " + time.Time.ToString(@"hh\:mm", CultureInfo.InvariantCulture));
                    return;
                case Slider slider:
                    Item(slider, "slider: " + slider.Value.ToString("0.##", CultureInfo.InvariantCulture) + "  {" + slider.Minimum.ToString(CultureInfo.InvariantCulture) + " - " + slider.Maximum.ToString(CultureInfo.InvariantCulture) + "}");
                    return;
                case WebView web:
                    // a page given as HTML shows its text
                    Line("web: " + ((web.Source as UrlWebViewSource)?.Url ?? System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace((web.Source as HtmlWebViewSource)?.Html ?? "", "<[^>]*>", " ")).Trim()));
                    return;
            }
            if (element is View view && Tappable(view))
            {
                shown = FirstText(view);
                // a tap lands on the innermost view that takes it
                if (!Inside(view).Any(v => Tappable(v) && FirstText(v) == shown))
                {
                    Item(view, "[" + (shown ?? Describe(view)) + "]");
                    depth++;
                }
            }
            if (element is Cell cell && cell.Parent is ListView list)
            {
                Item(new Row { List = list, Item = cell.BindingContext }, "row:");
                depth++;
            }
            // A tabbed page's logical children are its pages, so the content of every tab is
            // listed at once; a phone shows only the selected tab.
            foreach (var child in element.LogicalChildren)
                Walk(child);
            depth = before;
            shown = outer;
        }

        static bool Tappable(View view) => view.GestureRecognizers.Any(g => g is TapGestureRecognizer || g is ClickGestureRecognizer || g is SwipeGestureRecognizer);

        static IEnumerable<View> Inside(Element element) =>
            element.LogicalChildren.Where(c => !(c is VisualElement v) || v.IsVisible).SelectMany(c => Inside(c).Prepend(c as View)).Where(v => v != null);

        static string FirstText(Element element)
        {
            foreach (var child in element.LogicalChildren)
            {
                if (child is VisualElement v && !v.IsVisible) continue;
                if (child is Label l && !string.IsNullOrWhiteSpace(Text(l))) return Text(l);
                var inner = FirstText(child);
                if (inner != null) return inner;
            }
            return null;
        }

        static string Text(Label l) => l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(sp => sp.Text)) : l.Text;

        static string Describe(VisualElement element)
        {
            var source = (element as Image)?.Source ?? (element as ImageButton)?.Source ?? element.LogicalChildren.OfType<Image>().FirstOrDefault()?.Source;
            if (source is FileImageSource file) return file.File;
            return !string.IsNullOrEmpty(element.StyleId) ? element.StyleId : element.GetType().Name;
        }

        public string Act(int number, string action, string value)
        {
            if (number < 1 || number > items.Count) return "no item " + number + " on the screen";
            var target = items[number - 1];
            switch (action)
            {
                case "tap":
                    switch (target)
                    {
                        case AlertButton a: a.Alert.Answer(a.Text); return null;
                        case Row r: r.List.SendItemTapped(r.Item); return null;
                        case Button b: if (!b.IsEnabled) return "disabled"; b.SendClicked(); return null;
                        case ImageButton ib: if (!ib.IsEnabled) return "disabled"; ib.SendClicked(); return null;
                        case MenuItem m: m.Activate(); return null;
                        // The switch or checkbox is flipped even when it is disabled, and so are
                        // toggle, pick and a slider value given by type below; on a phone a
                        // disabled control takes no input.
                        case Switch sw: sw.IsToggled = !sw.IsToggled; return null;
                        case CheckBox cb: cb.IsChecked = !cb.IsChecked; return null;
                        case View v when Tappable(v):
                            if (!v.IsEnabled) return "disabled";
                            // Every tap recognizer fires on this single tap, including one whose
                            // NumberOfTapsRequired is above 1; on a phone that recognizer waits
                            // for that many taps.
                            foreach (var g in v.GestureRecognizers.ToArray())
                            {
                                if (g is TapGestureRecognizer tap) tap.SendTapped(v);
                                else if (g is ClickGestureRecognizer click) click.SendClicked(v);
                            }
                            return null;
                        case VisualElement ve: ve.Focus(); return null;
                    }
                    break;
                case "type":
                    if (target is InputView input)
                    {
                        if (input.IsReadOnly || !input.IsEnabled) return "read-only";
                        // Focus, one Text assignment and Unfocus give a single text change
                        // followed at once by losing focus; typing on a phone changes the text
                        // with each keystroke and keeps the focus until the person leaves the
                        // field.
                        input.Focus();
                        input.Text = value;
                        input.Unfocus();
                        return null;
                    }
                    if (target is Slider slider && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var level)) { slider.Value = level; return null; }
                    break;
                case "enter":
                    if (target is Entry entry) { entry.SendCompleted(); return null; }
                    break;
                case "pick":
                    if (target is Picker picker)
                    {
                        int index = picker.Items.IndexOf(value);
                        if (index < 0) index = picker.Items.ToList().FindIndex(i => i.StartsWith(value, StringComparison.OrdinalIgnoreCase));
                        if (index < 0) return "no item '" + value + "'";
                        picker.SelectedIndex = index;
                        return null;
                    }
                    if (target is DatePicker date && DateTime.TryParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    {
                        date.Date = d;
                        return null;
                    }
                    if (target is TimePicker time && TimeSpan.TryParseExact(value, @"hh\:mm", CultureInfo.InvariantCulture, out var t))
                    {
                        time.Time = t;
                        return null;
                    }
                    break;
                case "toggle":
                    if (target is Switch s) { s.IsToggled = !s.IsToggled; return null; }
                    if (target is CheckBox c) { c.IsChecked = !c.IsChecked; return null; }
                    break;
                case "swipe":
                    if (target is View view)
                    {
                        var direction = value.StartsWith("r", StringComparison.OrdinalIgnoreCase) ? SwipeDirection.Right : SwipeDirection.Left;
                        foreach (var g in view.GestureRecognizers.OfType<SwipeGestureRecognizer>().ToArray())
                            g.SendSwiped(view, direction);
                        return null;
                    }
                    break;
            }
            return "can't " + action + " item " + number;
        }
    }
}
