using System.Threading.Tasks;
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.Hinweise
{
    public class HinweiseModel : BaseModel
    {
        public bool IsAdresse { get; set; }
        public bool IsDokument { get; set; }
        private string IdKey { get; set; }
        private string IdValue { get; set; }

        public string LabelText1 { get; set; }
        public string Text1 { get; set; }
        public string LabelText2 { get; set; }
        public string Text2 { get; set; }
        public string LabelText3 { get; set; }
        public string Text3 { get; set; }

        public HinweiseModel(string previousPageTitle) : base(previousPageTitle)
        {
            PageTitle = "Hinweise";
        }

        public override async Task<string> Update(UpdateParameters updateParameters)
        {
            HinweiseParameters parameters = (HinweiseParameters)updateParameters;
            this.LabelText1 = parameters.LabelText1;
            NotifyPropertyChanged("LabelText1");
            this.Text1 = parameters.Text1;
            NotifyPropertyChanged("Text1");
            this.LabelText2 = parameters.LabelText2;
            NotifyPropertyChanged("LabelText2");
            this.Text2 = parameters.Text2;
            NotifyPropertyChanged("Text2");
            this.LabelText3 = parameters.LabelText3;
            NotifyPropertyChanged("LabelText3");
            this.Text3 = parameters.Text3;
            NotifyPropertyChanged("Text3");

            return "";
        }

        public class HinweiseParameters : UpdateParameters
        {
            public string LabelText1 { get; set; }
            public string Text1 { get; set; }
            public string LabelText2 { get; set; }
            public string Text2 { get; set; }
            public string LabelText3 { get; set; }
            public string Text3 { get; set; }

        }
    }
}
