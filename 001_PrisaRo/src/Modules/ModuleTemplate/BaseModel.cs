/*
 * Holds the page-level state that module models share: title, subtitle, previous page title and
 * back-button visibility, each raising PropertyChanged when set. LoadingText keeps no value and
 * passes each assigned text to ChangeLoadingText listeners. Update is an async hook for subclasses
 * that completes with an empty string by default.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PrisaRo.Modules.ModuleTemplate
{
	public abstract class BaseModel : INotifyPropertyChanged
	{
		public abstract class UpdateParameters { }

		public event EventHandler<string> ChangeLoadingText;

		public string LoadingText
		{
			// There is no getter and nothing is stored, so with no subscriber the assigned text is
			// simply dropped.
			set => ChangeLoadingText?.Invoke(this, value);
		}

		public BaseModel()
		{
		}

		protected BaseModel(string previousPageTitle)
		{
			// Only the exact title "Label Mobile" is replaced, so passing it gives "Start"; any
			// other value, null included, is kept as given.
			if (previousPageTitle == "Label Mobile")
				PreviousPageTitle = "Start";
			else
				PreviousPageTitle = previousPageTitle;
		}

		public virtual Task<string> Update(UpdateParameters updateParameters) => Task.FromResult(""); // models with nothing to load (FeatureTester, KarteikarteEdit, Arbeitskategorien, ProjektAdressen) keep it

		private bool _ShowBackButton;

		public bool ShowBackButton
		{
			get
			{
				return _ShowBackButton;
			}
			set
			{
				_ShowBackButton = value;
				NotifyPropertyChanged();
			}
		}

		private string _PageTitle;

		public string PageTitle
		{
			get
			{
				return _PageTitle;
			}
			set
			{
				_PageTitle = value;
				// Setting the title raises ShowBackButton's notification before PageTitle's own.
				// Only the exact title "Login" hides the button, and any other value, null
				// included, shows it.
				ShowBackButton = _PageTitle != "Login";
				NotifyPropertyChanged();
			}
		}

		private string _SubPageTitle;

		public string SubPageTitle
		{
			get
			{
				return _SubPageTitle;
			}
			set
			{
				_SubPageTitle = value;
				NotifyPropertyChanged();
			}
		}

		private string _PreviousPageTitle;

		public string PreviousPageTitle
		{
			get
			{
				return _PreviousPageTitle;
			}
			set
			{
				_PreviousPageTitle = value;
				NotifyPropertyChanged();
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// CallerMemberName fills in the calling property's name, so the setters can call this
		/// without arguments.
		/// </summary>
		public virtual void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
