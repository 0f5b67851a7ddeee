/*
 * Builds in code the list cell for one booking entry: a ViewCell wrapping a Tile whose vertical
 * StackLayout holds rows of labels bound to properties of the item the list assigns as binding
 * context. Many rows get their visibility from converters fetched by key through FindConverter,
 * which searches the resources of each element in parentValues in turn, then the application
 * resources, and throws when no entry matches. Several label pairs bind the same property through
 * opposite-named converters, so they act as either/or switches, such as order number versus
 * project number or single fitter versus team. Converters are resolved while the cell is built, so
 * every key must already exist in a resource dictionary when LoadDataTemplate runs.
 */
namespace PrisaRo.Modules.Buchungen
{
    using System.Collections.Generic;
    using Xamarin.Forms;

    public partial class BuchungenPage : global::PrisaRo.Modules.ModuleTemplate.ModulePage
    {
        private sealed partial class ajf
        {
            /// <summary>
            /// Each call builds a fresh cell and repeats every converter lookup, so a missing
            /// resource key surfaces here as a KeyNotFoundException rather than later during
            /// binding.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var content = new StackLayout { Spacing = 5D };

                // Order number / project number, date and status
                var headerRow = new StackLayout { Orientation = StackOrientation.Horizontal };

                // The first three header labels share a fixed width of 120, which keeps the date
                // and status columns aligned from one cell to the next; the status label takes the
                // remaining width.
                var orderNumberLabel = new Label { FontAttributes = FontAttributes.Bold, WidthRequest = 120D };
                orderNumberLabel.SetBinding(Label.TextProperty, "Auftrnr");
                // This label and the project number label below both test Auftrnr, with converters
                // named as opposite checks, so the header shows the order number when one is set
                // and the project number in its place otherwise.
                orderNumberLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Auftrnr", converter: FindConverter("StringNotNullOrEmptyBoolConverter")));
                headerRow.Children.Add(orderNumberLabel);

                var projectNumberLabel = new Label { FontAttributes = FontAttributes.Bold, WidthRequest = 120D };
                projectNumberLabel.SetBinding(Label.TextProperty, "Projekt.Projektnr");
                projectNumberLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Auftrnr", converter: FindConverter("StringIsEmptyBoolConverter")));
                headerRow.Children.Add(projectNumberLabel);

                var dateLabel = new Label { WidthRequest = 120D };
                dateLabel.SetBinding(Label.TextProperty, new Binding("Datum", converter: FindConverter("DateTimeToDateStringConverter")));
                headerRow.Children.Add(dateLabel);

                var statusLabel = new Label();
                statusLabel.SetBinding(Label.TextProperty, "StatusText");
                // Both the status text and its color come from the item, so the color choice is
                // made in the bound model rather than in this template.
                statusLabel.SetBinding(Label.TextColorProperty, "StatusTextColor");
                headerRow.Children.Add(statusLabel);

                content.Children.Add(headerRow);

                // Project name with project number
                var projectRow = new StackLayout { Orientation = StackOrientation.Horizontal };

                var projectNameLabel = new Label();
                projectNameLabel.SetBinding(Label.TextProperty, "Projekt.Name");
                projectRow.Children.Add(projectNameLabel);

                var projectNumberSpan = new Span();
                projectNumberSpan.SetBinding(Span.TextProperty, "Projekt.Projektnr");
                var projectNumberText = new FormattedString();
                projectNumberText.Spans.Add(new Span { Text = " (" });
                projectNumberText.Spans.Add(projectNumberSpan);
                projectNumberText.Spans.Add(new Span { Text = ")" });
                var projectNumberSuffixLabel = new Label { FormattedText = projectNumberText };
                // This suffix uses the same Auftrnr test as the order number label, so the project
                // number appears once in either case. With Auftrnr "A1", the header shows A1 and
                // this row shows "Name (P7)"; with Auftrnr empty, the header shows P7 and this row
                // shows only "Name".
                projectNumberSuffixLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Auftrnr", converter: FindConverter("StringNotNullOrEmptyBoolConverter")));
                projectRow.Children.Add(projectNumberSuffixLabel);

