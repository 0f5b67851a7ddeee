/*
 * Plain data holder pairing a phone number with its Bezeichnung text.
 */
namespace PrisaRo.Overlays
{
	public class PhoneNumber
	{
		public string Bezeichnung { get; set; }
		public string Number { get; set; }
	}
}
