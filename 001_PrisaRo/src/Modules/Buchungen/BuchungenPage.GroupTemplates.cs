/*
 * Builds the grouped list visuals for the bookings page: a header cell showing each group's title,
 * a fixed-height empty footer, and a selector choosing a row template per item. LeistungenGroup
 * carries the title and hands its items to the base class sorted latest time first. The selector
 * gives items with a positive LabelId one template and all others the second.
 */
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;
using PrisaRo.Models;
using Xamarin.Essentials;
using Plugin.Media.Abstractions;
using Plugin.Media;
using PrisaRo.Data;
using ZXing;
using System.Linq;
using FluentValidation.Validators;

namespace PrisaRo.Modules.Buchungen
{
    public partial class BuchungenPage : ModulePage
    {
        private DataTemplate CreateGroupHeaderTemplate()
        {
            return new DataTemplate(() =>
            {
                var titleLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 16,
                    Margin = new Thickness(5, 15, 0, 0)
                };
                titleLabel.SetBinding(Label.TextProperty, nameof(LeistungenGroup.Title));

                var headerLayout = new StackLayout
                {
                    Margin = new Thickness(0)
                };
                // A dynamic resource rather than a fixed colour lets the header follow later
                // changes to "DefaultBackgroundColor".
                headerLayout.SetDynamicResource(VisualElement.BackgroundColorProperty, "DefaultBackgroundColor");
                headerLayout.Children.Add(titleLabel);

                return new ViewCell
                {
                    View = headerLayout
                };
            });
        }

        private DataTemplate CreateFooterTemplate()
        {
            // The empty 50-unit view only adds space after a group.
            return new DataTemplate(() => new ContentView
            {
                HeightRequest = 50,
                MinimumHeightRequest = 50
            });
        }
    }


    public class LeistungenGroup : Leistungen
    {
        public string Title { get; set; }
        public LeistungenGroup(string title) : base()
        {
            Title = title;
        }

        /// <summary>
        /// Sort key falls back from VonZeit to Datum's time of day to zero, so 14:30 from Datum
        /// precedes a 09:00 VonZeit, and items with neither sort as midnight.
        /// </summary>
        public LeistungenGroup(string title, Leistungen leistungen) : base(leistungen.OrderByDescending(leistung => leistung.VonZeit ?? leistung.Datum?.TimeOfDay ?? TimeSpan.Zero))
        {
            Title = title;
        }
    }

    public class BuchungenItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate BuchungTemplate { get; set; }
        public DataTemplate LeistungTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Null or non-Leistung items, and LabelId of zero or below, fall through to
            // LeistungTemplate.
            if (item is Data.Leistung leistung && leistung.LabelId > 0)
            {
                return BuchungTemplate;
            }

            return LeistungTemplate;
        }
    }
}
