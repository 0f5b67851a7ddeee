/*
 * Shows a modal popup that lists phone numbers taken from an address, a contact or a plain list of
 * strings, and lets the user dial or copy one of them. The static Show overloads check their
 * input, show a Popup message when there is nothing to list, and otherwise push a new instance
 * modally without animation. Each constructor fills PhoneNumbers, sets Title and Subtitle, and
 * then makes the popup its own BindingContext, so the XAML binds to these members. Both commands
 * pass the bound number through FormatNumber before handing it to the launcher or the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using PrisaRo.Controls;
using PrisaRo.Data;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PhonePicker : BasePopup
    {
		#region Bindable Properties
		/// <summary>
		/// One-way bindable list with a null default; every constructor replaces it with a new list
		/// before filling it.
		/// </summary>
		public static readonly BindableProperty PhoneNumbersProperty = BindableProperty.Create("PhoneNumbers", typeof(List<PhoneNumber>), typeof(PhonePicker), null, BindingMode.OneWay);
		public List<PhoneNumber> PhoneNumbers
		{
			get { return (List<PhoneNumber>)GetValue(PhoneNumbersProperty); }
			set { SetValue(PhoneNumbersProperty, value); }
		}
		#endregion
		/// <summary>
		/// Title and Subtitle raise no change notification here, so the constructors set them
		/// before assigning BindingContext.
		/// </summary>
		public string Title { get; set; }
		public string Subtitle { get; set; }
		
		public PhonePicker(Adresse adresse)
		{
			InitializeComponent();

            // Empty Tel fields are skipped but the labels keep their field number, so an address
            // with only Tel1 and Tel3 lists "Tel 1" and "Tel 3". With no numbers at all, Title is
            // left unset.
            PhoneNumbers = new List<PhoneNumber>();
            if (!string.IsNullOrEmpty(adresse.Tel1))
            {
                PhoneNumbers.Add(new PhoneNumber() { Bezeichnung = "Tel 1", Number = adresse.Tel1 });
            }
            if (!string.IsNullOrEmpty(adresse.Tel2))
            {
                PhoneNumbers.Add(new PhoneNumber() { Bezeichnung = "Tel 2", Number = adresse.Tel2 });
            }
            if (!string.IsNullOrEmpty(adresse.Tel3))
            {
                PhoneNumbers.Add(new PhoneNumber() { Bezeichnung = "Tel 3", Number = adresse.Tel3 });
            }
            if(PhoneNumbers.Count == 1)
            {
                Title = "Telefonnummer zur Adresse:";
            }
            else if(PhoneNumbers.Count > 1)
            {
                Title = "Telefonnummern zur Adresse:";
            }
			Subtitle = adresse.Suchwort;
			BindingContext = this;
		}

		public PhonePicker(Adtel kontakt)
		{
			InitializeComponent();

			PhoneNumbers = new List<PhoneNumber>();
			if (!string.IsNullOrEmpty(kontakt.Tel1))
			{
				PhoneNumbers.Add(new PhoneNumber() { Bezeichnung = "Tel 1", Number = kontakt.Tel1 });
			}
			if (!string.IsNullOrEmpty(kontakt.Tel2))
			{
				PhoneNumbers.Add(new PhoneNumber() { Bezeichnung = "Tel 2", Number = kontakt.Tel2 });
			}
			if (!string.IsNullOrEmpty(kontakt.Tel3))
			{
				PhoneNumbers.Add(new PhoneNumber() { Bezeichnung = "Tel 3", Number = kontakt.Tel3 });
			}
			if (PhoneNumbers.Count == 1)
			{
				Title = "Telefonnummer zum Kontakt:";
			}
			else if (PhoneNumbers.Count > 1)
			{
				Title = "Telefonnummern zum Kontakt:";
			}
			// A contact without a Suchwort falls back to its Name as the subtitle.
			if (!string.IsNullOrEmpty(kontakt.Suchwort))
			{
				Subtitle = kontakt.Suchwort;
			}
			else
			{
				Subtitle = kontakt.Name;
			}
			BindingContext = this;
		}

		/// <summary>
		/// Labels follow list position starting at 1, so three strings become "Tel 1" to "Tel 3".
		/// Unlike the other constructors, empty strings are not skipped.
		/// </summary>
		private PhonePicker(string title, string subtitle, List<string> numbers)
		{
			InitializeComponent();

			Title = title;
			Subtitle = subtitle;

			PhoneNumbers = new List<PhoneNumber>();
			for (int a = 0; a < numbers.Count; a++)
			{
				PhoneNumbers.Add(new PhoneNumber() { Bezeichnung = "Tel " + (a + 1), Number = numbers[a] });
			}
			
			BindingContext = this;
		}

		/// <summary>
		/// PushModalAsync is not awaited, so Show returns before the popup is on screen.
		/// </summary>
		public static void Show(Adresse adresse)
        {
            if (adresse == null)
            {
                Popup.Show("Es konnten keine Telefonnummern angezeigt werden, da die Adresse nicht gefunden wurde", "");
                return;
            }
            if (adresse.HasTels)
            {
                Application.Current.MainPage.Navigation.PushModalAsync(new PhonePicker(adresse), false);
            }
            else
            {
                Popup.Show("Zu dieser Adresse sind keine Telefonnummern hinterlegt.", "");
            }
        }

		public static void Show(Adtel kontakt)
		{
			if (kontakt == null)
			{
				Popup.Show("Es konnten keine Telefonnummern angezeigt werden, da der Kontakt nicht gefunden wurde", "");
				return;
			}
			if (kontakt.HasTels)
			{
				Application.Current.MainPage.Navigation.PushModalAsync(new PhonePicker(kontakt), false);
			}
			else
			{
				Popup.Show("Zu diesem Kontakt sind keine Telefonnummern hinterlegt.", "");
			}
		}

		public static void Show(string title, string subtitle, List<string> numbers)
		{
			// Only a non-empty list opens the popup. Null and empty lists both get the same
			// message.
			if (numbers == null || numbers.Count <= 0)
			{
				Popup.Show("Die hinterlegten Telefonnummern konnten nicht gefunden werden.", "");
				return;
			}

			Application.Current.MainPage.Navigation.PushModalAsync(new PhonePicker(title, subtitle, numbers), false);
		}

		/// <summary>
		/// Each read of the property builds a new Command. A parameter that is not a string is
		/// ignored.
		/// </summary>
		public ICommand LaunchDialerCommand
        {
            get
            {
                return new Command(async (obj) =>
                {
                    if (obj == null || !(obj is string))
                    {
                        return;
                    }
                    string tel = (string)obj;
                    tel = FormatNumber(tel);

					// TryOpenAsync is tried first. A false result or any exception other than
					// UriFormatException (the latter is logged) falls back to OpenAsync. A
					// UriFormatException shows a message and skips the fallback.
					bool tryOpenFailed = false;
                    try
                    {
						if (!await Launcher.TryOpenAsync("tel:" + tel))
						{
							tryOpenFailed = true;
                        }
                    }
                    catch (UriFormatException ex)
                    {
                        Popup.Show("Beim Versuch die Nummer " + tel + " anzurufen ist ein Formatfehler aufgetreten: " + ex.Message, "");
                        return;
                    }
					catch (Exception ex)
					{
						Tools.OnlineLog("PhoneTryOpenAsyncFailed", new Dictionary<string, string>() { { "exc", ex.Message } });
						tryOpenFailed = true;
					}
					if (tryOpenFailed)
					{
						try
						{
							await Launcher.OpenAsync("tel:" + tel);
						}
						catch (UriFormatException ex)
						{
							Popup.Show("Beim Anrufen der Nummer " + tel + " ist ein Formatfehler aufgetreten: " + ex.Message, "");
						}
						catch (Exception ex)
						{
							Tools.OnlineLog("PhoneOpenAsyncFailed", new Dictionary<string, string>() { { "exc", ex.Message } });
							Popup.Show("Beim Anrufen der Nummer " + tel + " ist folgender Fehler aufgetreten: " + ex.Message, "");
						}
					}
				});
            }
        }

        public ICommand CopyToClipboardCommand
        {
            get
            {
                return new Command(async (obj) =>
                {
                    if (obj == null || !(obj is string))
                    {
                        return;
                    }
                    string tel = (string)obj;
                    tel = FormatNumber(tel);

                    // The toast is only shown after the clipboard write has completed.
                    await Clipboard.SetTextAsync(tel);    
                    Toast.Show("Telefonnummer kopiert", 1000);
                });
            }
        }

        /// <summary>
        /// Extracts the number from text that mixes digits with words. It cuts at the first
        /// character outside the allowed set when the text starts with the number, or searches the
        /// reversed text when the number comes last.
        /// </summary>
        private string FormatNumber(string number)
        {
            // characters that may belong to a phone number
            char[] startOptions = "+-/#*() 1234567890".ToCharArray();

            number = number.Trim();
            int idx = Tools.IndexOfNotAny(number, startOptions);
            var epos = number.IndexOfAny(new char[] { '(' });

            // Text made only of allowed characters is returned whole after trimming.
            if (idx == -1)
            {
                return number.Trim();
            }
            // For "0711 123 (mobil)", idx is 10 ('m') and epos is 9, so the result is "0711 123".
            if ((epos == 0 && idx > 1) || (epos != 0 && idx > 0))  // 2. Condition: a number can be in brackets in the beginning with an ident of 1 inside.
            {
                if (epos == idx - 1)    // Bracket is in front left of a break
                {
                    return number.Substring(0, epos).Trim();
                }

                // Search for LAST "(" and check that as well.                        
                epos = number.LastIndexOfAny(new char[] { '(' });
                if (epos == idx - 1)    // Bracket is in front left of a break
                {
                    return number.Substring(0, epos).Trim();
                }

                // cut number at index
                return number.Substring(0, idx).Trim();
            }

            // REVERSE STRING!
            string nr = Tools.Reverse(number);
            // For "Zentrale: 0711 123", the reversed text is "321 1170 :elartneZ" and idx is 8
            // (':'). Cutting there and reversing back gives "0711 123".
            idx = Tools.IndexOfNotAny(nr, startOptions);
            // The ')' is not mirrored by the reversal. For "(privat) 0711", the reversed text
            // "1170 )tavirp(" has ')' at 4 = idx-1, so the cut lands before it and the result is
            // "0711".
            epos = nr.LastIndexOfAny(new char[] { ')' });
            if (idx == -1)
            {
                return number.Trim();
            }
            // Text that ends in a non-number character has no trailing number to cut out, so it is
            // returned whole after trimming.
            if (idx == 0)
            {
                return number.Trim();
            }
            if (epos == idx - 1)    // Bracket is in front left of a break
            {
                return Tools.Reverse(nr.Substring(0, epos)).Trim();
            }

            // cut number at index and rereverse the string to get back the original
            return Tools.Reverse(nr.Substring(0, idx)).Trim();
        }
    }
}
