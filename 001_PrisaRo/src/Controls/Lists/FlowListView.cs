/*
 * Turns a flat item collection into rows of a fixed column count and shows those rows in a
 * ListView. Any change to the items, the column count or the column template rebuilds the rows,
 * which become the ListView's ItemsSource; each row's cell then lays out one template instance per
 * item in a grid of star-width columns. Only assigning these properties triggers a rebuild, since
 * no collection-change events are observed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace PrisaRo.Controls
{
    /// <summary>
    /// ListView, die FlowItemsSource in Zeilen zu je FlowColumnCount Spalten zeigt (jede Spalte aus FlowColumnTemplate)
    /// </summary>
    public class FlowListView : ListView
    {
        public static readonly BindableProperty FlowItemsSourceProperty =
            BindableProperty.Create(nameof(FlowItemsSource), typeof(IEnumerable), typeof(FlowListView), null, propertyChanged: (b, o, n) => ((FlowListView)b).BuildRows());
        public static readonly BindableProperty FlowColumnCountProperty =
            BindableProperty.Create(nameof(FlowColumnCount), typeof(int), typeof(FlowListView), 1, propertyChanged: (b, o, n) => ((FlowListView)b).BuildRows());
        public static readonly BindableProperty FlowColumnTemplateProperty =
            BindableProperty.Create(nameof(FlowColumnTemplate), typeof(DataTemplate), typeof(FlowListView), null, propertyChanged: (b, o, n) => ((FlowListView)b).BuildRows());

        public IEnumerable FlowItemsSource { get => (IEnumerable)GetValue(FlowItemsSourceProperty); set => SetValue(FlowItemsSourceProperty, value); }
        public int FlowColumnCount { get => (int)GetValue(FlowColumnCountProperty); set => SetValue(FlowColumnCountProperty, value); }
        public DataTemplate FlowColumnTemplate { get => (DataTemplate)GetValue(FlowColumnTemplateProperty); set => SetValue(FlowColumnTemplateProperty, value); }

        public FlowListView()
        {
            // Every row uses the same cell type, which reads the column count and template back
            // from this list.
            ItemTemplate = new DataTemplate(() => new FlowRowCell(this));
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // die Zeilen sind selbst Listen; als Gruppen gelesen würden sie zerfallen
            if (propertyName == IsGroupingEnabledProperty.PropertyName && IsGroupingEnabled)
                IsGroupingEnabled = false;
        }

        void BuildRows()
        {
            var items = FlowItemsSource?.Cast<object>().ToList() ?? new List<object>();
            // Zero or negative counts fall back to one column.
            int spalten = Math.Max(1, FlowColumnCount);
            // Ceiling division gives the row count; example: 7 items in 3 columns give (7+2)/3 = 3
            // rows holding items 0-2, 3-5 and 6. A null source gives an empty list of rows.
            ItemsSource = Enumerable.Range(0, (items.Count + spalten - 1) / spalten).Select(i => items.Skip(i * spalten).Take(spalten).ToList()).ToList();
        }

        class FlowRowCell : ViewCell
        {
            readonly FlowListView listView;

            public FlowRowCell(FlowListView listView)
            {
                this.listView = listView;
            }

            protected override void OnBindingContextChanged()
            {
                base.OnBindingContextChanged();
                int spalten = Math.Max(1, listView.FlowColumnCount);
                var grid = new Grid { ColumnSpacing = 0 };
                // Each row gets the full column count, so a short last row keeps its cells as wide
                // as those in the rows above.
                for (int i = 0; i < spalten; i++)
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                // Anything other than a row list built by BuildRows, including null, leaves an
                // empty grid.
                if (BindingContext is List<object> zeile && listView.FlowColumnTemplate != null)
                    for (int i = 0; i < zeile.Count; i++)
                    {
                        object inhalt = listView.FlowColumnTemplate.CreateContent();
                        // The template may produce either a View or a ViewCell; anything else is
                        // skipped and leaves its column empty.
                        View view = inhalt as View ?? (inhalt as ViewCell)?.View;
                        if (view == null)
                            continue;
                        view.BindingContext = zeile[i];
                        grid.Children.Add(view, i, 0);
                    }
                View = grid;
            }
        }
    }
}
