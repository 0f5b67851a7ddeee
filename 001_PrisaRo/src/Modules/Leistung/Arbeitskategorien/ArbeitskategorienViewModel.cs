/*
 * Drives a picker page where the user first chooses an Arbeitskategorie and then one of the
 * Arbeitsbereiche that belong to it. The constructor loads the model's data. It then takes the
 * current Arbeitsbereich from the model's Leistung and a suggested category, and builds the styled
 * Kategorien list followed by a Bereiche list filtered to that category. SelectCategory and
 * SelectArea restyle rows by replacing items in the observable collections, and they track the
 * highlighted rows in SelectedKategorie and SelectedBereich. SelectFertig hands the chosen
 * Arbeitsbereich to the model and navigates back.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;
using PrisaRo.Data.Database;
using System;
using PrisaRo.Modules.ModuleTemplate;
using System.Collections.ObjectModel;

namespace PrisaRo.Modules.Leistung.Arbeitskategorien
{
    public class ArbeitskategorienViewModel : ModulePageViewModel
    {
        List<Arbeitsbereich> _Arbeitsbereiche;
        Arbeitskategorie _Arbeitskategorie;
        Arbeitsbereich _Arbeitsbereich;

        public ArbeitskategorienModel ArbeitskategorienModel { get; protected set; }

        public ICommand SelectFertigCommand { get; protected set; }

        public List<Arbeitsbereich> Arbeitsbereiche
        {
            get => _Arbeitsbereiche;
            set
            {
                _Arbeitsbereiche = value;

                NotifyPropertyChanged("Arbeitsbereiche");
            }
        }

        public Arbeitskategorie Arbeitskategorie
        {
            get => _Arbeitskategorie;
            set
            {
                _Arbeitskategorie = value;

                NotifyPropertyChanged("Arbeitskategorie");
            }
        }
        
        /// <summary>
        /// Read from the model on each access. SetArbeitskategorie and SelectCategory rely on its
        /// order matching the Kategorien rows index for index.
        /// </summary>
        public List<Arbeitskategorie> Arbeitskategorien => ArbeitskategorienModel.Arbeitskategorien;

        public Arbeitsbereich Arbeitsbereich
        {
            get => _Arbeitsbereich;
            set
            {
                _Arbeitsbereich = value;

                NotifyPropertyChanged("Arbeitsbereich");
            }
        }
        /// <summary>
        /// The row objects currently drawn as selected, kept so the next selection can find and
        /// restyle them. SelectedBereich also decides whether SelectFertig may proceed.
        /// </summary>
        private StyledArea SelectedBereich{ get; set; }
        private StyledArea SelectedKategorie{ get; set; }
        /// <summary>
        /// Bereiche has a plain setter, so SetArbeitsbereiche raises the change notification itself
        /// after swapping in a new collection.
        /// </summary>
        public ObservableCollection<StyledArea> Bereiche { get; set; }
        public ObservableCollection<StyledArea> Kategorien { get; set; }
        public ICommand SelectAreaCommand { get; set; }

        public ArbeitskategorienViewModel(ArbeitskategorienModel arbeitskategorienModel) : base(arbeitskategorienModel)
        {
            ArbeitskategorienModel = arbeitskategorienModel;
            // FillData runs before anything reads Arbeitskategorien, Arbeitsbereiche or Leistung
            // from the model.
            ArbeitskategorienModel.FillData();

            SelectFertigCommand = new Command(SelectFertig);
            Arbeitsbereich = ArbeitskategorienModel.Leistung.Arbeitsbereich;
            Arbeitskategorie = ArbeitskategorienModel.GetArbeitskategorieSuggestion();
            // Kategorien is built before the areas because SetArbeitsbereiche filters by the
            // Arbeitskategorie set just above.
            SetArbeitskategorie();
            SetArbeitsbereiche();
            
        }

        private void SetArbeitskategorie()
        {
            // One row is added per category in the same order, so row i matches
            // Arbeitskategorien[i]. If no LabelId matches, SelectedKategorie stays unset.
            Kategorien = new ObservableCollection<StyledArea>();
            if(Arbeitskategorien.Count >0)
            { 
                for (var i = 0; i< Arbeitskategorien.Count; i++)
                {
                    if (Arbeitskategorien[i].LabelId == Arbeitskategorie.LabelId)
                    {
                        Application.Current.Resources.TryGetValue("SelectedItemColor", out object selectedItemColor);
                        Application.Current.Resources.TryGetValue("DefaultBackgroundColor", out object itemBackGround);

                        Kategorien.Add(new StyledArea()
                        {
                            TextColor = (Color)selectedItemColor,
                            BackgroundColor = (Color)itemBackGround,
                            Arbeitskategorie = Arbeitskategorien[i],
                            FontAttributes = FontAttributes.Bold,
                            FontSize = 15
                        });
                        // Index i is valid here because exactly one row is added per loop pass, so
                        // the row just added sits at position i.
                        SelectedKategorie = Kategorien[i];
                    }
                    else 
                    {
                        Application.Current.Resources.TryGetValue("TextColorDefault", out object itemTextColor);

                        Kategorien.Add(new StyledArea()
                        {
                            TextColor = (Color)itemTextColor,
                            Arbeitskategorie = Arbeitskategorien[i],
                            FontAttributes = FontAttributes.None,
                            FontSize = 15
                        });
                    }   
                }
            }
        }

        private void SetArbeitsbereiche()
        {
            // temp and bereiche receive the matching areas in the same order, so Arbeitsbereiche
            // and Bereiche stay aligned index for index. SelectArea depends on this.
            List<Arbeitsbereich> temp = new List<Arbeitsbereich>();
            ObservableCollection<StyledArea> bereiche = new ObservableCollection<StyledArea>();
            // With an empty model list neither Arbeitsbereiche nor Bereiche is replaced, so the
            // previous lists stay in place.
            if(ArbeitskategorienModel.Arbeitsbereiche.Count>0)
            { 
                foreach (Arbeitsbereich a in ArbeitskategorienModel.Arbeitsbereiche)
                {
                    if (a.ArbeitskategorieLabelId == Arbeitskategorie.LabelId)
                    {
                        temp.Add(a);                        
                        // The current Arbeitsbereich is highlighted only when it has a positive
                        // LabelId and belongs to the chosen category. For example, a LabelId of 0
                        // leaves every row in default style and SelectedBereich unchanged.
                        if (Arbeitsbereich!=null && Arbeitsbereich.LabelId > 0 && a.LabelId == Arbeitsbereich.LabelId)
                        {
                            Application.Current.Resources.TryGetValue("SelectedItemColor", out object selectedItemColor);
                            Application.Current.Resources.TryGetValue("DefaultBackgroundColor", out object itemBackGround);
                            var ausgewaehlterBereich = new StyledArea()
                            {
                                TextColor = (Color)selectedItemColor,
                                BackgroundColor = (Color)itemBackGround,
                                Arbeitsbereich = a,
                                FontAttributes = FontAttributes.Bold,
                                FontSize = 15
                            };
                                bereiche.Add(ausgewaehlterBereich);
                            SelectedBereich = ausgewaehlterBereich;                         
                        }
                        else
                        {
                            Application.Current.Resources.TryGetValue("TextColorDefault", out object itemTextColor);
                            bereiche.Add(new StyledArea()
                            {
                                TextColor = (Color)itemTextColor,
                                Arbeitsbereich = a,
                                FontAttributes = FontAttributes.None,
                                FontSize = 15
                            });
                        }                        
                    }
                }
                Arbeitsbereiche = temp;
                Bereiche = bereiche;
                NotifyPropertyChanged("Bereiche");
            }
        }

        public void SelectCategory(Arbeitskategorie arbeitskategorie)
        {
            Arbeitskategorie = arbeitskategorie;
            // Captures the previously highlighted category before its row is replaced.
            var defaultArch = SelectedKategorie.Arbeitskategorie;
            if (SelectedBereich != null) {
                // Clears the area on the old selected row object. SelectFertig then reports no
                // selection, and SelectArea skips restyling until a new area is picked.
                // SetArbeitsbereiche below may set SelectedBereich again if the current
                // Arbeitsbereich belongs to the new category.
                SelectedBereich.Arbeitsbereich = null;
            }

            var defIndex = Arbeitskategorien.IndexOf(defaultArch);
            var selIndex = Arbeitskategorien.IndexOf(Arbeitskategorie);

            Application.Current.Resources.TryGetValue("TextColorDefault", out object defaultTextColor);
            Application.Current.Resources.TryGetValue("SelectedItemColor", out object selectedItemColor);
            Application.Current.Resources.TryGetValue("DefaultBackgroundColor", out object itemBackGround);

            // Rows are replaced rather than edited because StyledArea raises no change events,
            // while setting an ObservableCollection item does. The old row is reset before the new
            // one is styled. So if the same category is picked again, with both indexes at 2 for
            // example, the bold selected style wins.
            Kategorien[defIndex] = new StyledArea()
            {
                TextColor = (Color)defaultTextColor,
                Arbeitskategorie = defaultArch,
                FontAttributes = FontAttributes.None,
                FontSize = 15
            };
            Kategorien[selIndex] = new StyledArea()
            {
                TextColor = (Color)selectedItemColor,
                BackgroundColor = (Color)itemBackGround,
                Arbeitskategorie = Arbeitskategorie,
                FontAttributes = FontAttributes.Bold,
                FontSize = 15
            };
            SelectedKategorie = Kategorien[selIndex];
            // Rebuilds the area list and its highlight for the new category.
            SetArbeitsbereiche();
        }

        public void SelectArea(Arbeitsbereich arbeitsbereich)
        {
            Arbeitsbereich = arbeitsbereich;

            // Only a previous selection that still holds an area with a positive LabelId is reset
            // to default style.
            if (SelectedBereich != null && SelectedBereich.Arbeitsbereich!=null && SelectedBereich.Arbeitsbereich.LabelId>0)
            {
                var defaultArch = SelectedBereich.Arbeitsbereich;
                Application.Current.Resources.TryGetValue("TextColorDefault", out object defaultTextColor);
                var defindex = Arbeitsbereiche.IndexOf(defaultArch);
                Bereiche[defindex] = new StyledArea()
                {
                    TextColor = (Color)defaultTextColor,
                    Arbeitsbereich = defaultArch,
                    FontAttributes = FontAttributes.None,
                    FontSize = 15
                };
            }
                // The index lookup uses the Arbeitsbereiche list, whose entries are the same
                // objects as those in the Bereiche rows, so the found position is also the row to
                // restyle.
                var index = Arbeitsbereiche.IndexOf(Arbeitsbereich);

                Application.Current.Resources.TryGetValue("SelectedItemColor", out object selectedItemColor);
                Application.Current.Resources.TryGetValue("DefaultBackgroundColor", out object itemBackGround);

                Bereiche[index] = new StyledArea()
                {
                    TextColor = (Color)selectedItemColor,
                    BackgroundColor = (Color)itemBackGround,
                    Arbeitsbereich = arbeitsbereich,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 15
                };
                // Remembers the new row so the next SelectArea call or SelectFertig can see it.
                SelectedBereich = Bereiche[index];
        }

        void SelectFertig()
        {
            // Stops with a message box when no area row is selected or when SelectCategory cleared
            // the selection.
            if (SelectedBereich == null || SelectedBereich.Arbeitsbereich == null)
            {
                MessageBoxText = "Es wurde kein Arbeitsbereich ausgewählt!";
                ShowMessageBox = true;
                return;
            }
            // The parameters carry the Arbeitsbereich property, set by the constructor and
            // SelectArea, rather than the row object.
            var parameters = new ArbeitskategorienModel.ArbeitskategorienParameters()
            {
             Arbeitsbereich=Arbeitsbereich
            };

            if (SelectedBereich.Arbeitsbereich != null)
            {
                ArbeitskategorienModel.UpdateArbeitsbereiche(parameters);
            }

            // Navigation back happens only after the model update.
            NavigateBackCommand.Execute(null);
        }

        /// <summary>
        /// Display data for one list row: a category row fills Arbeitskategorie and an area row
        /// fills Arbeitsbereich. BackgroundColor is set only on the selected row.
        /// </summary>
        public class StyledArea
        { 
         public Color TextColor { get; set; }
         public Color BackgroundColor { get; set; }
        public Arbeitsbereich Arbeitsbereich { get; set; }
        public Arbeitskategorie Arbeitskategorie { get; set; }
        public FontAttributes FontAttributes { get; set; }
        public double FontSize { get; set; }
        }

   
    }
}
