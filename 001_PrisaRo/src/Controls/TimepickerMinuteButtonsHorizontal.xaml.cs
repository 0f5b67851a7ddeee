/*
 * A Xamarin.Forms time picker that keeps a nullable, bindable Time in step with two list views (24
 * hours and 60 minutes) and four quick buttons for minutes 0, 15, 30 and 45. Each way of choosing
 * builds a new TimeSpan from the picked part plus the currently selected other part, then writes
 * it to Time. The property-changed callback is the only place that updates SelectedHour and
 * SelectedMinute, restyles the items and scrolls the lists. A null Time moves both selections back
 * to zero.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TimepickerMinuteButtonsHorizontal : ContentView
	{
		/// <summary>
		/// TwoWay, so a pick made inside the control flows back to the bound source; the default is
		/// null.
		/// </summary>
		public static readonly BindableProperty TimeProperty =
					BindableProperty.Create("Time", typeof(TimeSpan?), typeof(TimepickerMinuteButtonsHorizontal), default(TimeSpan?), BindingMode.TwoWay, propertyChanged: HandleTimeChanged);
		public TimeSpan? Time
		{
			get { return (TimeSpan?)GetValue(TimeProperty); }
			set { SetValue(TimeProperty, value); }
		}

		private ICommand GoTo0Command { get; set; }
		private ICommand GoTo15Command { get; set; }
		private ICommand GoTo30Command { get; set; }
		private ICommand GoTo45Command { get; set; }
		/// <summary>
		/// Both commands expect the tapped StyledTime as their parameter, because their handlers
		/// cast it directly.
		/// </summary>
		public ICommand SelectMinuteCommand { get; set; }
		public ICommand SelectHourCommand { get; set; }
		public TimepickerMinuteButtonsHorizontal()
		{
			InitializeComponent();
			SelectMinuteCommand = new Command(SelectMinuteCommandFunction);
			SelectHourCommand = new Command(SelectHourCommandFunction);
			GoTo0Command = new Command(GoTo0);
			GoTo15Command = new Command(GoTo15);
			GoTo30Command = new Command(GoTo30);
			GoTo45Command = new Command(GoTo45);
			GoTo0Button.Command = GoTo0Command;
			GoTo15Button.Command = GoTo15Command;
			GoTo30Button.Command = GoTo30Command;
			GoTo45Button.Command = GoTo45Command;

			Hours = new ObservableCollection<StyledTime>();
			for (int i = 0; i < 24; i++)
			{
				// Item i holds Time i, so SelectHour and SelectMinute can use an hour or minute
				// value as the collection index.
				Application.Current.Resources.TryGetValue("TextColorDefault", out var color);
				Hours.Add(new StyledTime { Color = (Color)color, Time = i, FontAttributes = FontAttributes.None, FontSize = 15 });
			}

			Minutes = new ObservableCollection<StyledTime>();
			for (int i = 0; i < 60; i++)
			{
				Application.Current.Resources.TryGetValue("TextColorDefault", out var color);
				Minutes.Add(new StyledTime { Color = (Color)color, Time = i, FontAttributes = FontAttributes.None, FontSize = 15 });
			}
			// Both selections start at zero, so the first SelectHour or SelectMinute call always
			// has an old item to restyle.
			SelectedHour = Hours[0];
			SelectedMinute = Minutes[0];
			listviewHours.ItemsSource = Hours;
			listviewMinutes.ItemsSource = Minutes;
		}

		private void GoTo0()
		{
			// Keeps the selected hour and replaces the minutes: with hour 9 selected, GoTo45 sets
			// 09:45:00.
			Time = new TimeSpan(SelectedHour.Time, 0, 0);
		}
		private void GoTo15()
		{
			Time = new TimeSpan(SelectedHour.Time, 15, 0);
		}
		private void GoTo30()
		{
			Time = new TimeSpan(SelectedHour.Time, 30, 0);
		}
		private void GoTo45()
		{
			Time = new TimeSpan(SelectedHour.Time, 45, 0);
		}
		private static void HandleTimeChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var control = (TimepickerMinuteButtonsHorizontal)bindable;
			TimeSpan value;
			if (control.Time.HasValue)
			{
				value = control.Time.Value;
				// TimeSpan.Hours and Minutes stay within 0–23 and 0–59 for non-negative spans, so
				// they fit the indices. For example, one day and 2.5 hours selects hour 2 and
				// minute 30.
				control.SelectHour(value.Hours);
				control.SelectMinute(value.Minutes);
			}
			else
			{
				control.SelectHour(0);
				control.SelectMinute(0);
			}
		}
		public ObservableCollection<StyledTime> Hours { get; set; }
		public ObservableCollection<StyledTime> Minutes { get; set; }
		private StyledTime SelectedHour { get; set; }
		private StyledTime SelectedMinute { get; set; }
		private void SelectMinuteCommandFunction(object obj)
		{
			int chosenTime = ((StyledTime)obj).Time;
			// With hour 14 selected, tapping minute 5 sets 14:05:00, and the property-changed
			// callback then restyles the lists.
			Time = new TimeSpan(SelectedHour.Time, chosenTime, 0);
		}
		private void SelectHourCommandFunction(object obj)
		{
			int chosenTime = ((StyledTime)obj).Time;
			Time = new TimeSpan(chosenTime, SelectedMinute.Time, 0);
		}
		private void SelectHour(int newHour)
		{
			// Read before the swap below. When the old and new hours are equal, the second
			// assignment wins, so the item ends up selected.
			int oldHour = SelectedHour.Time;
			Application.Current.Resources.TryGetValue("TextColorDefault", out var color);
			Application.Current.Resources.TryGetValue("SelectedItemColor", out var colorSelected);
			Application.Current.Resources.TryGetValue("DefaultBackgroundColor", out var colorItemSelected);
			Application.Current.Resources.TryGetValue("BackgroundColorFrame", out var colorItemNotSelected);
			// Replacing the item makes the ObservableCollection raise a replace notification,
			// which lets the list view redraw that row.
			Hours[oldHour] = new StyledTime { Color = (Color)color, BackgroundColor = (Color)colorItemNotSelected, Time = oldHour, FontAttributes = FontAttributes.None, FontSize = 15 };
			Hours[newHour] = new StyledTime { Color = (Color)colorSelected, BackgroundColor = (Color)colorItemSelected, Time = newHour, FontAttributes = FontAttributes.Bold, FontSize = 15 };
			SelectedHour = Hours[newHour];
			listviewHours.ItemsSource = Hours;
			// Centers the selected hour, animating the scroll on every platform except UWP.
			listviewHours.ScrollTo(SelectedHour, ScrollToPosition.Center, Device.RuntimePlatform != Device.UWP);
		}
		private void SelectMinute(int newMinute)
		{
			int oldMinute = SelectedMinute.Time;
			Application.Current.Resources.TryGetValue("TextColorDefault", out var color);
			Application.Current.Resources.TryGetValue("SelectedItemColor", out var colorSelected);
			Application.Current.Resources.TryGetValue("DefaultBackgroundColor", out var colorItemSelected);
			Application.Current.Resources.TryGetValue("BackgroundColorFrame", out var colorItemNotSelected);
			Minutes[oldMinute] = new StyledTime { Color = (Color)color, BackgroundColor = (Color)colorItemNotSelected, Time = oldMinute, FontAttributes = FontAttributes.None, FontSize = 15 };
			Minutes[newMinute] = new StyledTime { Color = (Color)colorSelected, BackgroundColor = (Color)colorItemSelected, Time = newMinute, FontAttributes = FontAttributes.Bold, FontSize = 15 };
			SelectedMinute = Minutes[newMinute];
			// Centers the selected minute the same way, again without animation on UWP.
			listviewMinutes.ScrollTo(SelectedMinute, ScrollToPosition.Center, Device.RuntimePlatform != Device.UWP);
		}
	}
}
