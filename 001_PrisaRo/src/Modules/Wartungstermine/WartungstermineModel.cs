/*
 * Carries a list of Wartungstermin entries and an AnlageName for a page, with the page title fixed
 * to "Wartungstermine" and the previous page title handed to BaseModel. The constructor sets these
 * values and then raises a change notification for the list.
 */
using System;
using System.Collections.Generic;
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Essentials;
using Xamarin.Forms;
using static PrisaRo.Modules.ModuleTemplate.BaseModel;

namespace PrisaRo.Modules.Wartungstermine
{
    public class WartungstermineModel : BaseModel
    {
        public List<Wartungstermin> WartungstermineList { get; protected set; }

        public string AnlageName { get; set; }

        public WartungstermineModel(string previousPageTitle, List<Wartungstermin> wartungstermineList, string anlageName) : base(previousPageTitle)
        {
            PageTitle = "Wartungstermine";
            WartungstermineList = wartungstermineList;
            AnlageName = anlageName;

            // Raised after the assignment so any binding already attached re-reads the list; the
            // list is kept by reference, so later changes to the caller's list are shared.
            NotifyPropertyChanged("WartungstermineList");
        }

        public override System.Threading.Tasks.Task<string> Update(UpdateParameters updateParameters)
        {
            throw new NotImplementedException();
        }
    }
}
