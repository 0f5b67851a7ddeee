/*
 * Builds the row template for a list of catalog items: each row is a ViewCell holding a vertical
 * StackLayout whose controls bind to properties of one item object, which the list supplies as the
 * binding context. The text fields and the switch bind two-way, so edits flow back into the item
 * and into its Artikel. Nested layouts group related fields while sharing the row's item.
 */
namespace PrisaRo.Modules.Material.DalveliaKatalog {
    using PrisaRo.Models;
    using PrisaRo.Modules.ModuleTemplate;
    using Xamarin.Forms;

    // ----------------------------------------------------------------------------
    public partial class DalveliaPage : ModulePage {
        // ----------------------------------------------------------------------------
        private DataTemplate CreateItemTemplate() {
            // The factory lambda runs for each cell the list creates, so every row gets its own
            // fresh controls and no control is shared between rows.
            return new DataTemplate(() => {
                var itemLayout = new StackLayout();
                // The row colour is read from the item's Background, so it follows whatever that
                // property holds.
                itemLayout.SetBinding(VisualElement.BackgroundColorProperty, "Background");

                var headerLayout = new StackLayout();
                // The path "." sets the layout's context to the row's own item, so child paths
                // such as Artikel.Artnr resolve against the same object as their sibling controls.
                headerLayout.SetBinding(BindableObject.BindingContextProperty, ".");

                var artnrEntry = new Entry();
                // A dotted path walks through the item's Artikel property; if Artikel is null the
                // field shows nothing.
                artnrEntry.SetBinding(Entry.TextProperty, "Artikel.Artnr", BindingMode.TwoWay);
                headerLayout.Children.Add(artnrEntry);

                var katalogEntry = new Entry();
                katalogEntry.SetBinding(Entry.TextProperty, "Katalog", BindingMode.TwoWay);
                headerLayout.Children.Add(katalogEntry);

                var eanEntry = new Entry();
                eanEntry.SetBinding(Entry.TextProperty, "Artikel.Ean", BindingMode.TwoWay);
                headerLayout.Children.Add(eanEntry);

                var suchwortEntry = new Entry();
                suchwortEntry.SetBinding(Entry.TextProperty, "Artikel.Suchwort", BindingMode.TwoWay);
                headerLayout.Children.Add(suchwortEntry);

                var kurztextEntry = new Entry();
                kurztextEntry.SetBinding(Entry.TextProperty, "Artikel.Kurztext", BindingMode.TwoWay);
                headerLayout.Children.Add(kurztextEntry);
                itemLayout.Children.Add(headerLayout);

                var nameLabel = new Label();
                nameLabel.SetBinding(Label.FontAttributesProperty, "FontAttr");
                itemLayout.Children.Add(nameLabel);

                var aufgeklapptSwitch = new Switch();
                // Because the binding is two-way, toggling the switch writes Aufgeklappt back to
                // the item.
                aufgeklapptSwitch.SetBinding(Switch.IsToggledProperty, "Aufgeklappt", BindingMode.TwoWay);
                itemLayout.Children.Add(aufgeklapptSwitch);

                var lmeEntry = new Entry();
                lmeEntry.SetBinding(Entry.TextProperty, "Artikel.Lme", BindingMode.TwoWay);
                itemLayout.Children.Add(lmeEntry);

                // The numeric keyboard only limits the on-screen keys; Menge still receives the
                // typed text through the binding.
                var mengeEntry = new Entry { Keyboard = Keyboard.Numeric };
                mengeEntry.SetBinding(Entry.TextProperty, "Menge", BindingMode.TwoWay);
                itemLayout.Children.Add(mengeEntry);

                var formelLayout = new StackLayout();
                formelLayout.SetBinding(BindableObject.BindingContextProperty, ".");
                var formelEntry = new Entry();
                formelEntry.SetBinding(Entry.TextProperty, "Formel", BindingMode.TwoWay);
                formelLayout.Children.Add(formelEntry);
                // Shows Formel next to the editable field, and IsReadOnly stops typing into this
                // copy.
                var formelLabel = new Entry { IsReadOnly = true };
                formelLabel.SetBinding(Entry.TextProperty, "Formel", BindingMode.TwoWay);
                formelLayout.Children.Add(formelLabel);
                itemLayout.Children.Add(formelLayout);

                var rundungLayout = new StackLayout();
                rundungLayout.SetBinding(BindableObject.BindingContextProperty, ".");
                var rundungEntry = new Entry();
                rundungEntry.SetBinding(Entry.TextProperty, "Formel", BindingMode.TwoWay);
                rundungLayout.Children.Add(rundungEntry);
                itemLayout.Children.Add(rundungLayout);

                var footerLayout = new StackLayout();
                footerLayout.SetBinding(BindableObject.BindingContextProperty, ".");
                itemLayout.Children.Add(footerLayout);

                // Wrapping the layout in a ViewCell gives the list the cell type it expects for
                // each row.
                return new ViewCell { View = itemLayout };
            });
        }
    }
}
