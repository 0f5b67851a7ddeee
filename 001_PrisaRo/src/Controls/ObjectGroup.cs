/*
 * Collection of objects labelled by a title and short name given at construction; Subtitle stays
 * null until assigned.
 */
namespace PrisaRo.Controls
{
    /// <summary>
    /// A List of Objects grouped
    /// </summary>
    public class ObjectGroup : ItemObservableCollection<object>
    {
        public string Title { get; set; }
        public string ShortName { get; set; }
        public string Subtitle { get; set; }

        public ObjectGroup(string title, string shortname)
        {
            Title = title;
            ShortName = shortname;
        }
    }
}
