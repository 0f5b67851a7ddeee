/*
 * Holds a category name together with three telephone number strings.
 */
namespace PrisaRo.Models
{
    public class PhoneCategory
    {
        public string Name { get; set; }

        public string Tel1 { get; set; }
        public string Tel2 { get; set; }
        public string Tel3 { get; set; }
    }
}
