/*
 * Builds the row template for the Leistung list in code. Each row is a tappable ArrowTile holding
 * a date and status header and several captioned sections whose visibility and text are bound to
 * the row item. Helper methods create a stack whose IsVisible goes through a converter, a text
 * label with an optional converter, and a caption whose visibility depends on TeamListe.
 * Converters are looked up by resource key, first in the page resources and then in the
 * application resources.
 */
using PrisaRo.Controls;
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Kundendienst.LeistungListe
{
    public partial class LeistungListePage : ModulePage
    {
        private DataTemplate CreateLeistungItemTemplate()
        {
            // The factory runs for each cell the list creates, so every row gets its own control
            // tree, and its bindings resolve against that row's item.
            return new DataTemplate(() =>
            {
                StackLayout content = new StackLayout { Spacing = 10 };

                Label datumLabel = new Label { HorizontalOptions = LayoutOptions.StartAndExpand };
                // The date label hides when Datum is null. Its text is formatted by a separate
                // converter bound to the same property.
                datumLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Datum", converter: this.FindConverter("ObjectNotNullBoolConverter")));
                datumLabel.SetBinding(Label.TextProperty, new Binding("Datum", converter: this.FindConverter("DateTimeToDateStringConverter")));

                Label statusLabel = new Label { HorizontalOptions = LayoutOptions.End };
                statusLabel.SetBinding(Label.TextProperty, "StatusText");
                statusLabel.SetBinding(Label.TextColorProperty, "StatusTextColor");

                StackLayout kopfStack = new StackLayout { Orientation = StackOrientation.Horizontal };
                kopfStack.Children.Add(datumLabel);
                kopfStack.Children.Add(statusLabel);
                content.Children.Add(kopfStack);

                StackLayout arbeitStack = this.CreateVisibleStack("Arbeitstext", "StringNotNullOrEmptyBoolConverter");
                arbeitStack.Children.Add(new TileLabel { Text = "Ausgeführte Arbeit" });
                Label arbeitLabel = new Label { MaxLines = 2, LineBreakMode = LineBreakMode.TailTruncation };
                // StringWithoutNewLiner flattens the work text. MaxLines and TailTruncation then
                // cap it at two lines with an ellipsis.
                arbeitLabel.SetBinding(Label.TextProperty, new Binding("Arbeitstext", converter: this.FindConverter("StringWithoutNewLiner")));
                arbeitStack.Children.Add(arbeitLabel);
                content.Children.Add(arbeitStack);

                // This stack and the team stack below both bind to TeamListe, through different
                // converters. Which one appears depends on TeamListe: one shows Monteur.Name, the
                // other the TeamListe entries joined by newlines.
                StackLayout monteurStack = this.CreateVisibleStack("TeamListe", "CollectionNullOrEmptyBoolConverter");
                monteurStack.Children.Add(new TileLabel { Text = "Mitarbeiter" });
                monteurStack.Children.Add(this.CreateBoundLabel("Monteur.Name", null));
                content.Children.Add(monteurStack);

                StackLayout teamStack = this.CreateVisibleStack("TeamListe", "CollectionHasEntrysConverter");
                teamStack.Children.Add(new TileLabel { Text = "Mitarbeiter" });
                teamStack.Children.Add(this.CreateBoundLabel("TeamListe", "IEnumerableToNewlineSeparatedStringConverter"));
                content.Children.Add(teamStack);

                StackLayout arbeitszeitStack = this.CreateVisibleStack("ArbeitszeitAllerMonteureText", "StringNotNullOrEmptyBoolConverter");
                // Visibility is nested. The outer stack depends on ArbeitszeitAllerMonteureText,
                // and the inner caption stacks switch on ShowInRechnungZeit, inverted here and
                // used directly below. For example, with ShowInRechnungZeit true and TeamListe
                // showing the team captions, only "Stunden für Kunde des Teams" is visible.
                StackLayout arbeitszeitTitelStack = this.CreateVisibleStack("ShowInRechnungZeit", "InverseBoolConverter");
                arbeitszeitTitelStack.Children.Add(this.CreateTeamTileLabel("Arbeitszeit", false));
                arbeitszeitTitelStack.Children.Add(this.CreateTeamTileLabel("Arbeitszeit des Teams", true));
                arbeitszeitStack.Children.Add(arbeitszeitTitelStack);
                StackLayout rechnungZeitTitelStack = this.CreateVisibleStack("ShowInRechnungZeit", null);
                rechnungZeitTitelStack.Children.Add(this.CreateTeamTileLabel("Stunden für Kunde", false));
                rechnungZeitTitelStack.Children.Add(this.CreateTeamTileLabel("Stunden für Kunde des Teams", true));
                arbeitszeitStack.Children.Add(rechnungZeitTitelStack);
                arbeitszeitStack.Children.Add(this.CreateBoundLabel("ArbeitszeitAllerMonteureText", null));
                content.Children.Add(arbeitszeitStack);

                StackLayout fahrtzeitStack = this.CreateVisibleStack("FahrtzeitAllerMonteureText", "StringNotNullOrEmptyBoolConverter");
                fahrtzeitStack.Children.Add(this.CreateTeamTileLabel("Fahrt-/Rüstzeit", false));
                fahrtzeitStack.Children.Add(this.CreateTeamTileLabel("Fahrt-/Rüstzeit des Teams", true));
                fahrtzeitStack.Children.Add(this.CreateBoundLabel("FahrtzeitAllerMonteureText", null));
                content.Children.Add(fahrtzeitStack);

                StackLayout zulagenStack = this.CreateVisibleStack("ZulagenAllerMonteureText", "StringNotNullOrEmptyBoolConverter");
                zulagenStack.Children.Add(this.CreateTeamTileLabel("Zulagen", false));
                zulagenStack.Children.Add(this.CreateTeamTileLabel("Zulagen des Teams", true));
                zulagenStack.Children.Add(this.CreateBoundLabel("ZulagenAllerMonteureText", null));
                content.Children.Add(zulagenStack);

                ArrowTile tile = new ArrowTile { Content = content };
                // source: this makes the path resolve against the page rather than the row item,
                // so the command comes from the page's BindingContext.
                tile.SetBinding(ImageTile.CommandProperty, new Binding("BindingContext.ShowLeistungCommand", source: this));
                // The "." path passes the row item itself as the command parameter.
                tile.SetBinding(ImageTile.CommandParameterProperty, new Binding("."));

                // A list needs a Cell from its item template, so the tile is wrapped in a
                // ViewCell.
                return new ViewCell { View = tile };
            });
        }

        private StackLayout CreateVisibleStack(string path, string converterKey)
        {
            StackLayout stack = new StackLayout();
            // A null or unknown converter key leaves the binding without a converter, so the bound
            // value must already be a bool, as ShowInRechnungZeit is.
            stack.SetBinding(VisualElement.IsVisibleProperty, new Binding(path, converter: this.FindConverter(converterKey)));
            return stack;
        }

        private Label CreateBoundLabel(string path, string converterKey)
        {
            Label label = new Label();
            label.SetBinding(Label.TextProperty, new Binding(path, converter: this.FindConverter(converterKey)));
            return label;
        }

        private TileLabel CreateTeamTileLabel(string text, bool forTeam)
        {
            TileLabel tileLabel = new TileLabel { Text = text };
            // The team caption uses the same converter key as the team stack, and the other
            // caption uses the same key as the single-worker stack. This keeps each caption in
            // step with the stack shown for that row.
            string converterKey = forTeam ? "CollectionHasEntrysConverter" : "CollectionNullOrEmptyBoolConverter";
            tileLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("TeamListe", converter: this.FindConverter(converterKey)));
            return tileLabel;
        }

        /// <summary>
        /// Resolves a converter by key. Page resources take precedence over application resources.
        /// A resource found under the key that is not an IValueConverter yields null through the as
        /// cast instead of throwing.
        /// </summary>
        private IValueConverter FindConverter(string key)
        {
            if (key == null)
            {
                return null;
            }

            object value;
            if (this.Resources != null && this.Resources.TryGetValue(key, out value))
            {
                return value as IValueConverter;
            }

            // Reached only when the page resources lack the key. With no running Application, the
            // method falls through to null.
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            {
                return value as IValueConverter;
            }

            return null;
        }
    }
}