                content.Children.Add(projectRow);

                // Single fitter
                var fitterSpan = new Span();
                fitterSpan.SetBinding(Span.TextProperty, "Monteur.Name");
                var fitterText = new FormattedString();
                // Only the second span is bound; the bold caption span is fixed text, so the
                // caption stays even when Monteur.Name is empty.
                fitterText.Spans.Add(new Span { Text = "Monteur: ", FontAttributes = FontAttributes.Bold, FontSize = 15D });
                fitterText.Spans.Add(fitterSpan);
                var fitterLabel = new Label { FormattedText = fitterText };
                // Paired with the team label below: an empty TeamNamenString shows the single
                // fitter line, and a non-empty one shows the "Monteure" line instead.
                fitterLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("TeamNamenString", converter: FindConverter("StringIsEmptyBoolConverter")));
                content.Children.Add(fitterLabel);

                // Team of fitters
                var teamSpan = new Span();
                teamSpan.SetBinding(Span.TextProperty, "TeamNamenString");
                var teamText = new FormattedString();
                teamText.Spans.Add(new Span { Text = "Monteure: ", FontAttributes = FontAttributes.Bold, FontSize = 15D });
                teamText.Spans.Add(teamSpan);
                var teamLabel = new Label { FormattedText = teamText };
                teamLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("TeamNamenString", converter: FindConverter("StringNotNullOrEmptyBoolConverter")));
                content.Children.Add(teamLabel);

                // Work values
                var workValuesSpan = new Span();
                workValuesSpan.SetBinding(Span.TextProperty, "Arbeitswerte");
                var workValuesText = new FormattedString();
                workValuesText.Spans.Add(new Span { Text = "Arbeitswerte: ", FontAttributes = FontAttributes.Bold, FontSize = 15D });
                workValuesText.Spans.Add(workValuesSpan);
                var workValuesLabel = new Label { FormattedText = workValuesText };
                // Bound straight to the boolean, while the duration label uses
                // InverseBoolConverter on the same property, so a cell shows either work values or
                // duration, never both.
                workValuesLabel.SetBinding(VisualElement.IsVisibleProperty, "IsArbeitswerteErfassung");
                content.Children.Add(workValuesLabel);

                // Duration
                var durationSpan = new Span();
                durationSpan.SetBinding(Span.TextProperty, "ZeitbuchungText");
                var durationText = new FormattedString();
                durationText.Spans.Add(new Span { Text = "Dauer: ", FontAttributes = FontAttributes.Bold, FontSize = 15D });
                durationText.Spans.Add(durationSpan);
                var durationLabel = new Label { FormattedText = durationText };
                durationLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsArbeitswerteErfassung", converter: FindConverter("InverseBoolConverter")));
                content.Children.Add(durationLabel);

                // Travel and set-up time
                var travelSpan = new Span();
                travelSpan.SetBinding(Span.TextProperty, "FahrtZeitText");
                var travelText = new FormattedString();
                travelText.Spans.Add(new Span { Text = "Fahrt-/Rüstzeit: ", FontAttributes = FontAttributes.Bold, FontSize = 15D });
                travelText.Spans.Add(travelSpan);
                var travelLabel = new Label { FormattedText = travelText };
                // This label has no visibility binding, so it is always shown, even when
                // FahrtZeitText is empty and only the caption remains.
                content.Children.Add(travelLabel);

