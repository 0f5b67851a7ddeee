/*
 * Builds the row template for a list of KDCheck items, where each row stacks two read-only labels
 * and three input controls, all bound to properties of that row's item.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PrisaRo.Data;

namespace PrisaRo.Modules.Checkliste
{
    public partial class AnsichtListe : ContentView
    {
        private static DataTemplate ErstelleCheckVorlage()
        {
            // The factory runs once for each cell created, so every row gets its own controls and
            // bindings.
            return new DataTemplate(() =>
            {
                var leistungstext = new Label();
                leistungstext.SetBinding(Label.TextProperty, nameof(KDCheck.Leistungstext));

                var bemerkung = new Label();
                bemerkung.SetBinding(Label.TextProperty, nameof(KDCheck.Bemerkung));

                // The text, numeric and multi-line inputs all bind to Eingabetext, so an edit in
                // any one of them shows in the other two.
                var eingabeText = new Entry();
                eingabeText.SetBinding(Entry.TextProperty, nameof(KDCheck.Eingabetext));

                var eingabeZahl = new Entry { Keyboard = Keyboard.Numeric };
                eingabeZahl.SetBinding(Entry.TextProperty, nameof(KDCheck.Eingabetext));

                var eingabeMehrzeilig = new Editor();
                eingabeMehrzeilig.SetBinding(Editor.TextProperty, nameof(KDCheck.Eingabetext));

                var antippen = new TapGestureRecognizer();
                // The binding path "." passes the row's whole KDCheck item as the tap parameter,
                // not one of its properties.
                antippen.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");

                var ansicht = new StackLayout
                {
                    Children =
                    {
                        leistungstext,
                        bemerkung,
                        eingabeText,
                        eingabeZahl,
                        eingabeMehrzeilig
                    }
                };
                ansicht.GestureRecognizers.Add(antippen);

                // The stack is wrapped in a ViewCell, the cell type that hosts an arbitrary view.
                return new ViewCell { View = ansicht };
            });
        }
    }
}
