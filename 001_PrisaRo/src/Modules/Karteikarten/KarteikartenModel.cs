using System;
using PrisaRo.Models;
using System.Threading.Tasks;
using System.Windows.Input;
using PrisaRo.Modules.KarteikarteEdit;
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.Karteikarten
{
    public class KarteikartenModel : BaseModel
    {
        /// <summary>
        /// Karteikarte instance of an Anlage.
        /// </summary>
        public Karteikarte Karteikarte { get; protected set; }

        /// <summary>
        /// Karteikarte that can be changed but is not yet stored in database.
        /// </summary>
        public Karteikarte KarteikarteEdited { get; protected set; }

        /// <summary>
        /// Name of the Anlage.
        /// </summary>
        public string AnlageName { get; set; }

        /// <summary>
        /// True if an error occurred while uploading the Anlage-Karteikarte.
        /// </summary>
        public bool UploadError { get; set; }

        /// <summary>
        /// Defines the model of page <see cref="KarteikartenPage"/> and its functionality.
        /// </summary>
        public KarteikartenModel(string previousPageTitle, Karteikarte karteikarte, string anlageName) : base(previousPageTitle)
        {
            PageTitle = "Karteikarte";
            Karteikarte = karteikarte;
            AnlageName = anlageName;
            NotifyPropertyChanged("Karteikarte");
        }

        public ICommand ResetKarteikarteEditedCommand { get; set; }

        /// <summary>
        /// Erstellt eine neue Instanz von <see cref="KarteikarteEdited"/>.
        /// </summary>
        public void ResetKarteikarteEdited()
        {
            KarteikarteEdited = new Karteikarte(this.Karteikarte);
            NotifyPropertyChanged("KarteikarteEdited");
        }

        /// <summary>
        /// Gibt true zurück, wenn <see cref="KarteikarteEdited"/> und <see cref="Karteikarte"/> nicht gleich sind.
        /// </summary>
        /// <returns>Gibt true zurück, wenn <see cref="KarteikarteEdited"/> und <see cref="Karteikarte"/> nicht gleich sind</returns>
        public bool IsModified()
        {
            // Requires ResetKarteikarteEdited to have run first; with KarteikarteEdited still null
            // this call throws.
            return !KarteikarteEdited.Equals(Karteikarte);
        }

        public override async Task<string> Update(UpdateParameters updateParameters)
        {
            // Throws InvalidCastException for any other UploadParameters type.
            KarteikarteParameters param = (KarteikarteParameters)updateParameters;

            // SaveAndUpload takes precedence; ShowEditPage is checked only when it is false.
            if (param.SaveAndUpload)
            {
                // Pairs entries by index, so KarteikarteEdited must keep the same order and count
                // as Karteikarte, as the copy from ResetKarteikarteEdited does.
                for (int i = 0; i < KarteikarteEdited.Eintraege.Count; i++)
                {
                    if (KarteikarteEdited.Eintraege[i].ModifiedInApp == 1)
                    {
                        // Keeps the value from before the first edit: OldWert is filled only while
                        // empty, so later saves leave it unchanged.
                        if (Karteikarte.Eintraege[i].OldWert == "")
                        {
                            Karteikarte.Eintraege[i].OldWert = Karteikarte.Eintraege[i].Wert;
                        }
                        Karteikarte.Eintraege[i].Wert = KarteikarteEdited.Eintraege[i].Wert;
                        Karteikarte.Eintraege[i].ModifiedInApp = KarteikarteEdited.Eintraege[i].ModifiedInApp;
                    }
                }

                Data.Karteikarte kaKarteikarte = Karteikarte.SaveToDb();

                string result;
                using (Uploader uploader = new Uploader(null))
                {
                    result = await uploader.UploadKarteikarte(kaKarteikarte);
                }
                // Any non-empty result counts as a failed upload. UploadError is only ever set to
                // true here, never cleared.
                if(result != "")
                {
                    UploadError = true;
                }
            }
            else if (param.ShowEditPage)
            {
                await ModulePage.PushAsync(new KarteikarteEditPage(this));
            }

            // Returns an empty string on every path, even after an upload error.
            return "";
        }

        public class KarteikarteParameters : UpdateParameters
        {
            public bool ShowEditPage { get; set; }
            public bool SaveAndUpload { get; set; }
        }
    }
}