                // Break
                var breakSpan = new Span();
                breakSpan.SetBinding(Span.TextProperty, "PauseText");
                var breakText = new FormattedString();
                breakText.Spans.Add(new Span { Text = "Pause: ", FontAttributes = FontAttributes.Bold, FontSize = 15D });
                breakText.Spans.Add(breakSpan);
                var breakLabel = new Label { FormattedText = breakText };
                breakLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("PauseText", converter: FindConverter("StringNotNullOrEmptyBoolConverter")));
                content.Children.Add(breakLabel);

                // Hour type
                var hourTypeRow = new StackLayout { Orientation = StackOrientation.Horizontal };

                var hourTypeSpan = new Span();
                hourTypeSpan.SetBinding(Span.TextProperty, "Stundenart.Name");
                var hourTypeText = new FormattedString();
                hourTypeText.Spans.Add(new Span { Text = "Stundenart: ", FontAttributes = FontAttributes.Bold, FontSize = 15D });
                hourTypeText.Spans.Add(hourTypeSpan);
                var hourTypeLabel = new Label { FormattedText = hourTypeText };
                hourTypeRow.Children.Add(hourTypeLabel);

                var notChargedLabel = new Label { Text = " (ohne Berechnung)" };
                // OhneBerechnung is tested through an integer converter; by its name the "(ohne
                // Berechnung)" suffix appears when the value is above zero, for example 1 shows it
                // and 0 hides it.
                notChargedLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("OhneBerechnung", converter: FindConverter("IntGreaterZeroBoolConverter")));
                hourTypeRow.Children.Add(notChargedLabel);

                content.Children.Add(hourTypeRow);

                // Allowances
                var allowancesRow = new StackLayout();
                // Visibility is bound on the containing row rather than on the label, so the whole
                // allowances row collapses when ZulagenCollection has no entries.
                allowancesRow.SetBinding(VisualElement.IsVisibleProperty, new Binding("ZulagenCollection", converter: FindConverter("CollectionHasEntrysConverter")));

                var allowancesSpan = new Span();
                // The converter flattens the collection into one string, so every allowance
                // appears in a single span after the caption.
                allowancesSpan.SetBinding(Span.TextProperty, new Binding("ZulagenCollection", converter: FindConverter("IEnumerableToCommaSeparatedStringConverter")));
                var allowancesText = new FormattedString();
                allowancesText.Spans.Add(new Span { Text = "Zulagen: ", FontAttributes = FontAttributes.Bold, FontSize = 15D });
                allowancesText.Spans.Add(allowancesSpan);
                var allowancesLabel = new Label { FormattedText = allowancesText };
                allowancesRow.Children.Add(allowancesLabel);

                content.Children.Add(allowancesRow);

                // Booking note
                var noteSpan = new Span();
                noteSpan.SetBinding(Span.TextProperty, "Buchungshinweis");
                var noteText = new FormattedString();
                // Unlike the other captions, this one sets no FontSize and takes the label's
                // default size.
                noteText.Spans.Add(new Span { Text = "Hinweis zur Buchung: ", FontAttributes = FontAttributes.Bold });
                noteText.Spans.Add(noteSpan);
                var noteLabel = new Label { FormattedText = noteText };
                noteLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Buchungshinweis", converter: FindConverter("StringNotNullOrEmptyBoolConverter")));
                content.Children.Add(noteLabel);

                // The content is wrapped in a Tile for its framing and then in a ViewCell, which
                // is the object handed back to the caller.
                var tile = new global::PrisaRo.Controls.Tile { Content = content };
                var cell = new ViewCell { View = tile };
                return cell;
            }

            /// <summary>
            /// Mimics a StaticResource lookup: the first element in parentValues whose resources
            /// contain the key wins, and the application dictionary is only consulted when none of
            /// them does.
            /// </summary>
            private IValueConverter FindConverter(string key)
            {
                if (parentValues != null)
                {
                    foreach (object parent in parentValues)
                    {
                        // Entries that are not VisualElements, or that have no resource
                        // dictionary, are skipped rather than causing an error.
                        if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out object value))
                        {
                            // The cast is unchecked, so a resource found under the key that is not
                            // an IValueConverter throws InvalidCastException here instead of
                            // continuing the search.
                            return (IValueConverter)value;
                        }
                    }
                }

                // The null-conditional covers the case where no Application instance exists, such
                // as when the template is built outside a running app; the lookup then falls
                // through to the exception.
                if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out object appValue))
                {
                    return (IValueConverter)appValue;
                }

                // The key is included in the message so that a missing converter can be traced to
                // the binding that asked for it.
                throw new KeyNotFoundException("StaticResource not found for key " + key);
            }
        }
    }
}
